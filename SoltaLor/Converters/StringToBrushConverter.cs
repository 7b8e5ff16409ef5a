using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace SoltaLor.Converters
{
    /// <summary>
    /// Turns a colour string ("#RRGGBB", "#AARRGGBB" or a colour name) into a brush; empty or
    /// unreadable text gives a transparent brush.
    /// </summary>
    public class StringToBrushConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value is string text && Color.TryParse(text.Trim(), out var color)
                ? new SolidColorBrush(color)
                : Brushes.Transparent;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
