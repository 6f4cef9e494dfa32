using System.Collections.Generic;
using KatanaMod;
using UnityEngine;
using Xunit;

namespace KatanaMod.Tests
{
    // The wave payload's wire format and the receive-side guards of the katana's network messages.
    public class NetCodecTests
    {
        /// <summary>
        /// Both are structs passed by ref, so Put and the advancing "at" reach the caller's copy.
        /// </summary>
        private struct Sink : IKatanaByteSink
        {
            public List<byte> bytes;
            public void Put(byte b) => bytes.Add(b);
        }

        private struct Source : IKatanaByteSource
        {
            public byte[] bytes;
            public int at;
            public byte Take() => bytes[at++];
        }

        private static byte[] Write(float roll, float speed, float range, Vector3 origin, IList<Vector3> dirs)
        {
            var w = new Sink { bytes = new List<byte>() };
            KatanaNetCodec.WriteWaveTail(ref w, roll, speed, range, origin, dirs);
            return w.bytes.ToArray();
        }

        [Fact]
        public void WaveTailRoundTripsWithUnitDirections()
        {
            var bytes = Write(12.5f, 40f, 18f, new Vector3(1f, -2f, 3.25f), new[] { new Vector3(0f, 0f, 2f), new Vector3(1f, 1f, 0f) });
            // Six 4-byte floats (roll, speed, range and origin xyz), one count byte and 6 bytes
            // per direction: 24 + 1 + 12 = 37.
            Assert.Equal(6 * 4 + 1 + 2 * 6, bytes.Length);
            var r = new Source { bytes = bytes };
            var dirs = new List<Vector3>();
            KatanaNetCodec.ReadWaveTail(ref r, out float roll, out float speed, out float range, out Vector3 origin, dirs);
            Assert.Equal((12.5f, 40f, 18f), (roll, speed, range));
            Assert.Equal(new Vector3(1f, -2f, 3.25f), origin);
            Assert.Equal(2, dirs.Count);
            // Directions come back as unit vectors: (0,0,2) reads as z 1, and (1,1,0) as 0.7071 on
            // x and y.
            Assert.Equal(1f, dirs[0].z, 4);
            Assert.Equal(0.7071f, dirs[1].x, 3);
            // The reader consumes every byte that was written, with none left over.
            Assert.Equal(bytes.Length, r.at);
        }

        [Fact]
        public void FanIsCutAtEightAndZeroDirectionsAreDropped()
        {
            var dirs = new List<Vector3> { Vector3.zero };
            for (int i = 0; i < 10; i++) dirs.Add(Vector3.forward);
            var r = new Source { bytes = Write(0f, 1f, 1f, Vector3.zero, dirs) };
            var read = new List<Vector3>();
            KatanaNetCodec.ReadWaveTail(ref r, out _, out _, out _, out _, read);
            // Eleven entries go in. The first eight are kept, and the zero vector among them is
            // dropped, leaving 7.
            Assert.Equal(7, read.Count);
        }

        [Theory]
        [InlineData(0f, 500f, 1f, 100f)]
        [InlineData(250f, 0.1f, 200f, 0.5f)]
        [InlineData(40f, 18f, 40f, 18f)]
        public void SanitizeWaveClampsSpeedAndRange(float speed, float range, float cleanSpeed, float cleanRange)
        {
            float roll = 0f;
            var origin = Vector3.zero;
            int move = 99, element = 300;
            Assert.True(KatanaNetCodec.SanitizeWave(1, ref roll, ref speed, ref range, ref origin, ref move, ref element));
            Assert.Equal((cleanSpeed, cleanRange, -1, 0), (speed, range, move, element));
        }

        [Theory]
        [InlineData(0, 0f, 0f)]
        [InlineData(1, float.NaN, 0f)]
        [InlineData(1, 0f, float.PositiveInfinity)]
        public void SanitizeWaveRefusesAnEmptyFanOrNonFiniteValues(int dirCount, float roll, float x)
        {
            float speed = 10f, range = 10f;
            var origin = new Vector3(x, 0f, 0f);
            int move = 1, element = 0;
            Assert.False(KatanaNetCodec.SanitizeWave(dirCount, ref roll, ref speed, ref range, ref origin, ref move, ref element));
        }

        [Theory]
        [InlineData(15, 15)]
        [InlineData(16, -1)]
        [InlineData(-2, -1)]
        public void SanitizeMoveKeepsOnlyKnownMoves(int move, int clean) => Assert.Equal(clean, KatanaNetCodec.SanitizeMove(move));

        [Theory]
        [InlineData((int)EffectType.Fire, true)]
        [InlineData(300, false)]
        [InlineData(99, false)]
        public void KnownElementAcceptsOnlyDefinedEffects(int element, bool known) => Assert.Equal(known, KatanaNetCodec.KnownElement(element));

        [Theory]
        [InlineData(256, true)]
        [InlineData(257, false)]
        [InlineData(-1, false)]
        public void EquipCountMustFitTheReply(int count, bool valid) => Assert.Equal(valid, KatanaNetCodec.EquipCountValid(count));

        [Fact]
        public void OnlyWaveFormatOneIsRead()
        {
            Assert.True(KatanaNetCodec.IsKnownWaveFormat(1));
            Assert.False(KatanaNetCodec.IsKnownWaveFormat(2));
        }
    }
}
