/*
 * Finds a key=value failure file written by the updater, turns it into update diagnostics and
 * hands them, with the tail of the updater log, to a report callback. Three folders are searched
 * in turn: the updater log folder, the legacy log folder and the base folder itself. Each folder
 * is handled independently, so a failure in one does not stop the others. A file is deleted only
 * after its report succeeds. Files that fail validation are deleted without being reported.
 */
namespace SoltaLor.Services;

using System.Globalization;
using System.IO;
using System.Text;

/// <summary>
/// Picks up an exception marker the updater left behind and reports the
/// failure through the normal update diagnostics path. This recovers the common case
/// where the updater itself threw but the launcher still started once afterwards.
/// </summary>
internal static class LauncherUpdaterFailureImporter
{
    /// <summary>
    /// The same file name is looked for in each searched folder.
    /// </summary>
    internal const string FailureFileName = "launcher_updater_failure.txt";
    internal const string AttachmentEntryPrefix = "launcher_updater";

    /// <summary>
    /// After trimming, the first line must equal this header exactly, or the file is not parsed.
    /// </summary>
    private const string FormatHeader = "LAUNCHER_UPDATER_FAILURE=v1";
    /// <summary>
    /// A failure file larger than 16 KiB is rejected and then deleted unread.
    /// </summary>
    private const int MaximumFailureFileBytes = 16 * 1024;
    /// <summary>
    /// Only the last 64 KiB of the updater log is attached.
    /// </summary>
    private const int MaximumLogTailBytes = 64 * 1024;

    internal static Task<bool> ImportAsync()
    {
        return ImportAsync(LauncherLogStorage.BaseDirectory, App.ReportUpdaterFailureAsync);
    }

    internal static async Task<bool> ImportAsync(
        string baseDirectory,
        Func<UpdateOperationDiagnostics, string?, Task> report)
    {
        // Becomes true when a file from any of the three folders was reported.
        bool imported = false;
        foreach (string directory in new[]
        {
            LauncherLogStorage.GetUpdaterLogDirectory(baseDirectory),
            LauncherLogStorage.GetLegacyLogDirectory(baseDirectory),
            Path.GetFullPath(baseDirectory),
        })
        {
            string path = Path.Combine(directory, FailureFileName);
            try
            {
                if (!File.Exists(path))
                {
                    continue;
                }

                // A null result means the file is too large or has the wrong header. Such a file
                // is not reported but is still deleted below.
                var values = ReadValues(path);
                if (values is not null)
                {
                    var diagnostics = CreateDiagnostics(values, File.GetLastWriteTimeUtc(path));
                    // Path.GetFileName strips any folder part from log_file, so the log is read
                    // only from the same folder. For example, "../x/u.log" becomes
                    // directory/u.log.
                    string? logTail = values.TryGetValue("log_file", out var logFile)
                        ? ReadLogTail(Path.Combine(directory, Path.GetFileName(logFile)))
                        : null;
                    // If the report throws, the catch skips the delete, so the file stays and is
                    // retried on the next import.
                    await report(diagnostics, logTail).ConfigureAwait(false);
                    imported = true;
                }

                File.Delete(path);
            }
            catch (Exception exception)
            {
                Console.WriteLine("[LAUNCHER_UPDATER_FAILURE] Import from '" + directory + "' failed: " + exception.Message);
            }
        }

        return imported;
    }

    internal static UpdateOperationDiagnostics CreateDiagnostics(
        IReadOnlyDictionary<string, string> values,
        DateTime fileWrittenUtc)
    {
        // A timestamp without an offset is read as UTC. A missing or unparsable value falls back
        // to the file's last write time.
        var occurredAt = values.TryGetValue("occurred_utc", out var timestamp) &&
                         DateTimeOffset.TryParse(
                             timestamp,
                             CultureInfo.InvariantCulture,
                             DateTimeStyles.AssumeUniversal,
                             out var parsed)
            ? parsed.ToUniversalTime()
            : new DateTimeOffset(DateTime.SpecifyKind(fileWrittenUtc, DateTimeKind.Utc));

        var launcherVersion = Value(values, "local_version");
        // local_version fills both LauncherVersion and SourceVersion. A build value that is not an
        // integer leaves LauncherBuild null.
        var diagnostics = new UpdateOperationDiagnostics(AttachmentEntryPrefix)
        {
            StartedUtc = occurredAt,
            FailureStage = Value(values, "failure_stage") ?? "unknown",
            LauncherVersion = launcherVersion,
            LauncherBuild = long.TryParse(
                Value(values, "local_build"),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var build)
                ? build
                : null,
            SourceVersion = launcherVersion,
            TargetVersion = Value(values, "target_version"),
            ExceptionType = Value(values, "exception_type"),
            ExceptionHResult = Integer(values, "exception_hresult"),
            NativeErrorCode = Integer(values, "native_error_code"),
            SocketError = Value(values, "socket_error"),
            ExceptionMessage = Value(values, "summary"),
        };

        string? channel = Value(values, "channel");
        string? updaterVersion = Value(values, "updater_version");
        // Added when either value is present, with "unknown" standing in for the missing one.
        if (channel is not null || updaterVersion is not null)
        {
            diagnostics.Stages.Add(
                $"updater {updaterVersion ?? "unknown"} on {channel ?? "unknown"} channel");
        }

        // The mere presence of recovered_utc marks the outcome as recovered; its text is copied
        // unparsed.
        if (Value(values, "recovered_utc") is { } recoveredAt)
        {
            diagnostics.Outcome = "recovered";
            diagnostics.Stages.Add("a later update succeeded at " + recoveredAt);
        }

        // Computed last, after every field and stage has been set.
        diagnostics.Fingerprint = diagnostics.CreateFingerprint();
        return diagnostics;
    }

    private static Dictionary<string, string>? ReadValues(string path)
    {
        var info = new FileInfo(path);
        if (info.Length > MaximumFailureFileBytes)
        {
            return null;
        }

        string[] lines = File.ReadAllLines(path, Encoding.UTF8);
        if (lines.Length == 0 || !string.Equals(lines[0].Trim(), FormatHeader, StringComparison.Ordinal))
        {
            return null;
        }

        // The header line is parsed too, as one more key. Later duplicate keys overwrite earlier
        // ones.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string line in lines)
        {
            int separator = line.IndexOf('=');
            if (separator > 0)
            {
                // Splits at the first '=', so "summary=a=b" stores "a=b". Lines with no '=' or a
                // leading '=' are skipped.
                values[line[..separator].Trim()] = line[(separator + 1)..].Trim();
            }
        }

        return values;
    }

    private static string? ReadLogTail(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            // The updater may still be releasing the file when it reported the failure.
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // For a 100,000-byte log the offset is 34,464. For a log shorter than 64 KiB it is 0,
            // and the whole log is read.
            long offset = Math.Max(0, stream.Length - MaximumLogTailBytes);
            stream.Seek(offset, SeekOrigin.Begin);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            string tail = reader.ReadToEnd();
            if (offset > 0)
            {
                // Seeking can land mid-line, so the partial first line is dropped and a note takes
                // its place.
                int firstLine = tail.IndexOf('\n');
                tail = "[Earlier updater log lines were left out.]" + Environment.NewLine +
                       (firstLine >= 0 ? tail[(firstLine + 1)..] : tail);
            }

            // Replaces the user profile path so the report does not carry the account's folder
            // name.
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return string.IsNullOrEmpty(profile)
                ? tail
                : tail.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception)
        {
            Console.WriteLine("[LAUNCHER_UPDATER_FAILURE] Updater log could not be read: " + exception.Message);
            return null;
        }
    }

    private static string? Value(IReadOnlyDictionary<string, string> values, string key)
    {
        // A whitespace-only value is treated the same as an absent key.
        return values.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }

    private static int? Integer(IReadOnlyDictionary<string, string> values, string key)
    {
        // Accepts only decimal integers, so a value such as "0x1F" gives null.
        return int.TryParse(
            Value(values, key),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out int value)
            ? value
            : null;
    }
}
