using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace SoltaLor.Converters
{
    /// <summary>
    /// Subtracts the parameter (a number, e.g. "48") from a size, never going below zero.
    /// </summary>
    public class SubtractConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            double amount = parameter switch
            {
                double d => d,
                string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
                _ => 0d
            };

            // An unmeasured size stays unset, so a MaxWidth bound to it imposes no limit.
            if (value is not double size || double.IsNaN(size))
            {
                return double.PositiveInfinity;
            }

            return Math.Max(0d, size - amount);
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
