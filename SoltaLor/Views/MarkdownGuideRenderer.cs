/*
 * Turns a small Markdown subset into one selectable Avalonia text block, replacing whatever the
 * target panel held. RenderInto walks the text line by line and picks a style for each line:
 * heading, subheading, rule, list item or body. Each line's text then goes through
 * AppendLineContent or AppendListLine, which may swap a known leading emoji for a Font Awesome
 * icon. The rest goes through ParseInlineSegments, which finds links, code spans and bold spans.
 * Those segments become text runs, or inline buttons for links. Every emitted line ends with an
 * explicit LineBreak, so the whole guide shares one text flow.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Projektanker.Icons.Avalonia;

namespace SoltaLor.Views;

internal static class MarkdownGuideRenderer
{
    private const double BodyFontSize = 13;
    private const double HeadingFontSize = 20;
    private const double SubHeadingFontSize = 16;
    private const string BodyFontFamily = "Inter, Segoe UI, Arial, sans-serif";
    private const string CodeFontFamily = "Consolas, Menlo, monospace";
    private const string SectionAccentColor = "#FFD54F";
    private const string ListNeutralIconColor = "#9AA3AD";
    private const string LinkColor = "#64B5F6";
    /// <summary>
    /// Group 1 is the leading whitespace, group 2 is "-" or a number with a dot, and group 3 is the
    /// item text; at least one whitespace character must follow the marker, so "-x" stays body
    /// text.
    /// </summary>
    private static readonly Regex ListLineRegex = new(@"^(\s*)(\-|\d+\.)\s+(.*)$", RegexOptions.Compiled);
    /// <summary>
    /// Keys of EmojiIconMap ordered longest first, so a key with the U+FE0F variation selector is
    /// tried before its bare form and is the one returned.
    /// </summary>
    private static readonly string[] KnownLeadingEmojis;
    /// <summary>
    /// Values hold a Font Awesome icon name and an optional hex colour; a null colour means the
    /// icon takes the foreground of the line it sits in.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, GuideIconSpec> EmojiIconMap =
        new Dictionary<string, GuideIconSpec>(StringComparer.Ordinal)
        {
            ["⚠\uFE0F"] = new("fa-solid fa-triangle-exclamation", null),
            ["⚠"] = new("fa-solid fa-triangle-exclamation", null),
            ["🔍"] = new("fa-solid fa-magnifying-glass", SectionAccentColor),
            ["❗"] = new("fa-solid fa-circle-exclamation", SectionAccentColor),
            ["✅"] = new("fa-solid fa-circle-check", SectionAccentColor),
            ["🧰"] = new("fa-solid fa-toolbox", SectionAccentColor),
            ["📌"] = new("fa-solid fa-thumbtack", SectionAccentColor),
            ["🆘"] = new("fa-solid fa-life-ring", SectionAccentColor),
            ["🔴"] = new("fa-solid fa-circle", "#EF5350"),
            ["🟢"] = new("fa-solid fa-circle", "#66BB6A"),
            ["🔄"] = new("fa-solid fa-arrows-rotate", "#5DADE2"),
            ["🛠\uFE0F"] = new("fa-solid fa-screwdriver-wrench", ListNeutralIconColor),
            ["🛠"] = new("fa-solid fa-screwdriver-wrench", ListNeutralIconColor),
            ["🌐"] = new("fa-solid fa-globe", "#7EB6FF"),
            ["🎮"] = new("fa-solid fa-gamepad", ListNeutralIconColor)
        };

    static MarkdownGuideRenderer()
    {
        var knownEmojis = new List<string>(EmojiIconMap.Count);
        foreach (var emoji in EmojiIconMap.Keys)
        {
            knownEmojis.Add(emoji);
        }

        // Sorts by descending length only; the order among keys of equal length is left
        // unspecified, which is harmless because equal-length keys cannot be prefixes of each
        // other.
        knownEmojis.Sort((left, right) => right.Length.CompareTo(left.Length));
        KnownLeadingEmojis = knownEmojis.ToArray();
    }

    public static void RenderInto(Panel target, string markdown)
    {
        target.Children.Clear();

        var textBlock = new SelectableTextBlock
        {
            FontFamily = new FontFamily(BodyFontFamily),
            FontSize = BodyFontSize,
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 20
        };
        textBlock.Focusable = true;
        textBlock.Margin = new Thickness(0, 0, 4, 0);

        // A null input becomes one empty line, so the result is a block holding a single
        // LineBreak.
        var lines = (markdown ?? string.Empty).Replace("\r\n", "\n").Split('\n');

        // Only trailing whitespace is trimmed here, because AppendListLine needs the leading
        // indent that ListLineRegex captures.
        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd();
            if (string.IsNullOrWhiteSpace(line))
            {
                AddLineBreak(textBlock);
                continue;
            }

            // Only "# " and "## " count as headings; "###" lines match neither prefix and render
            // as body text with the hashes kept.
            if (line.StartsWith("# "))
            {
                AppendLineContent(textBlock, line[2..], HeadingFontSize, FontWeight.Bold, Brushes.White);
                AddLineBreak(textBlock);
                continue;
            }

            if (line.StartsWith("## "))
            {
                AppendLineContent(textBlock, line[3..], SubHeadingFontSize, FontWeight.SemiBold, Brush.Parse(SectionAccentColor));
                AddLineBreak(textBlock);
                continue;
            }

            // Checked before the list regex, although "---" cannot match it anyway, since the
            // regex needs whitespace after "-".
            if (line.Trim() == "---")
            {
                AddRun(textBlock, "────────────────────────", BodyFontSize, FontWeight.Normal, Brush.Parse("#5F5F66"));
                AddLineBreak(textBlock);
                continue;
            }

            var listMatch = ListLineRegex.Match(line);
            if (listMatch.Success)
            {
                AppendListLine(textBlock, listMatch);
                continue;
            }

            AppendLineContent(textBlock, line.Trim(), BodyFontSize, FontWeight.Normal, Brushes.White);
            AddLineBreak(textBlock);
        }

        target.Children.Add(textBlock);
    }

    private static void AppendListLine(SelectableTextBlock textBlock, Match listMatch)
    {
        // The indent is emitted as a literal white run so that nested items keep their offset.
        var indent = listMatch.Groups[1].Value;
        var itemText = listMatch.Groups[3].Value;

        if (!string.IsNullOrEmpty(indent))
        {
            AddRun(textBlock, indent, BodyFontSize, FontWeight.Normal, Brushes.White);
        }

        // An item starting with a known emoji shows the icon in place of the bullet or number. "-
        // ✅ Done" renders as a check icon followed by "Done".
        if (TrySplitLeadingEmoji(itemText, out var emoji, out var remainder) &&
            TryGetFontAwesomeIcon(emoji, Brushes.White, out var iconSpec))
        {
            AddFontAwesomeIconInline(textBlock, iconSpec, BodyFontSize, isListMarker: true);
            AppendInlineSegments(textBlock, remainder, BodyFontSize, FontWeight.Normal, Brushes.White);
        }
        else
        {
            // A "-" becomes a bullet, and a numbered marker such as "2." is kept as written.
            var marker = listMatch.Groups[2].Value == "-" ? "•" : listMatch.Groups[2].Value;
            AddRun(textBlock, $"{marker} ", BodyFontSize, FontWeight.Normal, Brush.Parse(ListNeutralIconColor));
            AppendLineContent(textBlock, itemText, BodyFontSize, FontWeight.Normal, Brushes.White);
        }

        AddLineBreak(textBlock);
    }

    /// <summary>
    /// Shared path for headings and body lines: an optional leading icon drawn at the line's font
    /// size, then the parsed inline segments in the line's weight and colour.
    /// </summary>
    private static void AppendLineContent(
        SelectableTextBlock textBlock,
        string text,
        double fontSize,
        FontWeight fontWeight,
        IBrush foreground)
    {
        if (TrySplitLeadingEmoji(text, out var emoji, out var remainder) &&
            TryGetFontAwesomeIcon(emoji, foreground, out var iconSpec))
        {
            AddFontAwesomeIconInline(textBlock, iconSpec, fontSize);
            AppendInlineSegments(textBlock, remainder, fontSize, fontWeight, foreground);
            return;
        }

        AppendInlineSegments(textBlock, text, fontSize, fontWeight, foreground);
    }

    private static void AppendInlineSegments(
        SelectableTextBlock textBlock,
        string text,
        double fontSize,
        FontWeight fontWeight,
        IBrush foreground)
    {
        var segments = ParseInlineSegments(text);
        foreach (var segment in segments)
        {
            if (!string.IsNullOrEmpty(segment.LinkUrl))
            {
                AddLinkInline(textBlock, segment.Text, segment.LinkUrl, fontSize);
            }
            else
            {
                // Code spans shrink by half a point but never below 11; at body size 13 they
                // become 12.5. Bold segments override the line weight, and links go to
                // AddLinkInline instead.
                AddRun(
                    textBlock,
                    segment.Text,
                    segment.IsCode ? Math.Max(fontSize - 0.5, 11) : fontSize,
                    segment.IsBold ? FontWeight.Bold : fontWeight,
                    segment.IsCode ? Brush.Parse("#D7BA7D") : foreground,
                    segment.IsCode ? new FontFamily(CodeFontFamily) : null);
            }
        }
    }

    /// <summary>
    /// Returns true only when a known emoji is followed by whitespace or by the end of the text. "⚠
    /// Note" yields emoji "⚠" and remainder "Note", while "⚠Note" yields false and leaves the text
    /// whole.
    /// </summary>
    private static bool TrySplitLeadingEmoji(string text, out string emoji, out string remainder)
    {
        foreach (var candidate in KnownLeadingEmojis)
        {
            if (!text.StartsWith(candidate, StringComparison.Ordinal))
            {
                continue;
            }

            var consumed = candidate.Length;
            // Also skips one U+FE0F that follows a bare key, so "🛠" plus the selector is accepted
            // when the bare key matches; the returned emoji is then the matched key, not the
            // consumed characters.
            if (consumed < text.Length && text[consumed] == '\uFE0F')
            {
                consumed++;
            }

            var nextText = text[consumed..];
            if (nextText.Length == 0 || char.IsWhiteSpace(nextText[0]))
            {
                emoji = candidate;
                remainder = nextText.TrimStart();
                return true;
            }
        }

        emoji = string.Empty;
        remainder = text;
        return false;
    }

    private static bool TryGetFontAwesomeIcon(string emoji, IBrush defaultForeground, out GuideIconSpec iconSpec)
    {
        if (EmojiIconMap.TryGetValue(emoji, out var mappedIcon))
        {
            // WithForeground returns a copy, so the shared specs in EmojiIconMap are never
            // changed.
            iconSpec = mappedIcon.WithForeground(defaultForeground);
            return true;
        }

        iconSpec = null;
        return false;
    }

    private static void AddFontAwesomeIconInline(
        SelectableTextBlock textBlock,
        GuideIconSpec iconSpec,
        double fontSize,
        bool isListMarker = false)
    {
        // List icons come out smaller than inline ones: at size 13 a list icon is 10 and an inline
        // icon is 11, and on a 20-point heading an inline icon is 18.
        var iconSize = isListMarker ? Math.Max(fontSize - 3, 10) : Math.Max(fontSize - 2, 11);

        var icon = new Icon
        {
            Value = iconSpec.Value,
            FontSize = iconSize,
            Foreground = iconSpec.Foreground,
            Margin = isListMarker ? new Thickness(0, 0, 10, 0) : new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        var inlines = textBlock.Inlines;
        // When the block has no inline collection, the icon is dropped silently and nothing is
        // added.
        if (inlines == null)
        {
            return;
        }

        var iconInline = new InlineUIContainer(icon)
        {
            BaselineAlignment = BaselineAlignment.Center
        };

        inlines.Add(iconInline);
    }

    /// <summary>
    /// Single left-to-right scan with no nesting: the inside of a code or bold span is not parsed
    /// again, and an unclosed marker stays literal text. For "x **y** `z` [a](b)" the segments are
    /// "x ", bold "y", " ", code "z", " ", and link "a" pointing to "b".
    /// </summary>
    private static IReadOnlyList<InlineSegment> ParseInlineSegments(string text)
    {
        var segments = new List<InlineSegment>();
        var plainStart = 0;
        var index = 0;

        while (index < text.Length)
        {
            if (text[index] == '[')
            {
                var closeBracket = text.IndexOf(']', index + 1);
                // A link needs a non-empty label, a "(" directly after "]", and a non-empty
                // target; otherwise the "[" is treated as plain text.
                if (closeBracket > index + 1 && closeBracket + 1 < text.Length && text[closeBracket + 1] == '(')
                {
                    var closeParen = text.IndexOf(')', closeBracket + 2);
                    if (closeParen > closeBracket + 2)
                    {
                        // Text gathered since plainStart is flushed first, so segment order
                        // follows the source order.
                        AddPlainSegment(text, plainStart, index, segments);
                        var label = text.Substring(index + 1, closeBracket - index - 1);
                        var url = text.Substring(closeBracket + 2, closeParen - closeBracket - 2);
                        segments.Add(new InlineSegment(label, false, false, url));
                        index = closeParen + 1;
                        plainStart = index;
                        continue;
                    }
                }
            }

            if (text[index] == '`')
            {
                var nextTick = text.IndexOf('`', index + 1);
                // Empty pairs such as "``" are not code spans; the scan moves past the first tick
                // as plain text.
                if (nextTick > index + 1)
                {
                    AddPlainSegment(text, plainStart, index, segments);
                    segments.Add(new InlineSegment(text.Substring(index + 1, nextTick - index - 1), false, true));
                    index = nextTick + 1;
                    plainStart = index;
                    continue;
                }
            }

            if (index + 1 < text.Length && text[index] == '*' && text[index + 1] == '*')
            {
                var closing = text.IndexOf("**", index + 2, StringComparison.Ordinal);
                if (closing > index + 2)
                {
                    AddPlainSegment(text, plainStart, index, segments);
                    segments.Add(new InlineSegment(text.Substring(index + 2, closing - index - 2), true, false));
                    index = closing + 2;
                    plainStart = index;
                    continue;
                }
            }

            index++;
        }

        // Flushes the trailing plain text; an empty input gives an empty list.
        AddPlainSegment(text, plainStart, text.Length, segments);
        return segments;
    }

    private static void AddPlainSegment(
        string text,
        int startIndex,
        int endIndex,
        ICollection<InlineSegment> segments)
    {
        // Empty ranges are skipped, so two adjacent spans produce no empty run between them.
        if (endIndex > startIndex)
        {
            segments.Add(new InlineSegment(text.Substring(startIndex, endIndex - startIndex), false, false));
        }
    }

    private static void AddRun(
        SelectableTextBlock textBlock,
        string text,
        double fontSize,
        FontWeight fontWeight,
        IBrush foreground,
        FontFamily? fontFamily = null)
    {
        var run = new Run
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = fontWeight,
            Foreground = foreground
        };

        // A null family leaves the run to inherit the text block's body font.
        if (fontFamily != null)
        {
            run.FontFamily = fontFamily;
        }

        textBlock.Inlines?.Add(run);
    }

    private static void AddLinkInline(SelectableTextBlock textBlock, string text, string url, double fontSize)
    {
        // Links are rendered as borderless, transparent buttons inside the text; each button's
        // Click handler captures its own URL.
        var linkButton = new Button
        {
            Content = text,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = Brush.Parse(LinkColor),
            FontSize = fontSize,
            Cursor = new global::Avalonia.Input.Cursor(StandardCursorType.Hand)
        };
        linkButton.Click += (_, _) => OpenUrl(url);

        var inlines = textBlock.Inlines;
        if (inlines == null)
        {
            return;
        }

        var inlineUi = new InlineUIContainer(linkButton)
        {
            BaselineAlignment = BaselineAlignment.Center
        };
        inlines.Add(inlineUi);
    }

    private static void OpenUrl(string url)
    {
        // The result of TryOpenAllowedHttpUrl is ignored, so a link that does not open gives the
        // user no feedback.
        SoltaLor.Services.ExternalLinkService.TryOpenAllowedHttpUrl(url);
    }

    private static void AddLineBreak(SelectableTextBlock textBlock)
    {
        textBlock.Inlines?.Add(new LineBreak());
    }

    /// <summary>
    /// Foreground can only be set through WithForeground, which copies the record with `with`; the
    /// default of white applies only to specs that have not been through it.
    /// </summary>
    private sealed record GuideIconSpec(string Value, string? ColorHex)
    {
        public IBrush Foreground { get; private init; } = Brushes.White;

        public GuideIconSpec WithForeground(IBrush defaultForeground)
        {
            return ColorHex == null
                ? this with { Foreground = defaultForeground }
                : this with { Foreground = Brush.Parse(ColorHex) };
        }
    }

    /// <summary>
    /// At most one of IsBold, IsCode or LinkUrl is set by ParseInlineSegments, and a segment with
    /// none of them set is plain text.
    /// </summary>
    private sealed record InlineSegment(
        string Text,
        bool IsBold,
        bool IsCode,
        string? LinkUrl = null);
}
