using Avalonia;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace SoltaLor.Converters
{
    /// <summary>
    /// True once a scroll offset has passed the parameter (in DIPs, 100 by default), for controls
    /// that only show after the user has scrolled down.
    /// </summary>
    public class ScrollOffsetToVisibilityConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            double threshold = parameter switch
            {
                double d => d,
                string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
                _ => 100d
            };

            double offset = value switch
            {
                Vector vector => vector.Y,
                double d => d,
                _ => 0d
            };

            return offset > threshold;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
