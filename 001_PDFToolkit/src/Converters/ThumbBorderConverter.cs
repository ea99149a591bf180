/*
 * Maps a bound bool to a border brush: true gives one fixed colour, and false or any non-bool
 * value gives another. A new brush is built on every call, and converting back throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace PDFToolkit.Converters
{
    public class ThumbBorderConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is bool sel && sel
                ? new SolidColorBrush(Color.FromRgb(0x3B, 0x82, 0xF6))
                : new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0));
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
