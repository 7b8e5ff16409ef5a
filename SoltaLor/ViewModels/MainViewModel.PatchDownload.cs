/*
 * Runs the game patch update from start to finish. StartDownloadUpdates lets one run through the
 * update gate at a time. StartDownloadUpdatesCore then works out the local version, fetches the
 * patch list through GetAvailableUpdatesAsync, builds a safe patch chain, closes any running
 * client and passes the chain to DownloadUpdates. The patch list comes either from a sequence of
 * fresh metadata sources tried one by one, or from a single version.txt under the configured
 * executable path; it maps a source version key to target version, file name and MD5.
 * DownloadUpdates sizes every file across mirrors, checks disk space, downloads with shared
 * progress and installs. Failures set a retry context, report a diagnostic and show a dialog whose
 * retry action reruns the update.
 */
using Avalonia.Controls;
using SoltaLor.Services;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using AlteRio;
using AlteRio.Downloads;
using ReactiveUI;
using System;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Formats.Asn1;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Reflection;
using System.Security.Authentication;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Platform;
using SoltaLor.Views;
using SoltaLor.Assets.Resources;
using SoltaLor.ViewModels;
using Avalonia.Media;
using Ionic.Zlib;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Avalonia.Media.Imaging;


namespace SoltaLor.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Returns true when the update may go on, meaning no game client is counted or every one
        /// was closed. Returns false when the user declines the prompt, when closing reports
        /// anything but Closed, or when any step throws. In the last two cases it records a
        /// diagnostic, sets the retry context for the active target version and shows an error
        /// dialog whose retry action reruns the update, so the caller only has to publish that
        /// state.
        /// </summary>
        private async Task<bool> CloseGameIfRunningWithPromptAsync()
        {
            try
            {
                int clientCount = GameClientProcesses.GetGameClientCount();

                // Logic: If no game is running, proceed directly.
                if (clientCount == 0)
                {
                    return true;
                }

                // UI Feedback: Show that the client is running so the user knows why the update waits.
                _playButtonManager.SetState(PlayButtonState.Updating, Resources.ClientIsRunning);

                // Ask for Confirmation
                bool shouldProceed = await RequestShowConfirmationDialog(
                    Resources.GameIsCurrentlyRunning,
                    Resources.ANewUpdateIsAvailable);

                // A declined prompt sets no retry context here, so StartDownloadUpdatesCore falls
                // back to PrepareForUpdate instead of publishing a retry state.
                if (!shouldProceed)
                {
                    Console.WriteLine("User canceled closing the game. Update aborted.");
                    return false; // Abort entire update process
                }

                // Proceed with Killing the Client
                _playButtonManager.SetState(PlayButtonState.Updating, Resources.ClosingGameClient);
                Console.WriteLine($"Detected {clientCount} instance(s) of the game in current directory. Closing before update...");

                GameClientCloseResult closeResult = await GameClientProcesses.CloseGameClientsAsync();
                // Any result other than Closed is a failure. The retry context is set before the
                // dialog is shown, so both the dialog's retry action and the caller's
                // HasUpdateRetryContext check see it.
                if (closeResult != GameClientCloseResult.Closed)
                {
                    Console.WriteLine($"Failed to close game clients before update. Result={closeResult}");
                    var closeException = new InvalidOperationException($"Game client close operation returned {closeResult}.");
                    var diagnostic = await CreateAndReportFallbackUpdateDiagnosticAsync(
                        "patch_install",
                        "game_close",
                        closeException);
                    SetUpdateRetryContext(diagnostic, _activeUpdateTargetVersion, true, true);
                    await UserFacingErrorService.Default.ShowDialogAsync(
                        new UserFacingErrorRequest(
                            Category: "PatchUpdateGameCloseFailed",
                            Title: Resources.ClientIsRunning,
                            Message: GetLocalizedString("GameCloseFailedUserMessage", "The game could not be closed automatically. Close it manually, then try the update again."),
                            Exception: closeException,
                            DiagnosticEntryPrefix: "patch_game_close",
                            DiagnosticText: $"result={closeResult}",
                            RetryAction: RetryUpdateOperationAsync,
                            Diagnostics: diagnostic),
                        () => GetCurrentWindow());
                    return false;
                }

                return true; // Game closed successfully
            }
            catch (Exception ex)
            {
                // Follows the failure path above but has no DiagnosticText, because no close
                // result exists when the count, the prompt or the close call throws.
                Console.WriteLine("Error in CloseGameIfRunningWithPromptAsync: " + ex.Message);
                var diagnostic = await CreateAndReportFallbackUpdateDiagnosticAsync(
                    "patch_install",
                    "game_close",
                    ex);
                SetUpdateRetryContext(diagnostic, _activeUpdateTargetVersion, true, true);
                await UserFacingErrorService.Default.ShowDialogAsync(
                    new UserFacingErrorRequest(
                        Category: "PatchUpdateGameCloseFailed",
                        Title: Resources.ClientIsRunning,
                        Message: GetLocalizedString("GameCloseFailedUserMessage", "The game could not be closed automatically. Close it manually, then try the update again."),
                        Exception: ex,
                        DiagnosticEntryPrefix: "patch_game_close",
                        RetryAction: RetryUpdateOperationAsync,
                        Diagnostics: diagnostic),
                    () => GetCurrentWindow());
                return false;
            }
        }

        /// <summary>
        /// Public entry for an update run. It returns at once once disposal has begun or when no
        /// gate is available. Only one run proceeds at a time. A caller waits on the gate, and by
        /// the time it gets in the button may no longer show UpdateReady; the queued request is
        /// then dropped unless a retry context exists.
        /// </summary>
        public async Task StartDownloadUpdates(Version? targetVersion = null)
        {
            if (Volatile.Read(ref _disposeState) != 0)
            {
                return;
            }

            var updateOperationGate = GetUpdateOperationGate();
            if (updateOperationGate == null)
            {
                return;
            }

            var retryOperation = HasUpdateRetryContext;
            var effectiveTargetVersion = targetVersion ?? (retryOperation ? _updateRetryContext?.TargetVersion : null);
            try
            {
                // Cancellation and disposal during the wait are swallowed only when disposal has
                // begun; otherwise they reach the caller. The gate was never taken in either case,
                // so the finally below is not entered.
                await updateOperationGate.WaitAsync(LifetimeToken);
            }
            catch (OperationCanceledException) when (Volatile.Read(ref _disposeState) != 0)
            {
                return;
            }
            catch (ObjectDisposedException) when (Volatile.Read(ref _disposeState) != 0)
            {
                return;
            }

            try
            {
                // The state is checked after the gate is held, so a request that waited behind a
                // finished run does not start a second download. A retry skips the check, since
                // its button state is not UpdateReady.
                if (_playButtonManager.CurrentState != PlayButtonState.UpdateReady && !retryOperation)
                {
                    NetworkDiagnosticsLogger.Log(
                        $"MainViewModel.StartDownloadUpdates: queued request ignored after CTA changed to {_playButtonManager.CurrentState}");
                    return;
                }

                // Add-on updates are deferred before any patch work begins, so this call must stay
                // ahead of the core run.
                await DeferAddonUpdatesForGamePatchAsync();
                await StartDownloadUpdatesCore(effectiveTargetVersion);
            }
            finally
            {
                // Release is skipped once disposal has begun. An ObjectDisposedException is
                // ignored if disposal starts between the check and the release.
                if (Volatile.Read(ref _disposeState) == 0)
                {
                    try
                    {
                        updateOperationGate.Release();
                    }
                    catch (ObjectDisposedException) when (Volatile.Read(ref _disposeState) != 0)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Performs one update run while the gate is held, keeping sleep prevention active until
        /// the method returns through the using declaration. State from an earlier run is reset
        /// first: target version, last diagnostic, retry context and attempt counter. A failure
        /// recorded later therefore belongs to this run.
        /// </summary>
        private async Task StartDownloadUpdatesCore(Version? targetVersion)
        {
            using var sleepPrevention = SleepPreventionService.Acquire("Updating Chronicles of Arcadia");
            _activeUpdateTargetVersion = targetVersion;
            _lastUpdateDiagnostic = null;
            ClearUpdateRetryContext();
            _patchDownloadAttempts = 0;
            try
            {
                _updateErrorOccurred = false;

                // Retrieve the current version of the game. If update.inf exists, fetch the lowest allowed version.
                var directory = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
                // The .en suffix gives the local version the same key form as the patch list,
                // whose keys look like 1.2.3.4.en.
                string currentVersion = GetCleanVersion() + ".en";
                string updateInfPath = Path.Combine(directory, "update.inf");
                string? allowedMinimumVersion = null;
                // Version sources are applied in order and a later non-blank one wins: the clean
                // client version, then version.ini inside update.inf, then
                // TryReadUpdateInfVersion. The update.inf value also goes to the safeguard before
                // it may be replaced.
                if (File.Exists(updateInfPath))
                {
                    allowedMinimumVersion = ExtractVersionFromZip(updateInfPath, "version.ini");
                    if (!string.IsNullOrWhiteSpace(allowedMinimumVersion))
                    {
                        currentVersion = allowedMinimumVersion;
                    }
                }

                // When the safeguard returns false, the run stops here and changes no further
                // state; whatever the safeguard reported stays in place.
                if (!await ApplyPatchSafeguardAsync(directory, allowedMinimumVersion))
                {
                    return;
                }

                string? installedVersionInfo = TryReadUpdateInfVersion(directory);
                if (!string.IsNullOrWhiteSpace(installedVersionInfo))
                {
                    currentVersion = installedVersionInfo;
                }

                // forceFreshMetadata makes the lookup walk the fresh metadata sources. updateUI is
                // false so the button is not switched to Ready or UpdateReady in the middle of the
                // run.
                var availableUpdates = await GetAvailableUpdatesAsync(updateUI: false, cancellationToken: LifetimeToken, forceFreshMetadata: true);
                // An empty list means either a failed lookup or nothing to install. A failed last
                // diagnostic turns it into a published retry state; otherwise automatic updates
                // are enabled again and the button returns to Ready.
                if (availableUpdates.Count == 0)
                {
                    if (_lastUpdateDiagnostic?.Outcome == "failed")
                    {
                        SetUpdateRetryContextFromLastDiagnostic(targetVersion, true, true);
                        PublishUpdateRetryState();
                        return;
                    }

                    _disableAutoUpdateForSession = false;
                    ClearUpdateRetryContext();
                    _playButtonManager.SetState(PlayButtonState.Ready);
                    return;
                }

                var targetFileName = targetVersion is null ? null : $"{targetVersion}.en";
                var patchPlan = PatchUpdateSafeguard.BuildSafePatchPlan(
                    currentVersion,
                    availableUpdates,
                    targetFileName);

                // An invalid plan stops the run before anything is closed or downloaded. The cases
                // are tested in order, so a plan that both exceeds the limit and has an unknown
                // local version shows only the chain-too-long message. A missing Error text falls
                // back to the localized generic message.
                if (!patchPlan.IsValid)
                {
                    if (patchPlan.ExceedsPatchLimit)
                    {
                        await ShowPatchChainTooLongAsync(patchPlan);
                    }
                    else if (patchPlan.LocalVersionUnknown)
                    {
                        await ShowUnknownLocalVersionAsync(patchPlan, currentVersion);
                    }
                    else
                    {
                        await ShowPatchPlanErrorAsync(
                            patchPlan.Error ?? GetLocalizedString("PatchChainInvalid", "The patch chain is invalid."));
                    }
                    return;
                }

                // A valid plan with no files means nothing in this list applies to the local
                // version. A full availability check then runs again in the foreground, ignoring
                // the auto-update setting, to refresh the button.
                if (patchPlan.Files.Count == 0)
                {
                    await CheckForAvailableUpdatesCore(
                        ignoreAutoUpdateSetting: true,
                        null,
                        isBackground: false,
                        LifetimeToken);
                    return;
                }

                // Close the game if it's currently running
                if (!await CloseGameIfRunningWithPromptAsync())
                {
                    // A failed close has already set a retry context, so that context is
                    // published. A declined prompt has not, so the button is prepared again for
                    // the same target.
                    if (HasUpdateRetryContext)
                    {
                        PublishUpdateRetryState();
                        return;
                    }

                    PrepareForUpdate(targetVersion);
                    return;
                }

                // Settings are backed up only after the client is closed and before any patch is
                // downloaded, and only for the files in the plan.
                await EnsurePreUpdateSettingsBackupAsync(patchPlan.Files);
                // The attempt counter is zeroed at the start of each run and after a successful
                // download, and is raised once for each run that reaches this step.
                _patchDownloadAttempts++;

                _playButtonManager.SetState(PlayButtonState.Downloading, Resources.PreparingDownload);

                // The plan's files are copied into a List, the type DownloadUpdates takes. On
                // false only the retry state is published; the run does not throw.
                var downloadSucceeded = await DownloadUpdates(patchPlan.Files.ToList(), availableUpdates);
                if (!downloadSucceeded)
                {
                    PublishUpdateRetryState();
                    return;
                }

                // Extra file verification runs only when the requested target equals exactly this
                // one version; other targets and a null target skip it.
                if (targetVersion != null && targetVersion == new Version("11.1.1.5002"))
                {
                    _playButtonManager.SetState(PlayButtonState.Installing, Resources.VerifyingGameFiles);
                    await CheckTexture0FdbCrc32();
                }

                // Success clears the attempt counter, turns automatic updates back on for the
                // session and drops any retry context.
                _patchDownloadAttempts = 0;
                _disableAutoUpdateForSession = false;
                ClearUpdateRetryContext();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error during update process: " + ex.Message);
                _disableAutoUpdateForSession = true;
                SetUpdateRetryContextFromLastDiagnostic(targetVersion, true, true);
                PublishUpdateRetryState();
            }
        }


        /// <summary>
        /// Public wrapper that always reports errors. It leaves startNewCandidateSequence true and
        /// providerSequence null, so each call begins a new candidate pass on a new sequence.
        /// </summary>
        public Task<Dictionary<string, (string Version, string FileName, string MD5)>> GetAvailableUpdatesAsync(
            bool updateUI = true,
            CancellationToken cancellationToken = default,
            bool forceFreshMetadata = false)
        {
            return GetAvailableUpdatesCoreAsync(
                updateUI,
                cancellationToken,
                reportErrors: true,
                forceFreshMetadata: forceFreshMetadata);
        }

        /// <summary>
        /// Fetches the patch list. With forceFreshMetadata, each fresh candidate still allowed by
        /// the provider sequence is tried in turn, and every outcome in that branch returns from
        /// inside it. Without it, only the version.txt under appState.ExePath is read, by the loop
        /// further down. An empty map is returned both when nothing is pending and after handled
        /// errors; in the second case the button state differs.
        /// </summary>
        private async Task<Dictionary<string, (string Version, string FileName, string MD5)>> GetAvailableUpdatesCoreAsync(
            bool updateUI,
            CancellationToken cancellationToken,
            bool reportErrors,
            bool startNewCandidateSequence = true,
            bool forceFreshMetadata = false,
            MetadataProviderSequence? providerSequence = null)
        {
            try
            {
                // While the first startup check is held back during the intro, an empty map is
                // returned at once, with no request and no state change here.
                if (await DelayFirstStartupVersionCheckDuringIntroAsync(updateUI))
                {
                    return new Dictionary<string, (string Version, string FileName, string MD5)>();
                }

                (string Url, string VersionTxtUrl)[]? candidates;
                string latestVersion;

                if (forceFreshMetadata)
                {
                    // A caller may pass a sequence to carry state across calls; otherwise a new
                    // one is made. startNewCandidateSequence begins a new pass on it, and
                    // ShouldUseNextProvider then filters out candidates whose provider the
                    // sequence no longer allows.
                    var sequence = providerSequence ??= new MetadataProviderSequence();
                    if (startNewCandidateSequence)
                    {
                        sequence.StartCandidateSequence();
                    }

                    var freshCandidates = GetFreshVersionFallbackCandidates(latestVersion: null)
                        .Where(candidate => sequence.ShouldUseNextProvider(GetVersionMetadataProvider(candidate.VersionTxtUrl)))
                        .ToArray();
                    // This timestamp is the base for every elapsed time logged below, so those
                    // figures include the latest-version lookup that follows.
                    var startedAt = Stopwatch.GetTimestamp();
                    // The timeout comes from the provider sequence, and no fallback is applied
                    // when it expires.
                    latestVersion = await GetLatestServerVersionAsync(
                        customTimeout: GetMetadataProviderTimeout(sequence),
                        customTimeoutMessage: null,
                        applyFallbackWhenTimedOut: false,
                        cancellationToken: cancellationToken);

                    try
                    {
                        // OrderByDescending on a bool puts candidates whose URL contains this
                        // marker first, and the stable sort keeps the original order within each
                        // group. Example: A, B-with-marker, C becomes B, A, C.
                        candidates = freshCandidates
                            .OrderByDescending(candidate => candidate.Url.Contains("104299", StringComparison.OrdinalIgnoreCase))
                            .ToArray();
                        if (candidates.Length == 0)
                        {
                            NetworkDiagnosticsLogger.Log("MainViewModel.GetAvailableUpdatesAsync: no fresh metadata candidates remain in the current sequence");
                            // With no candidates left, an error is raised only if the version
                            // server answered. Otherwise the empty result is treated as up to date.
                            if (sequence.HasObservedVersionServerContent)
                            {
                                NetworkDiagnosticsLogger.Log("MainViewModel.GetAvailableUpdatesAsync: fresh metadata unavailable after observing the published version server; no older candidate can be safe");
                                if (reportErrors)
                                {
                                    _playButtonManager.SetState(PlayButtonState.Error, Resources.ErrorFetchingUpdates);
                                }

                                return new Dictionary<string, (string Version, string FileName, string MD5)>();
                            }

                            NetworkDiagnosticsLogger.Log("MainViewModel.GetAvailableUpdatesAsync: cached metadata exhausted without an observed version response; no-op equals up to date");
                            return new Dictionary<string, (string Version, string FileName, string MD5)>();
                        }

                        foreach (var candidate in candidates)
                        {
                            var provider = GetVersionMetadataProvider(candidate.VersionTxtUrl);
                            NetworkDiagnosticsLogger.Log($"MainViewModel.GetAvailableUpdatesAsync: trying version source {provider}");
                            string content;
                            try
                            {
                                // A failed request moves on to the next source only while the
                                // token is not cancelled. A cancellation propagates instead of
                                // being counted as a source failure.
                                content = await SoltaLor.Services.NetworkService.Instance.HttpClient.GetStringAsync(
                                    candidate.VersionTxtUrl,
                                    cancellationToken);
                            }
                            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                            {
                                NetworkDiagnosticsLogger.Log($"MainViewModel.GetAvailableUpdatesAsync: version source failure ({Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds:0.0}ms)", ex);
                                continue;
                            }
                            // A versioned manifest is accepted only when it parses fully. Its
                            // declared latest version is recorded in the sequence, and its patches
                            // are copied into a map with case-insensitive keys.
                            if (PatchManifestIntegrity.TryParseVersionedContent(content, out var parsedVersionedContent, out var contractError) &&
                                parsedVersionedContent is not null)
                            {
                                sequence.RecordManifestVersion(parsedVersionedContent.LatestVersion);
                                var result = new Dictionary<string, (string Version, string FileName, string MD5)>(
                                    parsedVersionedContent.Patches,
                                    StringComparer.OrdinalIgnoreCase);

                                if (updateUI)
                                {
                                    var versionedState = result.Count > 0
                                        ? PlayButtonState.UpdateReady
                                        : PlayButtonState.Ready;
                                    _playButtonManager.SetState(versionedState);
                                }

                                NetworkDiagnosticsLogger.Log($"MainViewModel.GetAvailableUpdatesAsync: version source {provider}: {result.Count} patches ({Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds:0.0}ms)");
                                return result;
                            }

                            // Content that carries the versioned marker but fails the strict parse
                            // ends the lookup with no patches and a Ready button. No other source
                            // is tried, and the content is not read as the older format.
                            if (PatchManifestIntegrity.HasVersionedContractMarker(content))
                            {
                                NetworkDiagnosticsLogger.Log($"MainViewModel.GetAvailableUpdatesAsync: version source {provider} rejected by strict versioned-content contract: {contractError}; preserving the install for a later complete manifest");
                                if (updateUI)
                                {
                                    _playButtonManager.SetState(PlayButtonState.Ready);
                                }

                                return new Dictionary<string, (string Version, string FileName, string MD5)>();
                            }

                            // Anything else that is not HTML is read as the older text format;
                            // forceFreshMetadata is always true inside this branch. A bad file
                            // name in it throws InvalidDataException, which reaches the outer
                            // handler and is rethrown.
                            if (forceFreshMetadata && !LooksLikeHtmlResponse(content))
                            {
                                sequence.RecordLocalizedVersionServerSuccess(candidate.VersionTxtUrl, content);
                                var updates = ParseAvailableUpdatesFromVersionTxt(content);
                                if (updateUI)
                                {
                                    var legacyState = updates.Count > 0
                                        ? PlayButtonState.UpdateReady
                                        : PlayButtonState.Ready;
                                    _playButtonManager.SetState(legacyState);
                                }

                                NetworkDiagnosticsLogger.Log($"MainViewModel.GetAvailableUpdatesAsync: version source {provider}: {updates.Count} patches ({Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds:0.0}ms)");
                                return updates;
                            }

                            // HTML content is only logged, and the next source is tried.
                            NetworkDiagnosticsLogger.Log($"MainViewModel.GetAvailableUpdatesAsync: version source {provider} rejected incomplete content ({Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds:0.0}ms)");
                        }

                        NetworkDiagnosticsLogger.Log("MainViewModel.GetAvailableUpdatesAsync: all version sources failed");
                        var activePublicServerVersion = LocalizedClientVersionMap.ParseNetworkVersionOrNull(appState.PrimaryVersion);
                        if (forceFreshMetadata &&
                            activePublicServerVersion is not null &&
                            activePublicServerVersion > new Version(0, 0, 0, 0))
                        {
                            NetworkDiagnosticsLogger.Log($"MainViewModel.GetAvailableUpdatesAsync: fresh update lookup unavailable while public server is online; cannot accept a stale client version as up to date");
                            if (reportErrors)
                            {
                                _playButtonManager.SetState(PlayButtonState.Error);
                            }

                            return new Dictionary<string, (string Version, string FileName, string MD5)>();
                        }

                        NetworkDiagnosticsLogger.Log($"MainViewModel.GetAvailableUpdatesAsync: localized public server placeholder, no patches, no error, no candidate fallback ({Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds:0.0}ms)");
                        if (updateUI)
                        {
                            _playButtonManager.SetState(PlayButtonState.Ready);
                        }

                        return new Dictionary<string, (string Version, string FileName, string MD5)>();
                    }
                    catch (HttpRequestException ex) when (IsApiRateLimitError(ex))
                    {
                        HandleApiRateLimit();
                        return new Dictionary<string, (string Version, string FileName, string MD5)>();
                    }
                    catch (HttpRequestException ex) when (IsTooManyRequestsError(ex))
                    {
                        HandleTooManyRequests();
                        return new Dictionary<string, (string Version, string FileName, string MD5)>();
                    }
                }
                else
                {
                    // Without fresh metadata there is one candidate whose Url and VersionTxtUrl
                    // are the same version.txt address. The latest server version is fetched with
                    // default settings and passed to the versioned parser.
                    candidates = new[]
                    {
                        (Url: $"{appState.ExePath}/version.txt", VersionTxtUrl: $"{appState.ExePath}/version.txt")
                    };
                    latestVersion = await GetLatestServerVersionAsync(cancellationToken: cancellationToken);
                }

                // Only the non-fresh path reaches this loop. A non-success status skips the
                // candidate. Versioned content that fails the strict contract is also skipped,
                // while on the fresh path it ends the lookup.
                foreach (var candidate in candidates)
                {
                    NetworkDiagnosticsLogger.Log($"MainViewModel.GetAvailableUpdatesAsync: trying version source {candidate.VersionTxtUrl}");
                    var response = await SoltaLor.Services.NetworkService.Instance.HttpClient.GetAsync(
                        candidate.VersionTxtUrl,
                        cancellationToken);
                    NetworkDiagnosticsLogger.Log($"MainViewModel.GetAvailableUpdatesAsync: version source response {(int)response.StatusCode} {response.StatusCode}");

                    if (!response.IsSuccessStatusCode)
                    {
                        continue;
                    }

                    var content = await response.Content.ReadAsStringAsync(cancellationToken);
                    NetworkDiagnosticsLogger.Log($"MainViewModel.GetAvailableUpdatesAsync: version source content characters={content.Length}");

                    if (HasVersionedContent(content))
                    {
                        var versionedContent = ParseAvailableUpdatesFromVersionedTxt(content, latestVersion, out var versionedContractError);
                        if (versionedContent is null)
                        {
                            NetworkDiagnosticsLogger.Log($"MainViewModel.GetAvailableUpdatesAsync: version source rejected by strict versioned-content contract: {versionedContractError}");
                            continue;
                        }

                        var versionedUpdates = new Dictionary<string, (string Version, string FileName, string MD5)>(
                            versionedContent.Patches,
                            StringComparer.OrdinalIgnoreCase);

                        if (updateUI)
                        {
                            var versionedState = versionedUpdates.Count > 0
                                ? PlayButtonState.UpdateReady
                                : PlayButtonState.Ready;
                            _playButtonManager.SetState(versionedState);
                        }

                        NetworkDiagnosticsLogger.Log($"MainViewModel.GetAvailableUpdatesAsync: version source matched {candidate.VersionTxtUrl}");
                        NetworkDiagnosticsLogger.Log($"MainViewModel.GetAvailableUpdatesAsync: version source produced {versionedUpdates.Count} patches");
                        return versionedUpdates;
                    }

                    if (!LooksLikeHtmlResponse(content))
                    {
                        // For older-format content, the candidate's host sets _supportsBrotli:
                        // true for raw.githubusercontent.com and api.github.com addresses, false
                        // for anything else.
                        switch (candidate.Url)
                        {
                            case var u when u.Contains("raw.githubusercontent.com"):
                                _supportsBrotli = true;
                                break;
                            case var u when u.Contains("api.github.com"):
                                _supportsBrotli = true;
                                break;

                            default:
                                _supportsBrotli = false;
                                break;
                        }
                        var updates = ParseAvailableUpdatesFromVersionTxt(content);

                        if (updateUI)
                        {
                            var legacyState = updates.Count > 0
                                ? PlayButtonState.UpdateReady
                                : PlayButtonState.Ready;
                            _playButtonManager.SetState(legacyState);
                        }

                        NetworkDiagnosticsLogger.Log($"MainViewModel.GetAvailableUpdatesAsync: version source matched {candidate.VersionTxtUrl}");
                        NetworkDiagnosticsLogger.Log($"MainViewModel.GetAvailableUpdatesAsync: version source produced {updates.Count} patches");
                        return updates;
                    }
                }

                // Reached when every candidate was skipped. With reportErrors the failure goes to
                // the error callback and the button shows Error; in both cases an empty map is
                // returned.
                NetworkDiagnosticsLogger.Log("MainViewModel.GetAvailableUpdatesAsync: all version sources failed");
                var updateError = GetLocalizedString("FetchingMetadataError", "Failed fetching metadata information.");

                if (reportErrors)
                {
                    _onErrorReported(null, updateError, "Error fetching update", "Version or Update Check");

                    _playButtonManager.SetState(PlayButtonState.Error);
                }

                return new Dictionary<string, (string Version, string FileName, string MD5)>();
            }
            catch (HttpRequestException ex) when (IsApiRateLimitError(ex))
            {
                HandleApiRateLimit();
                return new Dictionary<string, (string Version, string FileName, string MD5)>();
            }
            catch (HttpRequestException ex) when (IsNetworkConnectionError(ex))
            {
                NetworkDiagnosticsLogger.Log($"MainViewModel.GetAvailableUpdatesAsync failed with {NetworkDiagnosticsLogger.DescribeException(ex)}", ex);
                throw;
            }
            catch (HttpRequestException ex) when (IsTooManyRequestsError(ex))
            {
                HandleTooManyRequests();
                return new Dictionary<string, (string Version, string FileName, string MD5)>();
            }
            catch (Exception ex)
            {
                NetworkDiagnosticsLogger.Log($"MainViewModel.GetAvailableUpdatesAsync failed with {NetworkDiagnosticsLogger.DescribeException(ex)}", ex);
                throw;
            }
        }

        /// <summary>
        /// Parses the older plain-text format. Each entry is a bracketed source version followed by
        /// DownloadPath=en, Version, DownloadFile and MD5, with any whitespace between fields.
        /// Example: [1.0.0.1.en] DownloadPath=en Version=1.0.0.2.en DownloadFile=p.zip MD5=ab12
        /// maps key 1.0.0.1.en to (1.0.0.2.en, validated p.zip, ab12). A later entry with the same
        /// key replaces an earlier one, keys compare case-sensitively, and null or blank content
        /// gives an empty map.
        /// </summary>
        internal static Dictionary<string, (string Version, string FileName, string MD5)> ParseAvailableUpdatesFromVersionTxt(string content)
        {
            var updates = new Dictionary<string, (string Version, string FileName, string MD5)>();

            if (string.IsNullOrWhiteSpace(content))
            {
                return updates; // Return empty dictionary for empty content
            }

            // DownloadFile captures up to the end of its line, so a name may contain spaces. MD5
            // accepts only word characters.
            var updatePattern = new Regex(@"\[(\d+\.\d+\.\d+\.\d+\.en)\]\s*DownloadPath=en\s*Version=(\d+\.\d+\.\d+\.\d+\.en)\s*DownloadFile=([^\r\n]*)\s*MD5=(\w+)");
            var matches = updatePattern.Matches(content);

            // Finding no match is only logged; the empty map still goes through the alignment step
            // below.
            if (matches.Count == 0)
            {
                Console.WriteLine("[Warning] No update entries found in the response content. The format may be incorrect or the file is empty.");
            }

            foreach (Match match in matches)
            {
                // One bad file name rejects the whole manifest with InvalidDataException instead
                // of skipping that entry. The validated name, not the raw text, is stored.
                if (!PatchUpdateSafeguard.TryValidatePatchFileName(
                    match.Groups[3].Value,
                    out var safeFileName,
                    out var fileNameError))
                {
                    throw new InvalidDataException(
                        $"The patch manifest contains an invalid filename for {match.Groups[1].Value}: {fileNameError}");
                }

                updates[match.Groups[1].Value] = (match.Groups[2].Value, safeFileName, match.Groups[4].Value);
            }

            // Entries past the current version that the content declares are dropped. The number
            // removed is logged, and callers receive the aligned map.
            var alignedUpdates = PatchUpdateSafeguard.AlignWithDeclaredCurrentVersion(content, updates);
            if (alignedUpdates.Count != updates.Count)
            {
                NetworkDiagnosticsLogger.Log(
                    $"MainViewModel.ParseAvailableUpdatesFromVersionTxt: left out {updates.Count - alignedUpdates.Count} patch entries past the declared current version {PatchUpdateSafeguard.ReadDeclaredCurrentVersion(content)}");
            }

            return alignedUpdates;
        }
        /// <summary>
        /// Changes the preferred mirror only when the URL is absolute and maps to a known provider;
        /// otherwise the earlier preference stays.
        /// </summary>
        private void SetPreferredPatchProvider(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                DownloadMirrorCatalog.TryGetKnownProvider(uri, out var provider))
            {
                _preferredPatchProvider = provider;
            }
        }

        /// <summary>
        /// Tells an HTML page from manifest text by its first tag after leading whitespace,
        /// ignoring case, and treats null as empty so it returns false. Example: "  &lt;!DOCTYPE
        /// html&gt;" returns true, while text starting with "[" returns false.
        /// </summary>
        private static bool LooksLikeHtmlResponse(string content)
        {
            var trimmedContent = (content ?? string.Empty).TrimStart();
            return trimmedContent.StartsWith("<!doctype html", StringComparison.OrdinalIgnoreCase)
                || trimmedContent.StartsWith("<html", StringComparison.OrdinalIgnoreCase)
                || trimmedContent.StartsWith("<head", StringComparison.OrdinalIgnoreCase)
                || trimmedContent.StartsWith("<body", StringComparison.OrdinalIgnoreCase);
        }

        public event Action? ShowNotificationRequested;

        /// <summary>
        /// Downloads and installs the planned patch files. It returns true only when every file was
        /// fetched and installation left the error flag unset. Names are first resolved against the
        /// executable's directory. Each file then gets its MD5, the total size is measured, disk
        /// space is checked, and files are fetched one after another with shared progress. The
        /// finally block hands the collected temporary files to cleanup on every exit.
        /// </summary>
        private async Task<bool> DownloadUpdates(
            List<string> filesToDownload,
            Dictionary<string, (string Version, string FileName, string MD5)> availableUpdates)
        {

            var directory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName);
            // From here on the list holds resolved file names, and every later lookup is keyed by
            // them.
            filesToDownload = filesToDownload
                .Select(file => PatchUpdateSafeguard.ResolvePatchFilePaths(directory!, file).FileName)
                .ToList();
            var tempFiles = new List<string>();

            try
            {
                // Clean up resources from previous operations
                CleanupTempFiles(directory);

                Console.WriteLine($"Files prepared for download: {string.Join(", ", filesToDownload)}");

                // Create a mapping of file names to MD5 hashes for verification
                var fileMd5Map = new Dictionary<string, string>();
                // An MD5 is taken only from an entry whose FileName equals the resolved name
                // exactly, and the first such entry wins. A missing MD5 is only logged here; the
                // size step below then returns -1 for that file.
                foreach (var file in filesToDownload)
                {
                    foreach (var kvp in availableUpdates)
                    {
                        if (kvp.Value.FileName == file)
                        {
                            fileMd5Map[file] = kvp.Value.MD5;
                            break;
                        }
                    }

                    if (!fileMd5Map.ContainsKey(file))
                    {
                        Console.WriteLine($"Warning: Could not find MD5 for file {file}");
                    }
                }

                _playButtonManager.SetState(PlayButtonState.Downloading, Resources.CalculatingTotalSize);
                // -1 means a file had no checksum or no mirror gave a usable size. The error
                // dialog here is not awaited, and automatic updates are turned off for the
                // session.
                var totalBytes = await CalculateTotalDownloadSize(filesToDownload, fileMd5Map);
                if (totalBytes == -1)
                {
                    var diagnostic = await CreateAndReportFallbackUpdateDiagnosticAsync(
                        "patch_download",
                        "download_size",
                        new IOException("The launcher could not determine the patch download size."),
                        filesToDownload.FirstOrDefault());
                    SetUpdateRetryContext(diagnostic, _activeUpdateTargetVersion, true, true);
                    _disableAutoUpdateForSession = true;
                    UserFacingErrorService.Default.ShowDialog(
                        new UserFacingErrorRequest(
                            Category: "PatchDownloadSizeFailed",
                            Title: Resources.UpdateError,
                            Message: GetLocalizedString("DownloadCouldNotBeCompletedMessage", "The update size could not be determined. Check your connection and try again."),
                            Exception: new IOException("The launcher could not determine the patch download size."),
                            DiagnosticEntryPrefix: "patch_download",
                            DiagnosticText: $"files={string.Join(",", filesToDownload)}",
                            RetryAction: RetryUpdateOperationAsync,
                            Diagnostics: diagnostic),
                        () => GetCurrentWindow());
                    return false;
                }

                Console.WriteLine($"Total download size: {totalBytes} bytes");

                // A false result stops the run with no further reporting here.
                if (!await EnsurePatchDiskSpaceAsync(directory, totalBytes))
                {
                    return false;
                }

                // Progress starts at zero out of the full total, so one bar covers all files
                // rather than one file at a time.
                _playButtonManager.UpdateDownloadProgress(0, totalBytes);

                // The callback writes downloadedSoFar into this captured variable. Its current
                // value is then passed as the starting offset for the next file.
                long totalDownloaded = 0;
                // Process each file
                foreach (var file in filesToDownload)
                {
                    Console.WriteLine($"Starting download of file: {file}");

                    try
                    {
                        // Get MD5 for the current file
                        if (!fileMd5Map.TryGetValue(file, out var fileMd5))
                        {
                            Console.WriteLine($"Error: Missing MD5 for file {file}");
                            _playButtonManager.SetState(PlayButtonState.Error, Resources.ResourceManager.GetString("Md5PatchError", Resources.Culture));
                            var diagnostic = await CreateAndReportFallbackUpdateDiagnosticAsync(
                                "patch_download",
                                "manifest_checksum",
                                new InvalidDataException("Patch manifest has no checksum for a required file."),
                                file);
                            SetUpdateRetryContext(diagnostic, _activeUpdateTargetVersion, true, true);
                            UserFacingErrorService.Default.ShowDialog(
                                new UserFacingErrorRequest(
                                    Category: "PatchManifestChecksumMissing",
                                    Title: Resources.UpdateError,
                                    Message: GetLocalizedString("PatchManifestIncompleteUserMessage", "The launcher stopped the update because required safety information is missing. Try again later. If the problem continues, contact support."),
                                    Exception: new InvalidDataException("Patch manifest has no checksum for a required file."),
                                    DiagnosticEntryPrefix: "patch_manifest",
                                    DiagnosticText: $"file={file}",
                                    RetryAction: RetryUpdateOperationAsync,
                                    Diagnostics: diagnostic),
                                () => GetCurrentWindow());
                            return false;
                        }

                        // Try to download the file with progress tracking
                        var downloadResult = await DownloadSingleFile(
                            file,
                            directory,
                            tempFiles,
                            totalBytes,
                            totalDownloaded,
                            (downloadedSoFar, speed) =>
                            {
                                totalDownloaded = downloadedSoFar;
                                // Example: 50,000,000 of 200,000,000 bytes gives 25. The cast
                                // truncates, so 99.9 percent shows as 99.
                                var progressPercentage = (int)((totalDownloaded / (double)totalBytes) * 100);
                                Console.WriteLine($"Download progress: {progressPercentage}%, downloaded {totalDownloaded} of {totalBytes} bytes at {speed} bytes/sec");

                                _playButtonManager.SetState(PlayButtonState.Downloading, string.Format(Resources.DownloadingPercentage, progressPercentage));
                                _playButtonManager.UpdateDownloadProgress(totalDownloaded, totalBytes, speed);
                            },
                            fileMd5);

                        // A null result means the file could not be fetched, so the run ends and
                        // the finally block cleans up. An exception for one file also ends the
                        // whole run instead of moving on to the next file.
                        if (downloadResult == null)
                        {
                            Console.WriteLine($"Failed to download file: {file}");
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error during download process: " + ex.Message);
                        return false;
                    }
                }

                // Auto wipe for ArcadiaClient_dev.exe updates
                if (IsDevClientExeAtStartup)
                {
                    _playButtonManager.SetState(
                        PlayButtonState.Installing,
                        Resources.ResourceManager.GetString("CleaningDevelopmentFiles", Resources.Culture));

                    try
                    {
                        await DevFilesCleanupService.CleanAsync(directory!);

                        Views.MainView.MessageService.RaiseNotification(
                            Resources.ResourceManager.GetString("SuccessTitle", Resources.Culture),
                            Resources.ResourceManager.GetString("DevelopmentFilesCleanedSuccessfully", Resources.Culture));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Dev files cleanup failed: " + ex.Message);

                        var failTitle = Resources.ResourceManager.GetString("DevCleanupFailedAccessDenied", Resources.Culture)
                                        ?? string.Empty;

                        var exDetails = GetExceptionMessageChain(ex);

                        var cleanupException = new Exception(
                            $"[DevFilesCleanup] Auto cleanup failed.\n" +
                            $"GameDir: {directory}\n" +
                            $"Details:\n{exDetails}",
                            ex);

                        // Possibly backups exist even if cleanup partially failed
                        var backupDir = Path.Combine(directory!, "addons_cleanup_backup");

                        UserFacingErrorService.Default.ShowDialog(
                            new UserFacingErrorRequest(
                                Category: "DevFilesCleanup_AutoFailed",
                                Title: Resources.ErrorText,
                                Message: failTitle,
                                Exception: cleanupException,
                                DiagnosticEntryPrefix: "dev_files_cleanup",
                                DiagnosticText: $"game_directory={directory}{Environment.NewLine}{exDetails}",
                                RetryAction: null,
                                SupportUrl: null,
                                RecoveryFolderPath: Directory.Exists(backupDir) ? backupDir : null),
                            () => GetCurrentWindow());

                        // Continue update anyway
                        Console.WriteLine("Auto-wipe failed but continuing with update installation...");
                    }
                }

                // Installation errors come back through _updateErrorOccurred, not a return value;
                // the run reset that flag to false at its start.
                await InstallUpdates(filesToDownload, fileMd5Map);

                return !_updateErrorOccurred;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error during download and installation: " + ex.Message);
                return false;
            }
            finally
            {
                // Clean up temporary resources
                await CleanupDownload(tempFiles);
            }
        }

        /// <summary>
        /// Sums the Content-Length of each file from the first mirror that answers properly, or
        /// returns -1 if any file lacks a checksum or a usable answer. A file's mirrors are tried
        /// with the preferred provider first, and a provider that answers becomes preferred for the
        /// files after it. Example: files of 10 MB and 25 MB give 35 MB.
        /// </summary>
        private async Task<long> CalculateTotalDownloadSize(
            List<string> files,
            IReadOnlyDictionary<string, string> expectedMd5ByFile)
        {
            long totalSize = 0;

            foreach (var file in files)
            {
                if (!expectedMd5ByFile.TryGetValue(file, out var expectedMd5) || string.IsNullOrWhiteSpace(expectedMd5))
                {
                    Console.WriteLine($"Missing checksum while calculating patch size for {file}.");
                    _playButtonManager.SetState(PlayButtonState.Disabled, Resources.FailedToCalculateDownloadSize);
                    return -1;
                }

                // OrderBy is stable, so the preferred provider's candidates move to the front
                // while the rest keep the order GetDownloadCandidates returned.
                var candidates = _patchUrlService
                    .GetDownloadCandidates(file, expectedMd5)
                    .OrderBy(candidate => _preferredPatchProvider.HasValue && candidate.Mirror.Provider == _preferredPatchProvider.Value ? 0 : 1)
                    .ToArray();
                var sizeResolved = false;
                foreach (var candidate in candidates)
                {
                    Console.WriteLine($"Checking file size on {candidate.ProviderName}: {file}");
                    Console.WriteLine($"Using URL: {candidate.Uri}");
                    try
                    {
                        // A GET that reads only the headers gives the size. Identity encoding asks
                        // for an uncompressed body, so Content-Length is the file's uncompressed
                        // size.
                        using var request = new HttpRequestMessage(HttpMethod.Get, candidate.Uri);
                        request.Headers.TryAddWithoutValidation("Accept-Encoding", "identity");
                        using var response = await NetworkService.Instance.HttpClient.SendAsync(
                            request,
                            HttpCompletionOption.ResponseHeadersRead);
                        // A response counts only with status 200, a final request URI the catalog
                        // expects for this mirror, and a content type that is not HTML. A 206, or
                        // a redirect ending at an unexpected address, moves on to the next
                        // candidate.
                        var responseResolved = response.StatusCode == HttpStatusCode.OK
                            && DownloadMirrorCatalog.IsExpectedResponseUri(candidate.Mirror, candidate.Uri, response.RequestMessage?.RequestUri)
                            && !IsHtmlContentType(response);
                        if (!responseResolved)
                        {
                            Console.WriteLine($"Invalid size response from {candidate.ProviderName}: {(int)response.StatusCode} {response.StatusCode}");
                            continue;
                        }

                        // A missing length becomes -1 and, like zero, moves on to the next mirror,
                        // so every size added is positive.
                        var declaredSize = response.Content.Headers.ContentLength ?? -1L;
                        if (declaredSize <= 0)
                        {
                            Console.WriteLine($"Missing or invalid Content-Length from {candidate.ProviderName} for {file}.");
                            continue;
                        }

                        totalSize += declaredSize;
                        sizeResolved = true;
                        _preferredPatchProvider = candidate.Mirror.Provider;
                        Console.WriteLine($"File size for {file}: {declaredSize} bytes (total size: {totalSize} bytes)");
                        break;
                    }
                    catch (HttpRequestException ex)
                    {
                        Console.WriteLine($"HTTP Request Error calculating size for {file} on {candidate.ProviderName}: {ex.Message}");
                        if (ex.InnerException != null)
                        {
                            Console.WriteLine($"Inner exception: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
                            if (ex.InnerException is AuthenticationException authEx)
                            {
                                Console.WriteLine($"SSL/Authentication Error: {authEx.Message}");
                                if (authEx.InnerException != null)
                                    Console.WriteLine($"SSL Inner Error: {authEx.InnerException.Message}");
                            }
                        }
                    }
                    catch (TaskCanceledException ex)
                    {
                        Console.WriteLine($"Request timeout calculating size for {file} on {candidate.ProviderName}: {ex.Message}");
                        Console.WriteLine($"Task was canceled: {ex.CancellationToken.IsCancellationRequested}");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Unexpected error calculating size for {file} on {candidate.ProviderName}: {ex.GetType().Name}: {ex.Message}");
                        if (ex.InnerException != null)
                        {
                            Console.WriteLine($"Inner exception: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
                        }
                    }
                }

                if (!sizeResolved)
                {
                    _playButtonManager.SetState(PlayButtonState.Disabled, Resources.SizeCalculationFailed);
                    return -1;
                }
            }

            Console.WriteLine($"Total size of files to download: {totalSize} bytes");
            return totalSize;
        }

        /// <summary>
        /// Forwards every argument unchanged to the overload with one more parameter, passing true
        /// for it.
        /// </summary>
        private Task<string?> DownloadSingleFile(
            string file,
            string directory,
            List<string> tempFiles,
            long totalBytes,
            long currentProgress,
            Action<long, long> progressCallback,
            string expectedMd5)
        {
            return DownloadSingleFile(file, directory, tempFiles, totalBytes, currentProgress, progressCallback, expectedMd5, true);
        }
    }
}
