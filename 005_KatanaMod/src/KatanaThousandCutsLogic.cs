namespace KatanaMod
{
    /// <summary>
    /// Pure thousand-cuts rules (Mark accounting, strike timing,
    /// damage split) with no game-state access, so they can be unit-tested
    /// without a running game or a player.
    /// </summary>
    internal static class KatanaThousandCutsLogic
    {
        /// <summary>
        /// Marks accumulate while they are re-applied within 4s of each other;
        /// otherwise the count starts again at 1.
        /// </summary>
        public static int NextMarkCount(bool hasMark, int prevCount, float lastTime, float now)
        {
            // Both bounds are inclusive: a re-apply exactly 4s after the last one still stacks,
            // and any gap over 4s or a missing mark restarts at 1, whatever prevCount was.
            return hasMark && now - lastTime <= 4f ? prevCount + 1 : 1;
        }

        /// <summary>The channel opens at 8 Marks.</summary>
        public static bool Opens(int count) => count >= 8;

        /// <summary>
        /// Chained Marks carry over the previous count while it is still fresh (within 4s),
        /// capped one below the opening count.
        /// </summary>
        public static int ChainedMarkCount(bool hasMark, int prevCount, float lastTime, float now, int chainMarks)
        {
            // chainMarks counts even when the old stack has gone stale; only the carried-over part
            // depends on freshness.
            var count = chainMarks;
            if (hasMark && now - lastTime <= 4f)
                count += prevCount;
            // Capping at 7 keeps a chain from ever reaching Opens; e.g. 5 chained plus 6 fresh
            // gives 7, not 11.
            return UnityEngine.Mathf.Min(count, 7);
        }

        /// <summary>Time between strikes: 0.5s spread over 10 strikes.</summary>
        public static float TickStep => 0.5f / UnityEngine.Mathf.Max(1, 10);

        /// <summary>10 strikes total.</summary>
        public static int TicksDue(float elapsed) =>
            UnityEngine.Mathf.Min(10, UnityEngine.Mathf.FloorToInt(elapsed / TickStep) + 1);

        /// <summary>The burst flashes once 0.5s have passed.</summary>
        public static bool FlashDue(float elapsed) => elapsed >= 0.5f;

        /// <summary>The Finale pays once 0.62s have passed.</summary>
        public static bool FinalDue(float elapsed) => elapsed >= 0.62f;

        /// <summary>5% of the total per strike; the Finale deals half of it.</summary>
        public static float StrikeDamage(float total, bool final) => total * (final ? 0.5f : 0.05f);

        /// <summary>
        /// The share of a strike's damage dealt in the element: 30% for a regular strike,
        /// all of it for the Finale.
        /// </summary>
        public static float StrikeElementShare(bool final) => final ? 1f : 0.3f;
    }
}
