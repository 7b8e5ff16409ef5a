using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using AlteRio.Downloads;

namespace SoltaLor.Services;

/// <summary>
/// Keeps the setup file up to date.
///
/// This service compares the setup file with the build the release feed advertises. It downloads a newer, signed
/// build and replaces the file with it. When the file cannot be replaced, it keeps the newer build in a cache and
/// starts it from there.
///
/// Updating the setup file is best-effort. Any problem leaves the file untouched and lets the update continue.
/// </summary>
public static class SetupSelfUpdateService
{
    private const string CacheFolderName = "Setup";
    private const string ManifestFileName = "setup-release.json";

    /// <summary>
    /// File name of the downloaded setup file inside a cache release folder.
    /// </summary>
    internal const string CachedSetupFileName = "ChroniclesOfArcadia_Setup.exe";

    internal const string DownloadPageUrl = "https://launcher-downloads.example/download";
    internal const string ExpectedProductName = "Chronicles of DraviLix";

    /// <summary>
    /// Suffix of a download underway. The file keeps it until its build and signer are verified, so other processes
    /// never see a partial or unverified file under the setup's name.
    /// </summary>
    private const string PartialFileSuffix = ".download";

    /// <summary>
    /// Suffix of the previous setup file, moved aside while the new one takes its name.
    /// </summary>
    private const string ReplacedFileSuffix = ".old";

    /// <summary>
    /// Longest a new setup waits to take the setup file's name.
    /// </summary>
    private static readonly TimeSpan PendingReplacementWindow = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Longest a new setup tries to remove the older copy it moved aside. The old process keeps that file locked until
    /// it exits, which a user may not do for a while.
    /// </summary>
    private static readonly TimeSpan ReplacedFileCleanupWindow = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Waits between background attempts to bring the setup file up to date.
    /// </summary>
    internal static readonly TimeSpan[] RetryDelays =
    {
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5)
    };

    private static readonly object StatusLock = new();
    private static SetupSelfUpdateStatus _status = SetupSelfUpdateStatus.Inactive;
    private static int _retryLoopStarted;
    private static LauncherBuildIdentity? _currentIdentity;

    private static readonly HashSet<string> NotNewerReleaseChecksums = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> UnsignedReleaseChecksums = new(StringComparer.OrdinalIgnoreCase);

    private static readonly object LogLock = new();
    private static string? _logPath;

    private static readonly object FailureLock = new();
    private static Action<string, string?>? _failureReporter;
    private static readonly HashSet<string> ReportedFailureKinds = new(StringComparer.Ordinal);
    private static readonly List<(string Summary, string? Details)> QueuedFailures = new();

    private static int _failureNoticeShown;

    internal static event EventHandler? StatusChanged;

    internal static SetupSelfUpdateStatus Status
    {
        get
        {
            lock (StatusLock)
                return _status;
        }
    }

    internal static void SetStatus(SetupSelfUpdateStatus status)
    {
        // A null status is stored as Inactive, so readers never see null.
        lock (StatusLock)
            _status = status ?? SetupSelfUpdateStatus.Inactive;

        // Raised outside the lock, so handlers can read Status without waiting on it.
        StatusChanged?.Invoke(null, EventArgs.Empty);
    }

    internal static string DefaultCacheRoot => GetCacheRoot(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

    internal static string GetCacheRoot(string localApplicationDataDirectory)
    {
        // Falls back to the temp folder when no local application data folder is known.
        return Path.Combine(
            Path.GetFullPath(string.IsNullOrWhiteSpace(localApplicationDataDirectory)
                ? Path.GetTempPath()
                : localApplicationDataDirectory),
            "LauncherCoA",
            CacheFolderName);
    }

    /// <summary>
    /// True when the process runs as the setup file rather than as the installed launcher.
    /// </summary>
    internal static bool IsSetupFileRun(string launcherDirectory, string? processPath)
    {
        // A folder without the game means the process can only be the setup file.
        if (LauncherRunContextService.IsFolderWithoutGame(launcherDirectory))
            return true;

        // In the bootstrap folder the launcher executable is told apart from the setup file by its name.
        return LauncherRunContextService.IsBootstrapRole(launcherDirectory)
               && !string.Equals(Path.GetFileName(processPath ?? string.Empty), "Launcher.exe", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsCurrentProcessSetupFileRun()
    {
        return IsSetupFileRun(LauncherLogStorage.BaseDirectory, Environment.ProcessPath);
    }

    /// <summary>
    /// The build of a launcher executable, from the version stamped on the file, or false when it is not a launcher
    /// file of that name.
    /// </summary>
    internal static bool TryReadIdentity(string executablePath, out LauncherBuildIdentity identity)
    {
        identity = default;

        try
        {
            if (!File.Exists(executablePath))
                return false;

            var info = FileVersionInfo.GetVersionInfo(executablePath);
            // Files from another product are rejected before their version is parsed.
            if (!string.Equals(info.ProductName?.Trim(), ExpectedProductName, StringComparison.Ordinal))
                return false;

            return LauncherBuildIdentity.TryParse(info.FileVersion, info.ProductVersion, out identity);
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal static bool TryReadCurrentIdentity(out LauncherBuildIdentity identity)
    {
        // The identity is read from the executable once and reused. The field is not locked, but
        // every reader computes the same value from the same file.
        if (_currentIdentity.HasValue)
        {
            identity = _currentIdentity.Value;
            return true;
        }

        identity = default;
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(processPath) || !TryReadIdentity(processPath, out identity))
            return false;

        _currentIdentity = identity;
        return true;
    }

    /// <summary>
    /// The build of the running setup file, or null when it is unknown.
    /// </summary>
    internal static long? ReadCurrentBuild()
    {
        // A build of zero or less counts as unknown.
        if (!TryReadCurrentIdentity(out var identity) || identity.Build <= 0)
            return null;

        return identity.Build;
    }

    /// <summary>
    /// True when the setup file is newer than the stable release and should follow the beta channel. Always false when
    /// the stable release is unknown or is a rollback.
    /// </summary>
    internal static bool FollowsBetaChannel(LauncherBuildIdentity current, SetupRelease? stableRelease)
    {
        if (stableRelease == null || stableRelease.IsRollback)
            return false;

        // Follows beta only when stable is strictly older than the running setup. For example,
        // stable build 120 and current build 125 follow beta, while 125 and 125 stay on stable.
        return stableRelease.Identity.CompareTo(current) < 0;
    }

    /// <summary>
    /// The release to test the setup file against, paired with the service that returned it, because a download must
    /// use the same feed as the version string it is compared to.
    /// </summary>
    internal static async Task<(SetupRelease? Release, LauncherUpdateService Service)> GetReleaseToFollowAsync(
        LauncherUpdateService stableService,
        LauncherBuildIdentity current)
    {
        var stableRelease = await stableService.GetReleaseAsync().ConfigureAwait(false);
        if (!FollowsBetaChannel(current, stableRelease))
            return (stableRelease, stableService);

        var betaService = LauncherUpdateService.ForChannel(useBetaChannel: true);
        var betaRelease = await betaService.GetReleaseAsync().ConfigureAwait(false);
        Log($"This setup ({current}) is newer than stable ({stableRelease.Identity}); "
            + $"following the beta channel: {betaRelease?.Identity.ToString() ?? "unavailable"}.");

        // When beta returns nothing, the stable release is tested instead.
        return (betaRelease ?? stableRelease, betaService);
    }

    /// <summary>
    /// Starts a newer setup found in the cache in place of the running setup file.
    /// </summary>
    public static bool TryStartCachedNewerSetup(string[] args)
    {
        try
        {
            if (!OperatingSystem.IsWindows() || !IsCurrentProcessSetupFileRun() || !TryReadCurrentIdentity(out var current))
                return false;

            // A null checksum accepts whatever the manifest records, because no release has been
            // fetched yet at this point.
            var cachedPath = FindVerifiedCachedSetup(DefaultCacheRoot, current, expectedMd5: null);
            if (cachedPath == null)
                return false;

            // Prevents a cached setup from starting itself again in a loop.
            if (IsSameFile(cachedPath, Environment.ProcessPath))
                return false;

            Log("Starting the newer setup downloaded earlier: " + cachedPath);
            // TryStartSetup checks the signature again right before the start.
            return TryStartSetup(cachedPath, args);
        }
        catch (Exception ex)
        {
            Log("Could not start the downloaded setup: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The part of the update that needs the network: downloads the newer setup file next to it, or into the cache
    /// when the setup file cannot be replaced.
    ///
    /// <paramref name="release"/> is the build to test the setup file against. Taking it as an argument lets the caller
    /// pass a beta build when the running setup file is newer than the stable one.
    /// </summary>
    internal static async Task<string?> PrepareNewerSetupAsync(
        LauncherUpdateService updateService,
        SetupRelease release,
        LauncherBuildIdentity current,
        string? setupFilePath,
        string cacheRoot,
        Action<long, long?>? onProgress,
        CancellationToken cancellationToken)
    {
        var serverIdentity = release.Identity;
        // A release is skipped when it is not newer by identity, or when its checksum already
        // produced a download that was not newer or not signed. This keeps a bad release from
        // being downloaded again on every check or retry.
        if (serverIdentity.CompareTo(current) <= 0 || IsKnownNotNewer(release) || IsKnownUnsigned(release))
            return null;

        Log($"Updating {current.ToLogString()} to {serverIdentity.ToLogString()} "
            + $"(setup file: {setupFilePath ?? "unknown"}).");

        // Decided before any download, so a file that can never be replaced in place goes straight
        // to the cache path instead of leaving a partial file next to it.
        var notUpdatedReason = GetReasonSetupFileCannotBeReplaced(setupFilePath, cacheRoot);
        if (notUpdatedReason == null)
        {
            var setupFile = Path.GetFullPath(setupFilePath!);
            var partialPath = setupFile + PartialFileSuffix;
            if (await DownloadVerifiedAsync(updateService, release, current, partialPath, onProgress, cancellationToken)
                    .ConfigureAwait(false) == null)
            {
                return null;
            }

            if (await TryReplaceSetupFileAsync(setupFile, partialPath, cancellationToken).ConfigureAwait(false))
            {
                Log("Replaced the setup file in place: " + setupFile);
                // The setup file itself is now the newer build, so a cached copy would only
                // duplicate it.
                RemoveCache(cacheRoot);
                return setupFile;
            }

            Log("Could not replace " + setupFile + " while it runs; "
                + "starting the newer setup from the cache to finish the replacement after this one exits.");
            // The verified download is passed as the pending replacement. It is copied into the
            // cache rather than moved, so it stays next to the setup file and the cached setup can
            // put it in place after this process exits.
            return TryStoreInCache(partialPath, cacheRoot, release, setupFile, partialPath);
        }

        Log("The setup file cannot be replaced in place (" + notUpdatedReason + "); using the cache.");

        // A cache entry for the same checksum that still passes its checks is reused, so the
        // release is not downloaded twice.
        var cachedPath = FindVerifiedCachedSetup(cacheRoot, current, release.Md5);
        if (cachedPath != null)
            return cachedPath;

        var releaseFolder = GetReleaseFolder(cacheRoot, release);
        Directory.CreateDirectory(releaseFolder);
        var cachePartialPath = Path.Combine(releaseFolder, CachedSetupFileName) + PartialFileSuffix;

        if (await DownloadVerifiedAsync(updateService, release, current, cachePartialPath, onProgress, cancellationToken)
                .ConfigureAwait(false) == null)
        {
            return null;
        }

        // No pending replacement here. The cached copy is the only newer build, and the manifest
        // records which setup file it stands for.
        return TryStoreInCache(cachePartialPath, cacheRoot, release, setupFilePath);
    }

    internal static string? LogFilePath
    {
        get { lock (LogLock) return _logPath; }
        set { lock (LogLock) _logPath = value; }
    }

    internal static void Log(string message)
    {
        Console.WriteLine("[SETUP_UPDATE] " + message);

        try
        {
            lock (LogLock)
            {
                if (_logPath == null)
                {
                    _logPath = LauncherLogStorage.ResolveLogPath(
                        LauncherLogStorage.GetLauncherUpdateLogFileName(DateTime.Now));
                }

                // Written under the lock, so lines from several threads never interleave. Any
                // write failure is ignored, because logging must not stop the update.
                File.AppendAllText(_logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] SETUP_UPDATE (pid {Environment.ProcessId}): {message}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
        }
    }

    internal static string Describe(Exception ex)
    {
        return $"{ex.GetType().Name} 0x{ex.HResult:X8}: {ex.Message}";
    }

    /// <summary>
    /// Where setup file update failures are shown. Failures reported before a reporter is set are queued and handed to
    /// it once <see cref="SetFailureReporter"/> gives one, so detection can start before the launcher window exists.
    /// </summary>
    internal static void SetFailureReporter(Action<string, string?>? reporter)
    {
        List<(string Summary, string? Details)> queued;
        lock (FailureLock)
        {
            _failureReporter = reporter;
            // The queue is copied under the lock and the reporter is called outside it, so a slow
            // reporter never blocks ReportFailure.
            queued = new List<(string, string?)>(QueuedFailures);
            // Setting a null reporter keeps queued failures for the next reporter.
            if (reporter != null)
                QueuedFailures.Clear();
        }

        if (reporter != null)
        {
            foreach (var failure in queued)
                InvokeFailureReporter(reporter, failure.Summary, failure.Details);
        }
    }

    /// <summary>
    /// Logs a failure and reports it to the player once per kind, so a failure that repeats every time the launcher
    /// checks for updates does not turn into a popup on every check.
    /// </summary>
    internal static void ReportFailure(string kind, string summary)
    {
        Log(summary);

        // The log is read before taking FailureLock, so file I/O never happens while that lock is
        // held.
        var details = ReadRecentLog();
        Action<string, string?>? reporter;
        lock (FailureLock)
        {
            // The kind is recorded even when the failure is only queued, so a repeat is dropped
            // whether or not a reporter exists yet.
            if (!ReportedFailureKinds.Add(kind))
                return;

            reporter = _failureReporter;
            if (reporter == null)
            {
                QueuedFailures.Add((summary, details));
                return;
            }
        }

        InvokeFailureReporter(reporter, summary, details);
    }

    private static void InvokeFailureReporter(Action<string, string?> reporter, string summary, string? details)
    {
        try
        {
            reporter(summary, details);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The setup file's own recent log lines, for the error dialog, read from the end of the log file.
    /// </summary>
    internal static string ReadRecentLog()
    {
        try
        {
            string path;
            lock (LogLock)
                path = _logPath ?? (_logPath = LauncherLogStorage.ResolveLogPath(
                    LauncherLogStorage.GetLauncherUpdateLogFileName(DateTime.Now)));

            // The share flags let other processes keep appending to or rotating the log while it
            // is read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // Reads at most the last 64 KiB. For a 200 KiB log, reading starts at 136 KiB, so the
            // first line read may be cut off.
            stream.Seek(Math.Max(0, stream.Length - 64 * 1024), SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            var lines = reader.ReadToEnd().Split('\n').Select(line => line.TrimEnd('\r'))
                .Where(line => line.Contains("SETUP_UPDATE", StringComparison.Ordinal));
            // Keeps the last 40 lines that carry this service's tag.
            return string.Join(Environment.NewLine, lines.TakeLast(40));
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);

    /// <summary>
    /// Why a file cannot become the setup file in place, or null when it can. Checked before anything is downloaded.
    /// </summary>
    internal static string? GetReasonSetupFileCannotBeReplaced(string? setupFilePath, string cacheRoot)
    {
        if (string.IsNullOrWhiteSpace(setupFilePath))
            return "unknown setup file";

        string setupFile;
        try { setupFile = Path.GetFullPath(setupFilePath); }
        catch (Exception) { return "invalid path"; }

        if (!File.Exists(setupFile))
            return "setup file missing";

        if (IsInsideFolder(setupFile, cacheRoot))
            return "running from the cache";

        // Creating a file there is the surest test that the folder is writable.
        var probe = setupFile + PartialFileSuffix;
        try
        {
            // Opened with FileShare.None and deleted at once. Any lock, permission or read-only
            // error surfaces here as the reason.
            using (new FileStream(probe, FileMode.Create, FileAccess.Write, FileShare.None))
            {
            }

            File.Delete(probe);
        }
        catch (Exception ex)
        {
            return "folder not writable: " + Describe(ex);
        }

        try
        {
            // For example, a 10 MB setup file needs 10 + 64 = 74 MB free.
            var needed = new FileInfo(setupFile).Length + ReplacementFreeSpaceMargin;
            var root = Path.GetPathRoot(setupFile);
            // Network paths are skipped because DriveInfo needs a drive root. Any error while
            // checking space is ignored and does not block the replacement.
            if (!string.IsNullOrEmpty(root) && !root.StartsWith(@"\\", StringComparison.Ordinal))
            {
                var available = new DriveInfo(root).AvailableFreeSpace;
                if (available < needed)
                    return $"not enough free space ({available / (1024 * 1024)} MB)";
            }
        }
        catch (Exception)
        {
        }

        return null;
    }

    /// <summary>
    /// Extra free space required before replacing, because the new file is written next to the old one before the old
    /// one is renamed—the two copies are on disk at the same time for a moment.
    /// </summary>
    private const long ReplacementFreeSpaceMargin = 64L * 1024 * 1024;

    /// <summary>
    /// Downloads <paramref name="release"/> to <paramref name="partialPath"/> and keeps it only when it reports a build
    /// newer than <paramref name="current"/> and the expected publisher signed it. Any other file is deleted rather
    /// than risk running it.
    /// </summary>
    private static async Task<string?> DownloadVerifiedAsync(
        LauncherUpdateService updateService,
        SetupRelease release,
        LauncherBuildIdentity current,
        string partialPath,
        Action<long, long?>? onProgress,
        CancellationToken cancellationToken)
    {
        // Removes any leftover from an earlier run, so the download never appends to or is
        // mistaken for an older file.
        TryDelete(partialPath);

        if (!await updateService.DownloadLauncherReleaseAsync(release, partialPath, onProgress, cancellationToken)
                .ConfigureAwait(false))
        {
            TryDelete(partialPath);
            return null;
        }

        // The build is checked before the signature. A file whose identity cannot be read counts
        // as not newer.
        if (!TryReadIdentity(partialPath, out var downloaded) || downloaded.CompareTo(current) <= 0)
        {
            Log("The downloaded launcher is not newer than this setup; not using it.");
            TryDelete(partialPath);
            // Each checksum set is locked on itself, which matches the locks in IsKnownNotNewer
            // and IsKnownUnsigned.
            lock (NotNewerReleaseChecksums)
                NotNewerReleaseChecksums.Add(release.Md5);
            return null;
        }

        if (!PublisherSignatureVerifier.IsFromExpectedPublisher(partialPath, out var signatureFailure))
        {
            TryDelete(partialPath);
            // Remember the release so it is not downloaded again, and tell the player once.
            lock (UnsignedReleaseChecksums)
                UnsignedReleaseChecksums.Add(release.Md5);
            // Reported under the "unsigned" kind, which is shared with TryStartSetup, so the
            // player sees at most one unsigned notice per process.
            ReportFailure("unsigned", $"The downloaded setup {release.Identity.ToLogString()} was discarded: {signatureFailure}.");
            return null;
        }

        return partialPath;
    }

    internal static bool IsKnownNotNewer(SetupRelease release)
    {
        lock (NotNewerReleaseChecksums)
            return NotNewerReleaseChecksums.Contains(release.Md5);
    }

    internal static bool IsKnownUnsigned(SetupRelease release)
    {
        lock (UnsignedReleaseChecksums)
            return UnsignedReleaseChecksums.Contains(release.Md5);
    }

    /// <summary>
    /// Puts <paramref name="newFile"/> in place of <paramref name="setupFile"/>. The running setup file cannot be
    /// deleted or overwritten, but it can be renamed, which lets the new file take its name. Retries briefly because
    /// the launcher may still be starting up and holding the file.
    /// </summary>
    internal static async Task<bool> TryReplaceSetupFileAsync(string setupFile, string newFile, CancellationToken cancellationToken)
    {
        var replacedPath = setupFile + ReplacedFileSuffix;

        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (attempt > 0)
                await Task.Delay(TimeSpan.FromMilliseconds(700), cancellationToken).ConfigureAwait(false);

            // File.Move without overwrite fails when the target exists, so a stale .old from an
            // earlier update must go first.
            TryDelete(replacedPath);

            try
            {
                // The running file is renamed aside first. Its name then becomes free for the new
                // file, because a running file can be renamed but not deleted or overwritten.
                File.Move(setupFile, replacedPath);
            }
            catch (Exception ex)
            {
                Log("Could not move the running setup file aside: " + Describe(ex));
                continue;
            }

            try
            {
                File.Move(newFile, setupFile);
            }
            catch (Exception ex)
            {
                Log("Could not put the new setup in place: " + Describe(ex));
                // Only moves the old file back when nothing holds the setup name. This way a new
                // file that did land is never overwritten.
                RestoreReplacedFile(setupFile, replacedPath);
                continue;
            }

            // The moved-aside copy stays locked while this process runs, so it is hidden instead
            // of deleted. CleanUpAfterUpdateAsync removes it later.
            TryHide(replacedPath);
            return true;
        }

        // Three attempts with two 700 ms waits between them, then the caller falls back to the
        // cache.
        return false;
    }

    private static void RestoreReplacedFile(string setupFile, string replacedPath)
    {
        try
        {
            if (!File.Exists(setupFile) && File.Exists(replacedPath))
                File.Move(replacedPath, setupFile);
        }
        catch (Exception ex)
        {
            Log("Could not put the setup file back yet: " + Describe(ex));
        }
    }

    /// <summary>
    /// Moves a verified download into the cache and records it in the manifest. Returns the cached setup path.
    /// </summary>
    /// <param name="pendingReplacementPath">
    /// The setup file could not be replaced while it was running. The download is then copied rather than moved, so
    /// it stays where it was written, and the cached setup puts it in place once the older one exits; see
    /// <see cref="TryFinishPendingReplacementAsync"/>.
    /// </param>
    private static string? TryStoreInCache(
        string verifiedPath,
        string cacheRoot,
        SetupRelease release,
        string? notUpdatedSetupPath,
        string? pendingReplacementPath = null)
    {
        string? cachedPath = null;
        try
        {
            if (!TryReadIdentity(verifiedPath, out var identity))
            {
                TryDelete(verifiedPath);
                return null;
            }

            var releaseFolder = GetReleaseFolder(cacheRoot, release);
            Directory.CreateDirectory(releaseFolder);
            cachedPath = Path.Combine(releaseFolder, CachedSetupFileName);

            // In the pending case the copy leaves the original in place for
            // TryFinishPendingReplacementAsync.
            if (pendingReplacementPath != null)
                File.Copy(verifiedPath, cachedPath, overwrite: true);
            else
                File.Move(verifiedPath, cachedPath, overwrite: true);

            // The checksum is taken of the file in the cache, because that copy is the one that
            // will run. A mismatch throws, and the catch below removes both files.
            if (!string.Equals(ComputeMd5(cachedPath), release.Md5, StringComparison.OrdinalIgnoreCase))
                throw new IOException("The copy in the setup cache does not match the release checksum.");

            WriteManifest(cacheRoot, new SetupCacheManifest
            {
                Path = cachedPath,
                Md5 = release.Md5,
                Version = identity.Version.ToString(),
                Build = identity.Build,
                NotUpdatedSetupPath = notUpdatedSetupPath ?? string.Empty,
                PendingReplacementPath = pendingReplacementPath ?? string.Empty
            });

            // Only the release just stored is kept, so the cache holds at most one build.
            RemoveOlderReleases(cacheRoot, releaseFolder);
            return cachedPath;
        }
        catch (Exception ex)
        {
            Log("Could not store the newer setup in the cache: " + Describe(ex));
            // On failure the verified download is also deleted, including a pending file next to
            // the setup file, so nothing half-recorded is left behind.
            TryDelete(verifiedPath);
            if (cachedPath != null)
                TryDelete(cachedPath);
            return null;
        }
    }

    /// <summary>
    /// Puts <paramref name="pendingFile"/> in place of <paramref name="setupFile"/>, retrying for up to
    /// <paramref name="window"/> while the older setup file is still locked by the process running it.
    /// </summary>
    internal static async Task<bool> TryFinishPendingReplacementAsync(string setupFile, string pendingFile, TimeSpan window)
    {
        var clock = Stopwatch.StartNew();
        Exception? lastError = null;

        do
        {
            try
            {
                // Overwrite is needed because the older setup still holds this name. The move only
                // succeeds once its process has exited and released the file.
                File.Move(pendingFile, setupFile, overwrite: true);
                // A .old left by an earlier in-place attempt is removed once the new file has the
                // name.
                TryDelete(setupFile + ReplacedFileSuffix);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                lastError = ex;
                // The do/while always makes at least one attempt, even with a zero window. The
                // wait is not cancellable, so the loop can run up to the full window plus one
                // second.
                await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            }
        }
        while (clock.Elapsed < window);

        Log("Could not put the new setup in place of " + setupFile + ": "
            + (lastError != null ? Describe(lastError) : "timed out"));
        return false;
    }

    /// <summary>
    /// A cache folder per release, named after its build or, without one, its version.
    /// </summary>
    private static string GetReleaseFolder(string cacheRoot, SetupRelease release)
    {
        // The folder name holds only digits, or digits and dots, which is the pattern
        // RemoveOlderReleases treats as a release folder.
        return Path.Combine(cacheRoot, release.Identity.Build > 0
            ? release.Identity.Build.ToString(CultureInfo.InvariantCulture)
            : release.Identity.Version.ToString());
    }

    internal static bool TryStartSetup(string setupPath, IEnumerable<string> arguments)
    {
        try
        {
            // Checked right before the start, so a file replaced after an earlier check never runs unchecked.
            if (!PublisherSignatureVerifier.IsFromExpectedPublisher(setupPath, out var signatureFailure))
            {
                ReportFailure("unsigned", setupPath + " was not started: " + signatureFailure + ".");
                return false;
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = setupPath,
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(setupPath) ?? string.Empty
            };
            foreach (var argument in arguments)
                startInfo.ArgumentList.Add(argument);

            using var process = Process.Start(startInfo);
            return process != null;
        }
        catch (Exception ex)
        {
            Log("Could not start " + setupPath + ": " + Describe(ex));
            return false;
        }
    }

    /// <summary>
    /// The setup file could not be brought up to date. The launcher keeps running; the player is told once, and the
    /// attempt is repeated after a delay.
    /// </summary>
    internal static void ReportOutdated(LauncherBuildIdentity current, SetupRelease release)
    {
        SetOutdatedStatus(current, release);

        ReportFailure("outdated",
            $"Could not get the newer setup {release.Identity.ToLogString()}; continuing with {current.ToLogString()}.");

        StartBackgroundRetries();
    }

    internal static void ReportCheckFailed()
    {
        StartBackgroundRetries();
    }

    internal static void StartBackgroundRetries()
    {
        // Exchange returns the old value, so only the first caller sees 0 and starts the loop. The
        // flag is never reset, so at most one retry loop runs per process.
        if (Interlocked.Exchange(ref _retryLoopStarted, 1) != 1)
            _ = Task.Run(RetryLoopAsync);
    }

    /// <summary>
    /// One attempt to bring the setup file up to date, from a background task with no window. Returns true when no
    /// further attempt is needed: it succeeded, the setup file is current, or the release can never be used.
    /// </summary>
    internal static async Task<bool> TryUpdateInBackgroundAsync(CancellationToken cancellationToken)
    {
        // Without a readable identity no attempt can succeed, so retrying stops.
        if (!TryReadCurrentIdentity(out var current))
            return true;

        var stableService = LauncherUpdateService.ForChannel(useBetaChannel: false);
        try
        {
            var (release, updateService) = await GetReleaseToFollowAsync(stableService, current).ConfigureAwait(false);
            string? updated;
            try
            {
                // No release from the feed counts as a transient failure and is retried.
                if (release == null)
                    return false;

                if (release.Identity.CompareTo(current) <= 0 || IsKnownNotNewer(release))
                {
                    SetStatus(SetupSelfUpdateStatus.Inactive);
                    return true;
                }

                updated = await PrepareNewerSetupAsync(
                    updateService,
                    release,
                    current,
                    Environment.ProcessPath,
                    DefaultCacheRoot,
                    onProgress: null,
                    cancellationToken).ConfigureAwait(false);

                if (updated == null)
                {
                    // A download that proved not newer ends the retries and clears the status.
                    if (IsKnownNotNewer(release))
                    {
                        SetStatus(SetupSelfUpdateStatus.Inactive);
                        return true;
                    }

                    SetOutdatedStatus(current, release);
                    // An unsigned release stops the retries, because it would fail the same way
                    // every time. Any other failure is retried.
                    return IsKnownUnsigned(release);
                }
            }
            finally
            {
                // Only the beta service is created here. The stable one is disposed in the outer
                // finally.
                if (!ReferenceEquals(updateService, stableService))
                    updateService.Dispose();
            }

            ReportReady(current, release, updated);
            return true;
        }
        finally
        {
            stableService?.Dispose();
        }
    }

    /// <summary>Marks the newer setup at <paramref name="readySetupPath"/> as ready.</summary>
    internal static void ReportReady(LauncherBuildIdentity current, SetupRelease release, string readySetupPath)
    {
        SetStatus(new SetupSelfUpdateStatus(
            SetupSelfUpdateState.Ready,
            current.ToDisplayString(release.Identity),
            release.Identity.ToDisplayString(current),
            minimumSetupWarning: false,
            readySetupPath: readySetupPath));
    }

    private static void SetOutdatedStatus(LauncherBuildIdentity current, SetupRelease release)
    {
        // The warning is set only when the release names a minimum and the running version is
        // below it.
        var minimumSetupWarning = release.MinimumSetupVersion != null
            && current.Version.CompareTo(release.MinimumSetupVersion) < 0;
        SetStatus(new SetupSelfUpdateStatus(
            SetupSelfUpdateState.Outdated,
            current.ToDisplayString(release.Identity),
            release.Identity.ToDisplayString(current),
            minimumSetupWarning));
    }

    private static async Task RetryLoopAsync()
    {
        var attempt = 0;
        while (true)
        {
            // The index is clamped to the last delay. Attempts 0 to 3 wait 30 s, 1 min, 2 min and
            // 5 min, and every later attempt waits 5 min.
            await Task.Delay(RetryDelays[Math.Min(attempt, RetryDelays.Length - 1)]).ConfigureAwait(false);

            try
            {
                // True ends the loop for good. False or an exception leads to another attempt
                // after the next delay.
                if (await TryUpdateInBackgroundAsync(CancellationToken.None).ConfigureAwait(false))
                    break;
            }
            catch (Exception ex)
            {
                Log("Background attempt failed: " + ex.Message);
            }

            attempt++;
        }
    }

    /// <summary>
    /// Path of a cached setup newer than <paramref name="current"/>, or null when there is none or it fails its
    /// checks.
    /// </summary>
    internal static string? FindVerifiedCachedSetup(string cacheRoot, LauncherBuildIdentity current, string? expectedMd5)
    {
        var manifest = ReadManifest(cacheRoot);
        // Any manifest without a path or checksum is treated as no cache.
        if (manifest == null || string.IsNullOrWhiteSpace(manifest.Path) || string.IsNullOrWhiteSpace(manifest.Md5))
            return null;

        if (expectedMd5 != null && !string.Equals(manifest.Md5, expectedMd5, StringComparison.OrdinalIgnoreCase))
            return null;

        string path;
        try
        {
            path = Path.GetFullPath(manifest.Path);
        }
        catch (Exception)
        {
            return null;
        }

        // A manifest path outside the cache root is never used.
        if (!IsInsideFolder(path, cacheRoot))
            return null;

        if (!TryReadIdentity(path, out var identity) || identity.CompareTo(current) <= 0)
            return null;

        // Checksums are compared case-insensitively, because ComputeMd5 returns upper-case hex.
        return string.Equals(ComputeMd5(path), manifest.Md5, StringComparison.OrdinalIgnoreCase) ? path : null;
    }

    /// <summary>
    /// Runs once at process start, before the launcher window. A setup running from the cache finishes its pending
    /// work; any other setup file cleans up after an earlier update.
    /// </summary>
    public static void OnSetupRunStarting()
    {
        try
        {
            if (!OperatingSystem.IsWindows() || !IsCurrentProcessSetupFileRun())
                return;

            var processPath = Environment.ProcessPath;
            var cacheRoot = DefaultCacheRoot;
            if (string.IsNullOrEmpty(processPath))
                return;

            // A setup running from inside the cache is the copy started in place of an older setup
            // file.
            if (IsInsideFolder(processPath, cacheRoot))
            {
                HandleRunningCopyStart(processPath, cacheRoot);
                return;
            }

            _ = Task.Run(() => CleanUpAfterUpdateAsync(processPath, cacheRoot));
        }
        catch (Exception ex)
        {
            Log("Startup check failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The setup file is running from the cache because the setup file it stands for could not be updated.
    /// </summary>
    private static void HandleRunningCopyStart(string processPath, string cacheRoot)
    {
        var manifest = ReadManifest(cacheRoot);
        if (manifest == null
            || string.IsNullOrWhiteSpace(manifest.NotUpdatedSetupPath)
            || !IsSameFile(manifest.Path, processPath)
            || !TryReadCurrentIdentity(out var current))
        {
            return;
        }

        // If an earlier in-place attempt left the setup name empty, the older file is moved back
        // first.
        RestoreReplacedFile(manifest.NotUpdatedSetupPath, manifest.NotUpdatedSetupPath + ReplacedFileSuffix);

        // A verified download waits next to the older setup file; it is put in place once that file is free.
        var pendingFile = manifest.PendingReplacementPath;
        if (!string.IsNullOrWhiteSpace(pendingFile) && File.Exists(pendingFile))
        {
            // Runs in the background because it may wait up to PendingReplacementWindow for the
            // older process to exit.
            _ = Task.Run(() => FinishPendingReplacementAsync(manifest, cacheRoot, current));
            return;
        }

        // Without a pending file there is nothing to finish, so a leftover partial next to the
        // older setup is removed.
        TryDelete(manifest.NotUpdatedSetupPath + PartialFileSuffix);
        ReportRunningCopy(manifest, current);
    }

    private static void ReportRunningCopy(SetupCacheManifest manifest, LauncherBuildIdentity current)
    {
        ReportFailure("not-replaced",
            $"The setup file {manifest.NotUpdatedSetupPath} could not be updated; {current.ToLogString()} runs from the setup cache.");

        SetStatus(new SetupSelfUpdateStatus(
            SetupSelfUpdateState.RunningCopy,
            current.ToString(),
            current.ToString(),
            minimumSetupWarning: false,
            notUpdatedSetupPath: manifest.NotUpdatedSetupPath));
    }

    private static async Task FinishPendingReplacementAsync(
        SetupCacheManifest manifest,
        string cacheRoot,
        LauncherBuildIdentity current)
    {
        try
        {
            var setupFile = manifest.NotUpdatedSetupPath!;
            var pendingFile = manifest.PendingReplacementPath!;

            var replaced = await TryFinishPendingReplacementAsync(setupFile, pendingFile, PendingReplacementWindow)
                .ConfigureAwait(false);

            if (replaced)
            {
                Log("Put the new setup in place of " + setupFile + " after the older one exited.");
                // A successful replacement clears the record, so later starts no longer report a
                // running copy.
                manifest.NotUpdatedSetupPath = string.Empty;
            }
            else
            {
                // It will not be put in place, so it is not kept.
                TryDelete(pendingFile);
            }

            // The pending path is cleared either way, because the file was either moved into place
            // or deleted.
            manifest.PendingReplacementPath = string.Empty;
            WriteManifest(cacheRoot, manifest);

            if (!replaced)
            {
                // A minimal manifest is enough here, because ReportRunningCopy reads only
                // NotUpdatedSetupPath.
                ReportRunningCopy(new SetupCacheManifest { NotUpdatedSetupPath = setupFile }, current);
            }
        }
        catch (Exception ex)
        {
            Log("Finishing the replacement failed: " + Describe(ex));
        }
    }

    /// <summary>
    /// Removes what an earlier update left behind: the partial download, a cache that holds nothing newer, and the
    /// older setup file moved aside.
    /// </summary>
    private static async Task CleanUpAfterUpdateAsync(string setupFile, string cacheRoot)
    {
        try
        {
            TryDelete(setupFile + PartialFileSuffix);

            // The cache is removed only when it holds nothing newer than this setup. An unreadable
            // identity keeps the cache.
            if (TryReadCurrentIdentity(out var identity)
                && Directory.Exists(cacheRoot)
                && FindVerifiedCachedSetup(cacheRoot, identity, expectedMd5: null) == null)
            {
                RemoveCache(cacheRoot);
            }

            var replacedPath = setupFile + ReplacedFileSuffix;
            var clock = Stopwatch.StartNew();
            // Retries about once a second for up to the cleanup window, while the older process
            // may still hold the file.
            while (File.Exists(replacedPath) && clock.Elapsed < ReplacedFileCleanupWindow)
            {
                TryDelete(replacedPath);
                if (File.Exists(replacedPath))
                    await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            Log("Cleanup after the update failed: " + ex.Message);
        }
    }

    private static void RemoveCache(string cacheRoot)
    {
        try
        {
            if (!Directory.Exists(cacheRoot))
                return;

            // The manifest goes first, so a half-removed cache is never pointed to.
            TryDelete(Path.Combine(cacheRoot, ManifestFileName));
            RemoveOlderReleases(cacheRoot, keepFolder: null);

            // The root is removed only when empty, so unrelated files in it stay.
            if (!Directory.EnumerateFileSystemEntries(cacheRoot).Any())
                Directory.Delete(cacheRoot);
        }
        catch (Exception)
        {
        }
    }

    internal static bool IsInsideFolder(string? path, string folder)
    {
        if (string.IsNullOrEmpty(path))
            return false;

        try
        {
            // The trailing separator keeps a sibling such as "Setup2" from counting as inside
            // "Setup".
            var fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static void TryHide(string path)
    {
        try
        {
            File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
        }
        catch (Exception)
        {
        }
    }

    internal static string? ComputeMd5(string path)
    {
        try
        {
            using var md5 = MD5.Create();
            using var stream = File.OpenRead(path);
            // Returns upper-case hex, or null when the file cannot be read. Null never equals a
            // stored checksum.
            return Convert.ToHexString(md5.ComputeHash(stream));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static bool IsSameFile(string first, string? second)
    {
        if (string.IsNullOrEmpty(second))
            return false;

        try
        {
            // Compares full paths while ignoring case. Links and short names are not resolved.
            return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static SetupCacheManifest? ReadManifest(string cacheRoot)
    {
        try
        {
            var manifestPath = Path.Combine(cacheRoot, ManifestFileName);
            return File.Exists(manifestPath)
                ? JsonSerializer.Deserialize<SetupCacheManifest>(File.ReadAllText(manifestPath))
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void WriteManifest(string cacheRoot, SetupCacheManifest manifest)
    {
        var manifestPath = Path.Combine(cacheRoot, ManifestFileName);
        var tempPath = manifestPath + ".tmp";
        // Writing to a temp file and then moving it means a reader never sees a half-written
        // manifest.
        File.WriteAllText(tempPath, JsonSerializer.Serialize(manifest));
        File.Move(tempPath, manifestPath, overwrite: true);
    }

    private static void RemoveOlderReleases(string cacheRoot, string? keepFolder)
    {
        try
        {
            foreach (var directory in Directory.GetDirectories(cacheRoot))
            {
                if (keepFolder != null && string.Equals(Path.GetFullPath(directory), Path.GetFullPath(keepFolder), StringComparison.OrdinalIgnoreCase))
                    continue;

                // Only folders named like a build or a version are release folders.
                if (!Path.GetFileName(directory).All(c => char.IsDigit(c) || c == '.'))
                    continue;

                try { Directory.Delete(directory, recursive: true); } catch (Exception) { }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Shows a message only when this process is the website's setup file. Asks the player before opening the
    /// download page, and only shows it once per process: the cleanup paths can call it more than once.
    /// </summary>
    internal static void ShowFailureNoticeIfSetupFileRun(Func<string, string, string> getText)
    {
        try
        {
            // The flag is set before the other checks, so the notice is considered once per
            // process even when this process is not the setup file.
            if (!OperatingSystem.IsWindows() || Interlocked.Exchange(ref _failureNoticeShown, 1) == 1 || !IsCurrentProcessSetupFileRun())
                return;

            var title = SafeText(getText, "SetupFailureNoticeTitle", "Chronicles of Arcadia");
            var message = SafeText(getText, "SetupFailureNoticeMessage", "The installer stopped because of an error. Please download the latest installer from launcher-downloads.example/download and run it again.\n\nOpen the download page now?");

            // MB_YESNO | MB_ICONERROR | MB_SETFOREGROUND
            const uint flags = 0x00000004 | 0x00000010 | 0x00010000;
            // The MessageBoxW return value for the Yes button.
            const int IDYES = 6;

            if (MessageBoxW(IntPtr.Zero, message, title, flags) == IDYES)
            {
                var startInfo = new ProcessStartInfo(DownloadPageUrl) { UseShellExecute = true };
                using (Process.Start(startInfo)) { }
            }
        }
        catch (Exception)
        {
        }
    }

    private static string SafeText(Func<string, string, string> getText, string key, string fallback)
    {
        try
        {
            var text = getText(key, fallback);
            // Blank or failing translations fall back to the built-in text.
            return string.IsNullOrWhiteSpace(text) ? fallback : text;
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The manifest for the cache. An empty string in a path field means there is none.
    /// </summary>
    private sealed class SetupCacheManifest
    {
        public string Path { get; set; } = string.Empty;
        public string Md5 { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public long Build { get; set; }
        public string NotUpdatedSetupPath { get; set; } = string.Empty;
        public string PendingReplacementPath { get; set; } = string.Empty;
    }
}
