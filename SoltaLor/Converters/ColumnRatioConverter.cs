/*
 * Produces the star weight of a grid's image column from the container width and height. The
 * weight stays at the default 3* unless the height times 9/16 exceeds 600, which means heights
 * above about 1066.67. In that case the image column is given the width of a 600-high box, 1066.67
 * DIPs, and weighted against the rest of the width, clamped to 1..5. Missing, unparsable or
 * non-positive values, and any exception, fall back to 3*.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SoltaLor.Converters
{
    public class ColumnRatioConverter : IMultiValueConverter
    {
        // Constants
        private const string CONVERTER_NAME = "ColumnRatioConverter";
        private const double MIN_RATIO = 1.0;
        private const double MAX_RATIO = 5.0;
        private const double DEFAULT_RATIO = 3.0;
        private const double ASPECT_RATIO = 9.0 / 16.0;
        private const double MAX_IMAGE_HEIGHT = 600.0;

        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            try
            {
                if (values == null || values.Count != 2 || values[0] == null || values[1] == null)
                {
                    return new GridLength(DEFAULT_RATIO, GridUnitType.Star);
                }

                // double.TryParse uses the current culture here, so the values round-trip through
                // ToString and back in the same culture.
                if (!double.TryParse(values[0].ToString(), out double containerWidth) ||
                    !double.TryParse(values[1].ToString(), out double containerHeight))
                {
                    return new GridLength(DEFAULT_RATIO, GridUnitType.Star);
                }

                if (containerWidth <= 0 || containerHeight <= 0)
                {
                    return new GridLength(DEFAULT_RATIO, GridUnitType.Star);
                }

                // Only when the image would grow beyond its maximum height is the
                // image column limited to a 16:9 box of that maximum height.
                if (containerHeight * ASPECT_RATIO <= MAX_IMAGE_HEIGHT)
                {
                    return new GridLength(DEFAULT_RATIO, GridUnitType.Star);
                }

                double imageWidth = MAX_IMAGE_HEIGHT / ASPECT_RATIO;
                // A container no wider than the image box leaves no room for the other column, so
                // the default is used instead of a negative or infinite ratio.
                if (imageWidth >= containerWidth || imageWidth <= 0)
                {
                    return new GridLength(DEFAULT_RATIO, GridUnitType.Star);
                }

                // Example: width 2000 gives 1066.67 / 933.33 ≈ 1.14*; width 1400 gives 3.2*; width
                // 1200 gives 8, which the clamp lowers to 5*.
                double ratio = imageWidth / (containerWidth - imageWidth);
                return new GridLength(Math.Max(MIN_RATIO, Math.Min(MAX_RATIO, ratio)), GridUnitType.Star);
            }
            catch
            {
                return new GridLength(DEFAULT_RATIO, GridUnitType.Star);
            }
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
