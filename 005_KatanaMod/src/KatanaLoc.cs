using System;
using System.Collections.Generic;

namespace KatanaMod
{
    /// <summary>
    /// The mod's two text languages. Every text is written in Russian and English at its use site
    /// (Tr); this picks one from [General] TextLanguage and, on auto, from the game's language,
    /// and re-applies the registered names when either changes.
    /// </summary>
    internal static class KatanaLoc
    {
        /// <summary>The game's language index that is Russian; 0 is English (see KatanaProp.VanillaTextFits).</summary>
        private const int GameRussian = 4;

        /// <summary>Keywords a description can link, the game's elements and the enemy cores.</summary>
        internal enum Kw
        {
            Fire,
            Shock,
            Acid,
            Decay,
            Cryo,
            Core,
            Water,
        }

        /// <summary>A TextBlocks entry of the mod: its key and both texts.</summary>
        internal sealed class KeyedText
        {
            public string key;
            public string ru;
            public string en;
        }

        /// <summary>Names of the trims the colour skins roll (SkinUpgradeProperty_Trim.trimID), registered as TextBlocks.</summary>
        public static readonly List<KeyedText> SkinTrims = new List<KeyedText>
        {
            new KeyedText { key = KatanaSkinLooks.TrimGilt, ru = "Позолота", en = "Gilt" },
            new KeyedText { key = KatanaSkinLooks.TrimChrome, ru = "Хром", en = "Chrome" },
            new KeyedText { key = KatanaSkinLooks.TrimStarSilver, ru = "Звёздное серебро", en = "Star Silver" },
        };

        /// <summary>The game's language index, or -1 while the game cannot tell it.</summary>
        public static int GameLanguageIndex
        {
            get
            {
                try { return TextBlocks.LanguageIndex; }
                catch { return -1; }
            }
        }

        /// <summary>True when the mod's texts are Russian: TextLanguage ru, or auto with the game in Russian.</summary>
        public static bool Ru
        {
            get
            {
                string v = null;
                try { v = KatanaPlugin.TextLanguage?.Value?.Trim(); }
                catch { /* unbound: auto */ }
                if (string.Equals(v, "ru", StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(v, "en", StringComparison.OrdinalIgnoreCase)) return false;
                return GameLanguageIndex == GameRussian;
            }
        }

        public static string Tr(string ru, string en) => Ru ? ru : en;

        public static string Meters => Ru ? " м" : " m";
        public static string Seconds => Ru ? " с" : " s";

        /// <summary>
        /// The text as a link to the keyword, in the keyword's colour (the element colours of
        /// KatanaProp.ElementName).
        /// </summary>
        public static string Link(Kw keyword, string text)
        {
            string color;
            switch (keyword)
            {
                case Kw.Fire: color = "#FF642A"; break;
                case Kw.Shock: color = "#6BD7FF"; break;
                case Kw.Acid: color = "#91E915"; break;
                case Kw.Decay: color = "#D78FFF"; break;
                case Kw.Cryo: color = "#6B89FF"; break;
                case Kw.Water: color = "#3FA9F5"; break;
                default: color = "#FF4D4D"; break;
            }
            return "<link=\"" + keyword.ToString().ToLowerInvariant() + "\"><color=" + color + ">" + text + "</color></link>";
        }

        // The language last applied; a change of either side re-applies the texts.
        private static bool appliedRu;
        private static int appliedGameLanguage = int.MinValue;

        /// <summary>Per frame (from KatanaDashHud): re-applies the texts after a language switch.</summary>
        public static void Tick()
        {
            int game = GameLanguageIndex;
            bool ru = Ru;
            if (game == appliedGameLanguage && ru == appliedRu) return;
            // The first call only records the state: registration wrote the texts already.
            bool first = appliedGameLanguage == int.MinValue;
            appliedGameLanguage = game;
            appliedRu = ru;
            if (!first) Refresh();
        }

        /// <summary>After TextBlocks.Initialize: the game's texts were (re)loaded, so the mod's entries go back in.</summary>
        public static void OnGameTextsLoaded()
        {
            appliedGameLanguage = GameLanguageIndex;
            appliedRu = Ru;
            Refresh();
        }

        private static void Refresh()
        {
            try
            {
                KatanaRegistry.RegisterTexts();
                KatanaRegistry.RefreshGearName();
                KatanaUpgrades.RefreshTexts();
                KatanaSkins.RefreshTexts();
                KatanaPlugin.Verbose("[Katana] Texts applied in " + (appliedRu ? "Russian" : "English")
                    + " (game language " + appliedGameLanguage + ").");
            }
            catch (Exception e)
            {
                KatanaPlugin.Logger?.LogWarning("[Katana] Refreshing the texts failed: " + e.Message);
            }
        }
    }
}
