using System.Globalization;
using System.Threading;
using DriverDistributor.Localization;

namespace DriverDistributor.Common.Services
{
    /// <summary>
    /// Picks the strings' language from the culture of this PC, with the same Portuguese, Chinese
    /// and Norwegian choices as EasySetup's LocalizationService.
    /// </summary>
    public class LocalizationService : ILocalizationService
    {
        public void SetLanguageCurrentCulture()
        {
            var cultureInfo = CultureInfo.CurrentCulture;

            if (cultureInfo.TwoLetterISOLanguageName == "pt")
            {
                // Windows reports PTG for European Portuguese; every other "pt" is Brazilian.
                SetLanguage(cultureInfo.ThreeLetterWindowsLanguageName == "PTG" ? "pt-PT" : "pt");
            }
            else if (cultureInfo.TwoLetterISOLanguageName == "zh")
            {
                if (cultureInfo.Parent.EnglishName.Contains("Simplified") || cultureInfo.EnglishName.Contains("Simplified"))
                {
                    SetLanguage("zh-Hans");
                }
                else if (cultureInfo.Parent.EnglishName.Contains("Traditional") || cultureInfo.EnglishName.Contains("Traditional"))
                {
                    SetLanguage("zh-Hant");
                }
            }
            else if (cultureInfo.EnglishName.Contains("Norwegian"))
            {
                SetLanguage("nb-NO");
            }
            else
            {
                SetLanguage(cultureInfo.TwoLetterISOLanguageName);
            }
        }

        /// <summary>
        /// Strings without a translation for the culture fall back to the English resources.
        /// </summary>
        private void SetLanguage(string key)
        {
            var culture = CultureInfo.GetCultureInfo(key);
            Resource.Culture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
    }
}
