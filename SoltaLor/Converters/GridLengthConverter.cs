using Avalonia.Controls;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace SoltaLor.Converters
{
    /// <summary>
    /// Turns a number into a pixel GridLength and a string such as "2*" or "Auto" into the
    /// GridLength it spells; anything else gives Auto.
    /// </summary>
    public class GridLengthConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return value switch
            {
                double d when !double.IsNaN(d) && !double.IsInfinity(d) && d >= 0 => new GridLength(d),
                int i when i >= 0 => new GridLength(i),
                string s when !string.IsNullOrWhiteSpace(s) => GridLength.Parse(s),
                _ => GridLength.Auto
            };
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is GridLength length ? length.Value : 0d;
    }
}
