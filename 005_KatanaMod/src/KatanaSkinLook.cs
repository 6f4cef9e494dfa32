using System;
using System.Collections.Generic;
using UnityEngine;

namespace KatanaMod
{
    // =====================================================================
    // Облик катаны: рецепты клинка, рукояти и фурнитуры, эффекты, варианты.
    // KatanaSkinLooks заполняет их; KatanaSkinPaint рисует из них текстуры,
    // KatanaSkinFx оживляет эффекты.
    // =====================================================================

    /// <summary>Surface worked into a metal part (habaki, menuki, tsuba plate).</summary>
    internal enum MetalFinish
    {
        Polished,
        Hammered,   // tsuchime: soft round dents
        Nanako,     // fish-roe: a fine grid of raised dots
        Sand,       // fine matte grain
        WaveLines,  // engraved parallel waves
        Vine,       // engraved scrolling vine
    }

    /// <summary>How the accent colour runs through the cord wrap.</summary>
    internal enum ItoPattern
    {
        Plain,          // accent only as a faint sheen on the lit half
        EdgeStripe,     // accent along both edges of each cord
        CenterStripe,   // accent down the middle of each cord
        TwoTone,        // one diagonal in ito, the other in the accent
    }

    /// <summary>Shape of the temper line.</summary>
    internal enum HamonStyle
    {
        Suguha,     // straight
        Notare,     // slow waves
        Gunome,     // regular round bumps
        Midare,     // irregular
        Choji,      // clove buds
    }

    /// <summary>Grain of the steel between the ridge and the hamon.</summary>
    internal enum HadaStyle
    {
        None,
        Itame,      // wood-plank grain
        Masame,     // straight lengthwise grain
        Mokume,     // burl rings
        Damascus,   // bold folded bands in hadaDark / hadaLight
    }

    /// <summary>Picture on the tsuba plate, in the inlay colour.</summary>
    internal enum TsubaMotif
    {
        None,
        Sakura,
        Seigaiha,
        Circuit,
        Clouds,
        Stars,
    }

    /// <summary>Carving on the blade's flat.</summary>
    internal enum Horimono
    {
        None,
        Bohi,           // a groove along the flat
        Circuit,        // traces in horiInlay
        Waves,          // waves in horiInlay
        Constellation,  // stars joined by lines in horiInlay
    }

    /// <summary>Where the blade glows.</summary>
    internal enum GlowStyle
    {
        None,
        Edge,
        HamonLine,
    }

    /// <summary>Something drawn over the whole blade on top of the steel.</summary>
    internal enum BladeSpecial
    {
        None,
        NeonHamon,  // the hamon line in the accent colour
        Aurora,     // drifting bands from accent to accent2 over the flat
        Starfield,  // stars in accent / accent2 over the flat
    }

    internal sealed class BladeRecipe
    {
        public Color steel, shinogi, mune, yakiba, nioi;
        /// <summary>Edge polish; zero alpha = yakiba lifted toward white.</summary>
        public Color polish;
        public HamonStyle hamon;
        /// <summary>Hamon centre across the section (0 = back, 1 = edge) and its swing.</summary>
        public float hamonBase = 0.66f, hamonAmp;
        public int seed;
        /// <summary>Bright crystals along the hamon and streaks toward the edge, 0..1.</summary>
        public float nie, ashi;
        public HadaStyle hada;
        public float hadaStrength;
        /// <summary>Damascus band colours; zero alpha = steel darkened / lightened.</summary>
        public Color hadaDark, hadaLight;
        public Horimono hori;
        public Color horiInlay;
        public BladeSpecial special;
        public Color accent, accent2;
    }

    internal sealed class HandleRecipe
    {
        public Color ito, itoAccent;
        public ItoPattern pattern;
        /// <summary>The accent is metal thread: glossy and part of the trim mask.</summary>
        public bool accentIsMetal;
        public Color same, sameNodule;
        public float sameGloss = 0.3f;
        public bool sameSparkle;
    }

    internal sealed class FittingsRecipe
    {
        public Color metal;
        public MetalFinish finish;
        public Color plate;
        public MetalFinish plateFinish;
        public Color rim, seppa;
        public TsubaMotif motif;
        public Color inlay;
        public Color patina;
        public float patinaAmount;
        /// <summary>The metal counts as trim, so trim upgrades recolour it.</summary>
        public bool metalIsTrim = true;
    }

    /// <summary>Live effects of a look; the defaults are "none".</summary>
    internal sealed class SkinFxSpec
    {
        public GlowStyle glow;
        public Color glowColor;
        public float glowIntensity;
        /// <summary>Glow breathing: period in seconds (0 = steady) and depth 0..1.</summary>
        public float pulsePeriod, pulseDepth;
        public bool auroraColors, auroraBand;
        public float hueCycleAmplitude, hueCyclePeriod;
        public int sparkles;
        public Color sparkleColor, sparkleColor2;
        public float sparkleSpeed;
        /// <summary>A light band running down the blade; every sheenPeriod s (0 = never) and/or on a swing.</summary>
        public bool sheen, sheenOnSwing;
        public float sheenPeriod;
        public Color sheenColor;
        public int motes;
        public Color moteColor, moteColor2;
        public int swingBurst, killBurst;
        public bool trail, reactsToKills;
    }

    internal sealed class SkinVariant
    {
        /// <summary>Relative weight of the roll.</summary>
        public float weight = 1f;
        /// <summary>Hue shift (turns) of the accents.</summary>
        public float hue;
        /// <summary>Spectral amount for the blade material.</summary>
        public float spectral;
        public string suffix, suffixEn;
    }

    internal sealed class KatanaSkinLook
    {
        public int id;
        public string name, nameEn;
        public Rarity rarity;
        public BladeRecipe blade;
        public HandleRecipe handle;
        public FittingsRecipe fittings;
        public SkinFxSpec fx = new SkinFxSpec();
        /// <summary>Glow behind the icon; zero alpha = none.</summary>
        public Color iconGlow;
        /// <summary>A variant's hue shift also turns the accent colours (so each variant paints its own textures).</summary>
        public bool hueShiftsAccents;
        public Func<IEnumerable<UpgradeProperty>> modifiers;
        /// <summary>null or empty = one base variant.</summary>
        public SkinVariant[] variants;

        private static readonly SkinVariant Base = new SkinVariant();
        private static readonly Color Grey = new Color(0.5f, 0.5f, 0.5f, 1f);

        public int VariantCount => variants != null && variants.Length > 0 ? variants.Length : 1;

        /// <summary>The variant at index i; out-of-range indices give the first one.</summary>
        public SkinVariant Variant(int i)
        {
            if (variants == null || variants.Length == 0) return Base;
            return variants[i >= 0 && i < variants.Length ? i : 0];
        }

        /// <summary>The variant a 0..1 roll lands on, walking the weights in order.</summary>
        public int PickVariant(float roll)
        {
            int n = VariantCount;
            if (n == 1) return 0;
            float total = TotalWeight();
            if (!(total > 0f)) return 0;
            float at = Mathf.Clamp01(roll) * total;
            for (int i = 0; i < n; i++)
            {
                at -= Mathf.Max(0f, variants[i].weight);
                if (at < 0f) return i;
            }
            // A roll of exactly 1 lands on the last variant with weight.
            for (int i = n - 1; i > 0; i--)
                if (variants[i].weight > 0f) return i;
            return 0;
        }

        /// <summary>The share of rolls that land on variant v.</summary>
        public float VariantProbability(int v)
        {
            if (VariantCount == 1) return 1f;
            float total = TotalWeight();
            return total > 0f ? Mathf.Max(0f, Variant(v).weight) / total : 0f;
        }

        private float TotalWeight()
        {
            float t = 0f;
            foreach (var v in variants) t += Mathf.Max(0f, v.weight);
            return t;
        }

        /// <summary>True when the look has effects to run on the live model.</summary>
        public bool Animated
        {
            get
            {
                var f = fx;
                return f != null && (f.glow != GlowStyle.None || f.sheen || f.motes > 0 || f.sparkles > 0
                    || f.swingBurst > 0 || f.killBurst > 0 || f.trail || f.auroraBand || f.hueCycleAmplitude > 0f);
            }
        }

        /// <summary>The part's dominant colour, for its toon shadow.</summary>
        public Color BaseColor(KatanaVisual.Part part)
        {
            switch (part)
            {
                case KatanaVisual.Part.Blade: return blade != null ? blade.steel : Grey;
                case KatanaVisual.Part.Handle: return handle != null ? handle.ito : Grey;
                default: return fittings != null ? fittings.metal : Grey;
            }
        }
    }
}
