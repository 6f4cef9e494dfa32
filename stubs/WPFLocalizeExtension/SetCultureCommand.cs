// Stand-in for WPFLocalizeExtension's culture command (package not served here): the parameter is a
// culture name; executing sets LocalizeDictionary.Culture.
using System;
using System.Globalization;
using System.Windows.Input;

namespace WPFLocalizeExtension.Engine;

public class SetCultureCommand : ICommand
{
    private readonly LocalizeDictionary _dictionary;

    internal SetCultureCommand(LocalizeDictionary dictionary)
    {
        _dictionary = dictionary;
    }

    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => parameter is string;

    public void Execute(object? parameter)
    {
        _dictionary.Culture = CultureInfo.GetCultureInfo((string)parameter!);
    }
}
