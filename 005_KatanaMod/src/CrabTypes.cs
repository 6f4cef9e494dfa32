using UnityEngine;

namespace KatanaMod
{
    /// <summary>
    /// The eight crab charms, in cosmetic id order: (int)kind is the offset from
    /// KatanaCrabs.FirstId and the index KatanaCrabIcons paints.
    /// </summary>
    internal enum CrabKind
    {
        Basic,
        River,
        Hermit,
        Paper,
        Lantern,
        Ronin,
        Golden,
        Ghost,
    }

    /// <summary>
    /// Picture painted into a slot's texture by CrabPatterns; None keeps the plain colour.
    /// </summary>
    internal enum CrabPattern
    {
        None,
        Saddle,
        Engrave,
        InkStripes,
        LanternPaper,
        Mist,
        Mottle,
        Starry,
        Straw,
        Washi,
    }

    /// <summary>
    /// Material slot of a crab face.  The 13 values index CrabDesign.palette and Geo.T.
    /// </summary>
    internal enum Slot
    {
        Main,
        Accent,
        ExA,        // ExA..ExD: the extras of one kind (shell, lantern, hat ...)
        ExB,
        ExC,
        ExD,
        White,
        Dark,
        Tip,
        Shell,
        Glow,
        Glow2,
        Blush,
    }

    /// <summary>
    /// One palette entry.  A struct, so an unset entry of the palette array reads as used false.
    /// color2 / color3 with zero alpha count as unset; CrabPatterns derives them from color.
    /// </summary>
    internal struct SlotDef
    {
        public bool used;
        public Color color;
        public Color color2;
        public Color color3;
        public Color emission;
        public float spectral;
        public float smooth;
        public CrabPattern pattern;
    }

    /// <summary>
    /// A glow quad hung on a named part, at pos in that part's own space.  flicker 0 is a steady
    /// glow.
    /// </summary>
    internal sealed class CrabHalo
    {
        public string part;
        public Vector3 pos;
        public float size;
        public Color color;
        public float flicker;
    }
}
