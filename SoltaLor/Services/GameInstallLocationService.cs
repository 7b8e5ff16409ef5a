/*
 * Remembers which folder holds the game and hands a running bootstrap launcher over to a
 * Launcher.exe copied into the chosen install folder. A JSON record under the local application
 * data folder stores the last known install path. Path resolution tries that record first, then
 * the path service's candidates, then the default path, and rates each one with DetectPathState
 * from marker files and install artifacts. A handoff copies the launcher through the synchronizer,
 * writes a request file into the folder's .installer-cache, and starts the copy. It then polls for
 * an acknowledgement file holding a fresh token before it commits or rolls back the copy. The
 * started launcher claims the request by renaming it, writes that acknowledgement, and later
 * completes, releases or abandons the claim by token.
 */
using SoltaLor.Assets.Resources;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SoltaLor.Services;

/// <summary>
/// Most public methods log a failure through the diagnostic writer and return false, an empty
/// string or a failed result instead of throwing. SaveSuccessfulInstall and a cancelled handoff
/// rethrow.
/// </summary>
public sealed class GameInstallLocationService
{
    /// <summary>
    /// These three names build the saved-record path: local app data, then LauncherCoA, then Cache,
    /// then game-install-location.json. GetLocationFilePath uses the temp folder instead when local
    /// app data is blank.
    /// </summary>
    private const string CacheFolderName = "LauncherCoA";
    private const string CacheSubfolderName = "Cache";
    private const string LocationFileName = "game-install-location.json";
    /// <summary>
    /// All three handoff files live in the install folder's .installer-cache subfolder. The request
    /// is renamed to the claim name when it is picked up, and the acknowledgement file holds only
    /// the handoff token.
    /// </summary>
    internal const string HandoffRequestFileName = "launcher-handoff.json";
    internal const string HandoffClaimFileName = "launcher-handoff.processing.json";
    internal const string HandoffAcknowledgementFileName = "launcher-handoff.ready";
    /// <summary>
    /// A request or claim whose CreatedAtUtc is more than two hours old is treated as stale, and
    /// all handoff files are cleared when it is read.
    /// </summary>
    private static readonly TimeSpan HandoffRequestTtl = TimeSpan.FromHours(2);
    /// <summary>
    /// Default acknowledgement wait. It is polled every 25 ms, so a full wait makes at most about
    /// 2400 checks.
    /// </summary>
    internal static readonly TimeSpan HandoffStartupTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan HandoffStartupPollInterval = TimeSpan.FromMilliseconds(25);
    /// <summary>
    /// How long TryTerminate may wait for an unacknowledged launcher to exit before it is reported
    /// as still running.
    /// </summary>
    private static readonly TimeSpan HandoffProcessExitTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Default wait for the started launcher's window signal after a successful handoff, polled
    /// every 50 ms, which is about 500 checks. Running out of time is logged but is not a failure.
    /// </summary>
    internal static readonly TimeSpan HandoffShownTimeout = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan HandoffShownPollInterval = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// Carries the window signal and the started process out of StartHandoffCoreAsync, so
    /// StartHandoffAsync can keep waiting on them after the core returns and dispose of both in its
    /// finally block.
    /// </summary>
    private sealed class HandoffWindowWait
    {
        internal InstallHandoffWindowSignal? Signal { get; set; }
        internal RuntimeLauncherProcessHandle? Process { get; set; }
    }

    /// <summary>
    /// Shape of the JSON saved at GetLocationFilePath. InstalledAtUtc is kept across rewrites of
    /// the same path, and LastSeenUtc is refreshed on each write.
    /// </summary>
    private sealed class GameInstallLocationRecord
    {
        public string? InstallPath { get; set; }
        public string? LauncherPath { get; set; }
        public DateTime InstalledAtUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
    }
    private readonly InstallPathService _pathService;
    private readonly Func<string> _localAppDataProvider;
    private readonly Func<string> _processPathProvider;
    private readonly Func<string> _baseDirectoryProvider;
    /// <summary>
    /// Returns a handle for the started launcher, or null when nothing was started. Every launch in
    /// this class goes through this delegate.
    /// </summary>
    private readonly Func<ProcessStartInfo, RuntimeLauncherProcessHandle?> _processStarter;
    private readonly RuntimeLauncherSynchronizer _launcherSynchronizer;
    /// <summary>
    /// Per-instance copies of the timeouts, so injected values can replace the static defaults. A
    /// shown timeout of zero or less turns off the window wait.
    /// </summary>
    private readonly TimeSpan _handoffStartupTimeout;
    private readonly TimeSpan _handoffShownTimeout;
    private readonly Func<string, InstallHandoffWindowSignal?> _windowSignalFactory;
    private readonly InstallHandoffDiagnosticWriter? _diagnosticWriter;
    /// <summary>
    /// Used as a 0/1 flag with Interlocked, so a failing acknowledgement read is logged only once
    /// per handoff instead of on every 25 ms poll. StartHandoffCoreAsync resets it to 0.
    /// </summary>
    private int _handoffAcknowledgementReadFailureLogged;

    /// <summary>
    /// Wires the service to the real environment. The base directory falls back to
    /// AppContext.BaseDirectory when the process path has no directory part.
    /// </summary>
    public GameInstallLocationService()
        : this(
            new InstallPathService(),
            () => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            () => Environment.ProcessPath ?? string.Empty,
            () => Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory)
    {
    }

    /// <summary>
    /// Constructor that lets each file system, process and timing dependency be replaced. The four
    /// providers are required, and every other argument falls back to a default.
    /// </summary>
    internal GameInstallLocationService(
        InstallPathService pathService,
        Func<string> localAppDataProvider,
        Func<string> processPathProvider,
        Func<string> baseDirectoryProvider,
        Func<ProcessStartInfo, bool>? processStarter = null,
        RuntimeLauncherSynchronizer? launcherSynchronizer = null,
        Func<ProcessStartInfo, RuntimeLauncherProcessHandle?>? processHandleStarter = null,
        TimeSpan? handoffStartupTimeout = null,
        InstallHandoffDiagnosticWriter? diagnosticWriter = null,
        TimeSpan? handoffShownTimeout = null,
        Func<string, InstallHandoffWindowSignal?>? windowSignalFactory = null)
    {
        _pathService = pathService ?? throw new ArgumentNullException(nameof(pathService));
        _localAppDataProvider = localAppDataProvider ?? throw new ArgumentNullException(nameof(localAppDataProvider));
        _processPathProvider = processPathProvider ?? throw new ArgumentNullException(nameof(processPathProvider));
        _baseDirectoryProvider = baseDirectoryProvider ?? throw new ArgumentNullException(nameof(baseDirectoryProvider));
        // processHandleStarter wins over processStarter, which wins over StartProcess. A
        // bool-returning starter is adapted so that true yields an AssumeRunning handle and false
        // yields null.
        _processStarter = processHandleStarter ??
            (processStarter is null
                ? StartProcess
                : startInfo => processStarter(startInfo) ? RuntimeLauncherProcessHandle.AssumeRunning() : null);
        _launcherSynchronizer = launcherSynchronizer ?? new RuntimeLauncherSynchronizer();
        _handoffStartupTimeout = handoffStartupTimeout ?? HandoffStartupTimeout;
        _handoffShownTimeout = handoffShownTimeout ?? HandoffShownTimeout;
        _windowSignalFactory = windowSignalFactory ?? InstallHandoffWindowSignal.TryCreate;
        // When no writer is passed, one is built from the same base-directory and app-data
        // providers, so an injected environment also decides where diagnostics go.
        _diagnosticWriter = diagnosticWriter ?? InstallHandoffDiagnostics.CreateWriter(_baseDirectoryProvider, _localAppDataProvider);
    }

    /// <summary>
    /// Returns a resolution in every case: the saved path if it is anything other than
    /// NotInstalled, else the first acceptable candidate, else the default path even when nothing
    /// is installed there.
    /// </summary>
    public GameInstallLocationResolution ResolveBestKnownInstallPath()
    {
        var record = ReadSavedRecord();
        // The saved path is accepted for any status except NotInstalled, including RepairNeeded
        // and InstallCanceled, so an unfinished install at the saved location still wins over
        // candidates.
        if (!string.IsNullOrWhiteSpace(record?.InstallPath))
        {
            var savedResolution = BuildResolution(
                    record.InstallPath,
                    GameInstallLocationSource.Saved);
            if (IsKnownInstallCandidate(savedResolution.Status))
            {
                // Rewrites the record with the normalized paths and a new LastSeenUtc. A failure
                // here is only logged and does not change the returned resolution.
                TouchLastSeen(record, savedResolution);
                return savedResolution;
            }
        }

        // Candidates are taken in the order the path service yields them, and the first one that
        // qualifies ends the search.
        foreach (var candidate in _pathService.GetKnownInstallLocationCandidates())
        {
            var resolution = BuildResolution(
                candidate.Path,
                candidate.IsCurrentDefault
                    ? GameInstallLocationSource.Default
                    : GameInstallLocationSource.Detected);

            if (!IsKnownInstallCandidate(resolution.Status))
            {
                continue;
            }

            // A candidate that is not complete, such as RepairNeeded, is returned only when it
            // accepts incomplete installs. Otherwise the loop moves on, and that candidate is not
            // reconsidered.
            if (candidate.AcceptsIncompleteInstall || IsCompleteInstallStatus(resolution.Status))
            {
                return resolution;
            }
        }

        // Reached when neither the record nor any candidate qualified. The result is marked
        // Default and may carry NotInstalled.
        var defaultPath = _pathService.GetDefaultInstallPath();
        return BuildResolution(defaultPath, GameInstallLocationSource.Default);
    }

    /// <summary>
    /// Rates the launcher's own folder as a Detected location without reading or writing the saved
    /// record.
    /// </summary>
    public GameInstallLocationResolution ResolveLauncherFolderInstallPath(string? launcherDirectory)
    {
        return BuildResolution(
            launcherDirectory,
            GameInstallLocationSource.Detected);
    }

    /// <summary>
    /// Saves the folder of a running runtime launcher as the known location, but only when
    /// DetectPathState calls it fully Installed. No install-state marker is written.
    /// </summary>
    public void RememberRuntimeInstallLocation(string? installPath)
    {
        var normalizedPath = _pathService.NormalizeInstallPath(installPath);
        if (string.IsNullOrWhiteSpace(normalizedPath))
        {
            return;
        }

        try
        {
            if (DetectPathState(normalizedPath) != GameInstallLocationStatus.Installed)
            {
                return;
            }

            var existingRecord = ReadSavedRecord();
            // Skips the write when the same path was seen within the last 12 hours. For example, a
            // record last seen 3 hours ago is left alone, while one seen 13 hours ago is rewritten
            // with a new LastSeenUtc.
            if (existingRecord is not null &&
                PathsEqual(existingRecord.InstallPath, normalizedPath) &&
                existingRecord.LastSeenUtc > DateTime.UtcNow.AddHours(-12))
            {
                return;
            }

            // The launcher path is always taken to be Launcher.exe in the install folder.
            // InstalledAtUtc is kept when the record already names this path.
            SaveKnownInstallLocation(normalizedPath, Path.Combine(normalizedPath, "Launcher.exe"));
        }
        catch (Exception exception)
        {
            LogDiagnostic("remember_runtime_install_location", normalizedPath, exception);
        }
    }

    /// <summary>
    /// Deletes the whole location file, but only when it records this same path. A record for a
    /// different folder stays untouched.
    /// </summary>
    public void ForgetInstallLocation(string? installPath)
    {
        var normalizedPath = _pathService.NormalizeInstallPath(installPath);
        if (string.IsNullOrWhiteSpace(normalizedPath))
        {
            return;
        }

        try
        {
            var record = ReadSavedRecord();
            if (record is null ||
                !PathsEqual(record.InstallPath, normalizedPath))
            {
                return;
            }

            var locationPath = GetLocationFilePath();
            if (File.Exists(locationPath))
            {
                File.Delete(locationPath);
            }
        }
        catch (Exception exception)
        {
            LogDiagnostic("forget_install_location", normalizedPath, exception);
        }
    }

    /// <summary>
    /// Rates a folder from its markers and artifacts. The checks are ordered, so a cancel marker
    /// outranks an in-progress marker, which outranks recovery data. All of these outrank the
    /// artifact and launcher checks.
    /// </summary>
    public GameInstallLocationStatus DetectPathState(string? path)
    {
        var normalizedPath = _pathService.NormalizeInstallPath(path);
        // A blank, relative or missing folder is NotInstalled before any marker is looked at.
        if (!InstallPathService.IsFullyQualifiedInstallPath(normalizedPath) ||
            !Directory.Exists(normalizedPath))
        {
            return GameInstallLocationStatus.NotInstalled;
        }

        if (InstallRuntimeGuard.HasInstallCanceledMarker(normalizedPath))
        {
            return GameInstallLocationStatus.InstallCanceled;
        }

        if (InstallRuntimeGuard.HasInstallInProgressMarker(normalizedPath))
        {
            return GameInstallLocationStatus.RepairNeeded;
        }

        if (InstallRuntimeGuard.HasInstallRecovery(normalizedPath))
        {
            return GameInstallLocationStatus.RepairNeeded;
        }

        var hasCompleteInstall = GameInstallArtifacts.IsCompleteInstall(normalizedPath);
        var hasLauncher = File.Exists(Path.Combine(normalizedPath, "Launcher.exe"));

        // A complete install with Launcher.exe is Installed, and without it is
        // InstalledMissingLauncher. An incomplete folder with any install artifact needs repair,
        // and anything else counts as not installed.
        return (hasCompleteInstall, hasLauncher) switch
        {
            (true, true) => GameInstallLocationStatus.Installed,
            (true, false) => GameInstallLocationStatus.InstalledMissingLauncher,
            (false, _) when GameInstallArtifacts.HasAnyInstallArtifact(normalizedPath) => GameInstallLocationStatus.RepairNeeded,
            _ => GameInstallLocationStatus.NotInstalled
        };
    }

    /// <summary>
    /// Unlike the other save paths, this one rethrows after logging, so callers find out when the
    /// install-state marker or the record could not be written.
    /// </summary>
    public void SaveSuccessfulInstall(string? installPath, string? launcherPath)
    {
        try
        {
            SaveInstallLocation(installPath, launcherPath, writeInstallState: true);
        }
        catch (Exception exception)
        {
            LogDiagnostic("save_successful_install", installPath, exception, $"LauncherPath='{launcherPath}'.");
            throw;
        }
    }

    /// <summary>
    /// Records a location without touching the install-state marker. Called after a runtime
    /// location is remembered and after an acknowledged handoff.
    /// </summary>
    private void SaveKnownInstallLocation(string? installPath, string? launcherPath)
    {
        SaveInstallLocation(installPath, launcherPath, writeInstallState: false);
    }

    /// <summary>
    /// Same as SaveKnownInstallLocation, without writing the install-state marker.
    /// </summary>
    internal void SavePendingInstallLocation(string? installPath, string? launcherPath)
    {
        SaveInstallLocation(installPath, launcherPath, writeInstallState: false);
    }

    /// <summary>
    /// Builds and writes the location record for a normalized path, and returns without writing
    /// anything when the path normalizes to blank.
    /// </summary>
    private void SaveInstallLocation(string? installPath, string? launcherPath, bool writeInstallState)
    {
        var normalizedInstallPath = _pathService.NormalizeInstallPath(installPath);
        if (string.IsNullOrWhiteSpace(normalizedInstallPath))
        {
            return;
        }
        var now = DateTime.UtcNow;
        var existingRecord = ReadSavedRecord();
        // InstalledAtUtc carries over only when the saved record names the same folder. Switching
        // folders restarts it at the current time.
        var installedAtUtc = existingRecord is not null &&
            PathsEqual(existingRecord.InstallPath, normalizedInstallPath)
            ? existingRecord.InstalledAtUtc
            : now;
        // A blank launcherPath becomes Launcher.exe in the install folder. An InstalledAtUtc left
        // at default in an older record is replaced by now.
        var record = new GameInstallLocationRecord
        {
            InstallPath = normalizedInstallPath,
            LauncherPath = string.IsNullOrWhiteSpace(launcherPath)
                ? Path.Combine(normalizedInstallPath, "Launcher.exe")
                : launcherPath,
            InstalledAtUtc = installedAtUtc == default ? now : installedAtUtc,
            LastSeenUtc = now
        };

        // The marker is written and read back before the record. If that check fails, the
        // IOException stops the method before WriteRecord, so the record never points at a folder
        // whose completion could not be stored.
        if (writeInstallState)
        {
            GameInstallArtifacts.WriteInstallStateMarker(normalizedInstallPath, record.LauncherPath);
            if (!GameInstallArtifacts.HasValidInstallStateMarker(normalizedInstallPath))
            {
                throw new IOException($"The completed installation state could not be saved in '{normalizedInstallPath}'.");
            }
        }

        WriteRecord(record);
    }

    /// <summary>
    /// Returns the path of a runtime Launcher.exe in the install folder, copying the bootstrap
    /// launcher there through prepare and commit when needed. It returns an empty string when the
    /// folder is missing or the copy fails.
    /// </summary>
    public string EnsureRuntimeLauncher(string? installPath, string? bootstrapLauncherPath = null)
    {
        var normalizedInstallPath = _pathService.NormalizeInstallPath(installPath);
        if (string.IsNullOrWhiteSpace(normalizedInstallPath) ||
            !Directory.Exists(normalizedInstallPath))
        {
            return string.Empty;
        }

        var runtimeLauncherPath = Path.Combine(normalizedInstallPath, "Launcher.exe");
        // Without an explicit bootstrap path, the running process's own executable is the source.
        var currentLauncherPath = string.IsNullOrWhiteSpace(bootstrapLauncherPath)
            ? _processPathProvider()
            : bootstrapLauncherPath;
        // With no usable source, an existing runtime launcher is still returned, so a missing
        // bootstrap does not hide a launcher that is already in place.
        if (string.IsNullOrWhiteSpace(currentLauncherPath) || !File.Exists(currentLauncherPath))
        {
            return File.Exists(runtimeLauncherPath) ? runtimeLauncherPath : string.Empty;
        }

        try
        {
            // When the source already is the runtime launcher, nothing is copied, because copying
            // a file onto itself has no effect here.
            if (PathsEqual(currentLauncherPath, runtimeLauncherPath))
            {
                return File.Exists(runtimeLauncherPath) ? runtimeLauncherPath : string.Empty;
            }

            // Prepare reports failure through its result rather than by throwing. Only a
            // successful preparation is committed, and the last argument is passed as false here.
            var preparation = _launcherSynchronizer.Prepare(currentLauncherPath, runtimeLauncherPath, _diagnosticWriter, false);
            if (!preparation.Success)
            {
                Console.WriteLine($"[GameInstallLocationService] Failed to ensure runtime Launcher.exe: {preparation.Error}");
                return string.Empty;
            }

            RuntimeLauncherSynchronizer.Commit(preparation);
            return preparation.LauncherPath;
        }
        catch (Exception exception)
        {
            LogDiagnostic("ensure_runtime_launcher", runtimeLauncherPath, exception, $"BootstrapPath='{currentLauncherPath}'.");
            return string.Empty;
        }
    }

    /// <summary>
    /// True only when the running launcher's base directory and the normalized install path name
    /// the same folder, as judged by PathsEqual. Errors give false.
    /// </summary>
    public bool IsCurrentLauncherDirectory(string? installPath)
    {
        var normalizedInstallPath = _pathService.NormalizeInstallPath(installPath);
        if (string.IsNullOrWhiteSpace(normalizedInstallPath))
        {
            return false;
        }

        try
        {
            return PathsEqual(_baseDirectoryProvider(), normalizedInstallPath);
        }
        catch (Exception exception)
        {
            LogDiagnostic("compare_current_launcher_directory", normalizedInstallPath, exception);
            return false;
        }
    }

    /// <summary>
    /// Runs the handoff and, once it has started, calls runtimeLauncherCommitted and then waits for
    /// the new launcher's window. The signal and process stored in windowWait are disposed here
    /// whatever the outcome.
    /// </summary>
    public async Task<GameInstallHandoffResult> StartHandoffAsync(
        GameInstallHandoffRequest? request,
        CancellationToken cancellationToken = default,
        Action? runtimeLauncherCommitted = null)
    {
        var windowWait = new HandoffWindowWait();
        try
        {
            var result = await StartHandoffCoreAsync(request, windowWait, cancellationToken)
                .ConfigureAwait(false);
            if (result.Success)
            {
                // The launcher in the selected folder takes over from here; wait until it
                // reports its own window.
                runtimeLauncherCommitted?.Invoke();
                // Only a launcher that exits with an error before its window appears turns the
                // success into a failure. A timeout still returns the Started result.
                var windowDidNotConfirm = await WaitForRuntimeLauncherWindowAsync(
                    windowWait.Signal,
                    windowWait.Process,
                    request?.TargetPath).ConfigureAwait(false);
                if (windowDidNotConfirm)
                {
                    return GameInstallHandoffResult.Failed(GetResourceString(
                        nameof(Resources.GameInstallHandoffClosedEarly),
                        "The launcher in the selected folder closed before installation could continue. Try again. If this happens again, send the installation log to support."));
                }
            }

            return result;
        }
        finally
        {
            windowWait.Signal?.Dispose();
            windowWait.Process?.Dispose();
        }
    }

    /// <summary>
    /// Returns true only when the process exits with an error before the signal is set. A set
    /// signal, a missing signal, a disabled timeout or running out of time all return false.
    /// </summary>
    private async Task<bool> WaitForRuntimeLauncherWindowAsync(
        InstallHandoffWindowSignal? signal,
        RuntimeLauncherProcessHandle? process,
        string? installPath)
    {
        // Without a signal there is nothing to wait for, so the result is treated as confirmed
        // right away.
        if (signal is null || _handoffShownTimeout <= TimeSpan.Zero)
        {
            return false;
        }

        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.Elapsed < _handoffShownTimeout)
        {
            if (signal.IsSet)
            {
                return false;
            }

            // A process that is still running, or that exited without an error, keeps the loop
            // going until the signal or the timeout.
            if (process?.HasExitedWithError == true)
            {
                LogDiagnostic("wait_for_runtime_launcher_window", installPath ?? string.Empty, null,
                    "The launcher in the game folder ended with an error before its window appeared; the setup file stays open.");
                return true;
            }

            // This delay takes no cancellation token, so once the handoff has started this wait
            // always runs to the signal, an error exit or the full timeout.
            await Task.Delay(HandoffShownPollInterval).ConfigureAwait(false);
        }

        LogDiagnostic("wait_for_runtime_launcher_window", installPath ?? string.Empty, null,
            $"The launcher in the game folder did not report its window within {_handoffShownTimeout.TotalSeconds:0} s; the setup file closes anyway.");
        return false;
    }

    /// <summary>
    /// Writes the chosen game and launcher languages into MelroTra.ini in the install folder before
    /// the new launcher starts. Any failure is only logged and never stops the handoff.
    /// </summary>
    private void CarryLanguagesIntoGameFolder(GameInstallHandoffRequest request, string installPath)
    {
        // Opening an existing installation keeps the language settings already there.
        if (request.Action is GameInstallHandoffAction.None or GameInstallHandoffAction.OpenExisting ||
            string.IsNullOrWhiteSpace(request.LauncherLanguageCode))
        {
            return;
        }

        var gameSettingsPath = Path.Combine(installPath, "MelroTra.ini");
        try
        {
            // The settings path is checked by the path safety helper before the file is tested or
            // written, and a violation lands in the catch below.
            InstallPathSafety.EnsureSafePathForMutation(installPath, gameSettingsPath);
            if (File.Exists(gameSettingsPath) && !request.LanguagesChosenByPlayer)
            {
                // Settings already there are kept unless the player chose the languages.
                return;
            }

            var gameCode = LanguageSettingsService.NormalizeGameLanguageCode(request.GameLanguageCode);
            var launcherCode = LanguageSettingsService.NormalizeLauncherLanguageCode(request.LauncherLanguageCode);
            // The third argument is true only when both normalized codes are equal. For example,
            // game "de" with launcher "de" passes true, and "de" with "en" passes false.
            var result = new LanguageSettingsService(gameSettingsPath).Save(gameCode, launcherCode, gameCode == launcherCode);
            if (!result.Succeeded)
            {
                LogDiagnostic(
                    "carry_languages_into_game_folder",
                    gameSettingsPath,
                    details: $"Status={result.Status}; the launcher in the game folder detects its language itself.");
            }
        }
        catch (Exception exception)
        {
            // Best effort only: the launcher in the game folder detects its languages itself.
            LogDiagnostic("carry_languages_into_game_folder", gameSettingsPath, exception);
        }
    }

    /// <summary>
    /// Runs the handoff in order: validate the request and path, check folder content, copy the
    /// launcher, check again, write languages and the request, start the launcher and wait for its
    /// acknowledgement. It then commits or rolls back the launcher copy exactly once.
    /// </summary>
    private async Task<GameInstallHandoffResult> StartHandoffCoreAsync(
        GameInstallHandoffRequest? request,
        HandoffWindowWait windowWait,
        CancellationToken cancellationToken)
    {
        // Cancellation before any work throws straight out, because it happens before the try
        // whose catch would clean up.
        cancellationToken.ThrowIfCancellationRequested();
        if (request is null)
        {
            LogDiagnostic("validate_install_handoff_request", string.Empty, details: "The request object was null.");
            return GameInstallHandoffResult.Failed(GetResourceString(
                nameof(Resources.GameInstallHandoffInvalidRequest),
                "The installation request is no longer valid. Return to the installation screen and try again."));
        }

        string normalizedInstallPath;
        try
        {
            normalizedInstallPath = _pathService.NormalizeInstallPath(request.TargetPath);
        }
        catch (Exception exception)
        {
            LogDiagnostic("normalize_install_handoff_path", request.TargetPath, exception);
            return GameInstallHandoffResult.Failed(GetResourceString(
                nameof(Resources.GameInstallHandoffInvalidPath),
                "The selected installation folder is not valid. Choose another folder and try again."));
        }
        // Relative or empty paths are refused before anything is created in the file system.
        if (!InstallPathService.IsFullyQualifiedInstallPath(normalizedInstallPath))
        {
            LogDiagnostic("validate_install_handoff_path", request.TargetPath, details: "The path is empty or not a full folder path.");
            return GameInstallHandoffResult.Failed(GetResourceString(
                nameof(Resources.GameInstallHandoffInvalidPath),
                "The selected installation folder is not valid. Choose another folder and try again."));
        }
        // A launcher already running from the target folder is refused, because
        // TryStartRuntimeLauncher would refuse to start it anyway.
        if (IsCurrentLauncherDirectory(normalizedInstallPath))
        {
            LogDiagnostic("validate_install_handoff_runtime", normalizedInstallPath,
                details: "The current launcher is already running from the selected installation folder.");
            return GameInstallHandoffResult.Failed(GetResourceString(
                nameof(Resources.GameInstallHandoffCurrentFolder),
                "The launcher is already running from this game folder. Continue the installation in this window."));
        }
        // Resets the once-only log flag, so each handoff can log one acknowledgement read failure.
        Interlocked.Exchange(ref _handoffAcknowledgementReadFailureLogged, 0);

        RuntimeLauncherPreparation? preparation = null;
        RuntimeLauncherProcessHandle? startedProcess = null;
        // Tracks whether Commit or Rollback has already run. Each exit path sets it, and the
        // finally block rolls back only when it is still false.
        var preparationFinalized = false;
        try
        {
            var bootstrapLauncherPath = _processPathProvider();
            var runtimeLauncherPath = Path.Combine(normalizedInstallPath, "Launcher.exe");
            // The first scan runs before anything is written, with no excluded paths, so a folder
            // holding unrelated files is refused before the launcher is copied in.
            var unexpectedContent = GameInstallArtifacts.FindUnexpectedFreshInstallContent(
                normalizedInstallPath,
                bootstrapLauncherPath,
                candidate => _launcherSynchronizer.IsTrustedLauncherForHandoff(bootstrapLauncherPath, candidate),
                []);
            if (!string.IsNullOrWhiteSpace(unexpectedContent))
            {
                LogDiagnostic("validate_install_handoff_target_content", normalizedInstallPath,
                    details: $"Action={request.Action}; UnexpectedEntry='{unexpectedContent}'; BootstrapPath='{bootstrapLauncherPath}'.");
                return GameInstallHandoffResult.Failed(GetResourceString(
                    "GameInstallFolderNotEmpty",
                    "The selected folder contains files that are not part of a game installation. Choose an empty folder or create a new one so your existing files are not overwritten."));
            }
            Directory.CreateDirectory(normalizedInstallPath);
            // A new 32-character hex token ("N" format) ties this attempt to its acknowledgement.
            // An acknowledgement left over from an earlier attempt carries a different token and
            // never matches.
            request.HandoffToken = Guid.NewGuid().ToString("N");
            request.TargetPath = normalizedInstallPath;
            // CreatedAtUtc is what the two-hour expiry check in TryReadHandoffFile measures
            // against.
            request.CreatedAtUtc = DateTime.UtcNow;

            cancellationToken.ThrowIfCancellationRequested();
            // Recorded before Prepare so the second scan knows whether a backup of an older
            // launcher could exist. The backup path is excluded from that scan only in that case.
            var launcherExistedBeforePreparation = File.Exists(runtimeLauncherPath);
            // Prepare runs on the thread pool. Its token only stops the task from starting, so a
            // Prepare that is already running finishes, and a later check picks up the
            // cancellation.
            preparation = await Task.Run(
                () => _launcherSynchronizer.Prepare(
                    bootstrapLauncherPath,
                    runtimeLauncherPath,
                    _diagnosticWriter,
                    request.Action == GameInstallHandoffAction.OpenExisting),
                cancellationToken).ConfigureAwait(false);
            // No Commit or Rollback runs on this path, so preparationFinalized stays false and the
            // finally block rolls back.
            if (!preparation.Success)
            {
                return GameInstallHandoffResult.Failed(preparation.Error);
            }

            // Rescans now that Launcher.exe and any backup exist, so content that appeared during
            // preparation is caught while the copy can still be undone.
            unexpectedContent = GameInstallArtifacts.FindUnexpectedFreshInstallContent(
                normalizedInstallPath,
                bootstrapLauncherPath,
                candidate => _launcherSynchronizer.IsTrustedLauncherForHandoff(bootstrapLauncherPath, candidate),
                [launcherExistedBeforePreparation ? preparation.BackupPath : string.Empty]);
            if (!string.IsNullOrWhiteSpace(unexpectedContent))
            {
                // The message depends on whether the previous launcher came back. A failed restore
                // asks for a restart instead of another try.
                var restoredPrevious = RuntimeLauncherSynchronizer.Rollback(preparation);
                preparationFinalized = true;
                LogDiagnostic("revalidate_install_handoff_target_content", normalizedInstallPath,
                    details: $"Action={request.Action}; UnexpectedEntry='{unexpectedContent}'; BootstrapPath='{bootstrapLauncherPath}'; PreviousLauncherRestored={restoredPrevious}.");
                return GameInstallHandoffResult.Failed(restoredPrevious
                    ? GetResourceString(
                        "GameInstallFolderNotEmpty",
                        "The selected folder contains files that are not part of a game installation. Choose an empty folder or create a new one so your existing files are not overwritten.")
                    : GetResourceString(
                        nameof(Resources.GameInstallHandoffRestoreFailed),
                        "The previous Launcher.exe could not be restored automatically. Restart Windows before trying again. If the problem continues, send the installation log to support."));
            }

            // Language settings and handoff metadata are written only after the target content was verified.
            cancellationToken.ThrowIfCancellationRequested();
            CarryLanguagesIntoGameFolder(request, normalizedInstallPath);

            // The window signal is created from the token before the request file exists, so it is
            // already in place by the time the new launcher can read the token and report its
            // window.
            windowWait.Signal = _windowSignalFactory(request.HandoffToken);
            // Also removes any stale claim and acknowledgement, then writes the request file
            // holding the token the new launcher must echo back.
            WritePendingHandoff(request);

            cancellationToken.ThrowIfCancellationRequested();
            // Gives null when the file is missing, the target is this launcher's own folder, or
            // the starter fails. AllowSetForeground is called only on a real handle.
            startedProcess = TryStartRuntimeLauncher(normalizedInstallPath, runtimeLauncherPath);
            startedProcess?.AllowSetForeground();
            // The request is cleared and the copy rolled back before returning, so no pending
            // request is left in the folder for a launcher that never started.
            if (startedProcess is null)
            {
                ClearPendingHandoff(normalizedInstallPath);
                RuntimeLauncherSynchronizer.Rollback(preparation);
                preparationFinalized = true;
                LogDiagnostic("start_runtime_launcher", runtimeLauncherPath,
                    details: "The process starter returned no process handle.");
                return GameInstallHandoffResult.Failed(GetResourceString(
                    nameof(Resources.GameInstallHandoffStartFailed),
                    "The launcher could not continue the installation from the selected folder. Check folder access and Windows Security or antivirus settings, then try again."));
            }

            // Ends as Acknowledged, ExitedBeforeAcknowledgement or RunningWithoutAcknowledgement.
            // It throws only on cancellation.
            var startupState = await WaitForRuntimeLauncherStartupAsync(
                    startedProcess,
                    normalizedInstallPath,
                    request.HandoffToken,
                    cancellationToken)
                .ConfigureAwait(false);
            // A cancellation that arrives during the last poll is still honoured here, before any
            // commit.
            cancellationToken.ThrowIfCancellationRequested();
            if (startupState != RuntimeLauncherStartupState.Acknowledged)
            {
                // The process is already gone, so nothing runs from the new file and rolling back
                // is possible.
                if (startupState == RuntimeLauncherStartupState.ExitedBeforeAcknowledgement)
                {
                    ClearPendingHandoff(normalizedInstallPath);
                    var restoredPrevious = RuntimeLauncherSynchronizer.Rollback(preparation);
                    preparationFinalized = true;
                    LogDiagnostic("wait_for_runtime_launcher_acknowledgement", runtimeLauncherPath,
                        details: $"StartupState={startupState}; PreviousLauncherRestored={restoredPrevious}.");
                    return GameInstallHandoffResult.Failed(restoredPrevious
                        ? GetResourceString(
                            nameof(Resources.GameInstallHandoffClosedEarly),
                            "The launcher in the selected folder closed before installation could continue. Try again. If this happens again, send the installation log to support.")
                        : GetResourceString(
                            nameof(Resources.GameInstallHandoffRestoreFailed),
                            "The previous Launcher.exe could not be restored automatically. Restart Windows before trying again. If the problem continues, send the installation log to support."));
                }

                // RunningWithoutAcknowledgement: the timeout passed with the process still alive,
                // so it is asked to stop within two seconds.
                var processStopped = startedProcess.TryTerminate(
                    HandoffProcessExitTimeout,
                    _diagnosticWriter,
                    runtimeLauncherPath);
                // When the process could not be stopped but its acknowledgement arrived late, the
                // handoff is treated as a success: the copy is committed and the location saved.
                if (!processStopped &&
                    IsPendingHandoffAcknowledged(normalizedInstallPath, request.HandoffToken))
                {
                    RuntimeLauncherSynchronizer.Commit(preparation);
                    preparationFinalized = true;
                    try
                    {
                        SaveKnownInstallLocation(normalizedInstallPath, runtimeLauncherPath);
                    }
                    catch (Exception exception)
                    {
                        LogDiagnostic("save_late_acknowledged_runtime_location", normalizedInstallPath, exception,
                            $"LauncherPath='{runtimeLauncherPath}'.");
                    }
                    return GameInstallHandoffResult.Started(runtimeLauncherPath);
                }
                // A process that exited by itself during the termination attempt counts as stopped
                // too, which makes rolling back possible.
                processStopped = processStopped || startedProcess.HasExited;

                // Pending files are cleared before the outcome is decided, so neither a stopped
                // nor a lingering launcher finds a request afterwards.
                ClearPendingHandoff(normalizedInstallPath);
                if (processStopped)
                {
                    var restoredPrevious = RuntimeLauncherSynchronizer.Rollback(preparation);
                    preparationFinalized = true;
                    LogDiagnostic("cancel_unacknowledged_runtime_launcher", runtimeLauncherPath,
                        details: $"StartupState={startupState}; ProcessStopped={processStopped}; PreviousLauncherRestored={restoredPrevious}.");
                    return GameInstallHandoffResult.Failed(restoredPrevious
                        ? GetResourceString(
                            nameof(Resources.GameInstallHandoffNotConfirmed),
                            "The launcher in the selected folder did not confirm it was ready, so this attempt was stopped safely. Try again. If this happens again, send the installation log to support.")
                        : GetResourceString(
                            nameof(Resources.GameInstallHandoffRestoreFailed),
                            "The previous Launcher.exe could not be restored automatically. Restart Windows before trying again. If the problem continues, send the installation log to support."));
                }

                // The process is still running from the new Launcher.exe, so the copy is committed
                // rather than rolled back underneath it, and the caller is told to close it by
                // hand.
                RuntimeLauncherSynchronizer.Commit(preparation);
                preparationFinalized = true;
                LogDiagnostic("runtime_launcher_still_running_without_acknowledgement", runtimeLauncherPath,
                    details: $"StartupState={startupState}; ProcessStopped={processStopped}.");
                return GameInstallHandoffResult.Failed(GetResourceString(
                    nameof(Resources.GameInstallHandoffStillRunning),
                    "The launcher in the selected folder did not respond and could not be closed automatically. Close it in Task Manager if needed, then try again."));
            }

            // Acknowledged path: commit first, then save the location. A save failure is only
            // logged, because the new launcher already owns the handoff.
            RuntimeLauncherSynchronizer.Commit(preparation);
            preparationFinalized = true;

            try
            {
                SaveKnownInstallLocation(normalizedInstallPath, runtimeLauncherPath);
            }
            catch (Exception exception)
            {
                LogDiagnostic("save_started_runtime_location", normalizedInstallPath, exception,
                    $"LauncherPath='{runtimeLauncherPath}'.");
            }

            // Ownership of the process moves to windowWait, and clearing the local stops the
            // finally block from disposing the handle StartHandoffAsync still needs.
            windowWait.Process = startedProcess;
            startedProcess = null;
            return GameInstallHandoffResult.Started(runtimeLauncherPath);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Rebuilt here because the runtimeLauncherPath in the try block is out of scope.
            var runtimeLauncherPath = Path.Combine(normalizedInstallPath, "Launcher.exe");
            // Cleanup counts as safe when no process was started or it has already exited.
            // Otherwise the process must be terminated first.
            var cleanupSafe = startedProcess is null || startedProcess.HasExited;
            if (!cleanupSafe)
            {
                cleanupSafe = startedProcess!.TryTerminate(
                    HandoffProcessExitTimeout,
                    _diagnosticWriter,
                    runtimeLauncherPath);
            }
            ClearPendingHandoff(normalizedInstallPath);
            if (!preparationFinalized)
            {
                // Rolls back only when nothing runs from the new Launcher.exe. A live process
                // keeps the committed copy.
                if (cleanupSafe)
                {
                    RuntimeLauncherSynchronizer.Rollback(preparation);
                }
                else
                {
                    // The started launcher still runs from the new Launcher.exe, so it is kept.
                    RuntimeLauncherSynchronizer.Commit(preparation);
                }
                preparationFinalized = true;
            }
            LogDiagnostic("cancel_install_handoff", runtimeLauncherPath,
                details: $"ProcessStopped={cleanupSafe}; Action={request.Action}; RequestedPathSource={request.RequestedPathSource}.");
            // When the launcher could not be stopped, a StillRunning failure is returned instead
            // of the cancellation, so the caller learns a process is left behind.
            if (!cleanupSafe)
            {
                return GameInstallHandoffResult.Failed(GetResourceString(
                    nameof(Resources.GameInstallHandoffStillRunning),
                    "The launcher in the selected folder did not respond and could not be closed automatically. Close it in Task Manager if needed, then try again."));
            }
            throw;
        }
        catch (Exception exception)
        {
            LogDiagnostic("start_install_handoff", normalizedInstallPath, exception,
                $"Action={request.Action}; RequestedPathSource={request.RequestedPathSource}.");
            ClearPendingHandoff(normalizedInstallPath);
            if (!preparationFinalized)
            {
                RuntimeLauncherSynchronizer.Rollback(preparation);
                preparationFinalized = true;
            }
            return GameInstallHandoffResult.Failed(GetResourceString(
                nameof(Resources.GameInstallHandoffUnexpectedFailure),
                "The installation could not continue. Close the game and other launcher windows, check access to the selected folder, and try again. Details were saved in the installation log."));
        }
        finally
        {
            startedProcess?.Dispose();
            if (!preparationFinalized)
            {
                RuntimeLauncherSynchronizer.Rollback(preparation);
            }
        }
    }

    /// <summary>
    /// Same as the overload below, discarding the acknowledged request.
    /// </summary>
    internal bool TryAcknowledgePendingHandoffStartup(string? installPath)
    {
        return TryAcknowledgePendingHandoffStartup(installPath, out _);
    }

    /// <summary>
    /// Picks up a pending request for this folder: it renames the request to the claim file, then
    /// durably writes the token into the acknowledgement file. It returns true with the request
    /// only when all of that succeeds.
    /// </summary>
    internal bool TryAcknowledgePendingHandoffStartup(string? installPath, out GameInstallHandoffRequest? acknowledgedRequest)
    {
        acknowledgedRequest = null;
        var handoffPath = GetPendingHandoffPath(installPath);
        var claimPath = GetPendingHandoffClaimPath(installPath);
        try
        {
            EnsureSafeHandoffPath(installPath, handoffPath);
            EnsureSafeHandoffPath(installPath, claimPath);
            // The claim is preferred, so calling again after the rename still finds the request
            // and rewrites the same acknowledgement.
            var candidatePath = File.Exists(claimPath) ? claimPath : handoffPath;
            if (string.IsNullOrWhiteSpace(candidatePath) || !File.Exists(candidatePath))
            {
                return false;
            }

            var candidateIsClaim = PathsEqual(candidatePath, claimPath);
            // A file that fails validation is cleared as a whole by TryReadHandoffFile, and a
            // request without a token cannot be acknowledged.
            if (!TryReadHandoffFile(installPath, candidatePath, candidateIsClaim, out var request) ||
                string.IsNullOrWhiteSpace(request!.HandoffToken))
            {
                return false;
            }

            if (!candidateIsClaim)
            {
                CreateSafeHandoffDirectory(installPath, claimPath);
                try
                {
                    EnsureSafeHandoffPath(installPath, handoffPath);
                    EnsureSafeHandoffPath(installPath, claimPath);
                    // File.Move refuses an existing destination, so when two callers race, only
                    // one rename succeeds.
                    File.Move(handoffPath, claimPath);
                }
                catch (IOException) when (File.Exists(claimPath))
                {
                    // A claim that appeared meanwhile is only acknowledged when it carries the same token.
                    if (!TryReadHandoffFile(installPath, claimPath, isClaim: true, out var existingClaim) ||
                        !string.Equals(existingClaim!.HandoffToken, request.HandoffToken, StringComparison.Ordinal))
                    {
                        return false;
                    }
                }
            }

            var acknowledgementPath = GetPendingHandoffAcknowledgementPath(installPath);
            CreateSafeHandoffDirectory(installPath, acknowledgementPath);
            EnsureSafeHandoffPath(installPath, acknowledgementPath);
            // The acknowledgement body is just the token, compared after trimming by
            // IsPendingHandoffAcknowledged. The callback repeats the safety check for the path
            // DurableFile writes to.
            DurableFile.WriteAllText(
                acknowledgementPath,
                request.HandoffToken!,
                path => EnsureSafeHandoffPath(installPath, path));
            acknowledgedRequest = request;
            return true;
        }
        catch (Exception exception)
        {
            LogDiagnostic("acknowledge_install_handoff_startup", installPath, exception,
                $"RequestPath='{handoffPath}'; ClaimPath='{claimPath}'.");
            return false;
        }
    }

    /// <summary>
    /// Polls for an acknowledgement carrying the token until the startup timeout passes. An
    /// acknowledgement always wins over an exit, so a launcher that acknowledged and then exited
    /// still counts as Acknowledged.
    /// </summary>
    private async Task<RuntimeLauncherStartupState> WaitForRuntimeLauncherStartupAsync(
        RuntimeLauncherProcessHandle startedProcess,
        string? installPath,
        string? handoffToken,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.Elapsed < _handoffStartupTimeout)
        {
            if (IsPendingHandoffAcknowledged(installPath, handoffToken))
            {
                return RuntimeLauncherStartupState.Acknowledged;
            }

            // Cancellation is checked after the acknowledgement test, so an acknowledgement that
            // is already present is reported even when cancellation was requested.
            cancellationToken.ThrowIfCancellationRequested();
            if (startedProcess.HasExited)
            {
                // An exit is checked against the file once more, because the acknowledgement may
                // have been written just before the process ended.
                return IsPendingHandoffAcknowledged(installPath, handoffToken)
                    ? RuntimeLauncherStartupState.Acknowledged
                    : RuntimeLauncherStartupState.ExitedBeforeAcknowledgement;
            }

            // The last sleep is cut to the remaining time. For example, with 10 ms left the delay
            // is 10 ms instead of 25 ms, so the loop does not overshoot the timeout.
            var remaining = _handoffStartupTimeout - stopwatch.Elapsed;
            var delay = remaining < HandoffStartupPollInterval ? remaining : HandoffStartupPollInterval;
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
        }

        // One final check after the loop catches an acknowledgement written during the last delay.
        if (IsPendingHandoffAcknowledged(installPath, handoffToken))
        {
            return RuntimeLauncherStartupState.Acknowledged;
        }

        return startedProcess.HasExited
            ? RuntimeLauncherStartupState.ExitedBeforeAcknowledgement
            : RuntimeLauncherStartupState.RunningWithoutAcknowledgement;
    }

    /// <summary>
    /// True only when the acknowledgement file exists and its trimmed text matches the token
    /// exactly, case-sensitive. A blank token is never acknowledged.
    /// </summary>
    private bool IsPendingHandoffAcknowledged(string? installPath, string? handoffToken)
    {
        if (string.IsNullOrWhiteSpace(handoffToken))
        {
            return false;
        }

        var acknowledgementPath = GetPendingHandoffAcknowledgementPath(installPath);
        try
        {
            EnsureSafeHandoffPath(installPath, acknowledgementPath);
            if (string.IsNullOrWhiteSpace(acknowledgementPath) ||
                !File.Exists(acknowledgementPath))
            {
                return false;
            }

            return string.Equals(
                File.ReadAllText(acknowledgementPath).Trim(),
                handoffToken,
                StringComparison.Ordinal);
        }
        catch (Exception exception)
        {
            // Exchange returns the old value, so only the first failure after the reset in
            // StartHandoffCoreAsync is logged. Later failures in the same handoff still return
            // false, but silently.
            if (Interlocked.Exchange(ref _handoffAcknowledgementReadFailureLogged, 1) == 0)
            {
                LogDiagnostic("read_runtime_launcher_acknowledgement", acknowledgementPath, exception,
                    $"InstallPath='{installPath}'.");
            }
            return false;
        }
    }

    /// <summary>
    /// Starts the runtime launcher without waiting for it. The handle is released at once, and only
    /// whether the start worked is returned.
    /// </summary>
    public bool StartRuntimeLauncher(string? installPath, string? launcherPath = null)
    {
        var runtimeLauncher = TryStartRuntimeLauncher(installPath, launcherPath);
        if (runtimeLauncher is null)
        {
            return false;
        }

        runtimeLauncher.AllowSetForeground();
        runtimeLauncher.Dispose();
        return true;
    }

    /// <summary>
    /// Resolves and starts the launcher for an install folder and returns its handle. Failures
    /// become null, with exceptions logged.
    /// </summary>
    private RuntimeLauncherProcessHandle? TryStartRuntimeLauncher(string? installPath, string? launcherPath = null)
    {
        var normalizedInstallPath = _pathService.NormalizeInstallPath(installPath);
        if (string.IsNullOrWhiteSpace(normalizedInstallPath))
        {
            return null;
        }

        var resolvedLauncherPath = string.IsNullOrWhiteSpace(launcherPath)
            ? Path.Combine(normalizedInstallPath, "Launcher.exe")
            : launcherPath;

        if (!File.Exists(resolvedLauncherPath))
        {
            return null;
        }

        try
        {
            // Refuses to start a launcher in the folder this process already runs from, which
            // would start a second copy of itself.
            if (PathsEqual(_baseDirectoryProvider(), normalizedInstallPath))
            {
                return null;
            }

            // Launched through the shell with the install folder as working directory.
            return _processStarter(new ProcessStartInfo
            {
                FileName = resolvedLauncherPath,
                WorkingDirectory = normalizedInstallPath,
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            LogDiagnostic("start_runtime_launcher", resolvedLauncherPath, exception,
                $"WorkingDirectory='{normalizedInstallPath}'.");
            return null;
        }
    }

    /// <summary>
    /// Reads the claim when one exists, otherwise the original request. Any file that fails
    /// validation is deleted together with the other handoff files.
    /// </summary>
    public bool TryReadPendingHandoff(string? installPath, out GameInstallHandoffRequest? request)
    {
        try
        {
            var claimPath = GetPendingHandoffClaimPath(installPath);
            EnsureSafeHandoffPath(installPath, claimPath);
            if (!string.IsNullOrWhiteSpace(claimPath) && File.Exists(claimPath))
            {
                return TryReadHandoffFile(installPath, claimPath, isClaim: true, out request);
            }

            var requestPath = GetPendingHandoffPath(installPath);
            EnsureSafeHandoffPath(installPath, requestPath);
            return TryReadHandoffFile(installPath, requestPath, isClaim: false, out request);
        }
        catch (Exception exception)
        {
            LogDiagnostic("read_install_handoff_metadata", installPath, exception);
            request = null;
            return false;
        }
    }

    /// <summary>
    /// Finishes a claimed handoff once the folder shows an install in progress, or a valid state
    /// marker together with a complete install. It returns true only after all three handoff files
    /// are confirmed gone.
    /// </summary>
    internal bool TryCompletePendingHandoff(string? installPath, string? handoffToken)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(handoffToken))
            {
                return false;
            }

            // Either an install in progress or a verified complete install allows completing the handoff.
            var hasPendingInstall = InstallRuntimeGuard.HasInstallInProgressMarker(installPath);
            var hasCompletedInstall = GameInstallArtifacts.HasValidInstallStateMarker(installPath) &&
                GameInstallArtifacts.IsCompleteInstall(installPath);
            if (!hasPendingInstall && !hasCompletedInstall)
            {
                return false;
            }

            var claimPath = GetPendingHandoffClaimPath(installPath);
            // Only the claim file counts, and its token must match exactly. An unclaimed request
            // cannot be completed.
            if (!TryReadHandoffFile(installPath, claimPath, isClaim: true, out var request) ||
                !string.Equals(request!.HandoffToken, handoffToken, StringComparison.Ordinal))
            {
                return false;
            }

            ClearPendingHandoff(installPath);
            return ArePendingHandoffFilesCleared(installPath);
        }
        catch (Exception exception)
        {
            LogDiagnostic("complete_install_handoff", installPath, exception);
            return false;
        }
    }

    /// <summary>
    /// Deletes only the claim whose token matches. The acknowledgement file is not touched, and
    /// true means the claim is gone.
    /// </summary>
    internal bool TryReleaseAcknowledgedClaim(string? installPath, string? handoffToken)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(handoffToken))
            {
                return false;
            }

            // Only the processing claim is removed; the request itself stays.
            var claimPath = GetPendingHandoffClaimPath(installPath);
            if (!TryReadHandoffFile(installPath, claimPath, isClaim: true, out var request) ||
                !string.Equals(request!.HandoffToken, handoffToken, StringComparison.Ordinal))
            {
                return false;
            }

            TryDeleteHandoffFile(installPath, claimPath, "acknowledged processing claim");
            return !File.Exists(claimPath);
        }
        catch (Exception exception)
        {
            LogDiagnostic("release_acknowledged_install_handoff", installPath, exception);
            return false;
        }
    }

    /// <summary>
    /// Like TryCompletePendingHandoff but without the install-state check: a matching claim clears
    /// every handoff file, whatever state the install is in.
    /// </summary>
    internal bool TryAbandonPendingHandoff(string? installPath, string? handoffToken)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(handoffToken))
            {
                return false;
            }

            var claimPath = GetPendingHandoffClaimPath(installPath);
            if (!TryReadHandoffFile(installPath, claimPath, isClaim: true, out var request) ||
                !string.Equals(request!.HandoffToken, handoffToken, StringComparison.Ordinal))
            {
                return false;
            }

            ClearPendingHandoff(installPath);
            return ArePendingHandoffFilesCleared(installPath);
        }
        catch (Exception exception)
        {
            LogDiagnostic("abandon_install_handoff", installPath, exception);
            return false;
        }
    }

    /// <summary>
    /// Parses and validates one handoff file. Any failure, whether bad JSON, the None action,
    /// expiry or a different target folder, clears all three handoff files, not only the one that
    /// was read.
    /// </summary>
    private bool TryReadHandoffFile(
        string? installPath,
        string handoffPath,
        bool isClaim,
        out GameInstallHandoffRequest? request)
    {
        request = null;

        try
        {
            EnsureSafeHandoffPath(installPath, handoffPath);
            if (string.IsNullOrWhiteSpace(handoffPath) || !File.Exists(handoffPath))
            {
                return false;
            }

            var parsedRequest = JsonConvert.DeserializeObject<GameInstallHandoffRequest>(File.ReadAllText(handoffPath));
            if (parsedRequest is null || parsedRequest.Action == GameInstallHandoffAction.None)
            {
                ClearPendingHandoff(installPath);
                return false;
            }

            // Metadata without CreatedAtUtc falls back to the file's last write time. For example,
            // a request written 3 hours ago is past the two-hour limit and is cleared.
            var createdAtUtc = parsedRequest.CreatedAtUtc == default
                ? File.GetLastWriteTimeUtc(handoffPath)
                : parsedRequest.CreatedAtUtc;
            if (DateTime.UtcNow - createdAtUtc > HandoffRequestTtl)
            {
                ClearPendingHandoff(installPath);
                return false;
            }

            var currentInstallPath = _pathService.NormalizeInstallPath(installPath);
            // A blank TargetPath in the file is taken to mean the folder being read, so it passes
            // the comparison below.
            var requestedInstallPath = _pathService.NormalizeInstallPath(
                string.IsNullOrWhiteSpace(parsedRequest.TargetPath) ? currentInstallPath : parsedRequest.TargetPath);
            if (string.IsNullOrWhiteSpace(currentInstallPath) ||
                string.IsNullOrWhiteSpace(requestedInstallPath) ||
                !PathsEqual(requestedInstallPath, currentInstallPath))
            {
                LogDiagnostic("validate_install_handoff_metadata_target", currentInstallPath,
                    details: $"RequestedPath='{requestedInstallPath}'; MetadataPath='{handoffPath}'.");
                ClearPendingHandoff(installPath);
                return false;
            }

            // TargetPath is replaced with the normalized folder the file was read from, so callers
            // get the same spelling whatever the file held.
            parsedRequest.TargetPath = currentInstallPath;
            request = parsedRequest;
            return true;
        }
        catch (Exception exception)
        {
            LogDiagnostic("parse_install_handoff_request", handoffPath, exception,
                $"InstallPath='{installPath}'; IsClaim={isClaim}.");
            ClearPendingHandoff(installPath);
            return false;
        }
    }

    /// <summary>
    /// Each of the three deletions runs and logs its own failure, so a file that cannot be removed
    /// does not stop the others.
    /// </summary>
    public void ClearPendingHandoff(string? installPath)
    {
        TryDeleteHandoffFile(installPath, GetPendingHandoffPath(installPath), "request");
        TryDeleteHandoffFile(installPath, GetPendingHandoffClaimPath(installPath), "processing claim");
        TryDeleteHandoffFile(installPath, GetPendingHandoffAcknowledgementPath(installPath), "acknowledgement");
    }

    internal string GetLocationFilePath()
    {
        var localAppDataPath = _localAppDataProvider();
        if (string.IsNullOrWhiteSpace(localAppDataPath))
        {
            localAppDataPath = Path.GetTempPath();
        }

        return Path.Combine(localAppDataPath, CacheFolderName, CacheSubfolderName, LocationFileName);
    }

    /// <summary>
    /// The three path helpers give an empty string for a blank install path, and callers treat that
    /// as no file.
    /// </summary>
    internal string GetPendingHandoffPath(string? installPath)
    {
        var normalizedInstallPath = _pathService.NormalizeInstallPath(installPath);
        if (string.IsNullOrWhiteSpace(normalizedInstallPath))
        {
            return string.Empty;
        }

        return Path.Combine(normalizedInstallPath, ".installer-cache", HandoffRequestFileName);
    }

    internal string GetPendingHandoffAcknowledgementPath(string? installPath)
    {
        var normalizedInstallPath = _pathService.NormalizeInstallPath(installPath);
        if (string.IsNullOrWhiteSpace(normalizedInstallPath))
        {
            return string.Empty;
        }

        return Path.Combine(normalizedInstallPath, ".installer-cache", HandoffAcknowledgementFileName);
    }

    internal string GetPendingHandoffClaimPath(string? installPath)
    {
        var normalizedInstallPath = _pathService.NormalizeInstallPath(installPath);
        if (string.IsNullOrWhiteSpace(normalizedInstallPath))
        {
            return string.Empty;
        }

        return Path.Combine(normalizedInstallPath, ".installer-cache", HandoffClaimFileName);
    }

    /// <summary>
    /// Deletes a stale acknowledgement and claim before writing. Otherwise
    /// TryAcknowledgePendingHandoffStartup would prefer an old claim over the new request.
    /// </summary>
    private void WritePendingHandoff(GameInstallHandoffRequest request)
    {
        TryDeleteHandoffFile(
            request.TargetPath,
            GetPendingHandoffAcknowledgementPath(request.TargetPath),
            "stale acknowledgement");
        TryDeleteHandoffFile(
            request.TargetPath,
            GetPendingHandoffClaimPath(request.TargetPath),
            "stale processing claim");

        var handoffPath = GetPendingHandoffPath(request.TargetPath);
        CreateSafeHandoffDirectory(request.TargetPath, handoffPath);
        EnsureSafeHandoffPath(request.TargetPath, handoffPath);
        // The callback re-runs the safety check on the path DurableFile writes to. The
        // .installer-cache folder is hidden only after the request is on disk.
        DurableFile.WriteAllText(
            handoffPath,
            JsonConvert.SerializeObject(request, Formatting.Indented),
            path => EnsureSafeHandoffPath(request.TargetPath, path));
        GameInstallArtifacts.TryHideInstallerCacheFolder(request.TargetPath);
    }

    /// <summary>
    /// Deletes one handoff file after a path safety check. A missing file is not an error, and
    /// every failure is logged instead of thrown.
    /// </summary>
    private void TryDeleteHandoffFile(string? installPath, string path, string description)
    {
        try
        {
            EnsureSafeHandoffPath(installPath, path);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            File.Delete(path);
        }
        catch (Exception exception)
        {
            LogDiagnostic("clear_install_handoff_metadata", path, exception,
                $"InstallPath='{installPath}'; MetadataType='{description}'.");
        }
    }

    /// <summary>
    /// The path is checked before the folder is created and checked again once the folder exists,
    /// so the created folder is validated too.
    /// </summary>
    private static void CreateSafeHandoffDirectory(string? installPath, string? metadataPath)
    {
        EnsureSafeHandoffPath(installPath, metadataPath);
        Directory.CreateDirectory(Path.GetDirectoryName(metadataPath)
            ?? throw new InstallPathSafetyException("The install handoff metadata folder is invalid."));
        EnsureSafeHandoffPath(installPath, metadataPath);
    }

    private static void EnsureSafeHandoffPath(string? installPath, string? metadataPath)
    {
        InstallPathSafety.EnsureSafePathForMutation(installPath, metadataPath);
    }

    /// <summary>
    /// Builds the paths straight from installPath without normalizing, unlike the GetPendingHandoff
    /// helpers. A null path makes Path.Combine throw, which is caught and gives false.
    /// </summary>
    private bool ArePendingHandoffFilesCleared(string? installPath)
    {
        try
        {
            var requestPath = Path.Combine(installPath!, ".installer-cache", HandoffRequestFileName);
            var claimPath = Path.Combine(installPath!, ".installer-cache", HandoffClaimFileName);
            var acknowledgementPath = Path.Combine(installPath!, ".installer-cache", HandoffAcknowledgementFileName);
            EnsureSafeHandoffPath(installPath, requestPath);
            EnsureSafeHandoffPath(installPath, claimPath);
            EnsureSafeHandoffPath(installPath, acknowledgementPath);
            return !File.Exists(requestPath) && !File.Exists(claimPath) && !File.Exists(acknowledgementPath);
        }
        catch (Exception exception)
        {
            LogDiagnostic("verify_install_handoff_metadata_cleared", installPath, exception);
            return false;
        }
    }

    /// <summary>
    /// Rates a normalized path and pairs it with Launcher.exe in that folder, or an empty launcher
    /// path when the folder is blank.
    /// </summary>
    private GameInstallLocationResolution BuildResolution(
        string? installPath,
        GameInstallLocationSource source)
    {
        var normalizedInstallPath = _pathService.NormalizeInstallPath(installPath);
        var status = DetectPathState(normalizedInstallPath);
        var launcherPath = string.IsNullOrWhiteSpace(normalizedInstallPath)
            ? string.Empty
            : Path.Combine(normalizedInstallPath, "Launcher.exe");

        return new GameInstallLocationResolution(normalizedInstallPath, launcherPath, status, source);
    }

    /// <summary>
    /// Any status other than NotInstalled counts, including InstallCanceled and RepairNeeded.
    /// </summary>
    private static bool IsKnownInstallCandidate(GameInstallLocationStatus status)
    {
        return status != GameInstallLocationStatus.NotInstalled;
    }

    /// <summary>
    /// Both statuses come from a complete install, whether or not Launcher.exe is there.
    /// </summary>
    private static bool IsCompleteInstallStatus(GameInstallLocationStatus status)
    {
        return status is GameInstallLocationStatus.Installed or
            GameInstallLocationStatus.InstalledMissingLauncher;
    }

    /// <summary>
    /// Gives null when the file is missing, unreadable or malformed. Read and parse errors are
    /// logged, and JSON that parses to null also gives null.
    /// </summary>
    private GameInstallLocationRecord? ReadSavedRecord()
    {
        var locationPath = GetLocationFilePath();
        if (!File.Exists(locationPath))
        {
            return null;
        }

        try
        {
            return JsonConvert.DeserializeObject<GameInstallLocationRecord>(File.ReadAllText(locationPath));
        }
        catch (Exception exception)
        {
            LogDiagnostic("read_saved_install_location", locationPath, exception);
            return null;
        }
    }

    /// <summary>
    /// Changes the record in place and writes it back, filling in a missing InstalledAtUtc from the
    /// new LastSeenUtc. Write errors are only logged.
    /// </summary>
    private void TouchLastSeen(GameInstallLocationRecord record, GameInstallLocationResolution resolution)
    {
        try
        {
            record.InstallPath = resolution.InstallPath;
            record.LauncherPath = resolution.LauncherPath;
            record.LastSeenUtc = DateTime.UtcNow;
            if (record.InstalledAtUtc == default)
            {
                record.InstalledAtUtc = record.LastSeenUtc;
            }

            WriteRecord(record);
        }
        catch (Exception exception)
        {
            LogDiagnostic("update_saved_install_location_last_seen", resolution.InstallPath, exception,
                $"LauncherPath='{resolution.LauncherPath}'.");
        }
    }

    /// <summary>
    /// Tags every report with this class's name and passes along the optional writer, path,
    /// exception and details.
    /// </summary>
    private void LogDiagnostic(string operation, string? path, Exception? exception = null, string? details = null)
    {
        InstallHandoffDiagnostics.Report(
            _diagnosticWriter,
            operation,
            path,
            nameof(GameInstallLocationService),
            exception,
            details);
    }

    /// <summary>
    /// Falls back to the English text given inline when the resource manager has no string for the
    /// key in the current culture.
    /// </summary>
    private static string GetResourceString(string key, string fallback)
    {
        return Resources.ResourceManager.GetString(key, Resources.Culture) ?? fallback;
    }

    /// <summary>
    /// Creates the cache folder if needed and writes the record durably. Exceptions reach the
    /// caller, which decides whether to log or rethrow.
    /// </summary>
    private void WriteRecord(GameInstallLocationRecord record)
    {
        var locationPath = GetLocationFilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(locationPath)!);

        DurableFile.WriteAllText(locationPath, JsonConvert.SerializeObject(record, Formatting.Indented));
    }

    /// <summary>
    /// Compares full paths after trimming trailing separators, ignoring case on Windows only. For
    /// example, "C:\Games\Lor\" equals "c:\games\lor" on Windows. Blank or unresolvable paths are
    /// never equal.
    /// </summary>
    private static bool PathsEqual(string? firstPath, string? secondPath)
    {
        if (string.IsNullOrWhiteSpace(firstPath) || string.IsNullOrWhiteSpace(secondPath))
        {
            return false;
        }

        try
        {
            var firstFullPath = Path.GetFullPath(firstPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var secondFullPath = Path.GetFullPath(secondPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(
                firstFullPath,
                secondFullPath,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Default starter: starts the process and wraps whatever Process.Start returns in a handle.
    /// </summary>
    private static RuntimeLauncherProcessHandle? StartProcess(ProcessStartInfo startInfo)
    {
        return RuntimeLauncherProcessHandle.FromProcess(Process.Start(startInfo));
    }
}
