/*
 * Decides at startup whether the launcher runs its normal update check or switches into install
 * mode. InitializeGameCore calls PrepareInitialGameInstallModeAsync, which first loads the game
 * version from update.inf or client.exe. It then tries a pending install handoff recorded for the
 * launcher's directory, and finally falls back to install mode with a possible automatic resume of
 * an interrupted install. Install mode is applied through PrepareForGameInstall, which moves the
 * work to the UI thread and feeds a lazily created GameInstallViewModel the detected state and the
 * preferred target path held in shared fields. Install tasks started in the background are tracked
 * in a field so other code can await their completion.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using SoltaLor.Services;
using SoltaLor.Assets.Resources;
using SoltaLor.Views;
using System.Security.Cryptography;
using Controls = Avalonia.Controls;
using Media = Avalonia.Media;
using System.Net.Http.Headers;
using System.Threading;
using System.Net.Http;
using System.IO.Compression;

namespace SoltaLor.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Runs the startup sequence. It stops early when install mode, a handoff or a patch block
        /// has taken over, and otherwise runs the update check. Cancellation from the caller's
        /// token is rethrown. Any other failure is logged. For foreground runs it also sets the
        /// play button to Error and shows the retry button.
        /// </summary>
        private async Task InitializeGameCore(ServerStatusResult? knownServerStatus, bool isBackground, CancellationToken cancellationToken)
        {
            NetworkDiagnosticsLogger.Log("MainViewModel.InitializeGame: starting");
            try
            {
                // A true result means files are missing, a handoff ran or patching is blocked, so
                // an update check against that directory would be meaningless and is skipped.
                if (await PrepareInitialGameInstallModeAsync())
                {
                    if (_patchSafetyBlocked)
                    {
                        NetworkDiagnosticsLogger.Log("MainViewModel.InitializeGame: unsafe patch state blocked the update check");
                    }

                    return;
                }

                await RunUpdateCheckAsync(
                    ignoreAutoUpdateSetting: false,
                    knownServerStatus: knownServerStatus,
                    isBackground: isBackground,
                    cancellationToken: cancellationToken);

                NetworkDiagnosticsLogger.Log("MainViewModel.InitializeGame: completed");
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The exception filter catches only cancellation from the caller's own token. A
                // cancellation raised by any other source falls through to the general handler
                // below and is reported as a failure.
                NetworkDiagnosticsLogger.Log("MainViewModel.InitializeGame: canceled by caller");
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[InitializeGame] Failed: {ex}");
                NetworkDiagnosticsLogger.Log("MainViewModel.InitializeGame: failed - " + ex.GetType().Name + ": " + ex.Message);
                // Background runs only log the failure; they leave the play button, the regional
                // info bar and the retry button unchanged.
                if (isBackground)
                {
                    return;
                }
                ForceShowRegionalInfoBarForBlockingNetworkIssue("initialize_game_exception", true);
                _playButtonManager.SetState(
                    PlayButtonState.Error,
                    Resources.UpdateCheckFailed,
                    "initialize_game_exception");

                ShowRetryButton = true;
            }
        }

        /// <summary>
        /// Returns true when the caller should skip the normal update check. The order matters.
        /// Version loading runs first because it can set _patchSafetyBlocked,
        /// _detectedInstallationState and the preferred target path. A pending handoff is checked
        /// before the missing-files case, so a handoff request takes priority over generic install
        /// mode.
        /// </summary>
        internal async Task<bool> PrepareInitialGameInstallModeAsync()
        {
            await LoadGameVersion();

            if (_patchSafetyBlocked)
            {
                return true;
            }

            if (await TryExecutePendingGameInstallHandoffAsync())
            {
                Console.WriteLine("[InitializeGame] Pending install handoff accepted. Skipping normal update check.");
                NetworkDiagnosticsLogger.Log("MainViewModel.InitializeGame: pending install handoff accepted");
                return true;
            }

            if (!IsGameFilesAvailable)
            {
                // Install mode is prepared on the UI thread before the resume attempt, so the
                // install view model already holds the detected state and target path when
                // TryResumeInterruptedInstallAutomaticallyAsync reads its TargetPath.
                await RunOnUiThreadAsync(() => PrepareForGameInstall(_detectedInstallationState));

                Console.WriteLine("[InitializeGame] Game files not available. Skipping update check to prevent errors.");
                NetworkDiagnosticsLogger.Log("MainViewModel.InitializeGame: game files unavailable, update check skipped");
                await TryResumeInterruptedInstallAutomaticallyAsync();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resume an incomplete managed installation only after evidence that this process was the one
        /// interrupted. Live installer processes are checked first so a manually-started process can be
        /// adopted by the running window instead of creating a second writer.
        /// </summary>
        private async Task TryResumeInterruptedInstallAutomaticallyAsync()
        {
            // The exchange makes this evaluation one-shot per instance. The first caller swaps the
            // flag from 0 to 1 and continues. Every later or concurrent caller sees 1 and returns,
            // even when the first attempt decided not to resume.
            if (Interlocked.Exchange(ref _automaticInstallResumeEvaluated, 1) != 0)
            {
                return;
            }

            GameInstallViewModel? installViewModel = null;
            string targetPath = string.Empty;
            // The install view model is obtained and read on the UI thread. Its TargetPath is
            // captured once, so the policy check and both log messages use the same path.
            await RunOnUiThreadAsync(() =>
            {
                installViewModel = GetGameInstallViewModel();
                targetPath = installViewModel.TargetPath;
            });

            // An install already running in this window needs no resume.
            if (installViewModel == null || installViewModel.IsInstalling)
            {
                return;
            }

            // The call is made through the UI dispatcher and its task is awaited. A true result
            // means an installation already running for this target has been brought forward, so
            // nothing more is started here.
            if (await Dispatcher.UIThread.InvokeAsync(
                () => installViewModel.TryBringRunningInstallationForwardAsync()))
            {
                return;
            }

            // The policy receives the target path and a probe for other processes running from
            // that path. The reason string it returns is logged whether or not the claim succeeds.
            if (!InstallAutoResumePolicy.TryClaimAutomaticResume(
                targetPath,
                InstallRuntimeGuard.IsOtherProcessRunningFromPath,
                out string reason))
            {
                Console.WriteLine(
                    $"[InitializeGame] Interrupted installation not continued automatically: {reason}. " +
                    $"TargetPath='{targetPath}'.");
                return;
            }

            Console.WriteLine(
                $"[InitializeGame] Continuing the interrupted installation automatically: {reason}. " +
                $"TargetPath='{targetPath}'.");
            NetworkDiagnosticsLogger.Log("MainViewModel.InitializeGame: interrupted installation continued automatically");
            // The local starts as a completed task because the compiler requires a definite value
            // before the lambda assigns it.
            Task installTask = Task.CompletedTask;
            await RunOnUiThreadAsync(() =>
            {
                installTask = installViewModel.StartInstallAsync(
                    GameInstallHandoffAction.None,
                    allowInterruptedResume: true);
            });
            // The install is not awaited here. It keeps running, and
            // TrackPendingGameInstallHandoffTask logs its failures and exposes it through
            // WaitForPendingGameInstallHandoffCompletionAsync.
            TrackPendingGameInstallHandoffTask(installTask, targetPath);
        }

        /// <summary>
        /// Sets GameVersion and, as side effects, the install-mode fields, the patch safety state
        /// and crash folder watching. _gameVersionLoaded turns repeat calls into no-ops unless
        /// forceReload is true. Every exit path sets that flag, including the early returns.
        /// </summary>
        internal async Task LoadGameVersion(bool forceReload = false)
        {
            if (_gameVersionLoaded && !forceReload)
            {
                Console.WriteLine("[LoadGameVersion] Already loaded, skipping duplicate execution");
                return;
            }

            // Get the directory where the executable is located, not the current working directory.
            var launcherDirectory = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
            // update.inf is read as a zip archive: the version comes from its version.ini entry
            // through ExtractVersionFromZip.
            var updateInfPath = Path.Combine(launcherDirectory, "update.inf");
            string extractedVersion = string.Empty;

            Console.WriteLine("[LoadGameVersion] Launcher directory: " + launcherDirectory);
            Console.WriteLine("[LoadGameVersion] Looking for update.inf at: " + updateInfPath);

            // A forced reload skips this check and goes straight to the version files. Otherwise,
            // a directory that is not a complete runtime install switches to install mode and
            // returns without setting up the crash folder.
            if (!forceReload && !IsCurrentDirectoryRuntimeInstall(launcherDirectory))
            {
                Console.WriteLine("[LoadGameVersion] Current directory is not a complete runtime install; routing to install mode.");
                HandleIncompleteRuntimeInstall(launcherDirectory);
                _gameVersionLoaded = true;
                return;
            }

            if (File.Exists(updateInfPath))
            {
                Console.WriteLine("[LoadGameVersion] Found update.inf at: " + updateInfPath);
                try
                {
                    // Extract the version string from update.inf.
                    extractedVersion = ExtractVersionFromZip(updateInfPath, "version.ini");
                    Console.WriteLine("[LoadGameVersion] Extracted version from version.ini: " + extractedVersion);

                    // A false result from the patch safeguard ends loading here. It skips the
                    // version display and crash folder setup but still marks loading done, so
                    // later calls do not repeat the check.
                    if (!await ApplyPatchSafeguardAsync(launcherDirectory, extractedVersion))
                    {
                        _gameVersionLoaded = true;
                        return;
                    }

                    // After the safeguard, the value read by TryReadUpdateInfVersion takes
                    // precedence. A null result keeps the version extracted from the zip, and that
                    // version is used to restore missing entries.
                    extractedVersion = TryReadUpdateInfVersion(launcherDirectory) ?? extractedVersion;
                    RestoreMissingUpdateInfEntries(launcherDirectory, extractedVersion);

                    // Check the client.exe version for comparison.
                    string clientExePath = Path.Combine(launcherDirectory, "client.exe");
                    if (File.Exists(clientExePath))
                    {
                        var fileVersionInfo = FileVersionInfo.GetVersionInfo(clientExePath);
                        string clientVersion = fileVersionInfo.FileVersion + ".en";
                        Console.WriteLine("[LoadGameVersion] Version from client.exe: " + clientVersion);

                        // The development signature is tested before the version comparison, so a
                        // development client never causes update.inf to be rewritten, even when it
                        // compares as higher.
                        if (clientVersion == DevClientVersionSignature)
                        {
                            Console.WriteLine("[LoadGameVersion] Development client version (" + DevClientVersionSignature + ") detected. Skipping update.inf modification based on client.exe version.");
                        }
                        else if (IsVersionHigher(clientVersion, extractedVersion))
                        {
                            // When client.exe is newer, update.inf is rewritten with the client
                            // version, and that version is the one displayed.
                            Console.WriteLine("[LoadGameVersion] Client version is higher than update.inf version. Recreating update.inf...");
                            TryRepairUpdateInfFile(launcherDirectory, clientVersion);
                            extractedVersion = clientVersion;
                        }
                    }

                    // Set the version property in a user friendly format.
                    GameVersion = string.IsNullOrEmpty(extractedVersion)
                        ? Resources.UnableToExtractVersion2
                        : string.Format(Resources.GameVersion, extractedVersion);
                    Console.WriteLine("[LoadGameVersion] GameVersion set to: " + GameVersion);
                }
                catch (Exception ex)
                {
                    // Any exception from extraction, the safeguard, the reread or the repair ends
                    // up here. The safeguard then runs again with a null version, and the version
                    // comes from LoadVersionAfterPatchRecovery.
                    Console.WriteLine("[LoadGameVersion] Error extracting version from update.inf: " + ex.Message);
                    if (!await ApplyPatchSafeguardAsync(launcherDirectory, null))
                    {
                        _gameVersionLoaded = true;
                        return;
                    }
                    LoadVersionAfterPatchRecovery(launcherDirectory);
                }
            }
            else
            {
                // Without update.inf, the safeguard runs with a null version. If it allows loading
                // to continue, the version is read from update.inf, if it now exists, or else from
                // client.exe.
                Console.WriteLine("[LoadGameVersion] update.inf not found at: " + updateInfPath);
                // No update.inf: try reading version from client.exe or set GameVersion accordingly.
                if (!await ApplyPatchSafeguardAsync(launcherDirectory, null))
                {
                    _gameVersionLoaded = true;
                    return;
                }

                LoadVersionAfterPatchRecovery(launcherDirectory);
            }

            // Set the crash folder path and start watching.
            // Skip crash folder re-initialization on force reload to prevent duplicate crash detection
            // If the crash folder is already initialized and this is a force reload, skip it
            if (forceReload && !string.IsNullOrEmpty(_crashFolderPath))
            {
                Console.WriteLine("[LoadGameVersion] Force reload - skipping crash folder re-initialization");
            }
            else
            {
                // The crash folder sits next to the running executable, like launcherDirectory,
                // but falls back to the AppDomain base directory instead of AppContext.
                _crashFolderPath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory, "Crash");
                try
                {
                    // Create the crash folder if it does not exist.
                    if (!Directory.Exists(_crashFolderPath))
                    {
                        Directory.CreateDirectory(_crashFolderPath);
                        Console.WriteLine("[LoadGameVersion] Crash folder created successfully.");
                    }
                    // Initialize the crash folder watcher and process existing crash files.
                    InitializeCrashFolderWatcher();
                    await ProcessExistingCrashFiles();
                }
                catch (Exception ex)
                {
                    // This handler covers failures from folder creation, watcher setup and
                    // processing of existing crash files, and in each case falls back to directory
                    // polling.
                    Console.WriteLine("[LoadGameVersion] Could not create Crash folder: " + ex.Message);
                    // Start polling if we cannot create the crash folder.
                    StartDirectoryPolling();
                }
            }

            // Reached after the version display and crash folder steps, whether or not the crash
            // folder was re-initialized.
            _gameVersionLoaded = true;
        }

        /// <summary>
        /// Prefers a version readable from update.inf. When none is found, HandleNoUpdateInfFile
        /// reads client.exe or switches to install mode. Its boolean result is not used here.
        /// </summary>
        private void LoadVersionAfterPatchRecovery(string launcherDirectory)
        {
            string? updatedVersion = TryReadUpdateInfVersion(launcherDirectory);
            if (string.IsNullOrEmpty(updatedVersion))
            {
                HandleNoUpdateInfFile(launcherDirectory);
            }
            else
            {
                GameVersion = string.Format(Resources.GameVersion, updatedVersion);
            }
        }

        // Helper function when update.inf is absent.
        private bool HandleNoUpdateInfFile(string? directory)
        {
            // Returns true only when a bootstrap install location was found and install mode was
            // prepared for it. Every other path returns false, including a successful read of
            // client.exe.
            Console.WriteLine("[HandleNoUpdateInfFile] Handling missing update.inf in directory: " + directory);
            // A null or empty directory is reported as an invalid path and puts the play button in
            // Error, without any install-mode preparation.
            if (string.IsNullOrEmpty(directory))
            {
                GameVersion = Resources.ErrorInvalidDirectoryPath;
                IsGameFilesAvailable = false;
                _playButtonManager.SetState(
                    PlayButtonState.Error,
                    Resources.ErrorInvalidDirectoryPath);
                Console.WriteLine("[HandleNoUpdateInfFile] Invalid directory path.");
                return false;
            }

            string clientExePath = Path.Combine(directory, "client.exe");
            Console.WriteLine("[HandleNoUpdateInfFile] Looking for client.exe at: " + clientExePath);

            // When client.exe exists, the game files count as available and update.inf is
            // recreated from the client version, unless it matches the development signature.
            if (File.Exists(clientExePath))
            {
                Console.WriteLine("[HandleNoUpdateInfFile] Found client.exe at: " + clientExePath);
                try
                {
                    var fileVersionInfo = FileVersionInfo.GetVersionInfo(clientExePath);
                    string fileVersion = fileVersionInfo.FileVersion + ".en";
                    Console.WriteLine("[HandleNoUpdateInfFile] Extracted version from client.exe: " + fileVersion);

                    GameVersion = string.Format(Resources.GameVersion, fileVersion);
                    Console.WriteLine("[HandleNoUpdateInfFile] GameVersion set to: " + GameVersion);
                    IsGameFilesAvailable = true;

                    if (fileVersion == DevClientVersionSignature)
                    {
                        Console.WriteLine("[HandleNoUpdateInfFile] Development client version (" + DevClientVersionSignature + ") detected. Skipping update.inf creation/repair.");
                    }
                    else
                    {
                        TryRepairUpdateInfFile(directory, fileVersion);
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    // A failure to read the client version puts the play button in Error and marks
                    // the files unavailable, but does not switch to install mode.
                    Console.WriteLine("[HandleNoUpdateInfFile] Error reading version from client.exe: " + ex.Message);
                    GameVersion = Resources.ErrorReadingClientExeVersion;
                    IsGameFilesAvailable = false;
                    _playButtonManager.SetState(
                        PlayButtonState.Error,
                        Resources.ErrorReadingClientExeVersion);
                    return false;
                }
            }
            else
            {
                Console.WriteLine("[HandleNoUpdateInfFile] client.exe not found.");
                // Without client.exe, the installation state is detected from the directory. A
                // resolved install location takes priority. Otherwise, install mode opens here
                // with a message chosen by whether the detected state is RepairNeeded.
                _detectedInstallationState = GameInstallService.DetectInstallationState(directory);

                if (TryResolveBootstrapInstallLocation())
                {
                    return true;
                }

                GameVersion = _detectedInstallationState == GameInstallationState.RepairNeeded
                    ? GetLauncherResourceString("GameInstallIncomplete", "Installation is incomplete")
                    : GetLauncherResourceString("GameInstallNotInstalled", "Game is not installed yet");
                IsGameFilesAvailable = false;
                PrepareForGameInstall(_detectedInstallationState);
                Console.WriteLine($"[HandleNoUpdateInfFile] Game files missing. Prepared install mode: {_detectedInstallationState}.");
                return false;
            }
        }

        /// <summary>
        /// Detects whether the current directory contains a complete game installation.
        /// </summary>
        private bool IsCurrentDirectoryRuntimeInstall(string? directory)
        {
            // A null directory is passed straight through to Detect.
            return LauncherRunContextService.Detect(directory).IsRuntimeGameDirectory;
        }

        /// <summary>
        /// A folder recognized as holding no game at all is set to NotInstalled without running the
        /// installation detector. Otherwise the detector decides the state. The boolean result is
        /// not used by LoadGameVersion.
        /// </summary>
        private bool HandleIncompleteRuntimeInstall(string? directory)
        {
            _detectedInstallationState = LauncherRunContextService.IsFolderWithoutGame(directory)
                ? GameInstallationState.NotInstalled
                : GameInstallService.DetectInstallationState(directory);
            IsGameFilesAvailable = false;

            // As in HandleNoUpdateInfFile, a resolved location prepares install mode itself, so
            // the local message and preparation are skipped.
            if (TryResolveBootstrapInstallLocation())
            {
                return true;
            }

            GameVersion = _detectedInstallationState == GameInstallationState.RepairNeeded
                ? GetLauncherResourceString("GameInstallIncomplete", "Installation is incomplete")
                : GetLauncherResourceString("GameInstallNotInstalled", "Game is not installed yet");
            PrepareForGameInstall(_detectedInstallationState);
            Console.WriteLine($"[HandleIncompleteRuntimeInstall] Prepared install mode: {_detectedInstallationState}.");
            return false;
        }

        /// <summary>
        /// Resolve installation state from the launcher's own folder and known shortcuts.
        /// This keeps the Launcher folder as the primary install target while still
        /// detecting a previous installation elsewhere on the machine.
        /// </summary>
        private bool TryResolveBootstrapInstallLocation()
        {
            // A run that is not in the bootstrap role resolves against the launcher's own folder;
            // a bootstrap run asks for the best known install path instead. A true result means
            // install mode was already prepared for the resolved location.
            string launcherFolderPath = LauncherLogStorage.BaseDirectory;
            bool isLauncherFolderRun = !LauncherRunContextService.IsBootstrapRole(launcherFolderPath);
            GameInstallLocationResolution resolution = isLauncherFolderRun
                ? _gameInstallLocationService.ResolveLauncherFolderInstallPath(launcherFolderPath)
                : _gameInstallLocationService.ResolveBestKnownInstallPath();

            // A blank path means nothing was resolved, so the caller falls back to its own
            // detected state.
            if (string.IsNullOrWhiteSpace(resolution.InstallPath))
            {
                return false;
            }

            RequestedInstallPathSource targetPathSource = ToRequestedInstallPathSource(resolution.Source);

            switch (resolution.Status)
            {
                // An installed game is passed as Installed, but ApplyGameInstallMode stores it as
                // NotInstalled in _detectedInstallationState. The target path and source still
                // point at the found folder.
                case GameInstallLocationStatus.Installed:
                    GameVersion = GetLauncherResourceString("GameInstallExistingInstallationFound", "An existing game installation was found in this folder.");
                    IsGameFilesAvailable = false;
                    PrepareForGameInstall(GameInstallationState.Installed, resolution.InstallPath, targetPathSource);
                    return true;

                // Game files without a launcher are prepared as NotInstalled at the found path.
                case GameInstallLocationStatus.InstalledMissingLauncher:
                    GameVersion = GetLauncherResourceString("GameInstallExistingInstallationMissingLauncher", "Game files were found. The launcher will be restored in this folder.");
                    IsGameFilesAvailable = false;
                    PrepareForGameInstall(GameInstallationState.NotInstalled, resolution.InstallPath, targetPathSource);
                    return true;

                case GameInstallLocationStatus.RepairNeeded:
                    GameVersion = GetLauncherResourceString("GameInstallIncomplete", "Installation is incomplete");
                    IsGameFilesAvailable = false;
                    PrepareForGameInstall(GameInstallationState.RepairNeeded, resolution.InstallPath, targetPathSource);
                    return true;

                case GameInstallLocationStatus.InstallCanceled:
                    GameVersion = GetLauncherResourceString("GameInstallCanceledTitle", "Installation stopped");
                    IsGameFilesAvailable = false;
                    PrepareForGameInstall(GameInstallationState.InstallCanceled, resolution.InstallPath, targetPathSource);
                    return true;

                // For any other status nothing is prepared and false is returned, but the path can
                // still become the preferred target. On a launcher-folder run it always does,
                // recorded as Manual whatever its source. On a bootstrap run it does only when
                // nothing is installed and the path came from the Default source.
                default:
                    if (isLauncherFolderRun)
                    {
                        _preferredGameInstallTargetPath = resolution.InstallPath;
                        _preferredGameInstallTargetPathSource = RequestedInstallPathSource.Manual;
                    }
                    else if (_detectedInstallationState == GameInstallationState.NotInstalled &&
                             resolution.Source == GameInstallLocationSource.Default)
                    {
                        _preferredGameInstallTargetPath = resolution.InstallPath;
                        _preferredGameInstallTargetPathSource = RequestedInstallPathSource.Default;
                    }
                    return false;
            }
        }

        private static RequestedInstallPathSource ToRequestedInstallPathSource(GameInstallLocationSource source)
        {
            // Only Default maps to Default; every other location source is treated as Manual.
            return source == GameInstallLocationSource.Default
                ? RequestedInstallPathSource.Default
                : RequestedInstallPathSource.Manual;
        }

        private async Task<bool> TryExecutePendingGameInstallHandoffAsync()
        {
            // The handoff is looked up in the executable's directory, the same directory
            // LoadGameVersion reads.
            string currentDirectory = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;

            try
            {
                return await TryExecutePendingGameInstallHandoffCoreAsync(currentDirectory);
            }
            catch (Exception ex)
            {
                // Any unexpected exception is logged, then the window switches to repair install
                // mode for this directory and an error dialog is shown. True is returned so the
                // caller skips the update check.
                await _gameInstallService.LogUnexpectedUiFailureAsync(
                    "TryExecutePendingGameInstallHandoffAsync",
                    currentDirectory,
                    ex);

                IsGameFilesAvailable = false;
                PrepareForGameInstall(
                    GameInstallationState.RepairNeeded,
                    currentDirectory,
                    RequestedInstallPathSource.Manual);

                string errorMessage = GetLauncherResourceString(
                    "GameInstallHandoffUnexpectedFailure",
                    "The installation could not continue. Close the game and other launcher windows, check access to the selected folder, and try again. Details were saved in the installation log.");

                try
                {
                    await RequestInstallErrorDialogAsync(
                        GetLauncherResourceString("InstallationErrorTitle", "Installation Error"),
                        errorMessage);
                }
                catch (Exception uiEx)
                {
                    // A failure showing the dialog is only logged, so this method does not throw
                    // after the first failure.
                    await _gameInstallService.LogUnexpectedUiFailureAsync(
                        "TryExecutePendingGameInstallHandoffAsync.ErrorDialog",
                        currentDirectory,
                        uiEx);
                }

                return true;
            }
        }

        /// <summary>
        /// Returns false when no handoff is pending, or after an OpenExisting request so that
        /// normal startup continues. Returns true once an install has been started from the
        /// handoff.
        /// </summary>
        private async Task<bool> TryExecutePendingGameInstallHandoffCoreAsync(string currentDirectory)
        {
            if (!_gameInstallLocationService.TryReadPendingHandoff(currentDirectory, out var request))
            {
                return false;
            }

            // The request's target path is overwritten with the full path of this process's
            // directory, so the handoff always applies to where this launcher runs.
            currentDirectory = BindPendingGameInstallHandoffToCurrentDirectory(currentDirectory, request);

            // OpenExisting records the existing installation with the requested shortcuts and
            // reports a failure in a dialog. The handoff token is abandoned in both cases.
            if (request.Action == GameInstallHandoffAction.OpenExisting)
            {
                string launcherExePath = Path.Combine(currentDirectory, "Launcher.exe");
                var openResult = await GameInstallViewModel.PersistExistingInstallationStateWithShortcutsAsync(
                    _gameInstallLocationService,
                    currentDirectory,
                    launcherExePath,
                    request.CreateDesktopShortcut,
                    request.CreateStartMenuShortcut,
                    (shortcutPath, createDesktopShortcut, createStartMenuShortcut) => _gameInstallService.CreateShortcutsBestEffortAsync(
                        shortcutPath,
                        createDesktopShortcut,
                        createStartMenuShortcut,
                        _gameInstallService.DefaultLogMode,
                        "Launcher"));

                if (!openResult.Success)
                {
                    await RequestInstallErrorDialogAsync(
                        GetLauncherResourceString("InstallationErrorTitle", "Installation Error"),
                        openResult.Error);
                }
                _gameInstallLocationService.TryAbandonPendingHandoff(currentDirectory, request.HandoffToken);

                return false;
            }

            Task installHandoffTask = Task.CompletedTask;
            // Install-mode preparation and the install start run on the UI thread. The install
            // task is captured there but not awaited inside the dispatcher call.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                string resolvedCurrentDirectory = currentDirectory;
                // Repair is normalized to Continue and so prepared as InstallCanceled. Reinstall
                // maps to NotInstalled, and any action without its own arm falls back to detecting
                // the directory.
                GameInstallHandoffAction action = NormalizeGameInstallHandoffAction(request.Action);
                GameInstallationState installationState = action switch
                {
                    GameInstallHandoffAction.Continue => GameInstallationState.InstallCanceled,
                    GameInstallHandoffAction.OpenExisting => GameInstallationState.Installed,
                    GameInstallHandoffAction.Reinstall => GameInstallationState.NotInstalled,
                    _ => GameInstallService.DetectInstallationState(resolvedCurrentDirectory)
                };

                // The preferred target fields are set before PrepareForGameInstall and
                // GetGameInstallViewModel, so the view model receives this directory together with
                // the request's path source.
                IsGameFilesAvailable = false;
                _preferredGameInstallTargetPath = resolvedCurrentDirectory;
                _preferredGameInstallTargetPathSource = request.RequestedPathSource;
                PrepareForGameInstall(
                    installationState,
                    resolvedCurrentDirectory,
                    request.RequestedPathSource);

                var installViewModel = GetGameInstallViewModel();
                // The handoff request is applied to the view model before StartInstallAsync, and
                // interrupted-resume is allowed for the started install.
                installViewModel.ApplyHandoffRequest(request);
                installHandoffTask = installViewModel.StartInstallAsync(action, allowInterruptedResume: true);
            });
            // Completing the handoff marker runs alongside the install. Only this completion is
            // awaited, so startup waits until TryCompletePendingHandoff succeeds or the install
            // task finishes, whichever happens first.
            Task completePendingHandoffTask = CompletePendingGameInstallHandoffWhenDurableAsync(
                _gameInstallLocationService,
                currentDirectory,
                request.HandoffToken,
                installHandoffTask);
            // Tracking is registered before the await, so an install failure is observed and
            // logged even while startup is still waiting.
            TrackPendingGameInstallHandoffTask(installHandoffTask, currentDirectory);
            await completePendingHandoffTask;

            return true;
        }

        private void TrackPendingGameInstallHandoffTask(Task installTask, string targetPath)
        {
            // The install task is wrapped in an observer that logs failures, and that observer is
            // published in the shared field.
            Task completionTask = ObservePendingGameInstallHandoffAsync(
                installTask,
                exception => _gameInstallService.LogUnexpectedUiFailureAsync(
                    "PendingGameInstallHandoff.Background",
                    targetPath,
                    exception));
            Volatile.Write(ref _pendingGameInstallHandoffCompletionTask, completionTask);
            // When the observer finishes, the field is reset to a completed task only if it still
            // holds this observer. For example, if task A is tracked and then task B, A finishing
            // sees B in the field and leaves it.
            _ = completionTask.ContinueWith(
                completedTask => Interlocked.CompareExchange(
                    ref _pendingGameInstallHandoffCompletionTask,
                    Task.CompletedTask,
                    completedTask),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        internal Task WaitForPendingGameInstallHandoffCompletionAsync()
        {
            // Returns the most recently tracked observer, or a completed task when nothing has
            // been tracked. A failure of the install itself does not fault the returned task.
            return Volatile.Read(ref _pendingGameInstallHandoffCompletionTask) ?? Task.CompletedTask;
        }

        /// <summary>
        /// The returned task completes normally once the install task ends, whether it succeeded,
        /// faulted or was canceled. A failure is passed to logFailureAsync, and an exception from
        /// logging is only written to the console. Null arguments fault the returned task with
        /// ArgumentNullException.
        /// </summary>
        internal static async Task ObservePendingGameInstallHandoffAsync(
            Task installTask,
            Func<Exception, Task> logFailureAsync)
        {
            ArgumentNullException.ThrowIfNull(installTask);
            ArgumentNullException.ThrowIfNull(logFailureAsync);

            try
            {
                await installTask;
            }
            catch (Exception exception)
            {
                try
                {
                    await logFailureAsync(exception);
                }
                catch (Exception logException)
                {
                    Console.WriteLine($"[INSTALL_HANDOFF] Could not log background installation failure: {logException}");
                }
            }
        }

        /// <summary>
        /// Returns immediately when the service or the install task is null. Otherwise it keeps
        /// trying to complete the handoff marker while the install runs, and the first success ends
        /// the method.
        /// </summary>
        internal static async Task CompletePendingGameInstallHandoffWhenDurableAsync(
            GameInstallLocationService locationService,
            string targetPath,
            string handoffToken,
            Task installTask)
        {
            if (locationService == null || installTask == null)
            {
                return;
            }

            while (!installTask.IsCompleted)
            {
                if (locationService.TryCompletePendingHandoff(targetPath, handoffToken))
                {
                    return;
                }

                // WhenAny wakes early when the install finishes. For example, with a 60 ms install
                // and every attempt failing, completion is tried at about 0, 25 and 50 ms, and
                // once more after the install ends.
                await Task.WhenAny(installTask, Task.Delay(TimeSpan.FromMilliseconds(25)));
            }

            if (locationService.TryCompletePendingHandoff(targetPath, handoffToken))
            {
                return;
            }

            // Only an install that ran to completion abandons a handoff that still could not be
            // completed. A faulted or canceled install leaves the marker in place.
            if (installTask.Status == TaskStatus.RanToCompletion)
            {
                locationService.TryAbandonPendingHandoff(targetPath, handoffToken);
            }
        }

        private void PrepareForGameInstall(GameInstallationState installationState)
        {
            // Reuses the preferred target path and source, so a path chosen earlier carries into
            // install mode.
            PrepareForGameInstall(installationState, _preferredGameInstallTargetPath, _preferredGameInstallTargetPathSource);
        }

        // Keeps install-only UI in sync when the initial startup check determines that
        // game files are unavailable and the launcher must switch to install mode.
        private void PrepareForGameInstall(
            GameInstallationState installationState,
            string? targetPath,
            RequestedInstallPathSource targetPathSource)
        {
            // Off the UI thread the work is posted rather than awaited, so the caller can return
            // before install mode is applied.
            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(() => ApplyGameInstallMode(installationState, targetPath, targetPathSource));
                return;
            }

            ApplyGameInstallMode(installationState, targetPath, targetPathSource);
        }

        private void ApplyGameInstallMode(
            GameInstallationState installationState,
            string? targetPath,
            RequestedInstallPathSource targetPathSource)
        {
            // Installed is stored as NotInstalled, and every other state is kept as given.
            _detectedInstallationState = installationState == GameInstallationState.Installed
                ? GameInstallationState.NotInstalled
                : installationState;

            // A blank target path keeps the previously preferred path and source.
            if (!string.IsNullOrWhiteSpace(targetPath))
            {
                _preferredGameInstallTargetPath = targetPath;
                _preferredGameInstallTargetPathSource = targetPathSource;
            }

            GameInstallViewModel installViewModel = GetGameInstallViewModel();
            // The play button switches to InstallReady only when no install process is active and
            // the view model is not installing. The panel is shown in every case, subject to
            // ShowGameInstallPanel's own navigation rule.
            if (ShouldPublishInstallReadyState(IsGameInstallProcessActive, installViewModel.IsInstalling))
            {
                _playButtonManager.SetState(
                    PlayButtonState.InstallReady,
                    installViewModel.StartButtonText,
                    "game_install_ready",
                    updateProgressBackground: false,
                    hostMethod: "ApplyGameInstallMode");
            }
            ShowGameInstallPanel();
        }

        /// <summary>
        /// Missing client files provide no authority to interrupt a process preparation sequence that was
        /// already proven to be installing. They only prepare Start as Install when no process is active.
        /// </summary>
        internal static bool ShouldPublishInstallReadyState(bool isGameInstallProcessActive, bool isInstallViewModelInstalling)
        {
            // True only when neither an install process nor the view model reports an install in
            // progress.
            return !isGameInstallProcessActive && !isInstallViewModelInstalling;
        }

        private static GameInstallHandoffAction NormalizeGameInstallHandoffAction(GameInstallHandoffAction action)
        {
            // Repair is the only action remapped, to Continue.
            return action == GameInstallHandoffAction.Repair
                ? GameInstallHandoffAction.Continue
                : action;
        }

        internal static string BindPendingGameInstallHandoffToCurrentDirectory(
            string currentDirectory,
            GameInstallHandoffRequest request)
        {
            // Path.GetFullPath throws for a null or invalid directory. A null request is allowed
            // and only the full path is returned.
            string resolvedCurrentDirectory = Path.GetFullPath(currentDirectory);
            if (request != null)
            {
                request.TargetPath = resolvedCurrentDirectory;
            }

            return resolvedCurrentDirectory;
        }

        private GameInstallViewModel GetGameInstallViewModel()
        {
            // The view model is created once, with PropertyChanged subscribed once at creation.
            if (_gameInstallViewModel == null)
            {
                _gameInstallViewModel = new GameInstallViewModel(this, _gameInstallService, _detectedInstallationState);
                _gameInstallViewModel.PropertyChanged += OnGameInstallViewModelPropertyChanged;
            }

            // Every call then pushes the current session state, the non-blank preferred target
            // path and the detected state into the view model, so callers always get it
            // synchronized with the fields.
            ApplyInstallScreenSessionOnce(_gameInstallViewModel);

            if (!string.IsNullOrWhiteSpace(_preferredGameInstallTargetPath))
            {
                _gameInstallViewModel.SetResolvedTargetPath(_preferredGameInstallTargetPath, _preferredGameInstallTargetPathSource);
            }

            _gameInstallViewModel.UpdateInstallationState(_detectedInstallationState);
            return _gameInstallViewModel;
        }

        private void OnGameInstallViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is not GameInstallViewModel installViewModel)
            {
                return;
            }

            // A target path change inside the view model flows back into the preferred fields, so
            // later calls to GetGameInstallViewModel reapply that path instead of an older one.
            if (e.PropertyName == nameof(GameInstallViewModel.TargetPath))
            {
                _preferredGameInstallTargetPath = installViewModel.TargetPath;
                _preferredGameInstallTargetPathSource = installViewModel.RequestedPathSource;
            }

            // The start button text is mirrored only while the play button is InstallReady, so a
            // text change cannot pull the button out of another state such as Error.
            if (e.PropertyName != nameof(GameInstallViewModel.StartButtonText) ||
                _playButtonManager.CurrentState != PlayButtonState.InstallReady)
            {
                return;
            }

            _playButtonManager.SetState(
                PlayButtonState.InstallReady,
                installViewModel.StartButtonText,
                "game_install_ready",
                updateProgressBackground: false,
                hostMethod: "OnGameInstallViewModelPropertyChanged");
        }

        private GameInstallViewModel GetActiveGameInstallViewModel()
        {
            // Prefers the view model bound to the visible install view, which can differ from the
            // cached instance. Otherwise it falls back to the cached one.
            if (CurrentView is GameInstallView installView &&
                installView.DataContext is GameInstallViewModel installViewModel)
            {
                return installViewModel;
            }

            return GetGameInstallViewModel();
        }

        internal void ShowGameInstallPanel(bool userInitiated = false)
        {
            // Automatic navigation goes through ShouldAutoNavigateToInstallView with the user's
            // view selection and whether the install view is active. User-initiated calls always
            // navigate.
            if (!userInitiated && !ShouldAutoNavigateToInstallView(
                    _hasUserSelectedContentView,
                    IsGameInstallViewActive))
            {
                Console.WriteLine("[INSTALL_VIEW] Automatic navigation suppressed after user selected another view.");
                return;
            }

            ClearMenuSelection();

            var installViewModel = GetGameInstallViewModel();
            // An existing install view is reused with its DataContext replaced; otherwise a new
            // view is created.
            if (CurrentView is GameInstallView installView)
            {
                installView.DataContext = installViewModel;
            }
            else
            {
                CurrentView = new GameInstallView(installViewModel);
            }
        }
        
        private void ClearMenuSelection()
        {
            // Clears selection on every menu item and its sub items, skipping null SubItems.
            foreach (var menuItem in MenuItems)
            {
                menuItem.IsSelected = false;
                if (menuItem.SubItems != null)
                {
                    foreach (var subItem in menuItem.SubItems)
                    {
                        subItem.IsSelected = false;
                    }
                }
            }
        }

        internal async Task OpenOrStartGameInstallAsync()
        {
            // Acts only while the play button is InstallReady. When another view is showing, the
            // first press only navigates to the install view.
            if (_playButtonManager.CurrentState != PlayButtonState.InstallReady)
            {
                return;
            }

            if (CurrentView is not GameInstallView)
            {
                ShowGameInstallPanel(userInitiated: true);
                return;
            }

            var installViewModel = GetActiveGameInstallViewModel();
            // A canceled state is reset before starting, to the detected state, or to NotInstalled
            // when the detected state is also InstallCanceled. For example, detected RepairNeeded
            // becomes RepairNeeded, and detected InstallCanceled becomes NotInstalled.
            if (installViewModel.InstallationState == GameInstallationState.InstallCanceled)
            {
                installViewModel.UpdateInstallationState(
                    _detectedInstallationState == GameInstallationState.InstallCanceled
                        ? GameInstallationState.NotInstalled
                        : _detectedInstallationState);
            }

            await installViewModel.StartInstallAsync();
        }
    }
}
