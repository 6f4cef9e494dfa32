// Stand-in for the MaterialDesignThemes package (not served here): turns the DialogHost's IsOpen into
// IsEnabled of the content beneath an open dialog.
using System;
using System.Globalization;
using System.Windows.Data;

namespace MaterialDesignThemes.Wpf;

public class InverseBooleanConverter : IValueConverter
{
    public static readonly InverseBooleanConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is true);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(value is true);
}
