// Plain stand-in for the game's Pigeon helper namespaces (seeded random, weighted arrays), written from the
// plug-in's calls. Pigeon.Animation and GameNetcodeStuff only need to exist: the plug-in imports them.
using System;
using System.Collections.Generic;

namespace Pigeon.Math
{
    /// <summary>Seeded random numbers (xorshift), so one seed always rolls the same values.</summary>
    public struct Random
    {
        private uint state;

        public Random(int seed)
        {
            state = (uint)seed ^ 0x9E3779B9u;
            if (state == 0) state = 0x6D2B79F5u;
        }

        private uint NextUInt()
        {
            if (state == 0) state = 0x6D2B79F5u;
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return state;
        }

        /// <summary>0 (inclusive) to 1 (exclusive).</summary>
        public float NextFloat() => (NextUInt() >> 8) * (1f / 16777216f);

        /// <summary>min (inclusive) to max (exclusive).</summary>
        public int Next(int min, int max) => max <= min ? min : min + (int)(NextUInt() % (uint)(max - min));

        public int Next(int max) => Next(0, max);
    }
}

namespace Pigeon
{
    /// <summary>Items with integer weights.</summary>
    public class WeightedArray<T>
    {
        public T[] items = Array.Empty<T>();
        public int[] weights = Array.Empty<int>();

        public WeightedArray() { }

        public WeightedArray(T[] items, int[] weights)
        {
            this.items = items;
            this.weights = weights;
        }

        public int Length => items.Length;

        public T this[int index] => items[index];

        public int GetWeight(int index) => index < weights.Length ? weights[index] : 1;
    }
}

namespace Pigeon.Animation
{
    internal static class AnimationNamespace { }
}

namespace GameNetcodeStuff
{
    internal static class NetcodeNamespace { }
}
