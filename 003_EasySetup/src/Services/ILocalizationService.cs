using System.Globalization;

namespace EasySetup.Services;

public interface ILocalizationService
{
    void ChangeLanguage();

    void ChangeLanguage(string key);

    /// <summary>
    /// Each of these Get...Code methods maps one CultureInfo to a code string in its own format.
    /// </summary>
    string GetTwoLanguageCode(CultureInfo cultureInfo);

    string GetEULALanguageCode(CultureInfo cultureInfo);

    string GetLOT4LanguageCode(CultureInfo cultureInfo);

    bool IsLOT4Supported();

    bool CheckKCInstLanguageCode(string languageCode);

    string GetKCInstTwoLanguageCode(string kcInstLangCode);

    string GetKCInstLanguageCodeFromTwoLetterCode(string twoLetterCode);
}
