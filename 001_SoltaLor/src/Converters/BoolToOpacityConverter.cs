using Avalonia.Data.Converters;
using Avalonia;
using Avalonia.Media;
using System;
using System.Globalization;

namespace SoltaLor.Converters
{
    public class BoolToOpacityConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // True is fully shown and anything else fully hidden, so an opacity transition can fade
            // between the two.
            return value is bool visible && visible ? 1.0 : 0.0;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
