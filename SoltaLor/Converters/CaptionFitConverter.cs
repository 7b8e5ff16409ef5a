using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using SoltaLor.Controls;
using SoltaLor.Services;

namespace SoltaLor.Converters
{
    /// <summary>
    /// Trims a game card's description caption so it fits the caption column.
    ///
    /// Bound as a multi-binding:
    ///   0 = caption text, 1 = actual caption-column width in DIPs,
    ///   2 = optional maximum caption height in DIPs (or a line count).
    /// The line budget comes from <see cref="MaxLines"/>, or from the bound
    /// height when <see cref="MaxLines"/> is not positive.
    /// </summary>
    public class CaptionFitConverter : IMultiValueConverter
    {
        /// <summary>
        /// Less-or-equal-to-zero derives the line budget from the bound height.
        /// </summary>
        public int MaxLines { get; set; }
        /// <summary>
        /// Font family, size and line height must match the TextBlock that shows the caption, or
        /// the fitted text will wrap differently from what was measured.
        /// </summary>
        public string FontFamily { get; set; } = "avares://SoltaLor/Assets/Fonts/#Lato";
        public double FontSize { get; set; } = 14.0;
        public double LineHeight { get; set; } = 22.0;

        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            // Fewer than two values or a non-string caption yields null; blank text passes through
            // untouched.
            if (values.Count < 2 || values[0] is not string text) return null;
            if (string.IsNullOrWhiteSpace(text)) return text;

            // Strip every character the font can't render before fitting,
            // so the fitted text matches what reaches the TextBlock.
            text = EmojiText.BindToPrecedingWord(EmojiText.StripUnrenderable(text));

            // Without a usable width nothing can be measured, so the stripped text is returned
            // unfitted.
            if (values[1] is not double containerWidth || double.IsNaN(containerWidth) || containerWidth <= 0)
                return text;

            // Resolve the effective line ceiling. An explicit MaxLines
            // wins; otherwise derive the budget from the bound max height.
            // Empty / invalid heights fall through to "no cap".
            int effectiveMaxLines = MaxLines;
            if (effectiveMaxLines <= 0 && values.Count >= 3)
            {
                var height = values[2];
                // An int is taken as a line count directly; a double is a height in DIPs, e.g. 70
                // / 22 floors to 3 lines. Anything else gives 0, meaning no cap.
                int byLines = height switch
                {
                    int hInt => hInt,
                    double hDouble when !double.IsNaN(hDouble) && hDouble > 0
                        => (int)Math.Floor(hDouble / LineHeight),
                    _ => 0,
                };
                effectiveMaxLines = byLines;
            }
            // A budget of zero or less means no cap, so the full stripped text is shown.
            if (effectiveMaxLines <= 0)
                return text;

            var font = new Typeface(Avalonia.Media.FontFamily.Parse(FontFamily), FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
            return CaptionMeasurer.FitToBox(text, font, FontSize, containerWidth, effectiveMaxLines);
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
