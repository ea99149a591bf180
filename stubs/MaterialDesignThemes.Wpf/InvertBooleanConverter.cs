// Stand-in for MaterialDesignThemes.Wpf.InvertBooleanConverter: negates a bool in both directions.
using System.Globalization;
using System.Windows.Data;

namespace MaterialDesignThemes.Wpf;

public class InvertBooleanConverter : IValueConverter
{
    public static readonly InvertBooleanConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool b ? !b : value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is bool b ? !b : value;
}
