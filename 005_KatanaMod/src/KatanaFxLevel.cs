using System;
using BepInEx.Configuration;
using UnityEngine;

namespace KatanaMod
{
    // Cosmetics.EffectsLevel (full / reduced / minimal, read at use) scales the cosmetic effects, and the flairs
    // are scaled on top by Cosmetics.FlairEffects (a 0..1 gain).
    internal static class KatanaFxLevel
    {
        public const int Full = 0, Reduced = 1, Minimal = 2;
        private const float FlairBase = 0.3f;
        private static ConfigEntry<string> levelCfg;
        private static ConfigEntry<float> flairCfg;
        /// <summary>
        /// These defaults match the config defaults, so reads before binding behave as "reduced"
        /// with the default flair amount.
        /// </summary>
        private static int level = Reduced;
        private static float flair = FlairBase;
        private static bool bound;
        private static int version;

        // Bumps whenever either value changes, so callers can cache the derived effect parameters and re-derive
        // them only when this differs.
        public static int Version { get { Bind(); return version; } }
        public static int Level { get { Bind(); return level; } }

        // How much of the flair particle budget applies, 0..1: minimal = 0, reduced = the configured value,
        // full = the configured value relative to FlairBase (clamped to 1).
        public static float FlairDensity
        {
            // Under full, a flair of 0.15 gives 0.5, and 0.6 gives 2, which is clamped to 1.
            // Reduced passes the configured value straight through.
            get { Bind(); return level == Minimal ? 0f : level == Full ? Mathf.Clamp01(flair / FlairBase) : flair; }
        }

        // Multiplier applied on top of each effect's built-in emission rate (fp = first-person eye view).
        public static float ParticleMul(bool fp)
        {
            Bind();
            switch (level)
            {
                case Full: return 1f;
                case Minimal: return 0f;
                default: return fp ? 0.5f : 0.75f;
            }
        }

        // Multiplier applied on top of each effect's baseline glow intensity.
        public static float GlowMul(bool fp)
        {
            Bind();
            switch (level)
            {
                case Full: return 1f;
                case Minimal: return 0.45f;
                default: return fp ? 0.75f : 0.9f;
            }
        }

        // Multiplier applied on top of the skin pulse depth.
        public static float PulseMul(bool fp)
        {
            Bind();
            switch (level)
            {
                case Full: return 1f;
                case Minimal: return 0.25f;
                default: return fp ? 0.6f : 0.8f;
            }
        }

        internal static void Bind()
        {
            // Retried on every read until the plugin's config exists; after that, or after an
            // exception, it never binds again.
            if (bound) return;
            try
            {
                var cfg = KatanaPlugin.Instance != null ? KatanaPlugin.Instance.Config : null;
                // bound stays false here, so the next read tries again.
                if (cfg == null) return; // plugin not awake yet; retry on the next read
                bound = true;
                levelCfg = cfg.Bind("Cosmetics", "EffectsLevel", "reduced",
                    new ConfigDescription(
                        "Katana cosmetic effects (skins, flairs, crabs): full = everything; reduced = fewer particles, softer glow, "
                        + "no crab lantern light in first person; minimal = no particles, bursts, trails or lights, only a faint blade glow "
                        + "(crab models and the coloured strike line stay). Applied live.",
                        new AcceptableValueList<string>("full", "reduced", "minimal")));
                flairCfg = cfg.Bind("Cosmetics", "FlairEffects", FlairBase,
                    "Amount of katana flair hit / kill / swing particles, 0..1, on top of EffectsLevel (reduced: 0.3 = default; full: 0.3 = " +
                    "the old full amount; minimal: no bursts). 0 = no bursts (the blade glow and the coloured strike line stay).");
                // Reads the stored values once, because SettingChanged only fires for later edits.
                Read();
                // Version is bumped after Read, so a caller that sees the new version also sees
                // the new values.
                levelCfg.SettingChanged += (s, e) => { Read(); version++; };
                flairCfg.SettingChanged += (s, e) => { Read(); version++; };
            }
            catch (Exception e) { bound = true; KatanaPlugin.Logger?.LogWarning("[Katana] Cosmetics EffectsLevel config failed: " + e.Message); }
        }

        private static void Read()
        {
            var s = levelCfg != null && levelCfg.Value != null ? levelCfg.Value.Trim().ToLowerInvariant() : "reduced";
            // The check is case and space insensitive. "min" and "off" also mean minimal, and any
            // other text falls back to reduced.
            level = s == "full" ? Full : (s == "minimal" || s == "min" || s == "off") ? Minimal : Reduced;
            var f = flairCfg != null ? flairCfg.Value : FlairBase;
            // A NaN flair falls back to FlairBase. Any other value is clamped to 0..1.
            flair = float.IsNaN(f) ? FlairBase : Mathf.Clamp01(f);
        }
    }
}
