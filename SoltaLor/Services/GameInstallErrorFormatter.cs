
/*
 * Turns install error text into short paragraphs for display. A one-line message is split after
 * its first ". " into a headline and a detail. A disk space error is built from a headline,
 * label-value lines and a resolution. Each part has escaped line breaks normalised and is trimmed.
 * Blank parts are dropped, and paragraphs are joined by a blank line.
 */
namespace SoltaLor.Services;

internal static class GameInstallErrorFormatter {
    private const string ParagraphSeparator = "\n\n";

    internal static string FormatActionable(string? message) {
        string normalized = UiTextFormatter.NormalizeEscapedLineBreaks(message)?.Trim() ?? string.Empty;
        // Text that already contains a line break is returned trimmed but otherwise unchanged,
        // keeping its layout.
        if (string.IsNullOrWhiteSpace(normalized) || normalized.Contains('\n', StringComparison.Ordinal)) {
            return normalized;
        }

        int sentenceSplitIndex = normalized.IndexOf(". ", StringComparison.Ordinal);
        if (sentenceSplitIndex < 0) {
            return normalized;
        }

        // Example: "Install failed. Disk is full." has ". " at index 14. That gives the headline
        // "Install failed." and the detail "Disk is full.", joined with "\n\n".
        string headline = normalized[..(sentenceSplitIndex + 1)].Trim();
        string detail = normalized[(sentenceSplitIndex + 2)..].Trim();
        return JoinParagraphs(headline, detail);
    }

    internal static string FormatDiskSpace(
        string headline,
        string requiredLabel,
        string requiredValue,
        string availableLabel,
        string availableValue,
        string missingLabel,
        string missingValue,
        string resolution
    ) {
        // Lines whose label or value is blank are skipped; if all three are skipped, the details
        // paragraph is empty and dropped.
        List<string> details = new(3);
        AddDetail(details, requiredLabel, requiredValue);
        AddDetail(details, availableLabel, availableValue);
        AddDetail(details, missingLabel, missingValue);
        return JoinParagraphs(
            headline,
            string.Join("\n", details),
            resolution
        );
    }

    /// <summary>
    /// Label and value are trimmed and joined with one space, so "Required:" and "10 GB" become
    /// "Required: 10 GB".
    /// </summary>
    private static void AddDetail(ICollection<string> details, string label, string value) {
        string normalizedLabel = label?.Trim() ?? string.Empty;
        string normalizedValue = value?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedLabel) || string.IsNullOrWhiteSpace(normalizedValue)) {
            return;
        }

        details.Add($"{normalizedLabel} {normalizedValue}");
    }

    /// <summary>
    /// Null or blank paragraphs are left out, so no empty paragraph or extra separator appears.
    /// </summary>
    private static string JoinParagraphs(params string?[] paragraphs) {
        List<string> normalizedParagraphs = new(paragraphs.Length);
        foreach (string? paragraph in paragraphs) {
            string normalized = UiTextFormatter.NormalizeEscapedLineBreaks(paragraph)?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(normalized)) {
                normalizedParagraphs.Add(normalized);
            }
        }

        return string.Join(ParagraphSeparator, normalizedParagraphs);
    }
}
