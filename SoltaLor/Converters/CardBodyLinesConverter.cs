/*
 * Turns the measured heights of a card's header elements into how many description lines remain
 * out of a fixed total. Each usable height reserves at least one line, rounded from its height
 * divided by HeaderLineHeight. The remainder is clamped between MinimumLines and TotalLines, and
 * degenerate input falls back to MinimumLines.
 */
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SoltaLor.Converters
{
    /// <summary>
    /// Converts the heights of the card's header elements into the number of
    /// description lines left over from a fixed total.
    /// </summary>
    public class CardBodyLinesConverter : IMultiValueConverter
    {
        public double HeaderLineHeight { get; set; } = 20.0;
        public int TotalLines { get; set; } = 5;
        public int MinimumLines { get; set; } = 2;

        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            if (HeaderLineHeight <= 0d)
            {
                return MinimumLines;
            }

            var reservedLines = 0;

            foreach (var value in values)
            {
                // Null, non-double, NaN and non-positive heights reserve no lines.
                if (value is not double height || double.IsNaN(height) || height <= 0d)
                {
                    continue;
                }

                // Example: heights 20 and 45 with HeaderLineHeight 20 reserve 1 + 2 = 3 lines,
                // since 45/20 = 2.25 rounds to 2; a 5-DIP header still reserves one.
                reservedLines += Math.Max(1, (int)Math.Round(height / HeaderLineHeight));
            }

            if (reservedLines <= 0)
            {
                return MinimumLines;
            }

            // With TotalLines 5 and 3 reserved this gives 2; when the headers reserve more than
            // the total, the clamp keeps MinimumLines.
            return Math.Clamp(TotalLines - reservedLines, MinimumLines, TotalLines);
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
