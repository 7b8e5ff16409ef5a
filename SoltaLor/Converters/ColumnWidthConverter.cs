/*
 * Divides the container width, less 40 DIPs of padding, evenly among a bound column count. A
 * 20-DIP margin is then subtracted to give each item's width, never less than 300. A wrong number
 * of inputs or unparsable values give 360.
 */
using Avalonia.Data.Converters;
using System.Collections.Generic;
using System.Globalization;
using System;

namespace SoltaLor.Converters
{
    public class ColumnWidthConverter : IMultiValueConverter
    {
        public static readonly ColumnWidthConverter Instance = new();

        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            if (values.Count != 2)
                return 360; // Default

            if (double.TryParse(values[0]?.ToString(), out double containerWidth) &&
                int.TryParse(values[1]?.ToString(), out int columnCount))
            {
                double padding = 40; // Container padding
                double margin = 20;  // Item margin

                // Calculate available width per column
                double availableWidth = (containerWidth - padding) / columnCount;

                double itemWidth = availableWidth - margin;

                // Ensure minimum width
                Console.WriteLine($"Container width: {containerWidth}, Columns: {columnCount}, Item width: {itemWidth}");
                return Math.Max(300, itemWidth);
            }

            return 360; // Default fallback
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
