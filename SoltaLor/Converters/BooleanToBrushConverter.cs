using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace SoltaLor.Converters
{
    /// <summary>
    /// Picks one of two colours by a bool: the parameter is "trueColor|falseColor", e.g.
    /// '#CC5C5C|#5CCC5C'.
    /// </summary>
    public class BooleanToBrushConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var colors = (parameter as string)?.Split('|');
            // A missing parameter, or one without exactly two parts, gives a transparent brush.
            if (colors is not { Length: 2 })
            {
                return Brushes.Transparent;
            }

            // Null and non-bool values take the false colour.
            var color = value is true ? colors[0] : colors[1];
            // An unparseable colour is transparent; a valid one gets a new brush on each call.
            return Color.TryParse(color.Trim(), out var parsed)
                ? new SolidColorBrush(parsed)
                : Brushes.Transparent;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
