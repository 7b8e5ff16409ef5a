using Avalonia.Data.Converters;
using Avalonia;
using Avalonia.Media;
using System;
using System.Globalization;

namespace SoltaLor.Converters
{
    /// <summary>
    /// Meant for IsVisible bindings; null or a non-bool value hides the element.
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Avalonia has no Visibility enum: the result is the IsVisible value.
            return value is bool visible && visible;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
