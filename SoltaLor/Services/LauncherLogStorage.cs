/*
 * Decides where launcher log files live and keeps those folders tidy. Path helpers build the
 * canonical Log/Launcher and Log/LauncherUpdater folders under a base directory. The Resolve
 * methods go further: they probe an ordered list of candidate folders by writing a throwaway file
 * and return the first that accepts it. The list starts with the base directory when allowed, then
 * the LauncherCoA folder under local application data, then the same folder under the temp path.
 * Migration moves files from older layouts into the canonical folders, and CleanUpLogFolder then
 * deletes stale logs and trims oversized ones. Most failures are caught, written to the console
 * and surface as false returns.
 */
namespace SoltaLor.Services;

internal static class LauncherLogStorage
{
    /// <summary>
    /// Retention threshold for top-level log artifacts.
    /// </summary>
    internal static readonly TimeSpan LogRetention = TimeSpan.FromDays(14);

    /// <summary>
    /// Both relative paths are appended either to a base directory or to the LauncherCoA folder
    /// under local application data or temp; updater output is kept apart from other launcher logs.
    /// </summary>
    internal static readonly string DirectoryRelativePath = Path.Combine("Log", "Launcher");
    internal static readonly string UpdaterDirectoryRelativePath = Path.Combine("Log", "LauncherUpdater");

    /// <summary>
    /// Older folder name, looked for both directly under a launch directory and under LauncherCoA
    /// in local application data or temp; its contents are moved into Log/Launcher.
    /// </summary>
    internal const string LegacyDirectoryName = "LauncherLogs";
    internal const string ClientLogDirectoryName = "Log";
    internal const string LegacyLauncherUpdateLogFileName = "launcher_update.txt";
    internal const string LauncherUpdaterLogFileName = "launcher_updater.log";
    internal const string LauncherUpdaterErrorLogFileName = "launcher_updater_error.log";
    /// <summary>
    /// A text log larger than this 1 MiB limit is cut back to roughly its last 256 KiB by
    /// KeepNewestLines during cleanup.
    /// </summary>
    internal const long MaximumLogFileBytes = 1024 * 1024;
    private const int TrimmedLogTailBytes = 256 * 1024;
    /// <summary>
    /// Daily update log names begin with this prefix (see GetLauncherUpdateLogFileName); any
    /// launcher_update_*.log also counts as a legacy artifact.
    /// </summary>
    private const string LauncherUpdateLogFilePrefix = "launcher_update_";

    /// <summary>
    /// File names recognised as launcher output when scanning a launch directory's top level or its
    /// Log folder; matching ignores case, so LAUNCHER.LOG matches too.
    /// </summary>
    private static readonly HashSet<string> KnownLegacyFileNames =
        new(StringComparer.OrdinalIgnoreCase)
        {
            LegacyLauncherUpdateLogFileName,
            LauncherUpdaterLogFileName,
            LauncherUpdaterErrorLogFileName,
            "launcher_updater_failure.txt",
            "network_diagnostics.log",
            "addon_download_errors.log",
            "DevFilesCleanupDebug.log",
            "launcher_install_activity.log",
            "AddonsLog.log",
            "error_launcher_patch.log",
            "file_report.txt",
            "launcher.log",
            "launcher_error.log",
            "launcher_update_test.txt"
        };
    internal const string NetworkDiagnosticsLogFileName = "network_diagnostics.log";
    internal const string AddonDownloadErrorsLogFileName = "addon_download_errors.log";
    internal const string DevFilesCleanupDebugLogFileName = "DevFilesCleanupDebug.log";
    /// <summary>
    /// Prefix of the short-lived files TryEnsureWritableDirectory creates; migration skips any
    /// leftover probe instead of moving it.
    /// </summary>
    private const string WriteProbePrefix = ".launcher-log-write-";

    /// <summary>
    /// Folder created under local application data or the temp path to hold logs when the launch
    /// directory cannot be used.
    /// </summary>
    internal const string LocalApplicationDataDirectoryName = "LauncherCoA";
    private const string LegacyErrorDirectoryName = "LauncherErrorLog";

    /// <summary>
    /// Directory containing the running executable, or AppContext.BaseDirectory when
    /// Environment.ProcessPath is null; evaluated anew on each read.
    /// </summary>
    internal static string BaseDirectory =>
        Path.GetFullPath(
            Path.GetDirectoryName(Environment.ProcessPath)
            ?? AppContext.BaseDirectory);

    /// <summary>Log directory for a launcher/patch artifact: <c>Log/Launcher/</c> beneath the launch target.</summary>
    internal static string GetCanonicalLogDirectory(string baseDirectory) =>
        Path.Combine(Path.GetFullPath(baseDirectory), DirectoryRelativePath);

    /// <summary>
    /// Log directory for standalone-updater output: <c>Log/LauncherUpdater/</c> beneath the launch target.
    /// </summary>
    internal static string GetUpdaterLogDirectory(string baseDirectory) =>
        Path.Combine(Path.GetFullPath(baseDirectory), UpdaterDirectoryRelativePath);

    /// <summary>
    /// Location of the LauncherLogs folder directly under a launch directory, one of the migration
    /// sources.
    /// </summary>
    internal static string GetLegacyLogDirectory(string baseDirectory) =>
        Path.Combine(Path.GetFullPath(baseDirectory), LegacyDirectoryName);

    /// <summary>
    /// Produces launcher_update_yyyy-MM-dd.log from the local date; the invariant culture keeps the
    /// digits and separators fixed whatever the user's regional settings.
    /// </summary>
    internal static string GetLauncherUpdateLogFileName(DateTime localNow) =>
        LauncherUpdateLogFilePrefix +
        localNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) +
        ".log";

    /// <summary>
    /// Builds the canonical path without touching the disk; ResolveLogPath is the variant that
    /// ensures the folder exists and is writable.
    /// </summary>
    internal static string GetLogPath(string fileName) =>
        GetLogPath(BaseDirectory, fileName);

    internal static string GetLogPath(string baseDirectory, string fileName) =>
        Path.Combine(GetCanonicalLogDirectory(baseDirectory), fileName);

    /// <summary>
    /// A blank local application data path falls back to the temp path, making the result equal to
    /// GetTemporaryLogDirectory; candidate deduplication then collapses the two.
    /// </summary>
    internal static string GetLocalApplicationDataLogDirectory(string localApplicationDataDirectory) =>
        Path.Combine(
            Path.GetFullPath(string.IsNullOrWhiteSpace(localApplicationDataDirectory)
                ? Path.GetTempPath()
                : localApplicationDataDirectory),
            LocalApplicationDataDirectoryName,
            DirectoryRelativePath);

    /// <summary>
    /// Final candidate in every list, under the system temp path.
    /// </summary>
    internal static string GetTemporaryLogDirectory() =>
        Path.Combine(
            Path.GetFullPath(Path.GetTempPath()),
            LocalApplicationDataDirectoryName,
            DirectoryRelativePath);

    internal static string ResolveLogDirectory() =>
        ResolveLogDirectory(BaseDirectory);

    internal static string ResolveLogDirectory(string baseDirectory) =>
        ResolveLogDirectory(
            baseDirectory,
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    /// <summary>
    /// Never offers the launch directory itself when ShouldUseLauncherDirectory rejects it; only
    /// ResolveTargetLogPath lifts that rule.
    /// </summary>
    internal static string ResolveLogDirectory(
        string baseDirectory,
        string localApplicationDataDirectory)
    {
        return ResolveWritableLogDirectory(
            GetLogDirectoryCandidates(
                baseDirectory,
                localApplicationDataDirectory,
                allowBootstrapDirectory: false));
    }

    private static string ResolveLogDirectory(
        string baseDirectory,
        string localApplicationDataDirectory,
        bool allowBootstrapDirectory)
    {
        return ResolveWritableLogDirectory(
            GetLogDirectoryCandidates(
                baseDirectory,
                localApplicationDataDirectory,
                allowBootstrapDirectory));
    }

    /// <summary>
    /// Tries candidates in order and returns the first that passes the write probe, logging which
    /// earlier ones failed. If none passes, the last candidate is returned anyway with an error
    /// line, so the result is not guaranteed to be writable or even to exist. Example: if the base
    /// directory is read-only and local application data is writable, the first two probes fail and
    /// the LauncherCoA folder under local application data is returned with a fallback message.
    /// </summary>
    private static string ResolveWritableLogDirectory(
        IReadOnlyList<string> candidates)
    {
        List<string> failures = new();
        foreach (string candidate in candidates)
        {
            if (TryEnsureWritableDirectory(candidate, out Exception? error))
            {
                if (failures.Count > 0)
                {
                    Console.WriteLine(
                        $"[LAUNCHER_LOGS] Using fallback log directory '{candidate}'. " +
                        $"Unavailable locations: {string.Join(" | ", failures)}");
                }

                return candidate;
            }

            failures.Add($"'{candidate}' ({DescribeException(error)})");
        }

        // candidates is never empty here because GetLogDirectoryCandidates always adds the temp
        // folder.
        var lastResortPath = candidates[^1];
        Console.Error.WriteLine(
            $"[LAUNCHER_LOGS] No writable log directory is available. " +
            $"The last-resort path is '{lastResortPath}'. Attempts: {string.Join(
                " | ",
                failures)}");
        return lastResortPath;
    }

    /// <summary>
    /// Unlike GetLogPath, this probes, may create folders on disk and may fall back to local
    /// application data or temp.
    /// </summary>
    internal static string ResolveLogPath(string fileName) =>
        ResolveLogPath(BaseDirectory, fileName);

    internal static string ResolveLogPath(string baseDirectory, string fileName) =>
        ResolveLogPath(
            baseDirectory,
            fileName,
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    internal static string ResolveLogPath(
        string baseDirectory,
        string fileName,
        string localApplicationDataDirectory)
    {
        return Path.Combine(
            ResolveLogDirectory(baseDirectory, localApplicationDataDirectory),
            fileName);
    }

    /// <summary>
    /// Passes allowBootstrapDirectory true, so the target directory and its Log/Launcher stay the
    /// first candidates even when ShouldUseLauncherDirectory would reject it.
    /// </summary>
    internal static string ResolveTargetLogPath(
        string targetDirectory,
        string fileName,
        string localApplicationDataDirectory)
    {
        return Path.Combine(
            ResolveLogDirectory(
                targetDirectory,
                localApplicationDataDirectory,
                allowBootstrapDirectory: true),
            fileName);
    }

    /// <summary>
    /// Same candidate order as ResolveLogPath but without probing, each directory joined with
    /// fileName, listing every place ResolveLogPath could have chosen.
    /// </summary>
    internal static IReadOnlyList<string> GetLogPathCandidates(
        string baseDirectory,
        string fileName,
        string localApplicationDataDirectory) =>
        GetLogDirectoryCandidates(
                baseDirectory,
                localApplicationDataDirectory,
                allowBootstrapDirectory: false)
            .Select(directory => Path.Combine(directory, fileName))
            .ToArray();

    internal static IReadOnlyList<string> GetTargetLogPathCandidates(
        string targetDirectory,
        string fileName,
        string localApplicationDataDirectory) =>
        GetLogDirectoryCandidates(
                targetDirectory,
                localApplicationDataDirectory,
                allowBootstrapDirectory: true)
            .Select(directory => Path.Combine(directory, fileName))
            .ToArray();

    /// <summary>
    /// Migrates the LauncherCoA copies under local application data and temp first; only the
    /// outcome for the executable's own directory is returned.
    /// </summary>
    internal static bool MigrateLegacyLogs()
    {
        MigrateExternalLegacyLogs(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        MigrateExternalLegacyLogs(Path.GetTempPath());
        return MigrateLegacyLogs(BaseDirectory);
    }

    /// <summary>
    /// Moves top-level files from the root's LauncherCoA/LauncherLogs into
    /// LauncherCoA/Log/Launcher, skipping write probes. It then removes the emptied folder and runs
    /// cleanup on the destination. A missing folder, or one that is a reparse point, is left alone;
    /// enumeration and move failures are only logged.
    /// </summary>
    internal static void MigrateExternalLegacyLogs(string storageRoot)
    {
        if (string.IsNullOrWhiteSpace(storageRoot))
            return;

        var logRoot = Path.Combine(
            Path.GetFullPath(storageRoot),
            LocalApplicationDataDirectoryName);
        var legacyDirectory = Path.Combine(logRoot, LegacyDirectoryName);
        if (!Directory.Exists(legacyDirectory) ||
            !CanMigrateLegacyDirectory(legacyDirectory))
        {
            return;
        }

        var destinationDirectory = Path.Combine(logRoot, DirectoryRelativePath);
        // The success flag is not used here; on failure topLevelFiles is empty and the loop does
        // nothing.
        TryGetFilesSafely(
            legacyDirectory,
            SearchOption.TopDirectoryOnly,
            out var topLevelFiles);
        foreach (var sourcePath in topLevelFiles)
        {
            if (!Path.GetFileName(sourcePath).StartsWith(
                    WriteProbePrefix,
                    StringComparison.Ordinal))
            {
                TryMoveFile(sourcePath, destinationDirectory);
            }
        }
        TryDeleteEmptyDirectoryTree(legacyDirectory);
        CleanUpLogFolder(destinationDirectory, DateTime.UtcNow);
    }

    /// <summary>
    /// Moves launcher files out of older layouts in a launch directory and returns false if any
    /// step failed. A bootstrap directory counts as done (true) because logs are not kept there.
    /// The canonical folder must pass a write probe first, otherwise nothing is moved. Because
    /// &amp;= does not short-circuit, every file is still attempted after an earlier failure.
    /// </summary>
    internal static bool MigrateLegacyLogs(string baseDirectory)
    {
        if (string.IsNullOrWhiteSpace(baseDirectory))
            return false;

        if (!ShouldUseLauncherDirectory(baseDirectory))
        {
            Console.WriteLine(
                $"[LAUNCHER_LOGS] Migration skipped for bootstrap directory '{
                    Path.GetFullPath(baseDirectory)}'.");
            return true;
        }

        var destinationDirectory = GetCanonicalLogDirectory(baseDirectory);
        var updaterDirectory = GetUpdaterLogDirectory(baseDirectory);

        // Launcher updater artifacts live beneath the launcher subdirectory
        // (Log/LauncherUpdater/), never as bare Log siblings in the game folder.
        string DestinationFor(string sourcePath) =>
            IsLauncherUpdaterArtifact(Path.GetFileName(sourcePath))
                ? updaterDirectory
                : destinationDirectory;

        if (!TryEnsureWritableDirectory(destinationDirectory, out var destinationError))
        {
            Console.WriteLine(
                $"[LAUNCHER_LOGS] Migration skipped because '{destinationDirectory
                }' is unavailable: {destinationError?.Message}");
            return false;
        }

        var allSucceeded = true;

        // Only recognised artifact names are taken from the launch directory's top level; other
        // files there are left alone.
        allSucceeded &= TryGetFilesSafely(
            baseDirectory,
            SearchOption.TopDirectoryOnly,
            out var legacyTopLevelFiles);
        foreach (var sourcePath in legacyTopLevelFiles)
        {
            if (IsLegacyLauncherArtifact(Path.GetFileName(sourcePath)))
                allSucceeded &= TryMoveFile(sourcePath, DestinationFor(sourcePath));
        }

        // Both legacy folders are emptied recursively with no name filter; files from nested
        // subfolders are flattened into one destination, where GetAvailableDestinationPath renames
        // clashes.
        var topLevelLegacyDirectories = new[]
        {
            GetLegacyLogDirectory(baseDirectory),
            Path.Combine(baseDirectory, LegacyErrorDirectoryName)
        };
        foreach (var legacyDirectory in topLevelLegacyDirectories)
        {
            // A reparse-point folder marks the run as failed but lets the other folder proceed.
            if (!CanMigrateLegacyDirectory(legacyDirectory))
            {
                allSucceeded = false;
                continue;
            }

            allSucceeded &= TryGetFilesSafely(
                legacyDirectory,
                SearchOption.AllDirectories,
                out var files);
            foreach (var sourcePath in files)
            {
                // An enumerated path resolving outside the legacy folder is left in place and
                // counted as a failure.
                if (!IsPathWithinDirectory(legacyDirectory, sourcePath))
                {
                    Console.WriteLine(
                        $"[LAUNCHER_LOGS] Refusing to migrate path outside '{legacyDirectory}': '{sourcePath}'");
                    allSucceeded = false;
                    continue;
                }

                if (Path.GetFileName(sourcePath).StartsWith(
                        WriteProbePrefix,
                        StringComparison.Ordinal))
                {
                    continue;
                }

                allSucceeded &= TryMoveFile(sourcePath, DestinationFor(sourcePath));
            }

            // Runs even after failed moves; folders still holding files are kept.
            TryDeleteEmptyDirectoryTree(legacyDirectory);
        }

        // Mirrors the pre-Launcher-subdir layout (`Log/*.log`)
        var clientLogDirectory = Path.Combine(baseDirectory, ClientLogDirectoryName);
        allSucceeded &= TryGetFilesSafely(
            clientLogDirectory,
            SearchOption.TopDirectoryOnly,
            out var clientLogFiles);
        // Only recognised launcher artifacts move out of the Log folder, and only from its top
        // level.
        foreach (var sourcePath in clientLogFiles)
            if (IsLegacyLauncherArtifact(Path.GetFileName(sourcePath)))
                allSucceeded &= TryMoveFile(sourcePath, DestinationFor(sourcePath));

        // Even when a move fails, bound every resulting directory.
        CleanUpLogFolder(destinationDirectory, DateTime.UtcNow);
        // The updater folder is cleaned even when no updater file moved; a missing folder is a
        // no-op in CleanUpLogFolder.
        CleanUpLogFolder(updaterDirectory, DateTime.UtcNow);

        return allSucceeded;
    }

    /// <summary>
    /// Accepts a name that is in KnownLegacyFileNames, is an updater artifact, or matches
    /// launcher_update_*.log, error_launcher_*.log or .zip, or BackupDebug_*.log; every check
    /// ignores case. Examples: BackupDebug_1.log and error_launcher_x.zip match,
    /// launcher_update_x.txt does not, and a blank name returns false.
    /// </summary>
    internal static bool IsLegacyLauncherArtifact(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
            return false;

        if (KnownLegacyFileNames.Contains(fileName))
            return true;

        var extension = Path.GetExtension(fileName);
        if (!IsLauncherUpdaterArtifact(fileName) &&
            !(fileName.StartsWith(
                  LauncherUpdateLogFilePrefix,
                  StringComparison.OrdinalIgnoreCase) &&
              extension.Equals(".log", StringComparison.OrdinalIgnoreCase)))
        {
            return (fileName.StartsWith(
                        "error_launcher_",
                        StringComparison.OrdinalIgnoreCase) &&
                    (extension.Equals(".log", StringComparison.OrdinalIgnoreCase) ||
                     extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))) ||
                   (fileName.StartsWith(
                        "BackupDebug_",
                        StringComparison.OrdinalIgnoreCase) &&
                    extension.Equals(".log", StringComparison.OrdinalIgnoreCase));
        }

        return true;
    }

    /// <summary>
    /// True for launcher_updater*.log or exactly launcher_updater_failure.txt, ignoring case;
    /// migration routes these to Log/LauncherUpdater. Example: launcher_updater_error.log matches,
    /// launcher_updater_notes.txt does not.
    /// </summary>
    internal static bool IsLauncherUpdaterArtifact(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName) ||
            !fileName.StartsWith(
                "launcher_updater",
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return Path.GetExtension(fileName).Equals(
                   ".log",
                   StringComparison.OrdinalIgnoreCase) ||
               fileName.Equals(
                   "launcher_updater_failure.txt",
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applies retention to the top level of one folder. Only .log, .txt and .json files are
    /// considered, and reparse points, error_launcher_* files and launcher_updater_failure.txt are
    /// skipped. A file last written more than 14 days before utcNow is deleted. Otherwise a .log or
    /// .txt over 1 MiB is trimmed, while .json is only ever removed by age. An error on one file is
    /// logged and the loop moves on.
    /// </summary>
    internal static void CleanUpLogFolder(string logDirectory, DateTime utcNow)
    {
        FileInfo[] logFiles;
        try
        {
            if (!Directory.Exists(logDirectory))
                return;

            logFiles = new DirectoryInfo(logDirectory).GetFiles(
                "*",
                SearchOption.TopDirectoryOnly);
        }
        catch (Exception ex)
        {
            Console.WriteLine(
                $"[LAUNCHER_LOGS] Unable to clean up '{logDirectory}': {ex.Message}");
            return;
        }

        foreach (var logFile in logFiles)
        {
            var extension = logFile.Extension;
            var isTextLog = extension.Equals(
                                ".log",
                                StringComparison.OrdinalIgnoreCase) ||
                            extension.Equals(
                                ".txt",
                                StringComparison.OrdinalIgnoreCase);
            if (!isTextLog &&
                !extension.Equals(".json", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Keep crash/incident artifacts. Reparse points belong outside the
            // log directory and must not be followed or deleted while cleaning it.
            if ((logFile.Attributes & FileAttributes.ReparsePoint) != 0 ||
                logFile.Name.StartsWith(
                    "error_launcher_",
                    StringComparison.OrdinalIgnoreCase) ||
                logFile.Name.Equals(
                    "launcher_updater_failure.txt",
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                // Example: a last write 15 days before utcNow exceeds the 14-day retention, so the
                // file is deleted; exactly 14 days is kept.
                if (utcNow - logFile.LastWriteTimeUtc > LogRetention)
                {
                    logFile.Delete();
                    Console.WriteLine(
                        $"[LAUNCHER_LOGS] Removed '{logFile.FullName}', not written for {
                            LogRetention.TotalDays:0} days");
                }
                else if (isTextLog && logFile.Length > MaximumLogFileBytes)
                {
                    KeepNewestLines(logFile.FullName);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(
                    $"[LAUNCHER_LOGS] Unable to clean up '{logFile.FullName}': {ex.Message
                    }");
            }
        }
    }

    /// <summary>
    /// Rewrites the file in place with its last 256 KiB, dropping everything before the first line
    /// break in that tail so it starts on a whole line. Opening with FileShare.None fails if the
    /// file is already open elsewhere without compatible sharing; CleanUpLogFolder catches and logs
    /// that. Example: a 3 MiB log keeps its final 262,144 bytes minus the partial first line.
    /// </summary>
    private static void KeepNewestLines(string path)
    {
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.ReadWrite,
            FileShare.None);
        if (stream.Length <= MaximumLogFileBytes)
            return; // A concurrent truncation already made this a no-op.

        // Always 256 KiB in practice, since the length check above guarantees more than 1 MiB;
        // Math.Min also keeps the cast to int in range.
        var bufferSize = (int)Math.Min(TrimmedLogTailBytes, stream.Length);
        var buffer = new byte[bufferSize];
        stream.Seek(-bufferSize, SeekOrigin.End);
        stream.ReadExactly(buffer);

        // When the tail contains no line break IndexOf returns -1, so the offset is 0 and the
        // whole tail is kept.
        var lineBreakOffset = Array.IndexOf(buffer, (byte)'\n') + 1;
        // The position sits at the end after the read; SetLength(0) moves it back to 0, so the
        // tail is written from the start of the file.
        stream.SetLength(0);
        stream.Write(buffer, lineBreakOffset, buffer.Length - lineBreakOffset);
    }

    /// <summary>
    /// A missing folder counts as success with no files; an enumeration error is logged and returns
    /// false with an empty array, so callers can always iterate files.
    /// </summary>
    private static bool TryGetFilesSafely(
        string directoryPath,
        SearchOption searchOption,
        out string[] files)
    {
        if (!Directory.Exists(directoryPath))
        {
            files = Array.Empty<string>();
            return true;
        }

        try
        {
            files = Directory.GetFiles(
                directoryPath,
                "*",
                CreateEnumerationOptions(searchOption));
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine(
                $"[LAUNCHER_LOGS] Unable to enumerate '{directoryPath}': {ex.Message}");
            files = Array.Empty<string>();
            return false;
        }
    }

    /// <summary>
    /// Reparse points are skipped so links inside a folder are neither traversed nor returned;
    /// IgnoreInaccessible false makes access errors throw instead of silently shrinking the result.
    /// </summary>
    private static EnumerationOptions CreateEnumerationOptions(SearchOption searchOption) =>
        new()
        {
            RecurseSubdirectories = searchOption == SearchOption.AllDirectories,
            IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.ReparsePoint,
            ReturnSpecialDirectories = false
        };

    /// <summary>
    /// A missing folder is allowed because there is nothing to move. A folder that is itself a
    /// reparse point, or whose attributes cannot be read, is refused so migration never follows it
    /// elsewhere.
    /// </summary>
    private static bool CanMigrateLegacyDirectory(string directoryPath)
    {
        if (!Directory.Exists(directoryPath))
            return true;

        try
        {
            if ((File.GetAttributes(directoryPath) & FileAttributes.ReparsePoint) == 0)
                return true;

            Console.WriteLine(
                $"[LAUNCHER_LOGS] Refusing to migrate reparse-point directory '{directoryPath}'");
            return false;
        }
        catch (Exception ex)
        {
            Console.WriteLine(
                $"[LAUNCHER_LOGS] Unable to validate legacy directory '{directoryPath}': {ex.Message
                }");
            return false;
        }
    }

    /// <summary>
    /// Compares fully resolved paths through GetRelativePath; a rooted result (another drive), or
    /// one that is .. or starts with .. and a separator, lies outside. Example: directory C:\a with
    /// candidate C:\a\b\x.log gives b\x.log and passes, while C:\c\x.log gives ..\c\x.log and
    /// fails. Any exception yields false.
    /// </summary>
    private static bool IsPathWithinDirectory(
        string directoryPath,
        string candidatePath)
    {
        try
        {
            var relativePath = Path.GetRelativePath(
                Path.GetFullPath(directoryPath),
                Path.GetFullPath(candidatePath));
            return !Path.IsPathRooted(relativePath) &&
                   !relativePath.Equals("..", StringComparison.Ordinal) &&
                   !relativePath.StartsWith(
                       $"..{Path.DirectorySeparatorChar}",
                       StringComparison.Ordinal) &&
                   !relativePath.StartsWith(
                       $"..{Path.AltDirectorySeparatorChar}",
                       StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Creates the folder if needed, then proves it accepts writes by creating a uniquely named
    /// probe file with CreateNew and writing one byte. DeleteOnClose removes the probe when the
    /// stream is disposed at the end of the try block, and the File.Delete in finally covers a
    /// probe left behind. On failure the exception is handed back through error.
    /// </summary>
    private static bool TryEnsureWritableDirectory(
        string directoryPath,
        out Exception? error)
    {
        string? probePath = null;
        try
        {
            Directory.CreateDirectory(directoryPath);
            probePath = Path.Combine(
                directoryPath,
                $"{WriteProbePrefix}{Guid.NewGuid():N}.tmp");
            using var probe = new FileStream(
                probePath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 1,
                FileOptions.DeleteOnClose);
            probe.WriteByte(0);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex;
            return false;
        }
        finally
        {
            if (!string.IsNullOrEmpty(probePath))
            {
                try
                {
                    File.Delete(probePath);
                }
                catch
                {
                    // DeleteOnClose owns cleanup after a successful probe.
                }
            }
        }
    }

    /// <summary>
    /// Builds the ordered fallback list: Log/Launcher under the base, the base itself,
    /// LauncherCoA/Log/Launcher under local application data, then the same under temp. The first
    /// two are included only when allowBootstrapDirectory is set or ShouldUseLauncherDirectory
    /// accepts the base. Duplicates are dropped ignoring case, so the list holds one to four
    /// entries.
    /// </summary>
    private static IReadOnlyList<string> GetLogDirectoryCandidates(
        string baseDirectory,
        string localApplicationDataDirectory,
        bool allowBootstrapDirectory)
    {
        var normalizedBase = Path.GetFullPath(baseDirectory);
        var candidates = new List<string>(capacity: 4);

        // `Log/Launcher/` beside the launch target, then the launch target itself.
        if (allowBootstrapDirectory ||
            ShouldUseLauncherDirectory(normalizedBase))
        {
            AddDistinctPath(
                candidates,
                Path.Combine(normalizedBase, DirectoryRelativePath));
            AddDistinctPath(candidates, normalizedBase);
        }

        AddDistinctPath(
            candidates,
            GetLocalApplicationDataLogDirectory(localApplicationDataDirectory));
        AddDistinctPath(candidates, GetTemporaryLogDirectory());
        return candidates;
    }

    /// <summary>
    /// Keeps logs in the launch directory unless LauncherRunContextService.IsFolderWithoutGame
    /// returns true; when that call throws, external storage is chosen.
    /// </summary>
    internal static bool ShouldUseLauncherDirectory(string baseDirectory)
    {
        try
        {
            return !LauncherRunContextService.IsFolderWithoutGame(baseDirectory);
        }
        catch (Exception ex)
        {
            // Without proof of a game folder, prefer external log storage.
            Console.WriteLine(
                $"[LAUNCHER_LOGS] Could not classify '{baseDirectory
                }'; using external log storage: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Comparison ignores case, so paths differing only in letter case count as the same folder.
    /// </summary>
    private static void AddDistinctPath(List<string> paths, string candidate)
    {
        if (!paths.Contains(candidate, StringComparer.OrdinalIgnoreCase))
            paths.Add(candidate);
    }

    private static string DescribeException(Exception? error)
    {
        return error is null
            ? "unknown error"
            : $"{error.GetType().Name}: {error.Message}";
    }

    /// <summary>
    /// A source that no longer exists counts as moved. The destination folder is created on demand
    /// and the target name is chosen so nothing is overwritten; any exception is logged and returns
    /// false.
    /// </summary>
    private static bool TryMoveFile(string sourcePath, string destinationDirectory)
    {
        try
        {
            if (!File.Exists(sourcePath))
                return true;

            Directory.CreateDirectory(destinationDirectory);
            var destinationPath = GetAvailableDestinationPath(
                sourcePath,
                destinationDirectory);
            File.Move(sourcePath, destinationPath);
            Console.WriteLine(
                $"[LAUNCHER_LOGS] Moved '{sourcePath}' to '{destinationPath}'");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine(
                $"[LAUNCHER_LOGS] Unable to move '{sourcePath}': {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Keeps the original name when it is free. Otherwise it inserts .legacy- and the source's last
    /// write time in UTC, then adds -1, -2 and so on until a name is unused. Example: a clashing
    /// app.log becomes app.legacy-STAMP.log, or app.legacy-STAMP-1.log if that also exists, where
    /// STAMP is yyyyMMdd-HHmmss. An unreadable timestamp falls back to the current time.
    /// </summary>
    private static string GetAvailableDestinationPath(
        string sourcePath,
        string destinationDirectory)
    {
        var fileName = Path.GetFileName(sourcePath);
        var destinationPath = Path.Combine(destinationDirectory, fileName);
        if (!File.Exists(destinationPath))
            return destinationPath;

        DateTime sourceTimestamp;
        try
        {
            sourceTimestamp = File.GetLastWriteTimeUtc(sourcePath);
        }
        catch
        {
            sourceTimestamp = DateTime.UtcNow;
        }

        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        var stamp = sourceTimestamp.ToString("yyyyMMdd-HHmmss");
        for (var collisionIndex = 0;; collisionIndex++)
        {
            var suffix = collisionIndex == 0 ? string.Empty : $"-{collisionIndex}";
            var candidateName = $"{stem}.legacy-{stamp}{suffix}{extension}";
            var candidatePath = Path.Combine(destinationDirectory, candidateName);
            if (!File.Exists(candidatePath))
                return candidatePath;
        }
    }

    /// <summary>
    /// A child path is always longer than its parent, so sorting by length descending visits inner
    /// folders before the folders containing them, with the root checked last. Reparse-point
    /// subfolders are skipped by the enumeration options. Any error stops the pass and is only
    /// logged.
    /// </summary>
    private static void TryDeleteEmptyDirectoryTree(string rootDirectory)
    {
        if (!Directory.Exists(rootDirectory))
            return;

        try
        {
            // Deepest-first deletion removes nested empty folders. Non-empty
            // folders intentionally stop cleanup so failed/skipped files remain
            // available for later diagnostics instead of being hidden.
            foreach (var directory in Directory
                         .GetDirectories(
                             rootDirectory,
                             "*",
                             CreateEnumerationOptions(SearchOption.AllDirectories))
                         .OrderByDescending(path => path.Length))
            {
                if (!Directory.EnumerateFileSystemEntries(directory).Any())
                    Directory.Delete(directory);
            }

            if (!Directory.EnumerateFileSystemEntries(rootDirectory).Any())
                Directory.Delete(rootDirectory);
        }
        catch (Exception ex)
        {
            Console.WriteLine(
                $"[LAUNCHER_LOGS] Unable to remove empty legacy directory '{rootDirectory
                }': {ex.Message}");
        }
    }
}
