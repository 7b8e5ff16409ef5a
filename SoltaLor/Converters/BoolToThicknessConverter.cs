using Avalonia.Data.Converters;
using Avalonia;
using Avalonia.Media;
using System;
using System.Globalization;

namespace SoltaLor.Converters
{
    /// <summary>
    /// True gives a uniform thickness from the parameter; false gives none.
    /// </summary>
    public class BoolToThicknessConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // The parameter gives the thickness for true, for example "2"; without one it is 1.
            double width = double.TryParse(parameter?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : 1;
            // Null and non-bool values count as false and give zero thickness.
            return value is bool on && on ? new Thickness(width) : new Thickness(0);
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
