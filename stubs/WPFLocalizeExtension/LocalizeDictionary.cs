// Stand-in for WPFLocalizeExtension's LocalizeDictionary (package not served here): holds the UI culture
// and, like the package, applies it to the current thread so that resource lookups follow it.
using System.ComponentModel;
using System.Globalization;
using System.Threading;

namespace WPFLocalizeExtension.Engine;

public class LocalizeDictionary : INotifyPropertyChanged
{
    public static LocalizeDictionary Instance { get; } = new();

    private CultureInfo _culture = CultureInfo.CurrentUICulture;

    private LocalizeDictionary()
    {
        SetCultureCommand = new SetCultureCommand(this);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public SetCultureCommand SetCultureCommand { get; }

    public CultureInfo Culture
    {
        get => _culture;
        set
        {
            if (Equals(_culture, value))
                return;
            _culture = value;
            Thread.CurrentThread.CurrentCulture = value;
            Thread.CurrentThread.CurrentUICulture = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Culture)));
        }
    }
}
