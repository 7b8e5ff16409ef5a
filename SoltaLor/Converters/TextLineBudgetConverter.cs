/*
 * Divides a measured height by a line height passed as the converter parameter and clamps the
 * whole number of lines to 2..40. A missing, unparsable or non-positive parameter yields the
 * minimum of 2, as does a height that is not a positive finite double.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace SoltaLor.Converters;

/// <summary>
/// Converts a measured window or panel height into an approximate visible-line budget.
/// </summary>
public sealed class TextLineBudgetConverter : IValueConverter
{
    public static readonly TextLineBudgetConverter Instance = new();

    private const int MinimumLines = 2;
    private const int MaximumLines = 40;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not double height || double.IsNaN(height) || double.IsInfinity(height) || height <= 0)
        {
            return MinimumLines;
        }

        // The parameter is parsed with the invariant culture, so a XAML value such as 22.5 reads
        // the same in every locale.
        var lineHeight = double.TryParse(
            parameter?.ToString(),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var parsedLineHeight)
            ? parsedLineHeight
            : 0;

        if (lineHeight <= 0)
        {
            return MinimumLines;
        }

        // Example: 500 over 22 is 22.7, floored to 22; 30 over 22 floors to 1 and is raised to 2;
        // 2000 over 22 is capped at 40.
        return Math.Clamp((int)Math.Floor(height / lineHeight), MinimumLines, MaximumLines);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
