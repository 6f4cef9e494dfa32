namespace KatanaMod
{
    /// <summary>
    /// Pure Muramasa stack rules (kill stacking, wear-off, regen rate) with no game-state access,
    /// so they can be unit-tested without a running game or a player.
    /// </summary>
    internal static class KatanaMuramasaLogic
    {
        /// <summary>Each kill adds a stack, up to MuramasaMaxStacks.</summary>
        public static int AddKill(int stacks) => UnityEngine.Mathf.Clamp(stacks + 1, 1, KatanaStats.MuramasaMaxStacks);

        /// <summary>Stacks hold for MuramasaStackSeconds after the last kill.</summary>
        public static float NextDropAfterKill(float now) => now + KatanaStats.MuramasaStackSeconds;

        /// <summary>
        /// Once the hold ends the stacks fall off one every MuramasaStackDecay seconds; a long gap
        /// drops every stack that was due.
        /// </summary>
        public static int Decay(int stacks, ref float nextDrop, float now)
        {
            while (stacks > 0 && now >= nextDrop)
            {
                stacks--;
                nextDrop += KatanaStats.MuramasaStackDecay;
            }
            return UnityEngine.Mathf.Max(0, stacks);
        }

        /// <summary>Regen is a percent of max health per second per stack: 1.5 with 100 health and 3 stacks heals 4.5/s.</summary>
        public static float HealPerSecond(float regenPercent, float maxHealth, int stacks)
        {
            return UnityEngine.Mathf.Max(0f, regenPercent) * 0.01f * UnityEngine.Mathf.Max(0f, maxHealth) * UnityEngine.Mathf.Max(0, stacks);
        }
    }
}
