/*
 * Two thumbnail height converters. HeightConverter divides a width by an aspect ratio and clamps
 * the result to 250..400 DIPs, returning 300 when the inputs are not two non-NaN doubles.
 * ExpandedHeightConverter passes a height through only while its bool is true.
 */
using Avalonia.Data.Converters;
using System.Collections.Generic;
using Avalonia;
using System;
using System.Globalization;

namespace SoltaLor.Converters
{
    public class HeightConverter : IMultiValueConverter
    {
        public static readonly HeightConverter Instance = new();

        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            if (values.Count == 2 &&
               values[0] is double width &&
               values[1] is double aspectRatio &&
               !double.IsNaN(width) &&
               !double.IsNaN(aspectRatio))
            {
                // Example: width 600 with aspect ratio 1.5 gives 400, and ratio 3 gives 200, which
                // is raised to 250; a zero ratio with a positive width yields infinity, which the
                // clamp caps at 400.
                var height = width / aspectRatio;

                // Return a reasonable height value for image thumbnails
                return Math.Max(250, Math.Min(height, 400));
            }

            return 300.0; // Default size
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }

    public class ExpandedHeightConverter : IMultiValueConverter
    {
        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            // Any other input shape, such as a non-bool flag or a height that isn't a double,
            // collapses to 0.
            if (values.Count == 2 &&
                values[0] is bool isExpanded &&
                values[1] is double height)
            {
                // If the Expander is expanded, return the full calculated height
                // If it's not expanded, return 0 height
                return isExpanded ? height : 0;
            }

            return 0; // Default if the values aren't as expected
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
