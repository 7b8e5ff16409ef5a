using System;
using System.Collections.Concurrent;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace SoltaLor.Controls;

/// <summary>
/// Shows text that may hold emoji: set <c>EmojiText.Source</c> on a TextBlock instead of Text and
/// the emoji runs are drawn in an emoji font. Characters that no installed font can draw are
/// dropped once the system glyph probe is on, so no empty boxes reach the screen.
/// </summary>
public static class EmojiText
{
    private const string EmojiFontFamily = "Segoe UI Emoji, Apple Color Emoji, Noto Color Emoji";
    private const char ZeroWidthJoiner = '\u200D';
    private const char WordJoiner = '\u2060';
    private const char NoBreakSpace = '\u00A0';

    private static readonly FontFamily EmojiFont = new(EmojiFontFamily);
    private static readonly ConcurrentDictionary<int, bool> RenderableCache = new();
    private static Func<int, bool>? _glyphProbe;

    public static readonly AttachedProperty<string?> SourceProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, string?>("Source", typeof(EmojiText));

    static EmojiText()
    {
        SourceProperty.Changed.AddClassHandler<TextBlock>((textBlock, e) => Apply(textBlock, e.NewValue as string));
    }

    public static string? GetSource(TextBlock textBlock) => textBlock.GetValue(SourceProperty);

    public static void SetSource(TextBlock textBlock, string? value) => textBlock.SetValue(SourceProperty, value);

    /// <summary>
    /// Turns on dropping of undrawable characters, asking the platform font manager whether any
    /// installed font has a glyph. Until this is called every character is kept.
    /// </summary>
    public static void UseSystemGlyphProbe()
    {
        var fontManager = FontManager.Current;
        var defaultTypeface = new Typeface(fontManager.DefaultFontFamily);
        fontManager.TryGetGlyphTypeface(defaultTypeface, out var defaultGlyphs);

        RenderableCache.Clear();
        _glyphProbe = codepoint =>
            (defaultGlyphs != null && defaultGlyphs.TryGetGlyph((uint)codepoint, out _))
            || fontManager.TryMatchCharacter(codepoint, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal, null, null, out _);
        Console.WriteLine("[EMOJI] System glyph probe enabled");
    }

    public static string? StripUnrenderable(string? text)
    {
        var probe = _glyphProbe;
        if (string.IsNullOrEmpty(text) || probe is null)
        {
            return text;
        }

        var builder = new StringBuilder(text.Length);
        foreach (var rune in text.EnumerateRunes())
        {
            if (IsAlwaysKept(rune) || RenderableCache.GetOrAdd(rune.Value, probe))
            {
                builder.Append(rune.ToString());
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Keeps an emoji on the line of the word before it: the space between them becomes a
    /// no-break space, and an emoji written straight after a word gets a word joiner.
    /// </summary>
    public static string BindToPrecedingWord(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }

        var builder = new StringBuilder(text.Length + 4);
        int index = 0;
        while (index < text.Length)
        {
            Rune.DecodeFromUtf16(text.AsSpan(index), out var rune, out int length);
            if (IsEmoji(rune) && builder.Length > 0)
            {
                char previous = builder[builder.Length - 1];
                if (previous == ' ' && builder.Length > 1 && !char.IsWhiteSpace(builder[builder.Length - 2]))
                {
                    builder[builder.Length - 1] = NoBreakSpace;
                }
                else if (char.IsLetterOrDigit(previous) || char.IsPunctuation(previous))
                {
                    builder.Append(WordJoiner);
                }
            }

            builder.Append(text, index, length);
            index += length;
        }

        return builder.ToString();
    }

    private static void Apply(TextBlock textBlock, string? source)
    {
        var inlines = textBlock.Inlines ??= new InlineCollection();
        inlines.Clear();

        var text = StripUnrenderable(source);
        if (string.IsNullOrEmpty(text))
        {
            textBlock.Text = text;
            return;
        }

        var segment = new StringBuilder();
        bool segmentIsEmoji = false;
        int index = 0;
        while (index < text.Length)
        {
            Rune.DecodeFromUtf16(text.AsSpan(index), out var rune, out int length);
            // Joiners, variation selectors and skin-tone modifiers stay with the emoji before them.
            bool isEmoji = IsEmoji(rune) || (segmentIsEmoji && IsEmojiContinuation(rune));
            if (segment.Length > 0 && isEmoji != segmentIsEmoji)
            {
                inlines.Add(CreateRun(segment.ToString(), segmentIsEmoji));
                segment.Clear();
            }

            segmentIsEmoji = isEmoji;
            segment.Append(text, index, length);
            index += length;
        }

        if (segment.Length > 0)
        {
            inlines.Add(CreateRun(segment.ToString(), segmentIsEmoji));
        }
    }

    private static Run CreateRun(string text, bool isEmoji)
    {
        var run = new Run(text);
        if (isEmoji)
        {
            run.FontFamily = EmojiFont;
        }

        return run;
    }

    private static bool IsAlwaysKept(Rune rune)
    {
        return rune.Value < 0x80
               || Rune.IsWhiteSpace(rune)
               || Rune.IsControl(rune)
               || IsEmojiContinuation(rune)
               || rune.Value == WordJoiner;
    }

    private static bool IsEmojiContinuation(Rune rune)
    {
        int value = rune.Value;
        return value == ZeroWidthJoiner
               || value is 0xFE0E or 0xFE0F
               || value is >= 0x1F3FB and <= 0x1F3FF
               || value is >= 0xE0020 and <= 0xE007F
               || value == 0x20E3;
    }

    private static bool IsEmoji(Rune rune)
    {
        int value = rune.Value;
        return value is >= 0x1F000 and <= 0x1FAFF
               || value is >= 0x2600 and <= 0x27BF
               || value is >= 0x2300 and <= 0x23FF
               || value is >= 0x2B00 and <= 0x2BFF
               || value is 0x00A9 or 0x00AE or 0x203C or 0x2049 or 0x2122 or 0x2139 or 0x3030 or 0x303D;
    }
}
