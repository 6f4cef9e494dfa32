namespace KatanaMod
{
    /// <summary>
    /// One strike for KatanaCombat.Slash, relative to the configured SlashDamage, SlashRange and
    /// SlashArc. A struct, so a copy (the echo of a finisher) can be changed without touching the
    /// strike it was copied from.
    /// </summary>
    internal struct SlashParams
    {
        public float damageMultiplier;
        public float rangeMultiplier;
        public float arcMultiplier;
        public float knockback;
        /// <summary>0–2 combo steps (2 = finisher), 3 dash, 4 echo / lunge; see KatanaCombat.</summary>
        public int move;
        public float elementMultiplier;
        /// <summary>Iaido / counter strike: its hits count as precision hits.</summary>
        public bool precision;
        /// <summary>A strike added on top of a swing (Kaiten); melee scale as for the lunge.</summary>
        public bool extraStrike;
    }
}
