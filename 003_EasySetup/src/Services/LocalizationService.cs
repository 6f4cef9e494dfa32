/*
 * Maps the user's culture to the language codes that several setup consumers expect, and switches
 * the UI language. GetTwoLanguageCode and GetKCInstLanguageCode first reduce a CultureInfo to a
 * table key, splitting Portuguese by its Windows language name and Chinese by script. The EULA,
 * LOT4 and locale-ID lookups then index their tables with that key. ChangeLanguage applies the
 * same splitting and passes the result to WPFLocalizeExtension's culture command. IsLOT4Supported
 * stands apart: it decides from the registry region and the current UTC offset.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Globalization;

namespace EasySetup.Services;

/// <summary>
/// Service that handles localization logic
/// </summary>
public class LocalizationService : ILocalizationService
{
    /// <summary>
    /// Language code mapping for EULA
    /// </summary>
    private readonly Dictionary<string, string> _eulaLanguageCodes = new()
    {
        {"ar", "EN"},
        {"ca", "EN"},
        {"zh-Hans", "SCH"},
        {"zh-Hant", "TCH"},
        {"cs", "EN"},
        {"da", "EN"},
        {"nl", "DU"},
        {"en", "EN"},
        {"fi", "EN"},
        {"fr", "FR"},
        {"de", "DE"},
        {"el", "EN"},
        {"hu", "EN"},
        {"ja", "JA"},
        {"it", "IT"},
        {"ko", "KR"},
        {"no", "EN"},
        {"pl", "EN"},
        {"pt", "PT-BR"},
        {"pt-PT", "EN"},
        {"ro", "EN"},
        {"ru", "RU"},
        {"es", "ES"},
        {"sv", "EN"},
        {"tr", "EN"},
    };

    /// <summary>
    /// Keyed like the EULA table but with four extra languages (lt, he, th, vi); values are
    /// compared exactly wherever they are searched, so the uppercase "001F" must be given in that
    /// case.
    /// </summary>
    private readonly  Dictionary<string, string> _kcInstLanguageCodes = new()
    {
        { "ar", "0001" },
        { "ca", "0003" },
        { "zh-Hans", "00c0" },
        { "zh-Hant", "00c1" },
        { "cs", "0005" },
        { "da", "0006" },
        { "nl", "0013" },
        { "en", "0009" },
        { "fi", "000b" },
        { "fr", "000c" },
        { "de", "0007" },
        { "el", "0008" },
        { "hu", "000e" },
        { "ja", "0011" },
        { "it", "0010" },
        { "ko", "0012" },
        { "no", "0014" },
        { "pl", "0015" },
        { "pt", "0016" },
        { "pt-PT", "0816" },
        { "ro", "0018" },
        { "ru", "0019" },
        { "es", "000a" },
        { "sv", "001d" },
        { "tr", "001F" },
        { "lt", "0027" },
        { "he", "000d" },
        { "th", "001e" },
        { "vi", "002a" },
    };

    /// <summary>
    /// Language code mapping for LOT4
    /// </summary>
    private static readonly Dictionary<string, string> LOT4LanguageCodes = new()
    {
        { "ar", "English" },
        { "ca", "English" },
        { "zh-Hans", "English" },
        { "zh-Hant", "English" },
        { "cs", "Czech" },
        { "da", "Danish" },
        { "nl", "Dutch" },
        { "en", "English" },
        { "fi", "Finnish" },
        { "fr", "French" },
        { "de", "German" },
        { "el", "Greek" },
        { "hu", "Hungarian" },
        { "ja", "Japanese" },
        { "it", "Italian" },
        { "ko", "English" },
        { "no", "English" },
        { "pl", "Polish" },
        { "pt", "Brazilian_Portuguese" },
        { "pt-PT", "Portugal_Portuguese" },
        { "ro", "English" },
        { "ru", "English" },
        { "es", "Spanish" },
        { "sv", "Swedish" },
        { "tr", "English" },
    };

    /// <summary>
    /// Change the application language
    /// </summary>
    /// <param name="cultureInfo">Culture Info</param>
    public void ChangeLanguage(CultureInfo cultureInfo)
    {
        // Pick "pt-PT" based on the the locale
        if (cultureInfo.TwoLetterISOLanguageName == "pt")
        {
            // pt-PT reports PTG as its Windows language name; other Portuguese cultures, such as
            // pt-BR, fall through to "pt".
            if (cultureInfo.ThreeLetterWindowsLanguageName == "PTG")
            {
                ChangeLanguage("pt-PT");
            }
            else
            {
                ChangeLanguage("pt");
            }
        }
        else if (cultureInfo.TwoLetterISOLanguageName == "zh")
        {
            // Both the culture and its parent are checked because a region culture such as zh-CN
            // may not say Simplified itself, while its parent zh-Hans does. A zh culture that
            // names neither script makes no call, leaving the current UI language unchanged.
            if (cultureInfo.Parent.EnglishName.Contains("Simplified") || cultureInfo.EnglishName.Contains("Simplified"))
            {
                ChangeLanguage("zh-Hans");
            }
            else if (cultureInfo.Parent.EnglishName.Contains("Traditional") || cultureInfo.EnglishName.Contains("Traditional"))
            {
                ChangeLanguage("zh-Hant");
            }
        }
        else if (cultureInfo.EnglishName.Contains("Norwegian"))
        {
            // Any culture whose English name mentions Norwegian is sent as no-NB, whatever its own
            // code.
            ChangeLanguage("no-NB");
        }
        else
        {
            // Other cultures pass only their two-letter code, so fr-CA and fr-FR both become fr.
            ChangeLanguage(cultureInfo.TwoLetterISOLanguageName);
        }
    }

    /// <summary>
    /// Change the application language
    /// </summary>
    public void ChangeLanguage()
    {
        // Uses the thread's current culture as it stands at the time of the call.
        ChangeLanguage(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Change the application language
    /// </summary>
    /// <param name="key"></param>
    public void ChangeLanguage(string key)
    {
        // Set the culture through the command (also usable with Binding)
        WPFLocalizeExtension.Engine.LocalizeDictionary.Instance.SetCultureCommand.Execute(key);
    }

    /// <summary>
    /// Get the language code for the purpose of storing it in a settings file
    /// </summary>
    /// <returns></returns>
    public string GetTwoLanguageCode(CultureInfo cultureInfo)
    {
        // Normalizes a culture to a key of the shared tables. For example, pt-BR gives "pt" and
        // pt-PT gives "pt-PT", which GetEULALanguageCode turns into PT-BR and EN.
        string langCode = "";

        
        // zh is not itself a key (only zh-Hans and zh-Hant are), so Chinese cultures always reach
        // the else branch below.
        if (_eulaLanguageCodes.ContainsKey(cultureInfo.TwoLetterISOLanguageName))
        {
            if (cultureInfo.TwoLetterISOLanguageName == "pt")
            {
                if (cultureInfo.ThreeLetterWindowsLanguageName == "PTG")
                {
                    langCode = "pt-PT";
                }
                else
                {
                    langCode = "pt";
                }
            }
            else
            {
                langCode = cultureInfo.TwoLetterISOLanguageName;
            }
        }
        else
        {
            //this is the case where there's different zh language
            if (cultureInfo.TwoLetterISOLanguageName == "zh")
            {
                // A zh culture that names neither script leaves langCode empty, the only case in
                // which this method returns an empty string.
                if (cultureInfo.Parent.EnglishName.Contains("Simplified") || cultureInfo.EnglishName.Contains("Simplified"))
                {
                    langCode = "zh-Hans";
                }
                else if (cultureInfo.Parent.EnglishName.Contains("Traditional") || cultureInfo.EnglishName.Contains("Traditional"))
                {
                    langCode = "zh-Hant";
                }
            }
            else
            {
                // use en as default
                langCode = "en";
            }
        }
        
        return langCode;
    }

    /// <summary>
    /// Get the language code for the pertinent CultureInfo specified
    /// </summary>
    public string GetEULALanguageCode(CultureInfo cultureInfo)
    {
        string twoLetterLangCode = GetTwoLanguageCode(cultureInfo);
        // Languages outside the table were already turned into en, so a Hebrew culture, for
        // example, gets EN here.
        return _eulaLanguageCodes[twoLetterLangCode];
    }

    /// <summary>
    /// Get the language code to retrieve LangTransform options, environment variable and Resource.rc (PKGGeneratorEng)
    /// </summary>
    public string GetLOT4LanguageCode(CultureInfo cultureInfo)
    {
        string twoLetterLangCode = GetTwoLanguageCode(cultureInfo);
        // The LOT4 table has the same keys as the EULA table; several languages, such as ko and
        // ru, map to English.
        return LOT4LanguageCodes[twoLetterLangCode];
    }

    /// <summary>
    /// Check if LOT4 option needs to be enabled based on operating system language setting
    /// </summary>
    /// <returns></returns>
    public bool IsLOT4Supported()
    {
        // get Operating System Country Code
        RegistryKey countryKey = Registry.CurrentUser.OpenSubKey("Control Panel\\International\\Geo");
        // The Geo Name value holds a two-letter region code, matched against
        // RegionInfo.TwoLetterISORegionName; a missing value becomes empty and triggers the
        // fallback.
        string geoIDName = (string)countryKey.GetValue("Name") ?? "";

        // Lazy sequence with one RegionInfo per specific culture; it is rebuilt each time
        // FirstOrDefault enumerates it, here and in the fallback.
        var allRegion = CultureInfo.GetCultures(CultureTypes.SpecificCultures).Select(x => new RegionInfo(x.ToString()));
        var geoRegion = allRegion.FirstOrDefault(r => r.TwoLetterISORegionName == geoIDName);

        // fall back to the Nation key
        if (string.IsNullOrEmpty(geoIDName) || geoRegion == null)
        {
            // get Operating System Country Code
            geoIDName = (string)countryKey.GetValue("Nation") ?? "";

            // The fallback treats the Nation value as a numeric GeoId. When nothing matches,
            // geoRegion stays null and every ?. below sees null.
            geoRegion = allRegion.FirstOrDefault(r => r.GeoId == int.Parse(geoIDName));
        }

        // get now
        var now = System.DateTime.Now;
        var timeZone = System.TimeZoneInfo.Local;

        // Region English names as RegionInfo reports them; both Czech Republic and Czechia are
        // listed, so either spelling matches.
        string[] euArray = {
            "Austria", "Belgium", "Bulgaria", "Cyprus", "Czech Republic", "Czechia", "Denmark", "Estonia", "Finland", "France", "Germany", "Greece",
            "Hungary", "Ireland", "Italy", "Latvia", "Lithuania", "Luxembourg", "Malta", "Netherlands", "Poland", "Romania", "Slovakia", "Slovenia",
            "Spain", "Sweden", "United Kingdom"
        };
        string[] guamArray = {
            "Guam", "Northern Mariana Islands"
        };
        string[] portoRicoArray = {
            "Puerto Rico", "Virgin Islands"
        };
        // Offsets are compared as TimeSpan.ToString text, for example +1h gives "01:00:00" and -5h
        // gives "-05:00:00". Offsets such as 05:30 never match. The offset is the current one, so
        // the lists also hold the summer-time offsets (+3 in eastern Europe, +11 and +13 in
        // Australia and New Zealand).
        string[] euTimeZoneArray = new[] {
            "00:00:00", "01:00:00", "02:00:00", "03:00:00"
        };
        string[] americaArray = new[] {
            "-05:00:00", "-06:00:00", "-07:00:00", "-08:00:00", "-09:00:00", "-10:00:00"
        };
        string[] australaArray = new[] {
            "08:00:00", "09:00:00", "10:00:00", "11:00:00"
        };
        string[] cstTimeZoneArray = new[] {
            "-03:00:00", "-04:00:00", "-05:00:00", "-06:00:00", "-07:00:00", "-08:00:00"
        };

        // EU
        if (euArray.Contains(geoRegion?.EnglishName) && euTimeZoneArray.Contains(timeZone.GetUtcOffset(now).ToString()))
        {
            // Example: region Germany at the summer offset +2 gives "02:00:00", which is listed,
            // so LOT4 is enabled.
            return true;
        }
        // North America
        else if (geoRegion?.EnglishName == "United States" && americaArray.Contains(timeZone.GetUtcOffset(now).ToString()))
        {
            // United States is matched by name together with any offset from -5 to -10 hours.
            return true;
        }
        // Pacific Islands
        else if (guamArray.Contains(geoRegion?.EnglishName) && (timeZone.GetUtcOffset(now).ToString().Equals("10:00:00")))
        {
            return true;
        }
        // LAC
        else if (portoRicoArray.Contains(geoRegion?.EnglishName) && (timeZone.GetUtcOffset(now).ToString().Equals("-04:00:00")))
        {
            return true;
        }
        // Australa
        else if (geoRegion?.EnglishName == "Australia" && australaArray.Contains(timeZone.GetUtcOffset(now).ToString()))
        {
            return true;
        }
        // NZ
        else if (geoRegion?.EnglishName == "New Zealand" && (timeZone.GetUtcOffset(now).ToString() is "12:00:00" or "13:00:00"))
        {
            // New Zealand passes at its standard +12 or its summer +13 offset.
            return true;
        }
        // Canada, Mexico, Brazil
        else if (cstTimeZoneArray.Contains(timeZone.GetUtcOffset(now).ToString()))
        {
            // This branch checks only the offset, so any region at -3 to -8 hours qualifies,
            // including regions not named above. By contrast, region Japan at +9 matches no branch
            // and gives false.
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Get LocaleID for Unregister.exe
    /// </summary>
    /// <param name="cultureInfo"></param>
    /// <returns></returns>
    public int GetLocaleID(CultureInfo cultureInfo)
    {
        // Uses the same normalized key as the EULA lookup; the dictionary below is rebuilt on
        // every call.
        string twoLetterLangCode = GetTwoLanguageCode(cultureInfo);
        var LocaleDictionary = new Dictionary<string, int>()
        {
            { "ar", 0x00000001 },
            { "ca", 0x00000003 },
            { "zh-Hans", 0x000000C0 },
            { "zh-Hant", 0x000000C1 },
            { "cs", 0x00000005 },
            { "da", 0x00000006 },
            { "nl", 0x00000013 },
            { "en", 0x00000009 },
            { "fi", 0x0000000B },
            { "fr", 0x0000000C },
            { "de", 0x00000007 },
            { "el", 0x00000008 },
            { "hu", 0x0000000E },
            { "ja", 0x00000011 },
            { "it", 0x00000010 },
            { "ko", 0x00000012 },
            { "no", 0x00000014 },
            { "pl", 0x00000015 },
            { "pt", 0x00000416 }, // force to pt-BR if "pt" and "pt-PT" can't be distinguished
            { "pt-PT", 0x00000016 },
            { "ro", 0x00000018 },
            { "ru", 0x00000019 },
            { "es", 0x0000000A },
            { "sv", 0x0000001D },
            { "tr", 0x0000001F },
        };

        int localID;
        // TryGetValue sends any key without an entry, including the empty string from an
        // unresolved zh culture, to the en value.
        if (LocaleDictionary.TryGetValue(twoLetterLangCode, out localID))
        {
            return localID;
        }
        else
            return LocaleDictionary["en"];
    }

    /// <summary>
    /// Get KCInst language code
    /// </summary>
    public string GetKCInstLanguageCode(CultureInfo cultureInfo)
    {
        string langCode = "";

        // Checked against the KCInst table, which also holds lt, he, th and vi, so those languages
        // keep their own code here where GetTwoLanguageCode would give en. For example, a Hebrew
        // culture returns "000d".
        if (_kcInstLanguageCodes.ContainsKey(cultureInfo.TwoLetterISOLanguageName))
        {
            if (cultureInfo.TwoLetterISOLanguageName == "pt")
            {
                if (cultureInfo.ThreeLetterWindowsLanguageName == "PTG")
                {
                    langCode = "pt-PT";
                }
                else
                {
                    langCode = "pt";
                }
            }
            else
            {
                langCode = cultureInfo.TwoLetterISOLanguageName;
            }
        }
        else
        {
            //this is the case where there's different zh language
            if (cultureInfo.TwoLetterISOLanguageName == "zh")
            {
                if (cultureInfo.Parent.EnglishName.Contains("Simplified") || cultureInfo.EnglishName.Contains("Simplified"))
                {
                    langCode = "zh-Hans";
                }
                else if (cultureInfo.Parent.EnglishName.Contains("Traditional") || cultureInfo.EnglishName.Contains("Traditional"))
                {
                    langCode = "zh-Hant";
                }
            }
            else
            {
                // use en as default
                langCode = "en";
            }
        }

        // The indexer throws KeyNotFoundException when langCode has no entry; that happens only
        // for the empty string left by a zh culture that names neither script.
        return _kcInstLanguageCodes[langCode];
    }

    public string GetKCInstTwoLanguageCode(string kcInstLangCode)
    {
        // Reverse lookup by exact value. The codes are distinct, so at most one pair matches, and
        // no match returns the default pair, whose Key is null.
        return _kcInstLanguageCodes.FirstOrDefault(x => x.Value == kcInstLangCode).Key;
    }

    public bool CheckKCInstLanguageCode(string languageCode)
    {
        // Exact, case-sensitive value check, so "001f" is rejected while "001F" is accepted.
        return _kcInstLanguageCodes.ContainsValue(languageCode);
    }

    public string GetKCInstLanguageCodeFromTwoLetterCode(string twoLetterCode)
    {
        // Throws KeyNotFoundException for a two-letter code that is not in the table, unlike
        // GetLocaleID, which falls back to en.
        return _kcInstLanguageCodes[twoLetterCode];
    }
}
