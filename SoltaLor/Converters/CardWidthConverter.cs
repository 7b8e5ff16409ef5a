/*
 * Computes a card width from the container width so that two to four cards fit per row. 40 DIPs of
 * padding are removed, and the column count is how many 400-DIP slots (380 card plus 20 spacing)
 * fit, clamped to 2..4. Each card gets its share minus 20, capped at 500, and a wrong input count,
 * NaN or a failed conversion gives 400.
 */
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SoltaLor.Converters
{
    public class CardWidthConverter : IMultiValueConverter
    {
        public static readonly CardWidthConverter Instance = new();

        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            try
            {
                if (values.Count == 2)
                {
                    double containerWidth = System.Convert.ToDouble(values[0]);
                    double minCardWidth = System.Convert.ToDouble(values[1]);

                    if (!double.IsNaN(containerWidth) && !double.IsNaN(minCardWidth))
                    {
                        double availableWidth = containerWidth - 40; // Padding

                        // Between 2 and 4 columns, 380 card width + 20 spacing each.
                        int columns = (int)(availableWidth / (380 + 20));
                        columns = Math.Max(2, Math.Min(4, columns));

                        // Example: a container of 1300 leaves 1260, which fits 3 slots, so each
                        // card is 1260/3 − 20 = 400; at 700 the two-column floor gives 660/2 − 20
                        // = 310.
                        return Math.Min(availableWidth / columns - 20, 500); // 20 is margin, Max width
                    }
                }
            }
            catch
            {
                // Fallback to safe default
            }

            return 400.0; // Default width
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
