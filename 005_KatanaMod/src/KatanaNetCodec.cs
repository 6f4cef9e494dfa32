namespace KatanaMod
{
    /// <summary>
    /// Wire codecs and receive-side guards with no Unity message or network state, so the wire
    /// bounds, byte order and formats can be unit-tested.
    /// </summary>
    internal static class KatanaNetCodec
    {
        /// <summary>Move ids are always -1 (no move) through 15.</summary>
        public const int MoveMin = -1;
        /// <summary>
        /// Changing this range changes which relayed move ids survive SanitizeMove.
        /// </summary>
        public const int MoveMax = 15;

        /// <summary>Katana wave payload format.</summary>
        public const byte WaveFormat = 1;

        /// <summary>A fan is at most 8 cones wide; anything bigger is cut off.</summary>
        public const int MaxWaveFan = 8;

        /// <summary>A server reply's equipped-element count is at most this.</summary>
        public const int MaxEquipCount = 256;

        /// <summary>Quantizes a unit component to a short, clamped so rounding can never overflow.</summary>
        public static short Quantize(float v) => (short)UnityEngine.Mathf.Clamp(
            UnityEngine.Mathf.RoundToInt(v * short.MaxValue), -short.MaxValue, short.MaxValue);

        /// <summary>
        /// Writes the raw IEEE bits little-endian, low byte first, so NaN and infinities cross the
        /// wire unchanged and must be caught on receive.
        /// </summary>
        public static void PutF<T>(ref T w, float v) where T : IKatanaByteSink
        {
            var bits = System.BitConverter.SingleToInt32Bits(v);
            w.Put((byte)bits);
            w.Put((byte)(bits >> 8));
            w.Put((byte)(bits >> 16));
            w.Put((byte)(bits >> 24));
        }

        /// <summary>
        /// Little-endian, matching TakeS; the shift is arithmetic, so -1 goes out as 0xFF 0xFF.
        /// </summary>
        public static void PutS<T>(ref T w, short v) where T : IKatanaByteSink
        {
            w.Put((byte)v);
            w.Put((byte)(v >> 8));
        }

        public static float TakeF<T>(ref T r) where T : IKatanaByteSource
        {
            var a = r.Take();
            var b = r.Take();
            var c = r.Take();
            var d = r.Take();
            // Reassembles in the same low-byte-first order PutF wrote.
            return System.BitConverter.Int32BitsToSingle(a | b << 8 | c << 16 | d << 24);
        }

        public static short TakeS<T>(ref T r) where T : IKatanaByteSource
        {
            var a = r.Take();
            var b = r.Take();
            // The cast back to short restores the sign, so 0xFF 0xFF reads as -1.
            return (short)(a | b << 8);
        }

        /// <summary>
        /// The format-1 wave tail: roll, speed, range, the origin, then the fan as
        /// quantized unit components, at most MaxWaveFan of them.
        /// </summary>
        public static void WriteWaveTail<T>(ref T w, float roll, float speed, float range,
            UnityEngine.Vector3 origin, System.Collections.Generic.IList<UnityEngine.Vector3> dirs)
            where T : IKatanaByteSink
        {
            // A null list is sent as an empty fan, and the cap keeps the count within the single
            // count byte.
            var count = System.Math.Min(dirs?.Count ?? 0, MaxWaveFan);
            PutF(ref w, roll);
            PutF(ref w, speed);
            PutF(ref w, range);
            PutF(ref w, origin.x);
            PutF(ref w, origin.y);
            PutF(ref w, origin.z);
            // The count goes out before the directions, so the reader knows how many triples
            // follow.
            w.Put((byte)count);
            for (var i = 0; i < count; i++)
            {
                var d = dirs[i];
                // Near-zero vectors are sent unnormalized, quantize to about zero, and the reader
                // drops them.
                if (d.sqrMagnitude > 1e-8f) d.Normalize();
                PutS(ref w, Quantize(d.x));
                PutS(ref w, Quantize(d.y));
                PutS(ref w, Quantize(d.z));
            }
        }

        /// <summary>Reads the format-1 tail into out params; directions too short to be a unit vector are dropped.</summary>
        public static void ReadWaveTail<T>(ref T r, out float roll, out float speed, out float range,
            out UnityEngine.Vector3 origin, System.Collections.Generic.List<UnityEngine.Vector3> dirs)
            where T : IKatanaByteSource
        {
            roll = TakeF(ref r);
            speed = TakeF(ref r);
            range = TakeF(ref r);
            var ox = TakeF(ref r);
            var oy = TakeF(ref r);
            var oz = TakeF(ref r);
            origin = new UnityEngine.Vector3(ox, oy, oz);
            var count = r.Take();
            // Only the first MaxWaveFan triples are read; any extra triples the sender claimed
            // stay unread in the source.
            var n = System.Math.Min((int)count, MaxWaveFan);
            dirs.Clear();
            for (var i = 0; i < n; i++)
            {
                var x = TakeS(ref r);
                var y = TakeS(ref r);
                var z = TakeS(ref r);
                // Divides by 32767 to undo Quantize; e.g. 16384 reads back as about 0.5.
                var dir = new UnityEngine.Vector3(x / 32767f, y / 32767f, z / 32767f);
                // Requiring a length above 0.5 drops zero or damaged directions, and the survivors
                // are renormalized to undo rounding.
                if (dir.sqrMagnitude > 0.25f) dirs.Add(dir.normalized);
            }
        }

        private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        /// <summary>
        /// The relayed cast's receive-side guard: rejects an empty fan and non-finite
        /// roll/speed/range/origin, clamps speed and range, and resets an unknown move or element.
        /// </summary>
        public static bool SanitizeWave(int dirCount, ref float roll, ref float speed, ref float range,
            ref UnityEngine.Vector3 origin, ref int move, ref int element)
        {
            // A cast with no surviving directions is refused before anything else is checked.
            if (dirCount <= 0) return false;
            // Non-finite values are refused rather than clamped, because Clamp would keep NaN.
            if (!Finite(roll) || !Finite(speed) || !Finite(range)) return false;
            if (!Finite(origin.x) || !Finite(origin.y) || !Finite(origin.z)) return false;
            // Speed and range are clamped only after the finiteness checks, so any finite value
            // becomes usable: e.g. speed 0 becomes 1 and range 500 becomes 100.
            speed = UnityEngine.Mathf.Clamp(speed, 1f, 200f);
            range = UnityEngine.Mathf.Clamp(range, 0.5f, 100f);
            move = SanitizeMove(move);
            // An unknown element is replaced with 0 instead of rejecting the whole cast.
            if (!KnownElement(element)) element = 0;
            return true;
        }

        /// <summary>Drops a move id outside -1 through MoveMax, mapping it to -1 (no move).</summary>
        public static int SanitizeMove(int move) => move >= MoveMin && move <= MoveMax ? move : MoveMin;

        /// <summary>Only the known wave payload format is accepted.</summary>
        public static bool IsKnownWaveFormat(byte format) => format == WaveFormat;

        /// <summary>
        /// Whether a server's equipped-element count is usable at all.
        /// </summary>
        public static bool EquipCountValid(int count) => count >= 0 && count <= MaxEquipCount;

        /// <summary>
        /// Whether the value survives the round trip to an effect type and names a defined one.
        /// </summary>
        public static bool KnownElement(int element)
        {
            // The sbyte cast wraps values outside -128..127, e.g. 300 becomes 44, and the
            // comparison below then rejects them as a mismatch.
            var effect = (EffectType)(sbyte)element;
            return System.Convert.ToInt64(effect) == element &&
                   System.Enum.IsDefined(typeof(EffectType), effect);
        }
    }
}
