namespace KatanaMod
{
    /// <summary>
    /// Pure stance rules (shot tokens, perfect window) with no game-state access, so they can be
    /// unit-tested without a running game or a player.
    /// </summary>
    internal static class KatanaParryLogic
    {
        /// <summary>Tokens refill at ParryStanceRate per second up to a burst of ParryStanceBurst.</summary>
        public static float RefillTokens(float tokens, float dt)
        {
            return UnityEngine.Mathf.Min(KatanaStats.ParryStanceBurst,
                UnityEngine.Mathf.Max(0f, tokens) + KatanaStats.ParryStanceRate * UnityEngine.Mathf.Max(0f, dt));
        }

        /// <summary>Whole tokens available: how many shots one sweep may take.</summary>
        public static int Available(float tokens) => UnityEngine.Mathf.Max(0, UnityEngine.Mathf.FloorToInt(tokens));

        /// <summary>A parry within the first ParryPerfectWindow seconds of the stance is perfect.</summary>
        public static bool IsPerfect(float age) => age >= 0f && age <= KatanaStats.ParryPerfectWindow;
    }
}
