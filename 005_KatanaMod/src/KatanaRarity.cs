namespace KatanaMod
{
    /// <summary>
    /// The colour-skin tiers whose icons KatanaSkinIcons decorates: from Experimental on the icon
    /// gets the glow of KatanaSkinLook.iconGlow, from Masterpiece on also the sparkles in the
    /// look's sparkle colours. The looks' rarities are the game's skin rarities
    /// (KatanaSkinLooks), so the tiers are two of them.
    /// </summary>
    internal static class KatanaRarity
    {
        public const Rarity Experimental = Rarity.RARE;
        public const Rarity Masterpiece = Rarity.LEGENDARY;
    }
}
