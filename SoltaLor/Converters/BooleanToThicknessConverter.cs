using Avalonia;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace SoltaLor.Converters
{
    /// <summary>
    /// Picks one of two thicknesses by a bool: the parameter is "trueThickness|falseThickness",
    /// e.g. "2|0"; without one, true gives 1 and false gives 0.
    /// </summary>
    public class BooleanToThicknessConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var parts = (parameter as string)?.Split('|');
            string text = parts is { Length: 2 }
                ? (value is true ? parts[0] : parts[1])
                : (value is true ? "1" : "0");

            try
            {
                return Thickness.Parse(text.Trim());
            }
            catch (FormatException)
            {
                return new Thickness(0);
            }
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
