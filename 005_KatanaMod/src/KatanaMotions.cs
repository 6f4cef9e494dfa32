/*
 * Keeps a per-gun record of which katana inspect motion is equipped, along with each motion's
 * names, rarities, timed sound cues, generated icons and two config switches.
 * KatanaMotionSkin.Apply stores its style through Set, Remove drops it through Clear, and StyleOf
 * reads it back, with -1 meaning none. Defs builds one cosmetic definition per style, and each
 * definition creates its skin property and icon only when asked. The config entries are bound
 * lazily on the first read of EquipFlourish or Sounds, and icons are cached per style in a static
 * array.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace KatanaMod
{
    /// <summary>
    /// The inspect motion cosmetics of the katana: eight of them, two per rarity from common to legendary.
    /// Each one is a skin property on the gun (<see cref="KatanaMotionSkin"/>) that records its style here.
    /// Names, timed sound cues, icons and the motion settings live here too.
    /// </summary>
    internal static class KatanaMotions
    {
        /// <summary>
        /// Defs gives style i the id FirstId + i, so style 3 gets 940434 and the eight ids run
        /// through FirstId + 7.
        /// </summary>
        public const int FirstId = 940431;
        public const int Count = 8;

        /// <summary>
        /// Set both after a successful bind and after a failed one, so Bind never retries after an
        /// exception.
        /// </summary>
        private static bool bound;
        private static ConfigEntry<bool> cFlourish, cSounds;

        /// <summary>
        /// Playback speed of the equip flourish.
        /// </summary>
        public const float FlourishSpeed = 1.25f;

        /// <summary>
        /// An out-of-range style returns "?" instead of throwing; KatanaLoc.Ru picks which name
        /// array is used.
        /// </summary>
        public static string NameOf(int style)
        {
            if (style < 0 || style >= Count) return "?";
            return KatanaLoc.Ru ? Names[style] : NamesEn[style];
        }
        /// <summary>
        /// Names, NamesEn and Rarities are indexed in parallel by style, and each must hold Count
        /// entries because Defs reads indexes 0 to Count-1.
        /// </summary>
        private static readonly string[] Names =
            { "Осмотр клинка", "Вращение рукояти", "Тибури", "Протирка клинка",
              "Восьмёрка", "Ното", "Иайдо: вспышка", "Жонглёр" };
        private static readonly string[] NamesEn =
            { "Blade Inspection", "Hilt Spin", "Chiburi", "Blade Wipe",
              "Figure Eight", "Noto", "Iaido: Flash", "Juggler" };
        private static readonly Rarity[] Rarities =
            { Rarity.Common, Rarity.Common, Rarity.Rare, Rarity.Rare,
              Rarity.Epic, Rarity.Epic, Rarity.Legendary, Rarity.Legendary };

        /// <summary>
        /// The equipped motion style of each gun.
        /// </summary>
        private static readonly Dictionary<Gun, int> styles = new Dictionary<Gun, int>();
        /// <summary>
        /// A reusable buffer for Purge, since keys cannot be removed from the dictionary while it
        /// is being enumerated.
        /// </summary>
        private static readonly List<Gun> purge = new List<Gun>();

        /// <summary>
        /// Purge runs before the insert, and the style is clamped, so 9 is stored as 7 and -2 as 0.
        /// </summary>
        internal static void Set(Gun gun, int style)
        {
            if (gun == null) return;
            Purge();
            styles[gun] = Mathf.Clamp(style, 0, Count - 1);
        }
        /// <summary>
        /// Removing an older motion skin after a newer one has been applied leaves the newer style
        /// in place, because the stored value no longer matches.
        /// </summary>
        internal static void Clear(Gun gun, int style)
        {
            if (gun == null) return;
            int cur;
            // Only if it is still this style.
            if (styles.TryGetValue(gun, out cur) && cur == style) styles.Remove(gun);
        }
        /// <summary>
        /// Returns -1 for a null gun or a gun with no recorded style.
        /// </summary>
        internal static int StyleOf(Gun gun)
        {
            if (gun == null) return -1;
            int s;
            return styles.TryGetValue(gun, out s) ? s : -1;
        }
        /// <summary>
        /// Once the table has grown, destroyed guns (which read <c>null</c>) are swept out.
        /// </summary>
        private static void Purge()
        {
            // Tables with fewer than 16 entries are not swept; destroyed Unity objects compare
            // equal to null, but the dictionary still holds their references until this removes
            // them.
            if (styles.Count < 16) return;
            purge.Clear();
            foreach (KeyValuePair<Gun, int> e in styles)
                if (e.Key == null) purge.Add(e.Key);
            foreach (Gun gun in purge) styles.Remove(gun);
        }

        // --- timed whooshes --------------------------------------------------------------------------
        internal struct CueAt
        {
            /// <summary>
            /// t is the point in the motion's progress, from 0 to 1, at which the cue fires; the
            /// iaido cue fires at 0.405, for example.
            /// </summary>
            public float t; public Cue cue;
            public CueAt(float t, Cue cue) { this.t = t; this.cue = cue; }
        }
        internal enum Cue { Whoosh, Click, Glint, Drops, Catch, Sparkle, Tap, Saya, Breath, Iaido, Clack }

        // Per-motion cues in progress terms (0..1 of the motion).
        private static readonly CueAt[][] cues = new[]
        {
            // 0 inspection
            new[]{ new CueAt(0.27f, Cue.Glint), new CueAt(0.6f, Cue.Glint), new CueAt(0.75f, Cue.Whoosh) },
            // 1 hilt spin
            new[]{ new CueAt(0.3f, Cue.Whoosh), new CueAt(0.52f, Cue.Whoosh), new CueAt(0.76f, Cue.Catch) },
            // 2 chiburi: a swing and a flick of blood
            new[]{ new CueAt(0.24f, Cue.Whoosh), new CueAt(0.3f, Cue.Drops) },
            // 3 blade wipe
            new[]{ new CueAt(0.46f, Cue.Glint), new CueAt(0.76f, Cue.Glint) },
            // 4 figure eight
            new[]{ new CueAt(0.12f, Cue.Whoosh), new CueAt(0.27f, Cue.Whoosh), new CueAt(0.39f, Cue.Whoosh),
                   new CueAt(0.51f, Cue.Whoosh), new CueAt(0.61f, Cue.Tap), new CueAt(0.71f, Cue.Glint) },
            // 5 noto
            new[]{ new CueAt(0.18f, Cue.Saya), new CueAt(0.47f, Cue.Click), new CueAt(0.78f, Cue.Whoosh) },
            // 6 iaido
            new[]{ new CueAt(0.06f, Cue.Saya), new CueAt(0.14f, Cue.Click), new CueAt(0.16f, Cue.Breath),
                   new CueAt(0.405f, Cue.Iaido), new CueAt(0.88f, Cue.Clack) },
            // 7 juggler
            new[]{ new CueAt(0.2f, Cue.Whoosh), new CueAt(0.34f, Cue.Catch), new CueAt(0.5f, Cue.Whoosh),
                   new CueAt(0.64f, Cue.Catch), new CueAt(0.76f, Cue.Whoosh), new CueAt(0.94f, Cue.Sparkle) },
        };

        /// <summary>
        /// Out-of-range styles get an empty array, so callers can loop without checking. The
        /// returned array is the shared table row itself, not a copy.
        /// </summary>
        internal static CueAt[] CuesOf(int style)
        {
            if (style < 0 || style >= cues.Length) return Array.Empty<CueAt>();
            return cues[style];
        }

        // --- settings and bind ------------------------------------------------------------------------
        private static void Bind()
        {
            if (bound) return;
            try
            {
                // When the plugin or its config is not available yet, this returns without setting
                // bound, so a later call tries again.
                ConfigFile c = KatanaPlugin.Instance != null ? KatanaPlugin.Instance.Config : null;
                if (c == null) return;
                bound = true;
                cFlourish = c.Bind<bool>("Motions", "EquipFlourish", false,
                    "Play the equipped inspect motion (katana Motion cosmetic) right after drawing the katana, a little faster.");
                cSounds = c.Bind<bool>("Motions", "Sounds", true, "Whooshes and the sheath click of the inspect motions.");
            }
            catch (Exception e)
            {
                // After a failure the entries may stay null, and the properties below then fall
                // back to their defaults.
                bound = true;
                KatanaPlugin.Logger?.LogWarning("[Katana] [Motions] config bind failed: " + e.Message);
            }
        }
        /// <summary>
        /// Unbound or failing reads give false for EquipFlourish and true for Sounds, matching the
        /// defaults passed to Bind.
        /// </summary>
        public static bool EquipFlourish { get { Bind(); try { return cFlourish != null && cFlourish.Value; } catch { return false; } } }
        public static bool Sounds        { get { Bind(); try { return cSounds == null || cSounds.Value; } catch { return true; } } }

        public static KatanaCosmeticDef[] Defs()
        {
            KatanaCosmeticDef[] list = new KatanaCosmeticDef[Count];
            for (int i = 0; i < Count; i++)
            {
                // Each lambda captures its own copy of style. Capturing the shared for-loop
                // variable i would make every icon and property see 8 once the loop ended.
                int style = i;
                list[i] = new KatanaCosmeticDef
                {
                    id = FirstId + i, nameRu = Names[i], nameEn = NamesEn[i], rarity = Rarities[i],
                    type = SkinType.Motion, properties = () => new UpgradeProperty[]
                    {
                        new KatanaMotionSkin { style = style }
                    },
                    icon = () => Icon(style)
                };
            }
            return list;
        }

        // --- icons ---
        private static Texture2D[] icons;
        public static Texture2D Icon(int style)
        {
            // A failed paint leaves the slot null, so the next call tries to paint the icon again.
            style = Mathf.Clamp(style, 0, Count - 1);
            if (icons == null) icons = new Texture2D[Count];
            if (icons[style] != null) return icons[style];
            try
            {
                const int S = 128;
                // SetPixels needs S*S colours, so Paint must return 16384 entries for a 128 by 128
                // icon.
                Color[] px = MotionArt.Paint(style, S);
                Texture2D t = new Texture2D(S, S, TextureFormat.RGBA32, false)
                { name = $"katana_motion_icon_{FirstId + style}", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.DontUnloadUnusedAsset };
                // Uploads the pixels without generating mipmaps and keeps the texture readable.
                t.SetPixels(px); t.Apply(false, false);
                icons[style] = t;
            }
            catch (Exception e) { KatanaPlugin.Logger?.LogError($"[Katana] motion icon {style} failed: {e}"); }
            return icons[style];   // may stay null -> the base icon
        }

        // --- fail-safe (once) ---
        private static bool loggedError;
        /// <summary>
        /// One flag covers both apply and remove, so only the first failure of either kind is
        /// logged and all later ones are silent.
        /// </summary>
        internal static void LogError(string where, Exception ex)
        {
            if (loggedError) return; loggedError = true;
            KatanaPlugin.Logger?.LogError($"[Katana] motion {where} failed (logged once): {ex}");
        }
    }

    /// <summary>
    /// The motion skin property: applying it records the style on the gun (<see cref="KatanaMotions.Set"/>),
    /// removing it clears that style again (<see cref="KatanaMotions.Clear"/>).
    /// </summary>
    internal sealed class KatanaMotionSkin : SkinUpgradeProperty
    {
        /// <summary>
        /// Filled in by Defs with the index of the motion this skin represents.
        /// </summary>
        public int style;
        public override float Chance { get { return 1f; } }
        /// <summary>
        /// Both chance members return 1 whatever the random state or gear.
        /// </summary>
        public override float GetPropertyChance(Pigeon.Math.Random rand, IUpgradable gear) { return 1f; }

        public override void Apply(IUpgradable gear, Upgrade upgrade, int seed, ref Pigeon.Math.Random rand,
            Pigeon.Movement.Player owner, ref bool modifiedSkin, List<SkinOverrideMaterial> overrideMaterials)
        {
            // A call that passes override materials records nothing; only a call with null
            // overrideMaterials stores the style.
            if (overrideMaterials != null) return;
            try { if (gear is Gun g) KatanaMotions.Set(g, style); }
            catch (Exception e) { KatanaMotions.LogError("apply", e); }
        }
        public override void Remove(IUpgradable gear, IUpgradable prefab, Upgrade upgrade, int seed,
            ref Pigeon.Math.Random rand, Pigeon.Movement.Player owner)
        {
            // Passing this skin's own style lets Clear keep any newer style that has replaced it.
            try { if (gear is Gun g) KatanaMotions.Clear(g, style); }
            catch (Exception e) { KatanaMotions.LogError("remove", e); }
        }
    }
}
