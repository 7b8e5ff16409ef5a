/*
 * Reshapes text for display. NormalizeParagraphs collapses spaces within each line and drops blank
 * lines, and the other methods build on it. BuildTeaser normalizes first and returns short text
 * unchanged. Otherwise it cuts at a line or sentence end found by FindBlockEnd, or else at a word,
 * and finishes with MarkTruncated. The two character tables are shared between the cutting and the
 * ellipsis steps.
 */
using System;
using System.Collections.Generic;

namespace SoltaLor.Services
{
    /// <summary>
    /// Text reshaping for the UI.
    /// </summary>
    public static class UiTextFormatter
    {
        public const int SidePanelTeaserLength = 900;

        /// <summary>
        /// Turns escaped line break sequences into real line breaks.
        /// </summary>
        public static string NormalizeEscapedLineBreaks(string value)
        {
            // Null stays null. The combined "\\r\\n" is replaced first so it becomes one break,
            // not two.
            return value?
                .Replace("\\r\\n", "\n", StringComparison.Ordinal)
                .Replace("\\n", "\n", StringComparison.Ordinal)
                .Replace("\\r", "\n", StringComparison.Ordinal);
        }

        /// <summary>
        /// Shortens a message for a preview, cutting at the end of a block or sentence, else on a word.
        /// </summary>
        public static string BuildTeaser(string message, int maxCharacters)
        { 
          if (string.IsNullOrWhiteSpace(message)) return message;

          var paragraphs = NormalizeParagraphs(message);

          // The budget is measured after normalization, so a 1000-character raw text that
          // normalizes to 850 comes back whole, without an ellipsis.
          if (paragraphs.Length <= maxCharacters) return paragraphs;

          var end = FindBlockEnd(paragraphs, maxCharacters);
          // end is exclusive, so a cut at a newline leaves the newline out.
          if (end > 0) return MarkTruncated(paragraphs.Substring(0, end).TrimEnd());

          // For a budget of 900, the search runs backward from index 899. A space before index 450
          // (or none, -1) forces a hard cut at 899.
          var cut = paragraphs.LastIndexOf(' ', maxCharacters - 1);
          if (cut < maxCharacters / 2) cut = maxCharacters - 1;
          return MarkTruncated(paragraphs.Substring(0, cut).TrimEnd(TeaserTrailingNoise));
        }

        /// <summary>
        /// Collapses whitespace within each line and drops empty lines.
        /// </summary>
        public static string NormalizeParagraphs(string message)
        {
          if (string.IsNullOrEmpty(message)) return message;

          var rows = message.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
          var lines = new List<string>(rows.Length);
          foreach (var line in rows)
          {
              // Splitting with a null separator splits on any whitespace; for example, "  a   b "
              // becomes "a b".
              var text = string.Join(" ", line.Split((char[])null,
                                                    StringSplitOptions.RemoveEmptyEntries));
              if (text.Length > 0) lines.Add(text);
          }

          return string.Join("\n", lines).Trim();
        }

        /// <summary>
        /// Collapses the text into one single line.
        /// </summary>
        public static string ToSingleParagraph(string text)
        {
          if (string.IsNullOrWhiteSpace(text)) return text;
          return NormalizeParagraphs(text).Replace("\n", " ");
        }

        /// <summary>
        /// Always carries the ellipsis, including when the text already ends in `...`.
        /// </summary>
        public static string MarkTruncated(string text)
        {
          if (string.IsNullOrEmpty(text)) return text;

          // Only the Unicode '…' is stripped, not "...". For example, "Hello, " becomes "Hello…"
          // and "Wait..." becomes "Wait... …".
          var trimmed = text.TrimEnd(TeaserTrailingNoise).TrimEnd('…')
                            .TrimEnd(TeaserTrailingNoise);
          // A text made only of trailing noise (for example "--") becomes empty and is returned
          // without an ellipsis.
          if (trimmed.Length == 0) return trimmed;

          // A space is inserted when the text already ends a sentence; for example, "Done."
          // becomes "Done. …".
          var breath = Array.IndexOf(SentenceTerminators, trimmed[trimmed.Length - 1]) >= 0
                       ? " " : string.Empty;
          return trimmed + breath + "…";
        }

        private static readonly char[] SentenceTerminators = { '.', '!', '?', '…' };
        private static readonly char[] TeaserTrailingNoise = { ' ', ',', ';', ':', '-', '–', '—', '(', '[', '"', '\'' };

        private static int FindBlockEnd(string text, int limit)
        {
          // With a budget of 900, the search stops at index 360, so a block cut keeps at least
          // about 40 % of the budget.
          var floor = limit * 2 / 5;
          for (var at = Math.Min(limit, text.Length) - 1; at >= floor; at--)
          {
              var character = text[at];
              if (character == '\n') return at;
              if (Array.IndexOf(SentenceTerminators, character) < 0) continue;

              var end = at + 1;
              // Closing quotes and brackets directly after the terminator stay with the sentence,
              // so end can pass the budget by those few characters.
              while (end < text.Length
                     && (text[end] == '"' || text[end] == '\'' || text[end] == ')' || text[end] == ']'))
                  end++;

              // A terminator counts only before whitespace or the end of the text, so the period
              // in "3.14" is not a sentence end.
              if (end >= text.Length || char.IsWhiteSpace(text[end])) return end;
          }

          // Zero means no usable break was found, and BuildTeaser falls back to a word cut.
          return 0;
        }
    }
}
