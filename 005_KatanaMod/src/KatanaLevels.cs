namespace KatanaMod
{
    /// <summary>
    /// Gear levels of the catalog katana: it gains XP and levels up like the vanilla primary it was
    /// cloned from. Runs inside KatanaRegistry.Build, so a throw here fails the registration.
    /// </summary>
    internal static class KatanaLevels
    {
        public static void Apply(GearInfo info, GearInfo from, Gun gun)
        {
            if ((object)from == null) return;
            info.CanGainXP = from.CanGainXP;
            info.XPGainMultilier = from.XPGainMultilier;
            info.MaxLevel = from.MaxLevel;
            info.DirectiveKillsMultiplier = from.DirectiveKillsMultiplier;
            KatanaPlugin.Verbose("[Katana] Levels like " + from.APIName + " (" + gun.GetType().Name + "): max level "
                + info.MaxLevel + ", XP " + (info.CanGainXP ? "x" + info.XPGainMultilier : "off") + ".");
        }
    }
}
