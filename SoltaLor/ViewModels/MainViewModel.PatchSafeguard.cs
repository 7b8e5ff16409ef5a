/*
 * Drives the play button and sidebar text through a game install and decides what happens when the
 * install ends. On failure it shows a retry state. If an installed launcher was started somewhere
 * else, this launcher shuts down. Otherwise the game is marked installed and its version and
 * updates are reloaded. It also relaunches into a ready setup, carrying language and install
 * screen choices as session arguments. Its main routine recovers a patch left pending by a marker
 * file: it waits for a running patcher, repairs update.inf, then finalizes the patch or downloads
 * and reruns the patcher, looping until it finishes or blocks. The install methods share
 * _playButtonManager, IsGameInstallProcessActive and _lastGameInstallProgressPercent with
 * OnGameInstallProgress.
 */
using System.Reactive.Linq;

using SoltaLor.Views;
using SoltaLor.Services;

using ReactiveUI;

using SoltaLor.ViewModels;

using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

using IniParser.Model.Configuration;
using IniParser.Parser;

using ICSharpCode.SharpZipLib.Zip;

using System;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace SoltaLor.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    internal void OnGameInstallStarted(GameInstallViewModel installViewModel)
    {
        // Setting the active flag opens the gate that OnGameInstallProgress checks, and resetting
        // the stored percent keeps a new run from showing the last run's value.
        IsGameInstallProcessActive = true;
        _lastGameInstallProgressPercent = 0;
        GameVersion = GetLauncherResourceString("GameInstallSidebarInstalling", "Installation in progress");
        ShowRetryButton = false;
        _playButtonManager.SetState(
            PlayButtonState.Installing,
            GetLauncherResourceString("PreparingInstallation", "Preparing installation..."),
            "game_install_start",
            logTransition: false,
            source: nameof(OnGameInstallStarted));
    }

    /// <summary>
    /// Returns no arguments when there is no install view model or an install is running. Otherwise
    /// it passes the shortcut choices, plus the target path only when the player picked it by hand;
    /// an automatically chosen path is replaced by an empty string.
    /// </summary>
    internal IReadOnlyList<string> CreateInstallScreenSessionArguments()
    {
        GameInstallViewModel installViewModel = _gameInstallViewModel;
        if (installViewModel == null || installViewModel.IsInstalling)
        {
            return Array.Empty<string>();
        }

        return InstallScreenSessionArguments.Create(
            installViewModel.RequestedPathSource == RequestedInstallPathSource.Manual
                ? installViewModel.TargetPath
                : string.Empty,
            installViewModel.CreateDesktopShortcut,
            installViewModel.CreateStartMenuShortcut).ToList();
    }

    /// <summary>
    /// Any install, update or integrity job blocks a launcher update. So does a held file-operation
    /// semaphore: a CurrentCount of 0 means every slot is taken, so some launcher file operation is
    /// still running.
    /// </summary>
    internal bool IsLauncherUpdateBlockedByRunningOperation =>
        IsInstallationOperationInProgress ||
        IsUpdateOperationInProgress ||
        IntegrityReport.IsBusy ||
        _launcherFileOperationSemaphore.CurrentCount == 0;

    private async Task InstallLauncherUpdateFromTitleBarAsync()
    {
        // When busy, the player is told to retry later and no update service is created.
        if (IsLauncherUpdateBlockedByRunningOperation)
        {
            RaiseShowMessageBoxRequested(
                GetLauncherResourceString("LauncherUpdateBusyTitle", "Launcher update"),
                GetLauncherResourceString(
                    "LauncherUpdateBusyMessage",
                    "The launcher can update once the current installation, update or repair has finished. Then click the update icon at the top again."),
                null);
            return;
        }

        using LauncherUpdateService updateService = new();
        // The update service is disposed when this method returns; the close callback lets it shut
        // the main window while it runs.
        await updateService.PerformUpdateAsync(CloseMainWindowForLauncherUpdate);
    }

    private static void CloseMainWindowForLauncherUpdate()
    {
        // Outside a classic desktop lifetime, or when the main window is not a MainView, nothing
        // is closed.
        if (Avalonia.Application.Current?.ApplicationLifetime is not
            IClassicDesktopStyleApplicationLifetime desktopLifetime)
        {
            return;
        }

        if (desktopLifetime.MainWindow is MainView mainView)
        {
            mainView.CloseForLauncherUpdate();
        }
    }

    private void RestartIntoReadySetup()
    {
        string setupPath = SetupSelfUpdateService.Status.ReadySetupPath;
        // Does nothing without a ready setup path, and never while a game install is running, so
        // an install is not cut off by the relaunch.
        if (string.IsNullOrEmpty(setupPath) || (_gameInstallViewModel?.IsInstalling ?? false))
        {
            return;
        }

        // Skip(1) drops the executable path. Existing session language and install screen
        // arguments are filtered out so the fresh ones appended below do not appear twice.
        List<string> arguments = Environment
            .GetCommandLineArgs()
            .Skip(1)
            .Where(argument =>
                !LanguageSettingsService.IsSessionLanguageArgument(argument) &&
                !InstallScreenSessionArguments.IsSessionArgument(argument))
            .ToList();
        LanguageSettingsSnapshot currentLanguageSettings = App.PeekEffectiveLanguageSettings();
        // Language arguments are forwarded only when the player actually chose languages, so
        // default choices are not pinned into the new process.
        if (App.LanguagesChosenByPlayer && currentLanguageSettings != null)
        {
            arguments.AddRange(LanguageSettingsService.CreateSessionLanguageArguments(
                currentLanguageSettings.GameLanguageCode,
                currentLanguageSettings.LauncherLanguageCode));
        }
        arguments.AddRange(CreateInstallScreenSessionArguments());
        // The single-instance mutex is released first so the started setup can claim it. If the
        // start fails, it is taken back so this instance stays the single running one.
        App.ReleaseSingleInstanceMutexForRelaunch();
        if (SetupSelfUpdateService.TryStartSetup(setupPath, arguments))
        {
            // The process exits immediately once setup has started, without closing windows
            // through the lifetime.
            Environment.Exit(0);
            return;
        }
        App.ReacquireSingleInstanceMutexAfterRelaunchFailure();
    }

    private void ApplyInstallScreenSessionOnce(GameInstallViewModel installViewModel)
    {
        // The applied flag is set before any check, so the session is read at most once even when
        // reading fails or finds nothing.
        if (_installScreenSessionApplied)
        {
            return;
        }

        _installScreenSessionApplied = true;
        // Session arguments apply only when the launcher runs from a folder without a game and the
        // arguments parse into a non-null state.
        if (!LauncherRunContextService.IsRunningFromFolderWithoutGame() ||
            !InstallScreenSessionArguments.TryRead(
                Environment.GetCommandLineArgs(),
                out InstallScreenSessionState state) ||
            state == null)
        {
            return;
        }

        installViewModel.CreateDesktopShortcut = state.CreateDesktopShortcut;
        installViewModel.CreateStartMenuShortcut = state.CreateStartMenuShortcut;
        // A blank path leaves the preferred target alone; a given one is marked Manual, so
        // CreateInstallScreenSessionArguments would forward it again on a later relaunch.
        if (!string.IsNullOrWhiteSpace(state.TargetPath))
        {
            _preferredGameInstallTargetPath = state.TargetPath;
            _preferredGameInstallTargetPathSource = RequestedInstallPathSource.Manual;
        }
    }

    internal HandoffWindowPlacement CaptureWindowPlacementForHandoff()
    {
        // Returns null when there is no desktop MainView or reading the placement throws; a thrown
        // error is only written to the console.
        try
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime &&
                lifetime.MainWindow is MainView mainView)
            {
                return mainView.CaptureWindowPlacement();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[INSTALL_HANDOFF] Window placement could not be read: " + ex.Message);
        }

        return null;
    }

    internal void OnInstalledLauncherStarting()
    {
        // Clearing the active flag makes OnGameInstallProgress ignore any progress that still
        // arrives while the installed launcher starts.
        IsGameInstallProcessActive = false;
        _lastGameInstallProgressPercent = 0;
        ShowRetryButton = false;
        _playButtonManager.SetState(
            PlayButtonState.Launching,
            GetLauncherResourceString("LauncherStartingShort", "Launching..."),
            "game_install_open_existing_start",
            logTransition: false,
            source: nameof(OnInstalledLauncherStarting));
    }

    internal void OnGameInstallProgress(GameInstallProgress installProgress, double displayedProgressPercent)
    {
        // Progress that arrives before OnGameInstallStarted or after the install ended is dropped.
        if (!IsGameInstallProcessActive)
        {
            return;
        }

        // The shown percent is kept within 0..100, e.g. 104.3 becomes 100 and -2 becomes 0.
        _lastGameInstallProgressPercent = Math.Clamp(displayedProgressPercent, 0, 100);
        string gameStatus;
        // With no known total size, a plain installing text without a percent is shown and the
        // progress bar is left untouched.
        if (installProgress.TotalBytes <= 0)
        {
            gameStatus = GetLauncherResourceString("GameInstallSidebarInstalling", "Installation in progress");
        }
        else if (installProgress.Stage == GameInstallStage.Downloading)
        {
            // The "0" format rounds to a whole number, e.g. 42.6 is shown as 43.
            gameStatus = string.Format(
                GetLauncherResourceString("DownloadingPercentage", "Downloading: {0}%"),
                _lastGameInstallProgressPercent.ToString("0"));
        }
        else if (installProgress.Stage == GameInstallStage.Verifying)
        {
            gameStatus = string.Format(
                GetLauncherResourceString("GameInstallSidebarVerifyingPercent", "Checking files {0}%"),
                _lastGameInstallProgressPercent.ToString("0"));
        }
        else
        {
            gameStatus = string.Format(
                GetLauncherResourceString("GameInstallSidebarInstallingPercent", "Installing {0}%"),
                _lastGameInstallProgressPercent.ToString("0"));
        }

        // The reason key carries the stage name, e.g. game_install_Downloading, so each stage logs
        // under its own key.
        _playButtonManager.SetState(
            PlayButtonState.Installing,
            gameStatus,
            $"game_install_{installProgress.Stage}",
            logTransition: false,
            source: nameof(OnGameInstallProgress));
        if (installProgress.TotalBytes > 0)
        {
            // The percent is sent as hundredths out of 10000: 42.57 becomes 4257 of 10000, keeping
            // two decimals of precision in whole numbers.
            _playButtonManager.UpdateDownloadProgress(
                (long)Math.Round(_lastGameInstallProgressPercent * 100),
                10000L,
                installProgress.BytesPerSecond);
        }
    }

    internal async Task HandleGameInstallResultAsync(GameInstallResult result)
    {
        IsGameInstallProcessActive = false;

        // On failure the detected state is kept, and cancel and failure get different titles,
        // button text and reason keys.
        if (!result.Success)
        {
            _detectedInstallationState = result.State;
            GameVersion = result.State == GameInstallationState.InstallCanceled
                ? GetLauncherResourceString("GameInstallCanceledTitle", "Installation stopped")
                : GetLauncherResourceString("GameInstallIncomplete", "Installation is incomplete");
            string readyStatus = result.State == GameInstallationState.InstallCanceled
                ? GetLauncherResourceString("GameInstallSidebarContinue", "Continue installation")
                : GetLauncherResourceString("GameInstallSidebarFailed", "Installation failed");
            _playButtonManager.SetState(
                PlayButtonState.InstallReady,
                readyStatus,
                result.State == GameInstallationState.InstallCanceled
                    ? "game_install_canceled_ready"
                    : "game_install_failed_retry_ready",
                logTransition: false,
                source: nameof(HandleGameInstallResultAsync));

            // Only a real failure opens the error dialog; a cancel just leaves the
            // continue-installation button.
            if (result.State != GameInstallationState.InstallCanceled)
            {
                await RequestInstallErrorDialogAsync(
                    GetLauncherResourceString("InstallationErrorTitle", "Installation Error"),
                    result.Error);
            }
            return;
        }

        // The installed launcher is already running from another folder, so this instance shows
        // launching and hands off by shutting down.
        if (ShouldShutdownCurrentLauncherAfterInstall(result))
        {
            _playButtonManager.SetState(
                PlayButtonState.Launching,
                GetLauncherResourceString("LauncherStartingShort", "Launching..."),
                "game_install_launch_runtime",
                logTransition: false,
                source: nameof(HandleGameInstallResultAsync));
            ShutdownCurrentLauncher();
            return;
        }

        // Reaching here with success means either the installed launcher did not start or the
        // install went into this launcher's own folder. A different folder means the automatic
        // start failed, so the player is told to start it manually.
        if (!IsCurrentLauncherDirectory(result.InstallPath))
        {
            _playButtonManager.SetState(
                PlayButtonState.InstallReady,
                GetLauncherResourceString("GameInstallSidebarInstall", "Game installation"),
                "game_install_runtime_launch_failed",
                logTransition: false,
                source: nameof(HandleGameInstallResultAsync));
            RaiseShowMessageBoxRequested(
                GetLauncherResourceString("InstallationErrorTitle", "Installation Error"),
                GetLauncherResourceString(
                    "InstalledLauncherStartFailed",
                    "Installation completed, but the installed launcher could not be started automatically. Please start Launcher.exe from the installation folder."),
                null);
            return;
        }

        // The install is in this launcher's folder, so this instance takes over: game files are
        // marked present and the install screen gives way to news.
        IsGameFilesAvailable = true;
        _detectedInstallationState = GameInstallationState.Installed;
        _gameInstallViewModel?.UpdateInstallationState(GameInstallationState.Installed);

        if (CurrentView is GameInstallView)
        {
            SwitchToNewsView();
        }

        // The loaded flag is cleared and the version reload forced so the fresh install's version
        // replaces the cached one before the update check runs.
        _gameVersionLoaded = false;
        await LoadGameVersion(forceReload: true);
        await CheckForAvailableUpdates(false, null, forceAutoUpdateAfterInstall: true);
    }

    /// <summary>
    /// Compares the install path with the folder of the running executable, or
    /// AppContext.BaseDirectory when the process path is null.
    /// </summary>
    private static bool IsCurrentLauncherDirectory(string installPath)
    {
        try
        {
            // Trailing separators are trimmed so "C:\Games\X\" and "C:\Games\X" compare equal;
            // Windows compares without case, other systems exactly.
            string currentDirectory = Path.GetFullPath(Path.GetDirectoryName(
                Environment.ProcessPath) ?? AppContext.BaseDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string normalizedInstallPath = Path.GetFullPath(installPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(
                currentDirectory,
                normalizedInstallPath,
                OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal);
        }
        catch
        {
            // Any error while resolving either path, such as a null or invalid install path,
            // counts as not the same folder.
            return false;
        }
    }

    /// <summary>
    /// A handoff needs all three: a successful install, the installed launcher started, and an
    /// install folder different from this launcher's.
    /// </summary>
    internal static bool ShouldShutdownCurrentLauncherAfterInstall(GameInstallResult result)
    {
        return result.Success &&
            result.InstalledLauncherStarted &&
            !IsCurrentLauncherDirectory(result.InstallPath);
    }

    private static void ShutdownCurrentLauncher()
    {
        try
        {
            // A MainView gets its own handoff shutdown; any other desktop main window gets a plain
            // lifetime shutdown. Errors are only logged to the console.
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktopLifetime)
            {
                if (desktopLifetime.MainWindow is MainView mainView)
                {
                    mainView.ShutdownAfterInstallHandoff();
                    return;
                }

                desktopLifetime.Shutdown();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ShutdownCurrentLauncher] Failed to shutdown bootstrap launcher: {ex.Message}");
        }
    }

    /// <summary>
    /// Looks the key up in the current resource culture and uses the fallback text when the key has
    /// no entry.
    /// </summary>
    private static string GetLauncherResourceString(string key, string fallback)
    {
        return Assets.Resources.Resources.ResourceManager.GetString(key, Assets.Resources.Resources.Culture)
            ?? fallback;
    }

    private async Task<bool> ApplyPatchSafeguardAsync(string directory, string currentVersion)
    {
        // The user retry request is read and cleared at once, so only this pass counts as
        // user-initiated.
        bool userInitiated = _patchRecoveryUserRetryRequested;
        _patchRecoveryUserRetryRequested = false;
        bool updateInfRestored = false;
        // A true result means a marker file exists; a null pending patch then means the marker
        // could not be parsed. A false result skips recovery and goes straight to the last-session
        // inspection.
        if (PatchUpdateSafeguard.TryReadPendingPatch(directory, out PendingPatchInfo pendingPatch, out string markerError))
        {
            if (pendingPatch == null)
            {
                await ShowPatchRecoveryFailureAsync(
                    pendingPatch,
                    currentVersion,
                    "invalid_marker",
                    markerError ?? GetLocalizedString(
                        "PatchSafetyPendingMarkerInvalid",
                        "The pending patch marker is invalid."),
                    false,
                    null,
                    null,
                    false);
                return false;
            }

            // The patcher's process name is its file name without extension, e.g. patch_a.exe is
            // looked up as patch_a.
            string processName = Path.GetFileNameWithoutExtension(pendingPatch.FileName);
            // Each pass either returns, breaks out after discarding a stale marker, or continues
            // after waiting for a running patcher or rerunning the patch, then re-checks the new
            // state.
            while (true)
            {
                // When the process list cannot be read, recovery blocks; a retry is offered only
                // while fewer than 3 attempts are recorded.
                if (!TryGetProcessRunning(processName, out bool processRunning))
                {
                    await ShowPatchRecoveryFailureAsync(
                        pendingPatch,
                        currentVersion,
                        "process_state_unavailable",
                        "The launcher could not safely determine whether the patch process is still running.",
                        pendingPatch.AttemptCount < 3,
                        pendingPatch.ExpectedMd5,
                        null,
                        false);
                    return false;
                }

                if (processRunning)
                {
                    var waitingDecision = new PatchRecoveryEvaluation
                    {
                        Decision = PatchRecoveryDecision.WaitForProcess,
                        Code = "process_running"
                    };
                    LogPatchRecoveryDecision(pendingPatch, currentVersion, waitingDecision, waitingForProcess: true);
                    if (!await WaitForExistingPatchProcessAsync(processName))
                    {
                        await ShowPatchRecoveryFailureAsync(
                            pendingPatch,
                            currentVersion,
                            "process_monitor_failed",
                            "The launcher could not continue monitoring the running patch process.",
                            pendingPatch.AttemptCount < 3,
                            pendingPatch.ExpectedMd5,
                            null,
                            false);
                        return false;
                    }
                    // The patcher that just ended may have changed update.inf, so the version is
                    // read again before the next pass.
                    currentVersion = TryReadUpdateInfVersion(directory);
                    continue;
                }

                string clientExeVersion = ReadClientExeVersion(directory);
                PatchUpdateInfState updateInfState =
                    PatchUpdateSafeguard.ClassifyUpdateInf(currentVersion, clientExeVersion, pendingPatch);
                // The marker belongs to another client. If it can be deleted, recovery ends and
                // the normal inspection runs; if deletion fails, the checks below continue with
                // it.
                if (updateInfState == PatchUpdateInfState.OtherClient &&
                    TryDiscardStalePendingPatch(directory, pendingPatch, currentVersion, clientExeVersion))
                {
                    break;
                }

                IReadOnlyList<string> missingClientPackages =
                    PatchUpdateSafeguard.GetMissingClientPackages(directory, pendingPatch);
                // Missing client packages stop recovery with their own dialog before update.inf is
                // touched or any patcher run.
                if (missingClientPackages.Count > 0)
                {
                    await ShowPatchPackagesMissingAsync(
                        directory,
                        pendingPatch,
                        currentVersion,
                        missingClientPackages);
                    return false;
                }

                // Damaged and Unverified update.inf files are restored from backup, but only a
                // Damaged one may be rebuilt. The restored version replaces currentVersion for the
                // checks below.
                if (updateInfState == PatchUpdateInfState.Damaged ||
                    updateInfState == PatchUpdateInfState.Unverified)
                {
                    currentVersion = await RestoreUpdateInfForPendingPatchAsync(
                        directory,
                        pendingPatch,
                        currentVersion,
                        allowRebuild: updateInfState == PatchUpdateInfState.Damaged);
                    updateInfRestored = true;
                }

                // When the files already reach the patch target, the marker is finalized without
                // downloading or running anything.
                if (PatchUpdateSafeguard.CanRecoverCompletedPendingPatch(directory, currentVersion, pendingPatch))
                {
                    var finalizeDecision = new PatchRecoveryEvaluation
                    {
                        Decision = PatchRecoveryDecision.FinalizeCompleted,
                        Code = "target_reached"
                    };
                    LogPatchRecoveryDecision(pendingPatch, currentVersion, finalizeDecision, false);
                    return await FinalizeRecoveredPatchAsync(directory, pendingPatch);
                }

                var manifest = await GetAvailableUpdatesCoreAsync(
                    false,
                    LifetimeToken,
                    false,
                    true,
                    false,
                    null);
                // The marker's MD5 is the default, replaced by the manifest's when the manifest
                // was fetched. A null manifest leaves manifestMatches false with no error text, so
                // EvaluateRecovery alone decides.
                string expectedMd5 = pendingPatch.ExpectedMd5 ?? string.Empty;
                string manifestError = null;
                bool manifestMatches = manifest != null &&
                    PatchUpdateSafeguard.TryResolveRecoveryManifest(
                        pendingPatch,
                        manifest,
                        out expectedMd5,
                        out manifestError);

                PatchFilePaths patchPaths = PatchUpdateSafeguard.ResolvePatchFilePaths(directory, pendingPatch.FileName);
                bool installerExists = File.Exists(patchPaths.DestinationPath);
                string actualMd5 = null;
                bool installerLocked = false;
                // An MD5 error returned by the helper marks the installer as locked; one thrown by
                // it does not. Both count as a manifest mismatch with an error message.
                if (installerExists)
                {
                    try
                    {
                        (actualMd5, Exception md5Exception) = await TryCalculateInstallerMd5Async(
                            patchPaths.DestinationPath);
                        if (md5Exception != null)
                        {
                            manifestError = "Installer MD5 could not be calculated: " + md5Exception.Message;
                            manifestMatches = false;
                            installerLocked = true;
                        }
                    }
                    catch (Exception md5Exception)
                    {
                        manifestError = "Installer MD5 could not be calculated: " + md5Exception.Message;
                        manifestMatches = false;
                    }
                }

                // processRunning is passed as false because this point is only reached after the
                // process check found no patcher.
                PatchRecoveryEvaluation decision = PatchUpdateSafeguard.EvaluateRecovery(
                    currentVersion,
                    pendingPatch,
                    processRunning: false,
                    manifestMatches: manifestMatches,
                    expectedMd5: expectedMd5,
                    installerExists: installerExists,
                    actualMd5: actualMd5,
                    userInitiated: userInitiated);
                // A manifest or MD5 failure with a message always blocks, keeping the evaluated
                // code unless the installer was locked.
                if (!manifestMatches && !string.IsNullOrWhiteSpace(manifestError))
                {
                    decision = new PatchRecoveryEvaluation
                    {
                        Decision = PatchRecoveryDecision.Blocked,
                        Code = installerLocked ? "installer_locked" : decision.Code,
                        Error = manifestError,
                        ExpectedMd5 = expectedMd5,
                        ActualMd5 = actualMd5,
                        Md5Status = decision.Md5Status,
                        CanOfferUserRetry = decision.CanOfferUserRetry
                    };
                }

                LogPatchRecoveryDecision(pendingPatch, currentVersion, decision, waitingForProcess: false);
                // The failure dialog is told whether the installer was locked or update.inf was
                // restored during this pass.
                if (decision.Decision == PatchRecoveryDecision.Blocked)
                {
                    await ShowPatchRecoveryFailureAsync(
                        pendingPatch,
                        currentVersion,
                        decision.Code,
                        decision.Error ?? "Patch recovery was blocked.",
                        decision.CanOfferUserRetry,
                        expectedMd5,
                        actualMd5,
                        installerLocked || updateInfRestored);
                    return false;
                }

                try
                {
                    // The recovery patch is downloaded only for DownloadAndRetry; other
                    // non-blocked decisions rerun the installer already on disk.
                    if (decision.Decision == PatchRecoveryDecision.DownloadAndRetry)
                    {
                        await DownloadRecoveryPatchAsync(pendingPatch, patchPaths, expectedMd5);
                    }

                    PatchUpdateSafeguard.CleanupKnownPatcherArtifacts(directory);
                    // The retry must be recorded through TryPreparePendingPatchRetry before the
                    // patcher starts; if it cannot be persisted, the retry is aborted through the
                    // catch below.
                    if (!PatchUpdateSafeguard.TryPreparePendingPatchRetry(
                            directory,
                            pendingPatch,
                            expectedMd5,
                            userInitiated,
                            out PendingPatchInfo retryPendingPatch,
                            out string retryError))
                    {
                        throw new InvalidOperationException(
                            retryError ?? "The pending patch retry could not be persisted.");
                    }
                    // From here on, failures report the updated marker returned for this retry.
                    pendingPatch = retryPendingPatch;

                    using Process process = StartUpdateProcess(
                        directory,
                        pendingPatch.FileName,
                        pendingPatch.SourceVersion);
                    // After the patcher exits, the version is read again and the per-pass state
                    // cleared, so the next pass re-evaluates as an automatic recovery.
                    await WaitForPatchProcessAsync(process);
                    currentVersion = TryReadUpdateInfVersion(directory);
                    userInitiated = false;
                    manifestError = null;
                    actualMd5 = null;
                }
                catch (Exception retryException)
                {
                    // Any error while downloading, preparing or running the retry ends recovery; a
                    // retry is offered only while fewer than 3 attempts are recorded.
                    await ShowPatchRecoveryFailureAsync(
                        pendingPatch,
                        currentVersion,
                        "retry_failed",
                        retryException.Message,
                        pendingPatch.AttemptCount < 3,
                        expectedMd5,
                        actualMd5,
                        false);
                    return false;
                }
            }
        }

        // Runs when there was no marker or a stale one was discarded; only a Safe result lets the
        // caller go on.
        PatchSafetyInspectionResult inspection =
            PatchUpdateSafeguard.InspectLastPatchSession(directory, currentVersion);
        if (inspection.Status == PatchSafetyStatus.Safe)
        {
            return true;
        }

        await BlockUnsafePatchStateAsync(inspection.Error ?? GetLocalizedString(
            "PatchSafetyPreviousPatchUnsafe",
            "The previous patch did not finish safely."));
        return false;
    }

    /// <summary>
    /// Polls the process list once a second with no timeout. Returns false as soon as the state
    /// cannot be read, and true once no process with that name remains.
    /// </summary>
    private async Task<bool> WaitForExistingPatchProcessAsync(string processName)
    {
        SetPatchInstallingStatus();
        while (true)
        {
            if (!TryGetProcessRunning(processName, out bool exists))
            {
                return false;
            }

            if (!exists)
            {
                return true;
            }

            await Task.Delay(1000);
        }
    }

    /// <summary>
    /// Polls the patcher once a second until it exits and returns the summary of the last prompt
    /// window seen, or null if none appeared.
    /// </summary>
    private async Task<string> WaitForPatchProcessAsync(Process process)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        SetPatchInstallingStatus();
        IntPtr shownPrompt = IntPtr.Zero;
        string lastPrompt = null;

        while (true)
        {
            bool exited;
            try
            {
                exited = process.HasExited;
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException from HasExited is treated as the process having
                // ended.
                break;
            }

            if (exited)
            {
                break;
            }

            PatcherPromptWatcher.PatcherPrompt prompt = PatcherPromptWatcher.FindPrompt(process.Id);
            // Each new prompt window handle is brought to the front and logged once; the same
            // handle on later polls is not handled again.
            if (prompt != null && prompt.Handle != shownPrompt)
            {
                shownPrompt = prompt.Handle;
                lastPrompt = prompt.Summary;
                bool brought = PatcherPromptWatcher.BringToFront(prompt);
                NetworkDiagnosticsLogger.Log(
                    $"PATCH PROCESS PROMPT: pid={process.Id}; front={brought}; text={lastPrompt}");
                _playButtonManager.SetState(
                    PlayButtonState.Installing,
                    GetLocalizedString("PatchWaitingForPromptStatus", "Check the update window"),
                    "patch_waiting_for_prompt",
                    logTransition: false,
                    source: nameof(WaitForPatchProcessAsync));
            }
            else if (prompt == null && shownPrompt != IntPtr.Zero)
            {
                // When the prompt disappears, the status returns to installing and the remembered
                // handle is cleared, so a later prompt is handled again.
                shownPrompt = IntPtr.Zero;
                SetPatchInstallingStatus();
            }

            await Task.Delay(1000);
        }

        // Waiting for exit ensures the exit code read in the log line is available.
        await process.WaitForExitAsync();
        NetworkDiagnosticsLogger.Log(
            $"PATCH RECOVERY PROCESS EXIT: pid={process.Id}; exitCode={process.ExitCode}; elapsed={stopwatch.Elapsed}");
        return lastPrompt;
    }

    private void SetPatchInstallingStatus()
    {
        _playButtonManager.SetState(
            PlayButtonState.Installing,
            GetLocalizedString("PatchInstallingStatus", "Installing update"),
            "patch_installing",
            logTransition: false,
            source: nameof(SetPatchInstallingStatus));
    }

    /// <summary>
    /// Reads the version from version.ini inside update.inf, which is opened as a zip. A missing
    /// file gives null; a read error is logged and also gives null.
    /// </summary>
    private string TryReadUpdateInfVersion(string directory)
    {
        try
        {
            string updateInfPath = Path.Combine(directory, "update.inf");
            return File.Exists(updateInfPath) ? ExtractVersionFromZip(updateInfPath, "version.ini") : null;
        }
        catch (Exception exception)
        {
            NetworkDiagnosticsLogger.Log(
                "PATCH RECOVERY VERSION READ FAILED: " + exception.GetType().Name + ": " + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Deletes the pending marker and returns true. Only IO and access errors are caught, logged
    /// and turned into false, which keeps the marker; any other exception reaches the caller.
    /// </summary>
    private static bool TryDiscardStalePendingPatch(
        string directory,
        PendingPatchInfo pendingPatch,
        string currentVersion,
        string clientExeVersion)
    {
        string diagnostics =
            $"file={pendingPatch.FileName}; current={currentVersion ?? "missing or unreadable"}; " +
            $"client={clientExeVersion ?? "missing"}";
        try
        {
            PatchUpdateSafeguard.ClearPendingPatchAfterInstall(directory);
            NetworkDiagnosticsLogger.Log("PATCH RECOVERY STALE MARKER DISCARDED: " + diagnostics);
            return true;
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            NetworkDiagnosticsLogger.Log(
                $"PATCH RECOVERY STALE MARKER KEPT: {diagnostics}; error={exception.GetType().Name}: " +
                exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Reads client.exe's file version and turns the comma form into dots, e.g. "1, 2, 3" becomes
    /// "1.2.3". It returns null when the file or version is missing, when reading fails with an IO
    /// or access error, or when the version with ".en" appended equals DevClientVersionSignature
    /// after the same conversion.
    /// </summary>
    private static string ReadClientExeVersion(string directory)
    {
        try
        {
            string clientExePath = Path.Combine(directory, "client.exe");
            string version = File.Exists(clientExePath)
                ? FileVersionInfo.GetVersionInfo(clientExePath).FileVersion?.Replace(", ", ".")
                : null;
            return version == null || version + ".en" == DevClientVersionSignature.Replace(", ", ".")
                ? null
                : version;
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Tries the backup first and then, if allowed, a rebuild from the source version. It then
    /// reads update.inf again and returns that version, which may be null, as the caller's new
    /// current version.
    /// </summary>
    private async Task<string> RestoreUpdateInfForPendingPatchAsync(
        string directory,
        PendingPatchInfo pendingPatch,
        string damagedVersion,
        bool allowRebuild)
    {
        string source = "none";
        Exception restoreError = null;
        try
        {
            // IO or access errors during the backup restore are kept for the log instead of
            // thrown, so a rebuild can still be tried.
            if (PatchUpdateSafeguard.TryRestoreUpdateInfBackup(
                    directory,
                    pendingPatch,
                    path => ExtractVersionFromZip(path, "version.ini")))
            {
                source = "backup";
            }
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            restoreError = exception;
        }

        // A rebuild is tried only when no backup was restored and the caller allowed it, i.e.
        // update.inf was classified as Damaged.
        if (source == "none" && allowRebuild && TryRepairUpdateInfFile(
                directory,
                pendingPatch.SourceVersion))
        {
            source = "rebuilt";
        }

        string restoredVersion = TryReadUpdateInfVersion(directory);
        // Restoration counts as successful only when the version now read equals the patch's
        // source version, whichever way it was produced.
        bool restored = PatchUpdateSafeguard.VersionsEqual(restoredVersion, pendingPatch.SourceVersion);
        string damaged = damagedVersion ?? "missing or unreadable";
        NetworkDiagnosticsLogger.Log(
            $"PATCH RECOVERY UPDATE.INF RESTORE: file={pendingPatch.FileName}; from={source}; restored={restored}; " +
            $"damaged={damaged}; current={restoredVersion ?? "unreadable"}" +
            (restoreError == null ? string.Empty : "; backupError=" +
                restoreError.GetType().Name + ": " + restoreError.Message));
        // The report is sent for every restore attempt, successful or not, with an
        // InvalidDataException describing what the damaged version was and where the restore came
        // from.
        await UpdateOperationDiagnosticsReporter.ReportAsync(new UpdateOperationDiagnostics(
            "patch_recovery")
        {
            FailureStage = "update_inf_damaged",
            Outcome = restored ? "recovered" : "failed",
            Attempts = pendingPatch.AttemptCount,
            FileName = pendingPatch.FileName,
            SourceVersion = pendingPatch.SourceVersion,
            TargetVersion = pendingPatch.TargetVersion,
            PatchLogPhase = PatchUpdateSafeguard.GetLastPatchLogPhase(directory, pendingPatch.FileName),
            LauncherVersion = typeof(MainViewModel).Assembly.GetName().Version?.ToString(),
            ClientVersion = GetClientExeVersion()
        }, new InvalidDataException(
            $"update.inf was {damaged} after patch {pendingPatch.FileName}; restore from {source}."));
        return restoredVersion;
    }
}
