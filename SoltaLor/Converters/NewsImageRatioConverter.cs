/*
 * Returns the container width divided by an image height, capped at 300, as a ratio for news
 * thumbnails. Exactly two inputs are needed, and both must convert to non-NaN doubles; otherwise,
 * or if conversion throws, 200 is returned.
 */
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SoltaLor.Converters
{
    public class NewsImageRatioConverter : IMultiValueConverter
    {
        public static readonly NewsImageRatioConverter Instance = new();

        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            try
            {
                if (values.Count == 2)
                {
                    double containerWidth = System.Convert.ToDouble(values[0]);
                    double imageHeight = System.Convert.ToDouble(values[1]);

                    if (!double.IsNaN(containerWidth) && !double.IsNaN(imageHeight))
                    {
                        // Calculate ratio while maintaining aspect ratio, capped at reasonable max
                        double availableRatio = containerWidth / imageHeight;
                        return Math.Min(availableRatio, 300); // Cap at 300 for reasonable thumbnail size
                    }
                }
            }
            catch
            {
                // Fallback to safe default
            }

            return 200.0; // Default ratio
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
