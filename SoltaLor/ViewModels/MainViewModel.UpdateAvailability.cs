/*
 * Decides what the play button should offer after a game update check: fetch the patch metadata,
 * optionally probe the server status in parallel, and then choose between Ready, UpdateReady, an
 * automatic download, or a blocking network/maintenance/offline/error state.
 * CheckForAvailableUpdatesCore drives that flow and relies on ShouldStartGameUpdateAutomatically
 * and IsVersionHigher for the choices. PrepareForUpdate publishes the manual-update state. The
 * disk-space helpers compute how many free bytes a patch run needs on the game drive and the temp
 * drive. EnsurePatchDiskSpaceAsync turns a shortage into a message box, a notification, a reported
 * diagnostic and a blocking retry context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using SoltaLor.Converters;
using System.Threading.Tasks;
using Avalonia.Controls;
using Ionic.Zip;
using System.Threading;
using SoltaLor.Services;
using ICSharpCode.SharpZipLib.Zip;
using ReactiveUI;
using Avalonia.Threading;
using SoltaLor.Views; 
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Globalization;
using System.Security.Cryptography;

using System.Security.Principal;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Text;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SoltaLor.Assets.Resources;
using DynamicData;
using Avalonia.Platform.Storage;
using IniParser;
using IniParser.Model;
using LoadingIndicators.Avalonia;
using Newtonsoft.Json;
using Projektanker.Icons.Avalonia;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Polly;
using Polly.Retry;

namespace SoltaLor.ViewModels
{ 
    public partial class MainViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Background checks may only confirm or leave the current state: every failure or
        /// empty-metadata path returns early without touching the button, and a detected update is
        /// only offered, never downloaded. When knownServerStatus is null, the status probe and the
        /// metadata fetch run together, so the wait costs roughly the slower of the two rather than
        /// their sum. The finally block runs on every exit, including the early returns, so
        /// deferred add-on updates resume whenever the check ends on Ready.
        /// </summary>
        private async Task CheckForAvailableUpdatesCore(bool ignoreAutoUpdateSetting, ServerStatusResult? knownServerStatus, bool isBackground, CancellationToken cancellationToken, bool forceAutoUpdateAfterInstall = false, bool forceFreshMetadata = false)
        {
            // An unsafe local patch state stops the check before any network work or any change to
            // the button.
            if (_patchSafetyBlocked)
            {
                NetworkDiagnosticsLogger.Log("MainViewModel.CheckForAvailableUpdates: blocked by unsafe local patch state");
                return;
            }

            // Without game files there is nothing to compare versions against, so control goes to
            // the install flow instead of reporting an update error.
            if (!IsGameFilesAvailable)
            {
                System.Console.WriteLine("[CheckForAvailableUpdates] Game files not available. Cannot perform update check.");
                PrepareForGameInstall(_detectedInstallationState);
                return;
            }
            
            // Reset before any early exit inside the try, so a stale overpatched flag from an
            // earlier check cannot enable play during maintenance.
            IsDevVersionHigher = false;

            try
            {
                NetworkDiagnosticsLogger.Log($"MainViewModel.CheckForAvailableUpdates: starting; background={isBackground}; forceAfterInstall={forceAutoUpdateAfterInstall}");
                
                // AUTO-UPDATE EXCEPTION: Only set status if NOT background (to avoid UI flicker)
                if (!isBackground) 
                {
                    _playButtonManager.SetState(PlayButtonState.Updating, SoltaLor.Assets.Resources.Resources.CheckingForUpdates, additionalContext: "patch_check_start");
                }

                // Fetch the launcher-path status and independent version metadata together.
                bool statusWasProvided = knownServerStatus.HasValue;
                // Tracks whether the probe block already showed a blocking status, so the same
                // presentation is not applied twice after the metadata arrives.
                bool statusPresentationApplied = false;
                Task<ServerStatusCheckDetails> statusProbeTask = null;
                ServerStatusResult status;
                if (knownServerStatus.HasValue)
                {
                    status = knownServerStatus.Value;
                    Console.WriteLine($"Reusing known connection status: {status}");
                    NetworkDiagnosticsLogger.Log($"MainViewModel.CheckForAvailableUpdates: reusing known server status {status}");
                }
                else
                {
                    // Placeholder only; it is replaced by the probe result before it is read,
                    // because the probe is always awaited when it was started.
                    status = ServerStatusResult.NoInternet;
                    statusProbeTask = ExecuteOptionalServerStatusProbeAsync(cancellationToken);
                    NetworkDiagnosticsLogger.Log("MainViewModel.CheckForAvailableUpdates: status probe started in parallel with update metadata");
                }
                if (!isBackground)
                {
                    _playButtonManager.SetState(PlayButtonState.Updating, SoltaLor.Assets.Resources.Resources.CheckingForUpdates, additionalContext: "patch_check_fetch_version");
                }
                // The metadata fetch does not update the UI itself, and it reports errors only for
                // foreground checks, so background polling stays silent.
                Task<Dictionary<string, (string, string, string)>> availableUpdatesTask =
                    GetAvailableUpdatesCoreAsync(
                        updateUI: false,
                        cancellationToken: cancellationToken,
                        reportErrors: !isBackground,
                        forceFreshMetadata: forceFreshMetadata);

                if (statusProbeTask != null)
                {
                    // WhenAll waits for both tasks; if either faults, the exception surfaces here
                    // and lands in the catch blocks below instead of being left unobserved.
                    await Task.WhenAll(statusProbeTask, availableUpdatesTask).ConfigureAwait(false);
                    // The probe task has already completed, so this await only unwraps its result.
                    ServerStatusCheckDetails probe = await statusProbeTask.ConfigureAwait(false);
                    status = probe.Status;
                    if (probe.ShouldReport)
                        await UpdateOperationDiagnosticsReporter.ReportAsync(probe.Diagnostics, probe.DiagnosticException).ConfigureAwait(false);
                    // Reachability from the probe is recorded even when the status is healthy,
                    // since later branches such as IsGameReachableWithoutStatus may read it.
                    ApplyLauncherServiceReachability(probe);
                    Console.WriteLine($"Connection status: {status}");
                    NetworkDiagnosticsLogger.Log($"MainViewModel.CheckForAvailableUpdates: checker returned {status}");

                    // Head outcome: surface the service-path state before any
                    // slower metadata failure path or content-manifest validation.
                    switch (status)
                    {
                        case ServerStatusResult.NoInternet:
                        case ServerStatusResult.Maintenance:
                        case ServerStatusResult.Offline:
                        case ServerStatusResult.StatusUnavailable:
                            // The blocking status is shown as soon as the probe finishes, before
                            // the metadata result is checked, so a metadata failure further down
                            // cannot replace it with a generic error first.
                            await SynchronizeServerStatusPresentationAsync(status, probe.GameReachable);
                            statusPresentationApplied = true;
                            break;
                    }
                }

                // Already complete when the probe ran; when a known status was supplied, this is
                // the only wait on the metadata fetch.
                Dictionary<string, (string, string, string)> availableUpdates = await availableUpdatesTask.ConfigureAwait(false);
                // The status is resolved again after the fetch, and the result can differ from the
                // probe value, so the branches below use the resolved value.
                status = ResolveUpdateCheckServerStatus(status, statusWasProvided);

                // Covers the reused-status path and any status that changed during resolution,
                // while statusPresentationApplied keeps a status already shown by the probe from
                // being applied a second time.
                if (!statusPresentationApplied
                    && status is ServerStatusResult.NoInternet or ServerStatusResult.Maintenance
                        or ServerStatusResult.Offline or ServerStatusResult.StatusUnavailable)
                {
                    await SynchronizeServerStatusPresentationAsync(status);
                }

                // StatusUnavailable with a reachable game is handled like a healthy status: it is
                // not counted as no-internet or as status-unavailable, so a valid manifest can
                // still end in Ready.
                bool useGameManifestPayload = status == ServerStatusResult.StatusUnavailable
                    && IsGameReachableWithoutStatus;
                bool isNoInternetStatus = !useGameManifestPayload
                    && (status == ServerStatusResult.NoInternet
                        || status == ServerStatusResult.StatusUnavailable);
                if (isNoInternetStatus)
                {
                    NetworkDiagnosticsLogger.Log(
                        "MainViewModel.CheckForAvailableUpdates: status probe unavailable; continuing with independent update metadata result");
                }
                bool isMaintenance = status == ServerStatusResult.Maintenance;
                bool isServerOffline = status == ServerStatusResult.Offline;
                bool isStatusUnavailable = status == ServerStatusResult.StatusUnavailable
                    && !useGameManifestPayload;
                Console.WriteLine($"Is maintenance: {isMaintenance}");
                NetworkDiagnosticsLogger.Log($"MainViewModel.CheckForAvailableUpdates: isMaintenance={isMaintenance}, isServerOffline={isServerOffline}");

                // A null map means the metadata fetch failed. The checks run in order: background,
                // no internet, maintenance, offline, then a generic error, so a known server
                // condition is shown in place of the fetch error.
                if (availableUpdates == null)
                {
                    if (isBackground)
                    {
                        NetworkDiagnosticsLogger.Log("MainViewModel.CheckForAvailableUpdates: background metadata fetch failed; preserving stable play state");
                        return;
                    }

                    if (isNoInternetStatus)
                    {
                        NetworkDiagnosticsLogger.Log("MainViewModel.CheckForAvailableUpdates: status and update metadata are both unavailable; applying NO_INTERNET state");
                        ForceShowRegionalInfoBarForBlockingNetworkIssue("patch_check_no_internet");
                        // NoInternet is set without a retry context; only the retry button is
                        // shown.
                        _playButtonManager.SetState(PlayButtonState.NoInternet, additionalContext: "patch_check_no_internet");
                        ShowRetryButton = true;
                        return;
                    }

                    if (isMaintenance)
                    {
                        NetworkDiagnosticsLogger.Log("MainViewModel.CheckForAvailableUpdates: update metadata unavailable during maintenance; preserving maintenance CTA");
                        _playButtonManager.SetState(
                            PlayButtonState.Maintenance,
                            SoltaLor.Assets.Resources.Resources.ServerMaintenance,
                            additionalContext: "patch_check_maintenance_metadata_unavailable");
                        ShowRetryButton = true;
                        return;
                    }

                    if (isServerOffline)
                    {
                        NetworkDiagnosticsLogger.Log("MainViewModel.CheckForAvailableUpdates: update metadata unavailable while server is offline; preserving server-offline CTA");
                        _playButtonManager.SetState(
                            PlayButtonState.ServerOffline,
                            SoltaLor.Assets.Resources.Resources.ServerOffline2,
                            additionalContext: "patch_check_server_offline_metadata_unavailable");
                        ShowRetryButton = true;
                        return;
                    }

                    ForceShowRegionalInfoBarForBlockingNetworkIssue("patch_check_fetch_updates_failed");
                    // An unexplained metadata failure is the only branch here that records a
                    // blocking retry context with auto-update enabled and publishes it, in
                    // addition to showing the error text.
                    _playButtonManager.SetState(PlayButtonState.Error, SoltaLor.Assets.Resources.Resources.ResourceManager.GetString("ErrorFetchingUpdates", SoltaLor.Assets.Resources.Resources.Culture), additionalContext: "patch_check_fetch_updates_failed");
                    SetUpdateRetryContextFromLastDiagnostic(_activeUpdateTargetVersion, blocking: true, enableAutoUpdate: true);
                    PublishUpdateRetryState();
                    return;
                }

                // An empty map means the fetch succeeded but held no entries. The order differs
                // from the null case: offline is checked before maintenance.
                if (availableUpdates.Count == 0)
                {
                    if (isBackground)
                    {
                        NetworkDiagnosticsLogger.Log("MainViewModel.CheckForAvailableUpdates: background metadata was empty; preserving stable play state");
                        return;
                    }

                    if (isServerOffline)
                    {
                        NetworkDiagnosticsLogger.Log("MainViewModel.CheckForAvailableUpdates: empty update metadata while server is offline; preserving server-offline CTA");
                        _playButtonManager.SetState(
                            PlayButtonState.ServerOffline,
                            SoltaLor.Assets.Resources.Resources.ServerOffline2,
                            additionalContext: "patch_check_server_offline_empty_metadata");
                        ShowRetryButton = true;
                        return;
                    }

                    if (isMaintenance)
                    {
                        NetworkDiagnosticsLogger.Log("MainViewModel.CheckForAvailableUpdates: empty update metadata during maintenance; preserving maintenance CTA");
                        _playButtonManager.SetState(
                            PlayButtonState.Maintenance,
                            SoltaLor.Assets.Resources.Resources.ServerMaintenance,
                            additionalContext: "patch_check_maintenance_empty_metadata");
                        ShowRetryButton = true;
                        return;
                    }

                    // If the button already shows Error by this point, that message is kept, and
                    // only the info bar and retry context are refreshed.
                    if (_playButtonManager.CurrentState == PlayButtonState.Error)
                    {
                        NetworkDiagnosticsLogger.Log("MainViewModel.CheckForAvailableUpdates: update metadata fetch failed and already set an error state");
                        ForceShowRegionalInfoBarForBlockingNetworkIssue("patch_check_fetch_updates_error_state");
                        SetUpdateRetryContextFromLastDiagnostic(_activeUpdateTargetVersion, blocking: true, enableAutoUpdate: true);
                        PublishUpdateRetryState();
                        return;
                    }

                    Console.WriteLine("No updates found in the specified location");
                    ForceShowRegionalInfoBarForBlockingNetworkIssue("patch_check_no_updates_found");
                    _playButtonManager.SetState(PlayButtonState.Error, SoltaLor.Assets.Resources.Resources.ResourceManager.GetString("NoUpdatesFound", SoltaLor.Assets.Resources.Resources.Culture), additionalContext: "patch_check_no_updates_found");
                    // A diagnostic is created and reported only if the last one is missing or
                    // belongs to another operation, so an existing update_check diagnostic is
                    // reused rather than reported twice.
                    if (_lastUpdateDiagnostic == null
                        || !string.Equals(_lastUpdateDiagnostic.OperationKind, "update_check", StringComparison.Ordinal))
                    {
                        _lastUpdateDiagnostic = new UpdateOperationDiagnostics("update_check")
                        {
                            FailureStage = "manifest_empty",
                            Outcome = "failed",
                            LauncherVersion = typeof(MainViewModel).Assembly.GetName().Version?.ToString(),
                            ClientVersion = GetClientExeVersion()
                        };
                        await UpdateOperationDiagnosticsReporter.ReportAsync(
                            _lastUpdateDiagnostic,
                            new InvalidDataException("The update manifest did not contain a usable update entry.")).ConfigureAwait(false);
                    }
                    SetUpdateRetryContextFromLastDiagnostic(_activeUpdateTargetVersion, blocking: true, enableAutoUpdate: true);
                    PublishUpdateRetryState();
                    // The title, message and dialog error id all depend on whether the patch URL
                    // configuration failed to initialize, which separates a configuration problem
                    // from a server that returned nothing usable.
                    bool configurationFailed = _patchUrlService.LastInitializationFailed;
                    string title = configurationFailed
                        ? SoltaLor.Assets.Resources.Resources.ResourceManager.GetString("UpdateConfigurationErrorTitle", SoltaLor.Assets.Resources.Resources.Culture)!
                        : SoltaLor.Assets.Resources.Resources.UpdateCheckErrorTitle;
                    string message = configurationFailed
                        ? SoltaLor.Assets.Resources.Resources.ResourceManager.GetString("UnableToFindUpdatesConfigMessage", SoltaLor.Assets.Resources.Resources.Culture)!
                        : SoltaLor.Assets.Resources.Resources.ResourceManager.GetString("UnableToCheckForUpdatesMessage", SoltaLor.Assets.Resources.Resources.Culture)!;
                    string diagnostics = $"version_base_url={_patchUrlService.VersionBaseUrl}{Environment.NewLine}configuration_failed={_patchUrlService.LastInitializationFailed}";
                    // The dialog's retry action re-runs the update operation, and the diagnostic
                    // text records the base URL and the configuration flag for support.
                    await UserFacingErrorService.Default.ShowDialogAsync(new UserFacingErrorRequest(configurationFailed ? "UpdateMetadataConfigurationUnavailable" : "UpdateMetadataEmpty", title, message, new InvalidDataException("No usable update metadata was returned."), DiagnosticEntryPrefix: "patch_metadata", DiagnosticText: diagnostics, RetryAction: RetryUpdateOperationAsync), () => GetCurrentWindow());
                    return;
                }

                // Deliberately not awaited, and given LifetimeToken instead of cancellationToken,
                // so canceling this check does not cancel that background operation.
                if (!isBackground && _wbpUpdateOperation != null)
                {
                    RunWbpUpdateInBackgroundAsync(LifetimeToken);
                }

                // A manifest with entries can still have no valid target; a background check then
                // keeps the current state, while a foreground check shows a patch-plan error.
                if (!PatchUpdateSafeguard.TryGetLatestTargetVersion(availableUpdates, out string latestVersion))
                {
                    if (isBackground)
                    {
                        NetworkDiagnosticsLogger.Log("MainViewModel.CheckForAvailableUpdates: background manifest has no valid target; preserving play state");
                        return;
                    }

                    await ShowPatchPlanErrorAsync("The patch manifest does not contain a valid target version.");
                    return;
                }

                // The network issue banner is cleared only once valid metadata with a target
                // exists; every earlier return leaves it as it was.
                ClearRegionalInfoBarNetworkIssue();
                // The ".en" suffix matches the manifest format, but IsVersionHigher strips letters
                // anyway, so it does not affect that comparison.
                string currentVersion = GetCleanVersion() + ".en";
                System.Console.WriteLine($"Current version: {currentVersion}, Latest version: {latestVersion}");
                IsDevVersionHigher = IsVersionHigher(currentVersion, latestVersion);
                System.Console.WriteLine($"Is dev version higher: {IsDevVersionHigher}");

                // Version parsing throws on malformed strings; such an exception falls into the
                // general catch, which is silent for background checks and shows an error dialog
                // otherwise.
                Version currentCleanVersion = new Version(GetCleanVersion());
                // Fixed comparison point: when the installed version is below it, this version is
                // passed on as the update target, otherwise null is passed.
                Version targetVersion = new Version("11.1.1.5002");
                Version latestManifestVersion = new Version(latestVersion.Replace(".en", ""));
                System.Console.WriteLine($"Current: {currentCleanVersion}, Target: {targetVersion}, Latest: {latestManifestVersion}");

                // Strictly greater only. A local version equal to or above the manifest, such as
                // an overpatched dev build, takes the no-update branch.
                bool isUpdateAvailable = latestManifestVersion > currentCleanVersion;
                System.Console.WriteLine($"Update available: {isUpdateAvailable}");

                if (isUpdateAvailable)
                {
                    // Add-on updates are held back first; the finally block resumes them only if
                    // the button ends on Ready, so they stay deferred while an update is pending.
                    await DeferAddonUpdatesForGamePatchAsync();
                    System.Console.WriteLine("Update available");
                    bool configuredAutoUpdateEnabled = false;
                    // The configured setting is only read when it could matter; for background,
                    // forced, ignored or session-disabled cases it stays false and
                    // ShouldAutoUpdateGame is not called.
                    if (!isBackground && !forceAutoUpdateAfterInstall && !ignoreAutoUpdateSetting && !_disableAutoUpdateForSession)
                    {
                        configuredAutoUpdateEnabled = await ShouldAutoUpdateGame();
                    }

                    if (isBackground)
                    {
                        // Background checks detect updates; they must never start
                        // a download silently.  The user must press Update
                        // explicitly, even when auto-update is configured.
                        System.Console.WriteLine("Background check detected an update; waiting for explicit user action");
                        NetworkDiagnosticsLogger.Log("MainViewModel.CheckForAvailableUpdates: background update detected; setting UpdateReady without auto-download");
                        // Example: installed 11.1.1.4000 is below the fixed version, so the fixed
                        // version is passed; at 11.1.1.5002 or later, null is passed.
                        PrepareForUpdate(currentCleanVersion < targetVersion ? targetVersion : null);
                    }
                    else if (ShouldStartGameUpdateAutomatically(
                        isBackground,
                        forceAutoUpdateAfterInstall,
                        ignoreAutoUpdateSetting,
                        _disableAutoUpdateForSession,
                        configuredAutoUpdateEnabled))
                    {
                        System.Console.WriteLine(forceAutoUpdateAfterInstall
                            ? "Installation completed, automatically continuing with required game updates"
                            : "Auto update is enabled, validating update plan");
                        // Awaited, so the download core's outcome and button state are in place
                        // before the finally block checks for Ready.
                        await StartDownloadUpdatesCore(currentCleanVersion < targetVersion ? targetVersion : null);
                    }
                    else
                    {
                        if (_disableAutoUpdateForSession)
                        {
                            System.Console.WriteLine("Auto-update temporarily disabled due to previous errors");
                        }
                        if (ignoreAutoUpdateSetting)
                        {
                            System.Console.WriteLine("Ignoring auto-update setting as requested");
                        }
                        System.Console.WriteLine("Auto update is disabled or skipped, preparing update button");
                        PrepareForUpdate(currentCleanVersion < targetVersion ? targetVersion : null);
                    }
                }
                else
                {
                    System.Console.WriteLine("No update available: Setting Play/Maintenance button");
                    // Being current removes any pending update retry state left by earlier
                    // failures.
                    ClearUpdateRetryContext();
                    
                        // During maintenance, play is still enabled for a build newer than the
                        // manifest or when the debug override is set; the fourth argument to
                        // SetState is true only on this path.
                        if (isMaintenance && (IsDevVersionHigher || _allowPlayDuringMaintenanceForDebug))
                    {
                        _playButtonManager.SetState(PlayButtonState.Ready, null, "patch_check_maintenance_override", true);
                        if (IsDevVersionHigher)
                        {
                            System.Console.WriteLine("Dev/overpatched version detected during maintenance - enabling play");
                        }
                        else if (_allowPlayDuringMaintenanceForDebug)
                        {
                            System.Console.WriteLine("DebugMSG=1 tester override active during maintenance - enabling play");
                        }
                    }
                    else if (isBackground
                        && !isMaintenance
                        && !isServerOffline
                        && _playButtonManager.CurrentState == PlayButtonState.Ready)
                    {
                        // A successful background check is only a confirmation.
                        // Preserve the existing Ready presentation.
                        NetworkDiagnosticsLogger.Log("MainViewModel.CheckForAvailableUpdates: background check confirmed current version; preserving Ready without republishing CTA");
                    }
                    else
                    {
                        // Priority is offline, then maintenance, then status unavailable, then
                        // Ready; the three selections below must keep the same order so state,
                        // label and context match. Example: StatusUnavailable with the game
                        // reachable has isStatusUnavailable false and yields Ready.
                        PlayButtonState nextState = isServerOffline
                            ? PlayButtonState.ServerOffline
                            : isMaintenance
                                ? PlayButtonState.Maintenance
                                : isStatusUnavailable
                                    ? PlayButtonState.Error
                                    : PlayButtonState.Ready;
                        string nextMessage = isServerOffline
                            ? SoltaLor.Assets.Resources.Resources.ServerOffline2
                            : isMaintenance
                                ? SoltaLor.Assets.Resources.Resources.PlayButtonManager_Maintenance
                                : isStatusUnavailable
                                    ? GetLocalizedString("ServerStatusUnavailableShort", "Status unavailable")
                                    : SoltaLor.Assets.Resources.Resources.Play;
                        string nextContext = isServerOffline
                            ? "patch_check_server_offline"
                            : isMaintenance
                                ? "patch_check_maintenance"
                                : isStatusUnavailable
                                    ? "patch_check_status_unavailable"
                                    : "patch_check_ready";
                        _playButtonManager.SetState(
                            nextState,
                            nextMessage,
                            additionalContext: nextContext);
                    }

                    // Run CheckTexture0FdbCrc32 asynchronously if up to date
                    if (currentCleanVersion == targetVersion)
                    {
                        System.Console.WriteLine("Running CheckTexture0FdbCrc32 in background");
                        // Fire-and-forget: the check does not wait for the texture CRC scan, and
                        // its exceptions are caught inside so they are only logged.
                        Task.Run(async () =>
                        {
                            try
                            {
                                await CheckTexture0FdbCrc32();
                            }
                            catch (Exception ex)
                            {
                                System.Console.WriteLine($"Background texture check failed: {ex.Message}");
                            }
                        });
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                NetworkDiagnosticsLogger.Log("MainViewModel.CheckForAvailableUpdates: canceled by caller");
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in CheckForAvailableUpdates: {ex}");
                if (isBackground)
                {
                    // Background failures only log and keep the current play state, matching the
                    // background rules above.
                    NetworkDiagnosticsLogger.Log($"MainViewModel.CheckForAvailableUpdates: transient background failure preserved play state {_playButtonManager.CurrentState} - {ex.GetType().Name}: {ex.Message}");
                    return;
                }

                // A patch file locked by another process shows an error state labelled with the
                // update-available text and a retry button, with no dialog and no retry context.
                if (ex is IOException ioEx && IsFileInUse(ioEx))
                {
                    System.Console.WriteLine("Ignoring patch file access error during update check");
                    _playButtonManager.SetState(PlayButtonState.Error, SoltaLor.Assets.Resources.Resources.UpdateAvailable, additionalContext: "patch_file_locked");
                    ShowRetryButton = true;
                    return;
                }

                ForceShowRegionalInfoBarForBlockingNetworkIssue("patch_check_exception");
                _playButtonManager.SetState(PlayButtonState.Error, SoltaLor.Assets.Resources.Resources.UpdateCheckFailed, additionalContext: "patch_check_exception");
                SetUpdateRetryContextFromLastDiagnostic(_activeUpdateTargetVersion, blocking: true, enableAutoUpdate: true);
                PublishUpdateRetryState();
                // The message is chosen in order: configuration failure, then a description of a
                // local block such as a firewall or proxy from TransportFailureClassifier, then
                // the generic text.
                string userMessage = _patchUrlService.LastInitializationFailed
                    ? SoltaLor.Assets.Resources.Resources.UnableToFindUpdatesConfigMessage
                    : TransportFailureClassifier.DescribeLocalBlock(ex)
                      ?? GetLocalizedString("UpdateCheckFailedUserMessage", "The launcher could not check for game updates. Check your internet connection and try again in a few minutes. If the problem continues, contact support.");
                string title = _patchUrlService.LastInitializationFailed
                    ? SoltaLor.Assets.Resources.Resources.UpdateConfigurationErrorTitle
                    : SoltaLor.Assets.Resources.Resources.UpdateCheckErrorTitle;
                string diagnostics = $"version_base_url={_patchUrlService.VersionBaseUrl}{Environment.NewLine}configuration_failed={_patchUrlService.LastInitializationFailed}";
                await UserFacingErrorService.Default.ShowDialogAsync(new UserFacingErrorRequest("UpdateCheckFailed", title, userMessage, ex, DiagnosticEntryPrefix: "patch_metadata", DiagnosticText: diagnostics, RetryAction: RetryUpdateOperationAsync), () => GetCurrentWindow());
                Console.WriteLine($"Update Check Error: An error occurred while checking for updates: {ex.Message}. Please try again or contact support.");
            }
            finally
            {
                // Runs after every return, rethrow and catch, so the final state is always logged.
                NetworkDiagnosticsLogger.Log($"MainViewModel.CheckForAvailableUpdates: completed with play state {_playButtonManager.CurrentState}");
                if (_playButtonManager.CurrentState == PlayButtonState.Ready)
                {
                    TryResumeDeferredAddonUpdates();
                }
            }
        }

        /// <summary>
        /// Pure decision used by CheckForAvailableUpdatesCore. Background always returns false,
        /// even when forced after install. Forced otherwise returns true whatever the settings.
        /// Otherwise all three conditions must hold. Example: not background, not forced, not
        /// ignored, not session-disabled, configured true returns true; flip any one of these to
        /// the blocking value and it returns false.
        /// </summary>
        internal static bool ShouldStartGameUpdateAutomatically(
            bool isBackground,
            bool forceAutoUpdateAfterInstall,
            bool ignoreAutoUpdateSetting,
            bool autoUpdateDisabledForSession,
            bool configuredAutoUpdateEnabled)
        {
            if (isBackground)
            {
                return false;
            }

            if (forceAutoUpdateAfterInstall)
            {
                return true;
            }

            return !ignoreAutoUpdateSetting
                   && !autoUpdateDisabledForSession
                   && configuredAutoUpdateEnabled;
        }

        /// <summary>
        /// Returns true only when the local version is strictly higher. Letters are dropped and
        /// dots kept, so "11.1.1.5003.en" becomes "11.1.1.5003." and its trailing empty part parses
        /// as 0. Missing or unparsable parts count as 0, so "1.2" and "1.2.0" are equal and give
        /// false. Example: local 5003 against server 5002 in the last part gives true. Any
        /// exception yields false.
        /// </summary>
        private bool IsVersionHigher(string localVersion, string serverVersion)
        {
            try
            {
                // Normalize versions by removing non-numeric characters
                localVersion = string.Join("", localVersion.Where(c => char.IsDigit(c) || c == '.'));
                serverVersion = string.Join("", serverVersion.Where(c => char.IsDigit(c) || c == '.'));

                // Split versions into components
                var localParts = localVersion.Split('.');
                var serverParts = serverVersion.Split('.');

                // Compare each component numerically
                var maxParts = Math.Max(localParts.Length, serverParts.Length);
                for (var i = 0; i < maxParts; i++)
                {
                    // int.TryParse failure also covers parts too large for int, which then count
                    // as 0.
                    var localPart = i < localParts.Length && int.TryParse(localParts[i], out var lp) ? lp : 0;
                    var serverPart = i < serverParts.Length && int.TryParse(serverParts[i], out var sp) ? sp : 0;

                    if (localPart > serverPart)
                        return true;
                    if (localPart < serverPart)
                        return false;
                }

                return false; // Versions are equal
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error comparing versions: {ex.Message}");
                return false; // Assume no update needed
            }
        }


        /// <summary>
        /// Publishes the manual-update state with the Update label. The targetVersion argument is
        /// not read here.
        /// </summary>
        private void PrepareForUpdate(Version targetVersion)
        {
            _playButtonManager.SetState(
                PlayButtonState.UpdateReady,
                SoltaLor.Assets.Resources.Resources.Update);
        }

        /// <summary>
        /// Required bytes are 2.5 times the download size, plus the largest existing package, plus
        /// a fixed margin, plus the patcher temp minimum when temp space shares the game drive.
        /// Negative inputs are clamped to 0. Example: a 1000-byte download and a 300-byte largest
        /// package give 2000 + 500 + 300 + margin, with the temp minimum added when on the same
        /// drive.
        /// </summary>
        internal static long GetPatchUpdateRequiredFreeBytes(
            long patchDownloadBytes,
            long largestPackageBytes,
            bool tempOnGameDrive)
        {
            long downloadBytes = Math.Max(0L, patchDownloadBytes);
            return (2L * downloadBytes)
                + (downloadBytes / 2L)
                + Math.Max(0L, largestPackageBytes)
                + PatchDiskSpaceMarginBytes
                + (tempOnGameDrive ? PatcherTempMinimumFreeBytes : 0L);
        }

        /// <summary>
        /// Looks only at *.fdb files directly inside the game's fdb folder, not in subfolders. A
        /// missing folder or an empty one gives 0, while an enumeration I/O or permission error
        /// gives DefaultLargestPackageBytes.
        /// </summary>
        internal static long GetLargestPackageBytes(string gameDirectory)
        {
            try
            {
                var fdbDirectory = new DirectoryInfo(Path.Combine(gameDirectory, "fdb"));
                return fdbDirectory.Exists
                    ? fdbDirectory.EnumerateFiles("*.fdb").Select(file => file.Length).DefaultIfEmpty(0L).Max()
                    : 0L;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Fall back to the default package size if the tree
                // cannot be enumerated.
                return DefaultLargestPackageBytes;
            }
        }

        /// <summary>
        /// Returns null when no shortage is found and also when the check cannot run: a game path
        /// with no root, or a drive whose free space cannot be read. Callers therefore treat a
        /// failed check as enough space.
        /// </summary>
        private DiskSpaceShortage GetPatchDiskSpaceShortage(
            string gameDirectory,
            long patchDownloadBytes)
        {
            string gameDriveRoot = Path.GetPathRoot(gameDirectory);
            string tempDriveRoot = Path.GetPathRoot(Path.GetTempPath());
            if (string.IsNullOrWhiteSpace(gameDriveRoot))
            {
                return null;
            }

            // Drive roots are compared case-insensitively; when temp shares the game drive, the
            // temp minimum is already inside requiredBytes.
            bool tempOnGameDrive = string.Equals(tempDriveRoot, gameDriveRoot, StringComparison.OrdinalIgnoreCase);
            long requiredBytes = GetPatchUpdateRequiredFreeBytes(
                patchDownloadBytes,
                GetLargestPackageBytes(gameDirectory),
                tempOnGameDrive);
            long availableBytes;
            try
            {
                availableBytes = new DriveInfo(gameDriveRoot).AvailableFreeSpace;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                NetworkDiagnosticsLogger.Log("PATCH DISK SPACE CHECK SKIPPED: " + ex.GetType().Name);
                return null;
            }

            Console.WriteLine($"[DiskSpace] Patch run needs {requiredBytes} bytes on {gameDriveRoot}, {availableBytes} free.");
            // Strictly less than fails here, while the temp drive check below fails at less than
            // or equal.
            if (availableBytes < requiredBytes)
            {
                return new DiskSpaceShortage(FormatDriveLabel(gameDriveRoot), availableBytes, requiredBytes);
            }

            // The temp drive is checked only after the game drive passes, so at most one shortage
            // is reported.
            return GetPatcherTempShortage(gameDriveRoot);
        }

        /// <summary>
        /// Returns true when no shortage is found. Otherwise the user sees a message box and a
        /// notification, a disk_space diagnostic is reported, auto-update is turned off for the
        /// rest of the session, a blocking retry context is set, and false is returned, so callers
        /// must not start the patch.
        /// </summary>
        private async Task<bool> EnsurePatchDiskSpaceAsync(
            string gameDirectory,
            long patchDownloadBytes)
        {
            DiskSpaceShortage shortage = GetPatchDiskSpaceShortage(gameDirectory, patchDownloadBytes);
            // Stored on every call, so a successful check clears an earlier shortage.
            _lastDiskSpaceShortage = shortage;
            if (shortage is null)
            {
                return true;
            }

            RaiseShowMessageBoxRequested(
                SoltaLor.Assets.Resources.Resources.InsufficientDiskSpace,
                FormatDiskSpaceShortage(
                    "NotEnoughDiskSpaceOnDriveFormat",
                    SoltaLor.Assets.Resources.Resources.NotEnoughDiskSpaceText,
                    shortage));

            var error = new IOException(
                $"There is not enough free disk space to start the update. Drive {shortage.DriveLabel}: {shortage.AvailableBytes} bytes free, {shortage.RequiredBytes} bytes required.");
            UpdateOperationDiagnostics diagnostic = await CreateAndReportFallbackUpdateDiagnosticAsync(
                "patch_download",
                "disk_space",
                error);
            // Set so later checks in this session do not retry the download automatically against
            // the same full drive.
            _disableAutoUpdateForSession = true;
            SetUpdateRetryContext(
                diagnostic,
                _activeUpdateTargetVersion,
                enableAutoUpdate: true,
                blocking: true);
            MainView.MessageService.RaiseNotification(
                SoltaLor.Assets.Resources.Resources.InsufficientDiskSpace,
                FormatDiskSpaceShortage(
                    "NotEnoughDiskSpaceToContinueFormat",
                    SoltaLor.Assets.Resources.Resources.NotEnoughDiskSpaceToContinue,
                    shortage));
            return false;
        }

        /// <summary>
        /// Checks only a temp drive that differs from the given root, because the same-drive case
        /// is already included in the patch requirement. Fails when free space is at or below
        /// PatcherTempMinimumFreeBytes.
        /// </summary>
        private static DiskSpaceShortage GetPatcherTempShortage(string launcherRoot)
        {
            try
            {
                string tempRoot = Path.GetPathRoot(Path.GetTempPath());
                if (string.IsNullOrWhiteSpace(tempRoot)
                    || string.Equals(tempRoot, launcherRoot, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                long availableBytes = new DriveInfo(tempRoot).AvailableFreeSpace;
                return availableBytes <= PatcherTempMinimumFreeBytes
                    ? new DiskSpaceShortage(FormatDriveLabel(tempRoot), availableBytes, PatcherTempMinimumFreeBytes)
                    : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                NetworkDiagnosticsLogger.Log("PATCH TEMP SPACE CHECK SKIPPED: " + ex.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// Drops trailing slashes for display, for example "C:\" becomes "C:". A root made only of
        /// slashes such as "/" is returned unchanged rather than empty, and null gives an empty
        /// string.
        /// </summary>
        internal static string FormatDriveLabel(string driveRoot)
        {
            string label = (driveRoot ?? string.Empty).TrimEnd('\\', '/');
            return label.Length > 0 ? label : driveRoot ?? string.Empty;
        }

        /// <summary>
        /// Converts bytes to gibibytes (1024^3 bytes) and truncates to one decimal rather than
        /// rounding. Example: 1610612736 gives "1.5", and 1073741823 gives "0.9". Negative values
        /// show as "0".
        /// </summary>
        internal static string FormatGigabytes(long bytes)
        {
            double gigabytes = Math.Floor(Math.Max(0L, bytes) / 1073741824d * 10d) / 10d;
            return gigabytes.ToString("0.#", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The localized format receives the drive label, the available gigabytes and the required
        /// gigabytes as placeholders 0, 1 and 2. The fallback text is returned when there is no
        /// shortage, when the format key is missing or blank, or when the format string is
        /// malformed.
        /// </summary>
        private static string FormatDiskSpaceShortage(
            string formatKey,
            string fallback,
            DiskSpaceShortage shortage)
        {
            if (shortage is null)
            {
                return fallback;
            }

            string format = GetLocalizedString(formatKey, string.Empty);
            if (string.IsNullOrWhiteSpace(format))
            {
                return fallback;
            }

            try
            {
                return string.Format(
                    CultureInfo.CurrentCulture,
                    format,
                    shortage.DriveLabel,
                    FormatGigabytes(shortage.AvailableBytes),
                    FormatGigabytes(shortage.RequiredBytes));
            }
            catch (FormatException)
            {
                return fallback;
            }
        }
    }
}
