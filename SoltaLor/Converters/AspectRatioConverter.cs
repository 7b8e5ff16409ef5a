using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace SoltaLor.Converters
{
    /// <summary>
    /// Turns a width into the height of the given aspect ratio: the parameter is height / width,
    /// e.g. ".5625" for 16:9, so a width of 320 gives 180. The height never exceeds MaxHeight.
    /// </summary>
    public class AspectRatioConverter : IValueConverter
    {
        public static readonly AspectRatioConverter Instance = new();

        public double MaxHeight { get; set; } = 600d;

        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // The ratio is parsed with the invariant culture, so ".5625" reads the same on a comma
            // locale; a missing or bad parameter falls back to 16:9.
            double ratio = parameter switch
            {
                double d => d,
                string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
                _ => 9d / 16d
            };

            // An unmeasured width (NaN, zero, not a number) gives 0 rather than an invalid size.
            if (value is not double width || double.IsNaN(width) || double.IsInfinity(width) || width <= 0)
            {
                return 0d;
            }

            return Math.Min(width * ratio, MaxHeight);
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
