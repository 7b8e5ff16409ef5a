using System;
using System.Globalization;
using Avalonia.Media;

namespace SoltaLor.Services;

// Keeps a description inside a caption box by measuring its wrapped height rather than by
// counting characters.
public static class CaptionMeasurer
{
    /// <summary>
    /// One line of mixed ascender and descender glyphs, measured to get the height of a single
    /// wrapped line.
    /// </summary>
    private const string LineProbe = "Xg";

    // A last block shorter than this with no sentence end is a trailing fragment.
    private const int FragmentBlockLength = 40;

    public static string FitToBox(string text, Typeface typeface, double fontSize, double maxWidth,
        int maxLines)
    {
        // Empty text, no line budget or no font size leaves nothing to fit, so the text comes back
        // unchanged, null included.
        if (string.IsNullOrWhiteSpace(text) || maxLines <= 0 || fontSize <= 0)
        {
            return text;
        }

        // A width that is not finite and positive gives nothing to measure against, so the text
        // is left as it is.
        if (double.IsNaN(maxWidth) || double.IsInfinity(maxWidth) || maxWidth <= 0)
        {
            return text;
        }

        try
        {
            var lineHeight = MeasureHeight(LineProbe, typeface, fontSize, maxWidth);
            if (lineHeight <= 0)
            {
                return text;
            }

            // The line budget plus half a line of slack.
            var maxHeight = (lineHeight * maxLines) + (lineHeight * 0.5);
            if (MeasureHeight(text, typeface, fontSize, maxWidth) <= maxHeight)
            {
                return text;
            }

            // Falls back to the whole text when not even the first word fits, so a caption is
            // never emptied.
            return LongestFittingPrefix(text, typeface, fontSize, maxWidth, maxHeight) ?? text;
        }
        catch (Exception ex)
        {
            // Any failure in text layout leaves the caption untrimmed rather than breaking the
            // view that shows it.
            Console.WriteLine($"[CAPTION] Measuring a caption failed, leaving it untrimmed: {ex.Message}");
            return text;
        }
    }

    // Binary search over cut positions for the longest prefix, cut at a space, that still fits
    // once its orphan tail is dropped and it is marked as truncated by UiTextFormatter.MarkTruncated.
    // Null only if not even the first word fits.
    private static string? LongestFittingPrefix(string text, Typeface typeface, double fontSize,
        double maxWidth, double maxHeight)
    {
        // Starts at 1 so the search never cuts at the very start of the text.
        var lowPosition = 1;
        var highPosition = text.Length - 1;
        string? longest = null;

        while (lowPosition <= highPosition)
        {
            var probePosition = (lowPosition + highPosition) / 2;
            // Cuts at the last space at or before the probe position, so a word is never split.
            var boundary = text.LastIndexOf(' ', probePosition);
            // No space before this position: move right, because a later position may reach a
            // space.
            if (boundary <= 0)
            {
                lowPosition = probePosition + 1;
                continue;
            }

            var candidate = BuildCandidate(text, boundary);
            if (candidate.Length > 0 && MeasureHeight(candidate, typeface, fontSize, maxWidth) <= maxHeight)
            {
                longest = candidate;
                lowPosition = probePosition + 1;
            }
            else
            {
                // Lowers the bound to before the space, not before the probe position, because
                // every position between them cuts at the same space and would fail the same way.
                highPosition = boundary - 1;
            }
        }

        return longest;
    }

    private static string BuildCandidate(string text, int boundary)
    {
        // Measures the text exactly as it would be shown, orphan tail dropped and truncation mark
        // added, so the mark's own width counts against the budget.
        return UiTextFormatter.MarkTruncated(DropOrphanTail(text.Substring(0, boundary)));
    }

    // Trims trailing paragraphs that carry no sense of their own: a block without letters or
    // digits, or a short one that does not end a sentence - such as "This hits differently:" -
    // would hang off the end of a cut caption. Blocks that do carry a sentence are kept.
    public static string DropOrphanTail(string text)
    {
        // Trimming first keeps trailing newlines from looking like an empty last paragraph.
        var kept = text.TrimEnd();
        while (true)
        {
            var paragraphStart = kept.LastIndexOf('\n');
            if (paragraphStart < 0)
            {
                return kept;
            }

            var tail = kept.Substring(paragraphStart + 1).Trim();
            if (!IsFragment(tail))
            {
                return kept;
            }

            // Loops so several fragment blocks in a row are all dropped; stops at the first block
            // with no newline before it, so the opening paragraph is always kept.
            kept = kept.Substring(0, paragraphStart).TrimEnd();
        }
    }

    private static bool IsFragment(string block)
    {
        if (!HasWordCharacter(block))
        {
            return true;
        }

        // Example: "This hits differently:" has 22 characters and ends in a colon, so it is a
        // fragment; a block of 40 or more characters is kept whatever its ending.
        return block.Length < FragmentBlockLength && !EndsSentence(block);
    }

    // Skips trailing whitespace, symbols, marks and the closers that may follow a full stop.
    // Symbols cover the pictographs that may legitimately close a post.
    private static bool EndsSentence(string block)
    {
        for (var i = block.Length - 1; i >= 0; i--)
        {
            var character = block[i];
            var category = CharUnicodeInfo.GetUnicodeCategory(character);

            // Surrogates are skipped one half at a time, so an emoji made of a pair is passed over
            // like a single symbol.
            if (char.IsWhiteSpace(character)
                || char.IsSurrogate(character)
                || char.IsSymbol(character)
                || category == UnicodeCategory.NonSpacingMark
                || category == UnicodeCategory.Format
                || character == ')'
                || character == ']'
                || character == '"'
                || character == '\'')
            {
                continue;
            }

            return character == '.' || character == '!' || character == '?';
        }

        // A block made only of skipped characters does not count as ending a sentence.
        return false;
    }

    private static bool HasWordCharacter(string text)
    {
        foreach (var character in text)
        {
            if (char.IsLetterOrDigit(character))
            {
                return true;
            }
        }

        return false;
    }

    // Height of the text wrapped at the given width.
    private static double MeasureHeight(string text, Typeface typeface, double fontSize, double maxWidth)
    {
        var layout = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            typeface, fontSize, foreground: null)
        {
            MaxTextWidth = maxWidth,
        };

        return layout.Height;
    }
}
