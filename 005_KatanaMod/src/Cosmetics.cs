using System;
using System.Collections.Generic;
using Pigeon.Math;
using UnityEngine;

namespace KatanaMod
{
    /// <summary>
    /// Extension points for cosmetics that ride along on the katana.
    /// </summary>
    internal static class KatanaCosmetics
    {
        // ---- event feed ----

        /// <summary>Gun = the katana's gun, Transform = rendered model root, int = live layer,
        /// uint = rendering layer mask, bool = local owner's first-person render.</summary>
        public static event Action<Gun, Transform, int, uint, bool> ModelBuilt;

        /// <summary>Gun hook Swing, with the move index.</summary>
        public static event Action<Gun, int> Swing;

        /// <summary>Gun hook Hit; point is the contact, heavy = heavy contact.</summary>
        public static event Action<Gun, Vector3, bool> Hit;

        /// <summary>Gun hook Kill, with the number of kills.</summary>
        public static event Action<Gun, int> Kill;

        // ---- raise ----

        public static void RaiseModelBuilt(Gun gun, Transform root, int layer, uint mask, bool owner)
        {
            // Every raise swallows subscriber exceptions so a failing cosmetic can never break the
            // weapon code that raised the event.
            try { ModelBuilt?.Invoke(gun, root, layer, mask, owner); } catch (Exception ex) { Log(ex); }
        }

        public static void RaiseSwing(Gun gun, int move)
        {
            try { Swing?.Invoke(gun, move); } catch (Exception ex) { Log(ex); }
        }

        public static void RaiseHit(Gun gun, Vector3 point, bool heavy)
        {
            try { Hit?.Invoke(gun, point, heavy); } catch (Exception ex) { Log(ex); }
        }

        public static void RaiseKill(Gun gun, int kills)
        {
            // A kill count of zero or less raises nothing, so subscribers only ever see positive
            // counts.
            if (kills <= 0) return;
            try { Kill?.Invoke(gun, kills); } catch (Exception ex) { Log(ex); }
        }

        // ---- query ----

        /// <summary>The rendered visual root a modifier attached under, or null
        /// (see KatanaBehaviour.ModelRoot).</summary>
        public static Transform GetModelRoot(Gun gun)
        {
            try
            {
                // Any exception during the lookup is turned into null, so callers only need to
                // handle the null case.
                return gun != null && KatanaBehaviour.TryGet(gun, out KatanaBehaviour kb)
                    ? kb.ModelRoot : null;
            }
            catch { return null; }
        }

        private static bool logged;
        private static void Log(Exception ex)
        {
            // Only the first failure across all hooks is written to the log; every later one is
            // dropped silently, so a subscriber that throws every frame cannot flood the log.
            if (logged) return;
            logged = true;
            KatanaPlugin.Logger?.LogError(string.Format("[Katana] cosmetic hook failed (logged once): {0}", ex));
        }
    }

    /// <summary>Definition of one katana cosmetic.</summary>
    internal sealed class KatanaCosmeticDef
    {
        public int id;
        public string nameRu;
        public string nameEn;
        public Rarity rarity;
        public SkinType type;
        public Func<UpgradeProperty[]> properties;
        /// <summary>128x128 preview art.</summary>
        public Func<Texture2D> icon;
        /// <summary>
        /// Read each time it is used, so the shown name follows the current language rather than
        /// the one active when the definition was built.
        /// </summary>
        public string name { get { return KatanaLoc.Ru ? nameRu : nameEn; } }
    }

    /// <summary>
    /// Per-weapon slash look: colours, tint, ink, width, lifetime and shaping values
    /// that effects can read for the gun they belong to.
    /// </summary>
    internal sealed class KatanaSlashTheme
    {
        public string name;

        /// <summary>Core colours.  null = keep the built-in look.</summary>
        public Gradient core;

        /// <summary>Tint colours.  null = no tint.</summary>
        public Gradient tint;

        /// <summary>Ink colour.  Default near-black violet.</summary>
        public Color ink = new Color(0.05f, 0.04f, 0.09f, 1f);

        /// <summary>Width multiplier.  1 = default.</summary>
        public float width = 1f;

        /// <summary>Lifetime multiplier.  1 = default.</summary>
        public float linger = 1f;

        /// <summary>Hue scroll (0 = flat).</summary>
        public float hueScroll;

        /// <summary>Brightness flicker (0 = static).</summary>
        public float flicker;

        /// <summary>Blade shimmer (0 = none).</summary>
        public float shimmer;

        // ---- flash / wave colours ----

        public Color flashCore = Color.white;

        public Color flashTint = Color.white;

        public Color flashInk = new Color(0.05f, 0.04f, 0.09f, 1f);

        public Color waveCore = Color.white;

        public Color waveGlow = new Color(0.3f, 1f, 0.8f, 1f);
    }

    /// <summary>Per-<see cref="Gun"/> slash theme registry (see
    /// <see cref="KatanaSlashTheme"/>).</summary>
    internal static class KatanaSlashThemes
    {
        private static readonly Dictionary<Gun, KatanaSlashTheme> themes = new Dictionary<Gun, KatanaSlashTheme>();

        public static void Set(Gun gun, KatanaSlashTheme theme)
        {
            // ReferenceEquals skips Unity's overloaded null check, so a destroyed gun can still be
            // used as a key here, while a truly null reference is ignored.
            if (ReferenceEquals(gun, null)) return;
            // Passing a null theme removes the entry whatever theme is stored, unlike Clear, which
            // checks that the stored theme matches.
            if (theme == null) themes.Remove(gun);
            else themes[gun] = theme;
        }

        /// <summary>Remove only if <paramref name="theme"/> is still the one set (or it's null),
        /// so a late unassign can't yank another weapon slot's theme off a shared gun.</summary>
        public static void Clear(Gun gun, KatanaSlashTheme theme)
        {
            if (ReferenceEquals(gun, null)) return;
            if (themes.TryGetValue(gun, out KatanaSlashTheme cur)
                && (theme == null || ReferenceEquals(cur, theme)))
                themes.Remove(gun);
        }

        public static KatanaSlashTheme Get(Gun gun)
        {
            // This uses Unity's null check, so a destroyed gun returns null even if its entry is
            // still in the dictionary.
            return gun != null && themes.TryGetValue(gun, out KatanaSlashTheme t) ? t : null;
        }

        /// <summary>Theme of the locally wielded katana's gun, or null.</summary>
        public static KatanaSlashTheme Local
        {
            get
            {
                KatanaBehaviour kb = KatanaBehaviour.LocalActive;
                // Null when no katana is being wielded locally.
                return kb != null ? Get(kb.Gun) : null;
            }
        }
    }
}
