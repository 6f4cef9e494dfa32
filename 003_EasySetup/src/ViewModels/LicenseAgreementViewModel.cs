using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using EasySetup.Localization;
using EasySetup.Messages;
using EasySetup.Services;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace EasySetup.ViewModels;

public partial class LicenseAgreementViewModel : ObservableRecipient
{
    private readonly INavigationService _navigationService;
    private readonly ILocalizationService _localizationService;

    // We need to hold two licenses at the same time, The EULA license and the LOT4 license.
    // We use the EULA language selection for all 
    private static IList<string> licensePathList;

    [ObservableProperty]
    private string? _licenseFilePath;

    [ObservableProperty]
    private string? _richTextBoxContentFlow;

    private string? _selectedLanguageValue;

    // UI > Specifies language codes for each language supporting localization.
    public IReadOnlyDictionary<string, string> LanguageLists { get; } = new Dictionary<string, string>()
    {
        { Resource.LANG_ARABIC, "ar" },
        { Resource.LANG_CATALAN, "ca" },
        { Resource.LANG_CHINESE_SIMPLIFIED, "zh-Hans" },
        { Resource.LANG_CHINESE_TRADITIONAL, "zh-Hant" },
        { Resource.LANG_CZECH, "cs" },
        { Resource.LANG_DANISH, "da" },
        { Resource.LANG_DUTCH, "nl" },
        { Resource.LANG_ENGLISH, "en" },
        { Resource.LANG_FINNISH, "fi" },
        { Resource.LANG_FRENCH, "fr" },
        { Resource.LANG_GERMAN, "de" },
        { Resource.LANG_GREEK, "el" },
        { Resource.LANG_HEBREW, "he" },
        { Resource.LANG_HUNGARIAN, "hu" },
        { Resource.LANG_ITALIAN, "it" },
        { Resource.LANG_JAPANESE, "ja" },
        { Resource.LANG_KOREAN, "ko" },
        { Resource.LANG_NORWEGIAN, "no-NB" },
        { Resource.LANG_POLISH, "pl" },
        { Resource.LANG_PORTUGUESE_BRAZIL, "pt" },
		{ Resource.LANG_PORTUGUESE_PORTUGAL, "pt-PT" },
        { Resource.LANG_ROMANIAN, "ro" },
        { Resource.LANG_RUSSIAN, "ru" },
        { Resource.LANG_SPANISH_INTERNATIONAL, "es" },
        { Resource.LANG_SWEDISH, "sv" },
        { Resource.LANG_THAI, "th" },
        { Resource.LANG_TURKISH, "tr" },
        { Resource.LANG_VIETNAMESE, "vi" },
    };
    /// <summary>
    /// Constructor
    /// </summary>
    public LicenseAgreementViewModel(INavigationService navigationService, ILocalizationService localizationService)
    {
        // Both services are passed in from outside; this view model only asks them for language
        // codes and whether the regional licence is offered.
        _navigationService = navigationService;
        _localizationService = localizationService;
        // the application RichTextBox content direction is bound in xaml to the language direction of the selected language from the dropdown list.
        // Updating SelectedLanguageValue once will launch the binding and set the direction
        SelectedLanguageValue = GetAppLanguageCode(currentCulture);
        // This initial loading of content is done only once in the view models constructor
        LicenseFilePath = PrepareAgreementFiles(currentCulture);
    }

    /// <summary>
    /// Handles Next button click
    /// </summary>
    [RelayCommand]
    public void GoNext()
    {
        _navigationService.NavigateTo(typeof(DeviceDiscoveryViewModel), "DeviceDiscoveryStep");
        WeakReferenceMessenger.Default.Send(new StartDiscoveryMessage());
    }

    /// <summary>
    /// Handles a language change by the language dropdown
    /// </summary>
    [RelayCommand]
    private void ChangeRuntimeLanguage()
    {
        _localizationService.ChangeLanguage(_selectedLanguageValue);
        currentCulture = CultureInfo.CurrentCulture;
        LicenseFilePath = PrepareAgreementFiles(currentCulture);
    }

    /// <summary>
    /// Selected ComboBoxItem(application language) value property to which dropdown list item is bound to
    /// </summary>
    public string? SelectedLanguageValue
    {
        get { return _selectedLanguageValue; }
        set
        {
            if (value == _selectedLanguageValue)
                return;

            _selectedLanguageValue = value;
            OnPropertyChanged();
        }
    }

    private string GetAppLanguageCode(CultureInfo cultureInfo)
    {
        // Brazilian and European Portuguese share the two-letter name "pt", so the Windows
        // three-letter name "PTG" is what tells European Portuguese apart.
        if (cultureInfo.TwoLetterISOLanguageName == "pt")
        {
            if (cultureInfo.ThreeLetterWindowsLanguageName == "PTG")
            {
                return "pt-PT";
            }
            else
            {
                return "pt";
            }
        }

        // Chinese is split by the parent culture's English name; a Chinese culture whose parent
        // names neither script falls through to the checks below.
        if (cultureInfo.TwoLetterISOLanguageName == "zh")
        {
            if (cultureInfo.Parent.EnglishName.Contains("Simplified"))
            {
                return "zh-Hans";
            }
            else if (cultureInfo.Parent.EnglishName.Contains("Traditional"))
            {
                return "zh-Hant";
            }
        }

        // Every Norwegian culture maps to the single "no-NB" entry in the dropdown list, whatever
        // the variant.
        if (cultureInfo.EnglishName.Contains("Norwegian"))
        {
            return "no-NB";
        }

        if (IsLanguageSupported(cultureInfo))
        {
            return (cultureInfo.TwoLetterISOLanguageName);
        }

        // Any culture not in LanguageLists falls back to English.
        return "en";
    }

    /// <summary>
    /// This is static, so a language chosen in one instance is the starting culture of the next one
    /// created.
    /// </summary>
    private static CultureInfo currentCulture = CultureInfo.CurrentCulture;

    private string PrepareAgreementFiles(CultureInfo cultureInfo)
    {
        GetAgreementFiles(cultureInfo);
        return LicensesPlainText(licensePathList);
    }

    /// <summary>
    /// setting license file path by currentCulture
    /// </summary>
    private void GetAgreementFiles(CultureInfo cultureInfo)
    {
        // The list is rebuilt on every call: the EULA is always first, and the regional licence,
        // when offered, is second.
        licensePathList = new List<string>();
        string selectedLanguageCode = _localizationService.GetEULALanguageCode(cultureInfo);
        // An empty directory gives paths relative to the working directory.
        string executablePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;

        // Get the EULA license file path
        string filePath = Path.Combine(executablePath, "Resources", "EULA", $"License_{selectedLanguageCode}.rtf");
        licensePathList.Add(filePath);

        Serilog.Log.Debug("SelectedLanguageCode: " + selectedLanguageCode);
        Serilog.Log.Debug("SelectedLanguageValue: " + SelectedLanguageValue);
        Serilog.Log.Debug("License FileName: " + filePath);

        // Runs before the regional licence is added, so only the EULA language code decides the
        // text direction.
        SetRichTextBoxFlowDirection(selectedLanguageCode, SelectedLanguageValue);

        // Add the LOT4 license file when it is supported
        if (_localizationService.IsLOT4Supported())
        {
            var lot4languageCode = _localizationService.GetLOT4LanguageCode(cultureInfo);
            string lot4FilePath = Path.Combine(executablePath, "Resources", "LOT4", $"Lot4_{lot4languageCode}.rtf");

            licensePathList.Add(lot4FilePath);
        }
    }

    void SetRichTextBoxFlowDirection(string eulaLanguageCode, string selectedLanguageValue)
    {
        // Only Hebrew and Arabic selections can give right to left; any other choice
        // sets RichTextBoxContentFlow to left to right. A right-to-left choice whose EULA came
        // back in another language is shown left to right.
        if (selectedLanguageValue.Equals("he") || selectedLanguageValue.Equals("ar"))
        {
            if (eulaLanguageCode.Equals("HE") || eulaLanguageCode.Equals("AR"))
            {
                RichTextBoxContentFlow = "RightToLeft";
            }
            else
            {
                RichTextBoxContentFlow = "LeftToRight";
            }
        }
        else
        {
            RichTextBoxContentFlow = "LeftToRight";
        }
    }

    /// <summary>
    /// read the content of the file at the path
    /// </summary>
    public static string RtfFileAsPlainText(string rtfPathName)
    {
        // Returns the raw file contents, RTF control words included. It throws if the file is
        // missing.
        return File.ReadAllText(rtfPathName);
    }

    /// <summary>
    /// get the content of all files in the path list
    /// </summary>
    public string LicensesPlainText(IList<string> pathList)
    {
        // The files are joined with nothing between them, so a list of two gives the EULA text
        // followed directly by the regional text.
        string licensesdata = "";
        if (pathList is not null)
        {

            foreach (string licensePath in pathList)
            {
                licensesdata += RtfFileAsPlainText(licensePath);
            }

            return licensesdata;
        }

        return null;

    }

    // this is for determining whether the language of the culture is one of the supported languages
    bool IsLanguageSupported(CultureInfo cultureInfo)
    {
        // The match is on the value, the language code, not the display name; codes with a region
        // part such as "pt-PT" can never equal a two-letter name.
        if (LanguageLists.FirstOrDefault(x => x.Value == cultureInfo.TwoLetterISOLanguageName).Key is null)
        {
            return false;
        }
        return true;
    }
}
