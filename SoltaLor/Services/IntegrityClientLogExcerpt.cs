using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SoltaLor.Services;

/// <summary>
/// Reads the player's local Client.log (the game writes it to Log/&lt;date&gt;/&lt;session&gt;/Client.log in the
/// game directory) to append a latest-session excerpt to the integrity report, up to
/// <see cref="MaximumExcerptCharacters"/> from the session start.
/// The file is only ever read, never modified. IPv4 addresses are masked before the excerpt
/// is written. An oversized excerpt keeps the head of the session and the newest lines, with
/// a placeholder for the omitted middle of that session.
/// </summary>
internal static class IntegrityClientLogExcerpt
{
    internal const string SectionHeader = "Client.log excerpt (latest game session):";
    internal const string SessionStartMarker = "###################### Binary Started";
    internal const string ClientLogFileName = "Client.log";
    internal const int MaximumExcerptCharacters = 262144;
    internal const int SessionHeadCharacters = 65536;

    // Only the tail of an unusually large log is ever loaded.
    private const int MaximumReadBytes = 8 * 1024 * 1024;

    // Rejects over-long octets (1000.1.1.1) and dotted identifiers (1.2.3.4.5).
    private static readonly Regex Ipv4Pattern = new(
        @"(?<![\d.])(?:\d{1,3}\.){3}\d{1,3}(?![\d.])",
        RegexOptions.Compiled);

    // Snapshot of the topmost Client.log (path and byte length) before the game starts.
    internal sealed record Position(string LogPath, long Length);

    /// <summary>
    /// Appends the Client.log section with the capped, IP-masked latest-session excerpt.
    /// Only reads the local Client.log, never modifies it; unreadable logs are reported in the
    /// section instead of failing the whole report.
    /// </summary>
    internal static void AppendTo(
        StringBuilder reportContent,
        string gameDirectory,
        CancellationToken cancellationToken)
    {
        reportContent.AppendLine("##############################################");
        reportContent.AppendLine(SectionHeader);

        try
        {
            var logPath = FindLatestClientLog(gameDirectory);
            if (logPath == null)
            {
                reportContent.AppendLine("Client.log not found.");
            }
            else
            {
                // Cancellation is checked once before the potentially large read; the read itself
                // does not observe the token.
                cancellationToken.ThrowIfCancellationRequested();
                var logInfo = new FileInfo(logPath);
                var logText = MaskIpAddresses(SelectLatestSessions(
                    ReadLogTail(logPath),
                    MaximumExcerptCharacters,
                    SessionHeadCharacters));
                reportContent.AppendLine(
                    $"File: {Path.GetRelativePath(gameDirectory, logPath)} " +
                    $"({logInfo.Length / 1024} KB, last written {logInfo.LastWriteTime:yyyy-MM-dd HH:mm:ss})");
                reportContent.AppendLine("IP addresses are masked.");
                reportContent.AppendLine(logText.TrimEnd('\r', '\n'));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation must propagate to the report writer instead of being printed as a
            // failed Client.log read.
            throw;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error reading Client.log for the integrity report: " + ex.Message);
            // The exception message is masked too, since it can contain text taken from the log.
            reportContent.AppendLine($"Client.log could not be read: {MaskIpAddresses(ex.Message)}");
        }

        reportContent.AppendLine("##############################################");
        reportContent.AppendLine();
    }

    /// <summary>
    /// Finds the most recently written Client.log in Log/&lt;date&gt;/&lt;session&gt;/, where only
    /// numerically named date folders are inspected. Returns null when none exists.
    /// </summary>
    internal static string? FindLatestClientLog(string gameDirectory)
    {
        var logRoot = Path.Combine(gameDirectory, "Log");
        if (!Directory.Exists(logRoot))
            return null;

        FileInfo? latest = null;
        foreach (var dateDirectory in Directory.EnumerateDirectories(logRoot))
        {
            // Only folders with all-digit names count as date folders; NumberStyles.None rejects
            // signs and whitespace, and names too large for int are skipped.
            if (!int.TryParse(Path.GetFileName(dateDirectory), NumberStyles.None,
                CultureInfo.InvariantCulture, out _))
            {
                continue;
            }

            foreach (var sessionDirectory in Directory.EnumerateDirectories(dateDirectory))
            {
                var candidate = new FileInfo(Path.Combine(sessionDirectory, ClientLogFileName));
                if (!candidate.Exists)
                    continue;
                // The newest file is chosen by last-write time, not by folder name, and the first
                // one found wins a tie.
                if (latest == null || candidate.LastWriteTimeUtc > latest.LastWriteTimeUtc)
                    latest = candidate;
            }
        }

        return latest?.FullName;
    }

    /// <summary>
    /// Keeps whole latest sessions as long as they fit: the excerpt starts with the final
    /// session (or the beginning of the log when no session start is found) and runs to the
    /// end of the log. An older session joins only if the text from its start still fits.
    /// A session that exceeds the budget on its own keeps its head plus its newest lines,
    /// with a placeholder counting the omitted lines in between.
    /// </summary>
    internal static string SelectLatestSessions(
        string logText, int maximumCharacters, int sessionHeadCharacters)
    {
        if (string.IsNullOrEmpty(logText))
            return string.Empty;

        var sessionStarts = new List<int>();
        var markerIndex = 0;
        while ((markerIndex = logText.IndexOf(SessionStartMarker, markerIndex, StringComparison.Ordinal)) >= 0)
        {
            // Start the session at its line so the kept excerpt begins with a whole timestamp.
            sessionStarts.Add(markerIndex == 0
                ? 0
                : logText.LastIndexOf('\n', markerIndex - 1) + 1);
            // Searching resumes past the marker so the same occurrence is never counted twice.
            markerIndex += SessionStartMarker.Length;
        }

        // A log without any marker is treated as one session starting at offset 0.
        if (sessionStarts.Count == 0)
            sessionStarts.Add(0);

        // Keep from the final session inward while the whole tail still fits.
        var startIndex = sessionStarts[^1];
        // Sessions are walked from newest to oldest and the loop stops at the first one that no
        // longer fits, so the kept sessions are always contiguous up to the end of the log.
        for (var index = sessionStarts.Count - 2;
             index >= 0 && logText.Length - sessionStarts[index] <= maximumCharacters;
             index--)
        {
            startIndex = sessionStarts[index];
        }

        string excerpt = logText[startIndex..];
        if (excerpt.Length <= maximumCharacters)
            return excerpt;

        // Oversized final session: keep its head plus its newest lines, both cut at line
        // boundaries.
        var headEnd = excerpt.LastIndexOf('\n', Math.Min(sessionHeadCharacters, excerpt.Length) - 1) + 1;
        // The tail gets whatever budget the head leaves, so head plus tail never exceed
        // maximumCharacters; snapping to the next newline only shrinks the tail.
        var tailStart = excerpt.Length - (maximumCharacters - headEnd);
        tailStart = excerpt.IndexOf('\n', tailStart) + 1;

        // When the head and tail would meet or overlap there is nothing to omit, so the newest
        // maximumCharacters characters are kept instead.
        if (tailStart <= headEnd)
            return excerpt[^maximumCharacters..];

        var omittedLines = 0;
        for (var index = headEnd; index < tailStart; index++)
        {
            if (excerpt[index] == '\n')
                omittedLines++;
        }

        return excerpt[..headEnd]
            + $"[... {omittedLines} lines omitted to keep the report small ...]{Environment.NewLine}"
            + excerpt[tailStart..];
    }

    /// <summary>
    /// Records the topmost Client.log and its current length. Best effort: an unreadable log
    /// yields an empty snapshot.
    /// </summary>
    internal static Position CaptureEnd(string gameDirectory)
    {
        try
        {
            var logPath = FindLatestClientLog(gameDirectory);
            // A missing log is recorded as a null path with length 0, so a later read starts from
            // offset 0 of whatever log is topmost.
            return new Position(logPath, logPath == null ? 0 : new FileInfo(logPath).Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new Position(null, 0);
        }
    }

    /// <summary>
    /// Returns the first game session that started in the topmost Client.log after the
    /// snapshot: reading starts at the snapshot's length when the same log is still topmost
    /// (0 whenever the topmost log is another one or smaller than then). No session start
    /// since the snapshot yields null.
    /// </summary>
    internal static string? ReadSessionStartedAfter(string gameDirectory, Position before, int maximumCharacters)
    {
        try
        {
            var logPath = FindLatestClientLog(gameDirectory);
            if (logPath == null)
                return null;

            // Paths are compared case-insensitively, so the same log reached with a different case
            // still resumes at the snapshot offset.
            var readFrom = string.Equals(logPath, before.LogPath, StringComparison.OrdinalIgnoreCase)
                ? before.Length
                : 0;

            string text = ReadLog(logPath, readFrom);
            var markerIndex = text.IndexOf(SessionStartMarker, StringComparison.Ordinal);
            if (markerIndex < 0)
                return null;

            // The session runs from the first marker's line up to the line of the next
            // marker, if any.
            var sessionStart = markerIndex == 0 ? 0 : text.LastIndexOf('\n', markerIndex - 1) + 1;
            var nextMarker = text.IndexOf(SessionStartMarker, markerIndex + SessionStartMarker.Length,
                StringComparison.Ordinal);
            // The session ends where the next marker's line begins, so the result holds exactly
            // one session.
            var sessionEnd = nextMarker < 0 ? text.Length : text.LastIndexOf('\n', nextMarker - 1) + 1;

            return MaskIpAddresses(SelectLatestSessions(
                text[sessionStart..sessionEnd],
                maximumCharacters,
                maximumCharacters / 2));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only the exception type is returned, so no message text or path from the exception
            // reaches the excerpt.
            return "Client.log could not be read: " + ex.GetType().Name;
        }
    }

    /// <summary>
    /// Replaces every dotted IPv4 address with &lt;ip&gt;. IPv6 addresses are left as they are.
    /// </summary>
    internal static string MaskIpAddresses(string text)
    {
        return string.IsNullOrEmpty(text) ? string.Empty : Ipv4Pattern.Replace(text, "<ip>");
    }

    private static string ReadLogTail(string path)
    {
        return ReadLog(path, 0);
    }

    /// <summary>
    /// Reads a log as UTF-8 from <paramref name="from"/> (0 when it lies beyond the log's
    /// end, e.g. after a truncation), bounded to the last <see cref="MaximumReadBytes"/> bytes.
    /// When the start is moved forward into that bound, the first partial line is dropped so
    /// the text continues right after a line boundary rather than mid-line.
    /// </summary>
    private static string ReadLog(string path, long from)
    {
        // The game may still be writing, rotating or deleting the log, so those opens by the game
        // are allowed while it is read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        // A snapshot length beyond the current end means the log was truncated or replaced, so
        // reading restarts from 0.
        long growthStart = from <= stream.Length ? from : 0;
        // At most MaximumReadBytes are read: an 8 MB limit on a 20 MB log starts at byte 12 MB
        // even when from is 0.
        long start = Math.Max(growthStart, stream.Length - MaximumReadBytes);
        stream.Seek(start, SeekOrigin.Begin);

        var buffer = new byte[stream.Length - start];
        var filled = 0;
        while (filled < buffer.Length)
        {
            int read = stream.Read(buffer, filled, buffer.Length - filled);
            if (read == 0)
                break;
            filled += read;
        }

        var text = Encoding.UTF8.GetString(buffer, 0, filled);
        // Only a start moved forward by the byte limit can fall mid-line, or even mid-character; a
        // caller's own offset is kept as given.
        if (start > growthStart)
        {
            var firstNewline = text.IndexOf('\n');
            if (firstNewline >= 0)
                text = text[(firstNewline + 1)..];
        }

        return text;
    }
}
