using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using AlteRio.Downloads;
using Avalonia.Threading;
using ICSharpCode.SharpZipLib.Zip;
using IniParser;
using SoltaLor.Assets.Resources;
using SoltaLor.Services;
using SoltaLor.Views;
using Version = System.Version;

namespace SoltaLor.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    internal const string UpdateInfPassword = "<update-inf-password>";

    #region Dialogs
    public static event Action<string, string, string?>? ShowMessageBoxRequested;
    public static event Func<string, string, Task>? InstallErrorDialogRequested;
    public static event Func<string, string, string, string, Task<InstallChoiceDialogResult>>? InstallChoiceDialogRequested;

    public static void RaiseShowMessageBoxRequested(string title, string message, string? link = null)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            ShowMessageBoxRequested?.Invoke(title, message, link);
            return;
        }

        // Off the UI thread the message box is posted, and the caller does not wait for it to be
        // shown or closed.
        Dispatcher.UIThread.Post(() => ShowMessageBoxRequested?.Invoke(title, message, link));
    }

    internal static async Task RequestInstallErrorDialogAsync(string title, string message)
    {
        // The handler is copied once, so an unsubscription between the null check and the call
        // cannot make it null.
        var handler = InstallErrorDialogRequested;
        if (handler == null)
        {
            // With no subscriber, the dialog is skipped and the call completes at once.
            return;
        }

        if (Dispatcher.UIThread.CheckAccess())
        {
            await handler(title, message);
            return;
        }

        // InvokeAsync of a Task-returning delegate completes only when the dialog's task
        // completes, so callers really wait for the dialog.
        await Dispatcher.UIThread.InvokeAsync(() => handler(title, message));
    }

    private static string GetLocalizedString(string key, string fallback)
    {
        return GetLauncherResourceString(key, fallback);
    }

    private Task RunOnUiThreadAsync(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        // Off the UI thread the action is marshalled and awaited. On the UI thread it runs inline,
        // so the task is already complete.
        return Dispatcher.UIThread.InvokeAsync(action).GetTask();
    }
    #endregion

    #region State
    public IntegrityReportSession IntegrityReport { get; }

    /// <summary>
    /// True until a check finds the game files missing or unusable.
    /// </summary>
    public bool IsGameFilesAvailable { get; set; } = true;

    public bool ShowRetryButton
    {
        get => _showRetryButton;
        set => SetProperty(ref _showRetryButton, value);
    }

    public int AddonsUpdateCount
    {
        get => _addonsUpdateCount;
        set => SetProperty(ref _addonsUpdateCount, value);
    }

    public bool IsRetryCooldownVisible
    {
        get => _isRetryCooldownVisible;
        private set
        {
            // CanRetry depends on this flag, so CanRetry is raised only when the flag actually
            // changes.
            if (SetProperty(ref _isRetryCooldownVisible, value))
            {
                OnPropertyChanged(nameof(CanRetry));
            }
        }
    }

    public string NoInternetTitleText => Resources.NoInternetConnection;

    public string NoInternetDetailText => GetLocalizedString("ConnectionUnavailable", string.Empty);

    /// <summary>
    /// When the resource yields an empty string, the detail line is hidden.
    /// </summary>
    public bool HasNoInternetDetail => !string.IsNullOrEmpty(NoInternetDetailText);

    public string RetryConnectionText => Resources.Retry;

    /// <summary>
    /// Retry shares the status command, so it follows the same CanExecute and is disabled while a
    /// check runs.
    /// </summary>
    public ICommand RetryConnectionCommand => CheckServerStatusCommand;

    public bool CanRetry => !IsCheckingConnection && !IsRetryCooldownVisible;

    public string CheckingConnectionText => Resources.SERVERCHECKING;

    public string RetryCountdownText => string.Format(
        GetLocalizedString("RetryCountdownFormat", "You can retry in {0} s"),
        _retryCountdownSeconds);

    /// <summary>
    /// True while the game is installed or a patch is downloaded or installed.
    /// </summary>
    public bool IsInstallationOperationInProgress => IsGameInstallProcessActive || IsUpdateOperationInProgress;

    internal bool IsUpdateOperationInProgress
    {
        get
        {
            // A missing gate reads as no update running. A gate whose count is zero is held, so an
            // update is in progress.
            SemaphoreSlim gate = Volatile.Read(ref _updateOperationGate);
            return gate != null && gate.CurrentCount == 0;
        }
    }

    /// <summary>
    /// Evaluated once per view model. A client.exe replaced later is not seen.
    /// </summary>
    internal bool IsDevClientExeAtStartup { get; } = IsDevelopmentClientExe();

    internal bool IsDevServer => IsDevVersionHigher || IsDevClientExeAtStartup;

    internal bool CanCleanDevFiles => IsDevClientExeAtStartup;

    private string InternetConnectionRequiredText => GetLocalizedString(
        "InternetConnectionRequired",
        "An internet connection is required for this feature.");

    public string SettingsLoadingText => Resources.Loading;

    internal LauncherRunContext CurrentRunContext { get; } = LauncherRunContextService.DetectCurrent();

    internal bool IsRuntimeGameDirectory => CurrentRunContext.IsRuntimeGameDirectory;

    internal bool IsGameInstallModeActive => IsGameInstallProcessActive || _currentView is GameInstallView || _gameInstallViewModel != null;

    private static bool IsDevelopmentClientExe()
    {
        try
        {
            string clientExePath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory, "client.exe");
            // Only an exact FileVersion match with DevClientVersionSignature counts. A missing
            // file or any read error means not a development client.
            return File.Exists(clientExePath)
                && FileVersionInfo.GetVersionInfo(clientExePath).FileVersion == DevClientVersionSignature;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DevClient] Could not read the client version: {ex.Message}");
            return false;
        }
    }

    private static bool ReadLauncherIniFlag(string key)
    {
        try
        {
            string iniPath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory, "MelroTra.ini");
            // Only a value that trims to "1" enables the flag. "true", "yes", a missing section, a
            // missing key or a missing file all give false.
            return File.Exists(iniPath) && new FileIniDataParser().ReadFile(iniPath)["Launcher"][key]?.Trim() == "1";
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MelroTra] Could not read [Launcher] {key}: {ex.Message}");
            return false;
        }
    }
    #endregion

    #region Startup and server status
    /// <summary>
    /// These conditions match CanRunStartupOnlineOperation but are kept separate, so either rule
    /// can change alone.
    /// </summary>
    internal static bool CanShowAutoUpdatePopup(bool isRuntimeGameDirectory, bool isInternetAvailable, bool isInstallationOperationInProgress)
    {
        return isRuntimeGameDirectory && isInternetAvailable && !isInstallationOperationInProgress;
    }

    internal static bool CanRunStartupOnlineOperation(bool isRuntimeGameDirectory, bool isInternetAvailable, bool isInstallationOperationInProgress)
    {
        return isRuntimeGameDirectory && isInternetAvailable && !isInstallationOperationInProgress;
    }

    internal void StartInstallationRegistrationMaintenance()
    {
        // The values are captured on the calling thread before Task.Run, so the background work
        // does not read view model state.
        var context = new InstallRegistrationContext(
            IsRuntimeGameDirectory,
            CurrentRunContext.LauncherDirectory,
            IsDevClientExeAtStartup,
            _gameInstallLocationService,
            GetCleanVersion());
        // Fire and forget. Errors inside MaintainInstalledAppsEntry are not observed here.
        _ = Task.Run(context.MaintainInstalledAppsEntry);
    }

    public ICommand CheckServerStatusCommand => _checkServerStatusCommand ??= new RelayCommand(
        _ => _ = CheckServerStatus(CheckServerStatusOptions.Default),
        _ => !IsCheckingConnection);
    private RelayCommand _checkServerStatusCommand;

    internal async Task<ServerStatusCheckOutcome> CheckServerStatus(CheckServerStatusOptions options)
    {
        try
        {
            return await CheckServerStatusCore(options, LifetimeToken);
        }
        catch (OperationCanceledException)
        {
            return ServerStatusCheckOutcome.Skipped;
        }
    }

    internal void StartServerStatusLoop(TimeSpan interval)
    {
        lock (_serverStatusLoopSync)
        {
            // The loop starts at most once and never after disposal has begun. If the loop ends
            // through an error, _serverStatusLoopTask stays set, so this method will not start it
            // again.
            if (_serverStatusLoopTask != null || Volatile.Read(ref _disposeState) != 0)
            {
                return;
            }

            // The loop token is linked to LifetimeToken. Disposing the view model stops the loop
            // without calling CancelAndDisposeServerStatusLoop.
            var loopCts = CancellationTokenSource.CreateLinkedTokenSource(LifetimeToken);
            _serverStatusLoopCts = loopCts;
            _serverStatusLoopTask = Task.Run(async () =>
            {
                try
                {
                    await RunServerStatusCheckLoopAsync(
                        async token => await CheckServerStatusCore(CheckServerStatusOptions.Periodic, token),
                        () => interval,
                        interval,
                        loopCts.Token);
                }
                catch (OperationCanceledException) when (loopCts.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    // Any other failure, including a cancellation not requested through loopCts,
                    // ends the loop for good. It is only logged.
                    Console.WriteLine($"[ServerStatus] Status loop stopped: {ex.Message}");
                }
            });
        }
    }

    private void CancelActiveServerStatusProbe()
    {
        // Exchange to null lets only one caller cancel a given probe. The probe disposes its own
        // source in its finally block.
        Interlocked.Exchange(ref _serverStatusProbeCts, null)?.Cancel();
    }

    private static void CancelAndDisposeServerStatusLoop(CancellationTokenSource? loopCts, Task? loopTask)
    {
        if (loopCts == null)
        {
            return;
        }

        loopCts.Cancel();
        if (loopTask == null || loopTask.IsCompleted)
        {
            loopCts.Dispose();
            return;
        }

        // The source is disposed once the loop has observed the cancellation.
        loopTask.ContinueWith(_ => loopCts.Dispose(), TaskScheduler.Default);
    }

    private async Task<ServerStatusCheckOutcome> CheckServerStatusCore(CheckServerStatusOptions options, CancellationToken cancellationToken)
    {
        SemaphoreSlim gate = Volatile.Read(ref _serverStatusProbeGate);
        // WaitAsync(0) does not wait. A check that overlaps a running one returns Skipped instead
        // of queuing behind it. A token that is already cancelled throws here, before the gate is
        // taken, so the finally block never releases a gate this call does not hold.
        if (gate == null || !await gate.WaitAsync(0, cancellationToken))
        {
            return ServerStatusCheckOutcome.Skipped;
        }

        // Only manual retries set _isRetryInProgress and raise the IsCheckingConnection and
        // CanRetry notifications. Default and periodic checks leave them unchanged.
        bool manual = options.Origin == ServerStatusCheckOrigin.ManualRetry;
        try
        {
            if (manual)
            {
                _isRetryInProgress = true;
                OnPropertyChanged(nameof(IsCheckingConnection));
                OnPropertyChanged(nameof(CanRetry));
            }

            ServerStatusCheckDetails details = await ExecuteOptionalServerStatusProbeAsync(cancellationToken);
            if (details.ShouldReport)
            {
                await UpdateOperationDiagnosticsReporter.ReportAsync(details.Diagnostics, details.DiagnosticException);
            }

            ApplyLauncherServiceReachability(details);
            // The previous state is read before the presentation update, because that update
            // overwrites ConnectivityState. The comparison below needs the old value.
            LauncherConnectivityState previousState = ConnectivityState;
            await SynchronizeServerStatusPresentationAsync(details.Status, details.GameReachable);
            NetworkDiagnosticsLogger.Log($"MainViewModel.CheckServerStatus: origin={options.Origin}; status={details.Status}; previous={previousState}");

            // The play button follows the status: a periodic check only when the state changed.
            bool followStatus = options.InitializeGameAfterStatus
                && (options.Origin != ServerStatusCheckOrigin.Periodic || previousState != ConnectivityState)
                && !IsInstallationOperationInProgress;
            if (followStatus && IsInternetAvailable)
            {
                await InitializeGameCore(details.Status, false, cancellationToken);
            }
            else if (followStatus && details.Status == ServerStatusResult.NoInternet)
            {
                _playButtonManager.SetState(PlayButtonState.NoInternet, Resources.NoInternetConnection, "server_status_no_internet", source: nameof(CheckServerStatusCore));
                ShowRetryButton = true;
            }

            var outcome = ServerStatusCheckOutcome.Completed(details.Status);
            // The cooldown applies only to manual retries. It runs in the background, so this
            // check returns without waiting five seconds.
            if (manual && outcome.RequiresRetryCooldown)
            {
                _ = RunRetryCooldownAsync();
            }

            return outcome;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation by the caller propagates unchanged. Any other
            // OperationCanceledException, such as a timeout inside the probe, falls through to the
            // general handler and shows "unavailable".
            throw;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ServerStatus] Check failed: {ex.Message}");
            NetworkDiagnosticsLogger.Log("MainViewModel.CheckServerStatus failed: " + ex.Message);
            // With gameReachable left null, the unavailable state is shown with the game counted
            // as unreachable.
            await SynchronizeServerStatusPresentationAsync(ServerStatusResult.StatusUnavailable);
            return ServerStatusCheckOutcome.ConnectionError;
        }
        finally
        {
            if (manual)
            {
                _isRetryInProgress = false;
                OnPropertyChanged(nameof(IsCheckingConnection));
                OnPropertyChanged(nameof(CanRetry));
            }

            // The gate is released on every path, including cancellation. Otherwise every later
            // check would be skipped.
            gate.Release();
        }
    }

    private async Task RunRetryCooldownAsync()
    {
        var cooldownCts = CancellationTokenSource.CreateLinkedTokenSource(LifetimeToken);
        // A new cooldown cancels a cooldown that is still running, so two countdowns never count
        // down together.
        Interlocked.Exchange(ref _retryCooldownCts, cooldownCts)?.Cancel();
        try
        {
            IsRetryCooldownVisible = true;
            // The text shows 5, 4, 3, 2, 1, each for one second. The cooldown is hidden after
            // about 5 s.
            for (_retryCountdownSeconds = 5; _retryCountdownSeconds > 0; _retryCountdownSeconds--)
            {
                OnPropertyChanged(nameof(RetryCountdownText));
                await Task.Delay(TimeSpan.FromSeconds(1), cooldownCts.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Only the cooldown that is still current hides the countdown. A cancelled older run
            // must not hide the countdown of the run that replaced it.
            if (Interlocked.CompareExchange(ref _retryCooldownCts, null, cooldownCts) == cooldownCts)
            {
                IsRetryCooldownVisible = false;
            }

            // Each run disposes only its own source. A source that was replaced has already been
            // taken out of the field.
            cooldownCts.Dispose();
        }
    }

    private async Task HandleNoInternetStatus(ServerStatusCheckOrigin origin, long availabilityVersion)
    {
        // Network changes bump _networkAvailabilityVersion. A stamp from before a newer change is
        // stale and must not overwrite newer presentation.
        if (availabilityVersion != Volatile.Read(ref _networkAvailabilityVersion))
        {
            return;
        }

        NetworkDiagnosticsLogger.Log($"MainViewModel.HandleNoInternetStatus: origin={origin}");
        await SynchronizeServerStatusPresentationAsync(ServerStatusResult.NoInternet);
        if (!IsInstallationOperationInProgress)
        {
            _playButtonManager.SetState(PlayButtonState.NoInternet, Resources.NoInternetConnection, "network_unavailable", source: nameof(HandleNoInternetStatus));
            ShowRetryButton = true;
        }
    }

    private async Task<ServerStatusCheckDetails> ExecuteOptionalServerStatusProbeAsync(CancellationToken cancellationToken)
    {
        var probeCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Each new probe cancels the one before it, so only the newest probe can finish with a
        // real result.
        Interlocked.Exchange(ref _serverStatusProbeCts, probeCts)?.Cancel();
        try
        {
            // With no network interface up, no request is sent at all.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return new ServerStatusCheckDetails(ServerStatusResult.NoInternet);
            }

            return await _serverStatusChecker.CheckServerStatusDetailedAsync(probeCts.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A newer probe or a network change replaced this one.
            return new ServerStatusCheckDetails(ServerStatusResult.StatusUnavailable);
        }
        finally
        {
            // The field is cleared only if it still holds this probe's source. A newer probe that
            // has already replaced it stays cancellable.
            Interlocked.CompareExchange(ref _serverStatusProbeCts, null, probeCts);
            probeCts.Dispose();
        }
    }

    private Task SynchronizeServerStatusPresentationAsync(ServerStatusResult status, bool? gameReachable = null)
    {
        return RunOnUiThreadAsync(() =>
        {
            switch (status)
            {
                case ServerStatusResult.Online:
                    ConnectivityState = LauncherConnectivityState.Online;
                    ServerStatus = Resources.SERVERONLINE;
                    ServerStatusColor = "LimeGreen";
                    break;
                case ServerStatusResult.Maintenance:
                    ConnectivityState = LauncherConnectivityState.Maintenance;
                    ServerStatus = Resources.ServerMaintenance;
                    ServerStatusColor = "Orange";
                    break;
                case ServerStatusResult.Offline:
                    ConnectivityState = LauncherConnectivityState.ServerOffline;
                    ServerStatus = Resources.SERVEROFFLINE;
                    ServerStatusColor = "Red";
                    break;
                case ServerStatusResult.NoInternet:
                    ConnectivityState = LauncherConnectivityState.NoInternet;
                    ServerStatus = Resources.NoInternet;
                    ServerStatusColor = "Red";
                    break;
                default:
                    ConnectivityState = LauncherConnectivityState.ConnectionError;
                    // Anything other than the four known results counts as a connection error. A
                    // null or false gameReachable both count as unreachable.
                    SetStatusUnavailableGameReachable(gameReachable == true);
                    ServerStatus = GetLocalizedString("ServerStatusUnavailableShort", "Status unavailable");
                    ServerStatusColor = "Gray";
                    break;
            }

            // The command's CanExecute depends on IsCheckingConnection, so it is re-evaluated
            // after every status change.
            _checkServerStatusCommand?.RaiseCanExecuteChanged();
        });
    }

    private ServerStatusResult ResolveUpdateCheckServerStatus(ServerStatusResult status, bool statusWasProvided)
    {
        // A status given by the caller may be older than the presentation; a newer network edge
        // that reported no internet wins over it.
        if (statusWasProvided && ConnectivityState == LauncherConnectivityState.NoInternet)
        {
            return ServerStatusResult.NoInternet;
        }

        return status;
    }

    private async Task EnsureOnlineReadinessAsync(ServerStatusCheckOrigin origin, CancellationToken cancellationToken)
    {
        SemaphoreSlim gate = Volatile.Read(ref _onlineReadinessGate);
        if (gate == null)
        {
            return;
        }

        // Unlike the status probe, readiness requests queue on this gate. None is dropped. A
        // missing gate skips the work.
        await gate.WaitAsync(cancellationToken);
        try
        {
            NetworkDiagnosticsLogger.Log($"MainViewModel.EnsureOnlineReadiness: origin={origin}");
            await InitializeGameCore(ServerStatusResult.Online, false, cancellationToken);
            // The connection can drop while the game is being initialised. Updates are checked
            // only if internet features are still usable afterwards.
            if (!CanUseInternetFeatures)
            {
                NotifyOnlineReadinessConnectionLost();
                return;
            }

            await InitializeAndCheckUpdatesAsync();
        }
        finally
        {
            gate.Release();
        }
    }

    private Task<bool> DelayFirstStartupVersionCheckDuringIntroAsync(bool updateUI)
    {
        // The launcher shows no intro of its own, so the version check is never postponed.
        return Task.FromResult(false);
    }
    #endregion

    #region Launch
    internal async Task<bool> VerifyGameReadyBeforeLaunchAsync()
    {
        // The checks run in order, and each one returns false without side effects. Only the
        // missing client.exe shows a message.
        if (_playButtonManager.CurrentState != PlayButtonState.Ready || IsInstallationOperationInProgress)
        {
            return false;
        }

        // Both flags are set by the patch safety paths below. Once either is set, play stays
        // refused until something clears it.
        if (_addonRecoveryBlocksPlay || _patchSafetyBlocked)
        {
            return false;
        }

        string directory = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
        if (!File.Exists(Path.Combine(directory, "client.exe")))
        {
            RaiseShowMessageBoxRequested(Resources.LaunchError, Resources.GameFilesNotFound);
            return false;
        }

        // A pending patch marker means the last patch did not finish; it is reconciled first.
        if (PatchUpdateSafeguard.TryReadPendingPatch(directory, out var pendingPatch, out _) && pendingPatch != null)
        {
            return await ApplyPatchSafeguardAsync(directory, TryReadUpdateInfVersion(directory));
        }

        return true;
    }
    #endregion

    #region Update retry
    /// <summary>
    /// "== true" also covers a null context, which means no retry is offered.
    /// </summary>
    public bool IsUpdateRetryAvailable => _updateRetryContext?.CanRetry == true;

    private bool HasUpdateRetryContext => _updateRetryContext != null;

    public Task RetryUpdateOperationAsync()
    {
        var context = _updateRetryContext;
        NetworkDiagnosticsLogger.Log($"MainViewModel.RetryUpdateOperation: operation={context?.OperationId ?? "none"}; stage={context?.FailureStage ?? "none"}");
        // The flags are set before the download starts, so the new run sees a user retry with no
        // earlier error. A null context means the download runs with a null target.
        _patchRecoveryUserRetryRequested = true;
        _updateErrorOccurred = false;
        return StartDownloadUpdates(context?.TargetVersion);
    }

    private void PublishUpdateRetryState()
    {
        OnPropertyChanged(nameof(IsUpdateRetryAvailable));
        // The play button becomes a retry button only when a retry is available. Otherwise its
        // state is left alone.
        if (IsUpdateRetryAvailable)
        {
            _playButtonManager.SetState(
                PlayButtonState.UpdateReady,
                GetLocalizedString("RetryUpdateButton", Resources.Retry),
                "update_retry_available",
                source: nameof(PublishUpdateRetryState));
        }
    }

    private void ClearUpdateRetryContext()
    {
        _updateRetryContext = null;
        OnPropertyChanged(nameof(IsUpdateRetryAvailable));
    }

    private void SetUpdateRetryContext(UpdateOperationDiagnostics diagnostic, Version? targetVersion, bool enableAutoUpdate, bool blocking)
    {
        _updateRetryContext = new UpdateRetryContext(
            diagnostic.OperationId,
            diagnostic.OperationKind,
            diagnostic.FailureStage,
            targetVersion,
            enableAutoUpdate,
            diagnostic.PatchLogPhase);
        NetworkDiagnosticsLogger.Log($"MainViewModel.SetUpdateRetryContext: operation={diagnostic.ShortOperationId}; stage={diagnostic.FailureStage}; target={targetVersion}; retry={enableAutoUpdate}; blocking={blocking}");
        OnPropertyChanged(nameof(IsUpdateRetryAvailable));
    }

    private void SetUpdateRetryContextFromLastDiagnostic(Version? targetVersion, bool blocking, bool enableAutoUpdate)
    {
        // With no remembered diagnostic, a fresh "patch_install" diagnostic stands in, so a retry
        // context always exists after this call.
        var diagnostic = _lastUpdateDiagnostic ?? new UpdateOperationDiagnostics("patch_install");
        SetUpdateRetryContext(diagnostic, targetVersion, enableAutoUpdate, blocking);
    }

    private async Task<UpdateOperationDiagnostics> CreateAndReportFallbackUpdateDiagnosticAsync(string operationKind, string stage, Exception ex, string? detail = null)
    {
        var diagnostic = new UpdateOperationDiagnostics(operationKind)
        {
            FailureStage = stage,
            Outcome = "failed",
            Attempts = 1,
            FileName = detail,
            TargetVersion = _activeUpdateTargetVersion?.ToString(),
            SourceVersion = GetCleanVersion(),
            LauncherVersion = typeof(MainViewModel).Assembly.GetName().Version?.ToString(),
            ClientVersion = GetClientExeVersion(),
            ExceptionType = ex.GetType().FullName,
            ExceptionMessage = ex.Message,
            ExceptionHResult = ex.HResult
        };
        diagnostic.Stages.Add(stage);
        // The diagnostic is reported first and then remembered, so
        // SetUpdateRetryContextFromLastDiagnostic uses it afterwards.
        await UpdateOperationDiagnosticsReporter.ReportAsync(diagnostic, ex);
        RememberUpdateDiagnostic(diagnostic);
        return diagnostic;
    }

    private void RememberUpdateDiagnostic(UpdateOperationDiagnostics diagnostic)
    {
        _lastUpdateDiagnostic = diagnostic;
    }
    #endregion

    #region Version metadata
    private IEnumerable<(string Url, string VersionTxtUrl)> GetFreshVersionFallbackCandidates(string? latestVersion)
    {
        return _patchUrlService.GetVersionCandidates(latestVersion)
            .Select(candidate => (Url: candidate.Uri.GetLeftPart(UriPartial.Path), VersionTxtUrl: candidate.Uri.AbsoluteUri));
    }

    private static DownloadProvider GetVersionMetadataProvider(string url)
    {
        // An address that cannot be parsed, or a host that is not in the catalog, counts as
        // Custom.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && DownloadMirrorCatalog.TryGetKnownProvider(uri, out var provider)
            ? provider
            : DownloadProvider.Custom;
    }

    /// <summary>
    /// Reads the [Current Version] Version= line of version.txt. On a timeout the fallback is the
    /// installed version, unless the caller asks for none.
    /// </summary>
    private async Task<string> GetLatestServerVersionAsync(TimeSpan? customTimeout = null, string? customTimeoutMessage = null, bool applyFallbackWhenTimedOut = true, CancellationToken cancellationToken = default)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Without a custom timeout, the limit is DefaultRetryCooldownSeconds seconds.
        timeoutCts.CancelAfter(customTimeout ?? TimeSpan.FromSeconds(DefaultRetryCooldownSeconds));
        try
        {
            string content = await NetworkService.Instance.HttpClient.GetStringAsync(_patchUrlService.GetVersionUrl(), timeoutCts.Token);
            string? version = null;
            bool inCurrentVersion = false;
            // The text is split on '\n', and Trim removes a trailing '\r', so CRLF files parse
            // too. Any line starting with "[" switches the section.
            foreach (string rawLine in content.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[", StringComparison.Ordinal))
                {
                    inCurrentVersion = line.Equals("[Current Version]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                if (inCurrentVersion && line.StartsWith("Version=", StringComparison.OrdinalIgnoreCase))
                {
                    // The last Version= line inside [Current Version] wins. For "[Current
                    // Version]", "Version= 1.2.3", "[Other]", "Version=9", the result is "1.2.3".
                    version = line.Substring("Version=".Length).Trim();
                }
            }

            // When no such line is present, the result is empty without the fallback. The fallback
            // applies only to a timeout or an HTTP error.
            return version ?? string.Empty;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            NetworkDiagnosticsLogger.Log(customTimeoutMessage ?? "MainViewModel.GetLatestServerVersion: timed out");
            return applyFallbackWhenTimedOut ? GetCleanVersion() : string.Empty;
        }
        catch (HttpRequestException ex)
        {
            NetworkDiagnosticsLogger.Log("MainViewModel.GetLatestServerVersion failed: " + ex.Message);
            return applyFallbackWhenTimedOut ? GetCleanVersion() : string.Empty;
        }
    }

    private static bool HasVersionedContent(string content)
    {
        return PatchManifestIntegrity.HasVersionedContractMarker(content);
    }

    private static PatchManifestIntegrity.VersionedPatchManifest? ParseAvailableUpdatesFromVersionedTxt(string content, string latestVersion, out string? error)
    {
        if (!PatchManifestIntegrity.TryParseVersionedContent(content, out var parsed, out error) || parsed is null)
        {
            return null;
        }

        // A blank latestVersion skips the cross-check.
        if (!string.IsNullOrWhiteSpace(latestVersion)
            && !PatchUpdateSafeguard.VersionsEqual(parsed.LatestVersion, latestVersion))
        {
            error = $"Versioned content names {parsed.LatestVersion}, the server names {latestVersion}.";
            return null;
        }

        return parsed;
    }

    private (string PrimaryVersion, string ExePath) appState => (GetCleanVersion(), _patchUrlService.VersionBaseUrl.TrimEnd('/'));

    /// <summary>
    /// A 403 counts as a rate limit only when its message says so.
    /// </summary>
    private static bool IsApiRateLimitError(HttpRequestException ex) => ex.StatusCode == HttpStatusCode.Forbidden
        && ex.Message.Contains("rate limit", StringComparison.OrdinalIgnoreCase);

    private static bool IsTooManyRequestsError(HttpRequestException ex) => ex.StatusCode == HttpStatusCode.TooManyRequests;

    /// <summary>
    /// A null StatusCode means no HTTP response arrived, so the failure was in the connection.
    /// </summary>
    private static bool IsNetworkConnectionError(HttpRequestException ex) => ex.StatusCode == null;

    private void HandleApiRateLimit()
    {
        NetworkDiagnosticsLogger.Log("MainViewModel.GetAvailableUpdatesAsync: version source rate limit reached");
        _playButtonManager.SetState(PlayButtonState.Error, Resources.ErrorFetchingUpdates, "version_rate_limited");
    }

    private void HandleTooManyRequests()
    {
        NetworkDiagnosticsLogger.Log("MainViewModel.GetAvailableUpdatesAsync: version source answered 429");
        _playButtonManager.SetState(PlayButtonState.Error, Resources.ErrorFetchingUpdates, "version_too_many_requests");
    }

    private static string WbpPath => Path.Combine(
        Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory,
        "wdb", "battleground", "gvg", "wbp.exe");

    /// <summary>
    /// Replaces the battleground helper when the mirrors publish another MD5 for it.
    /// </summary>
    private async Task RunWbpUpdateInBackgroundAsync(CancellationToken cancellationToken)
    {
        // Only one update runs at a time. A second call returns at once, and the finally block
        // resets the flag.
        if (Interlocked.Exchange(ref _wbpUpdateRunning, 1) != 0)
        {
            return;
        }

        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // One timeout covers both the metadata request and the download.
            timeoutCts.CancelAfter(WbpUpdateTimeout);
            string expectedMd5 = await DownloadWbpMetadataAsync(timeoutCts.Token);
            string wbpPath = WbpPath;
            // When the MD5 matches, nothing is downloaded. The comparison ignores case because hex
            // digests can differ only in case.
            if (File.Exists(wbpPath)
                && string.Equals(await CalculateMd5OffUiThreadAsync(wbpPath), expectedMd5, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The helper is downloaded to a .tmp file and then moved over wbp.exe, so wbp.exe is
            // replaced only after the download has returned.
            string temporaryPath = wbpPath + ".tmp";
            await DownloadWbpFileAsync(temporaryPath, expectedMd5, timeoutCts.Token);
            File.Move(temporaryPath, wbpPath, true);
            Console.WriteLine("[WBP] Helper updated.");
        }
        catch (Exception ex)
        {
            // Every failure, including the timeout, is only logged.
            Console.WriteLine($"[WBP] Update failed: {ex.Message}");
        }
        finally
        {
            Volatile.Write(ref _wbpUpdateRunning, 0);
        }
    }
    #endregion

    #region update.inf
    private string? ExtractVersionFromZip(string zipPath, string entryName)
    {
        try
        {
            using var zipFile = new ZipFile(zipPath);
            zipFile.Password = UpdateInfPassword;
            foreach (ZipEntry entry in zipFile)
            {
                if (!entry.IsFile || !entry.Name.Equals(entryName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                using var reader = new StreamReader(zipFile.GetInputStream(entry));
                var data = new IniParser.Parser.IniDataParser().Parse(reader.ReadToEnd());
                // The first matching entry decides. The result is null if the entry, the [BOOT]
                // section or the key is missing, or on any error.
                return data["BOOT"]?["Current_Version"]?.Trim();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[update.inf] Could not read {entryName}: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// The game server host, from the server list inside update.inf; empty when none is named.
    /// </summary>
    private string _GAME_SRV_IP_ => ServerStatusService.ReadServerAddress(
        Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory)?.Host ?? string.Empty;

    private bool TryRepairUpdateInfFile(string directory, string version)
    {
        try
        {
            CreateVersionIni(directory, version);
            // The repair counts as successful only if version.ini read back from update.inf names
            // the requested version.
            return PatchUpdateSafeguard.VersionsEqual(ExtractVersionFromZip(Path.Combine(directory, "update.inf"), "version.ini"), version);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[update.inf] Repair failed: {ex.Message}");
            return false;
        }
    }

    private void RestoreMissingUpdateInfEntries(string directory, string version)
    {
        try
        {
            var missing = UpdateInfDefaults.FindMissingEntriesInArchive(Path.Combine(directory, "update.inf"));
            // Nothing is written when no entry is missing or when no version is known to write.
            if (missing.Count == 0 || string.IsNullOrWhiteSpace(version))
            {
                return;
            }

            Console.WriteLine($"[update.inf] Restoring missing entries: {string.Join(", ", missing)}");
            CreateVersionIni(directory, version);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[update.inf] Could not check its entries: {ex.Message}");
        }
    }
    #endregion

    #region Patch install and recovery
    private async Task BlockUnsafePatchStateAsync(string message)
    {
        // These flags keep play refused and auto-update off for the rest of the session.
        _patchSafetyBlocked = true;
        _disableAutoUpdateForSession = true;
        IsGameFilesAvailable = false;
        _playButtonManager.SetState(PlayButtonState.Error, GetLocalizedString("PatchRecoveryFailedButton", "Update failed"), "patch_state_unsafe", source: nameof(BlockUnsafePatchStateAsync));
        await RequestInstallErrorDialogAsync(GetLocalizedString("PatchRecoveryFailedTitle", "Couldn't finish the update"), message);
    }

    private async Task DownloadRecoveryPatchAsync(PendingPatchInfo pendingPatch, PatchFilePaths patchPaths, string expectedMd5)
    {
        _playButtonManager.SetState(PlayButtonState.Downloading, Resources.DownloadingEllipsis, "patch_recovery_download", source: nameof(DownloadRecoveryPatchAsync));
        string directory = Path.GetDirectoryName(patchPaths.DestinationPath) ?? AppContext.BaseDirectory;
        await DownloadSingleFile(patchPaths.FileName, directory, new List<string>(), 0, 0, (_, _) => { }, expectedMd5, true);
        if (File.Exists(patchPaths.TemporaryPath))
        {
            // The file is copied, not moved, so the temporary file remains. CleanupUpdateFiles
            // deletes it later.
            File.Copy(patchPaths.TemporaryPath, patchPaths.DestinationPath, true);
        }
    }

    private async Task<bool> FinalizeRecoveredPatchAsync(string directory, PendingPatchInfo pendingPatch)
    {
        // The pending marker is completed before cleanup and the version reload.
        PatchUpdateSafeguard.CompletePendingPatch(directory, pendingPatch.FileName);
        await CleanupUpdateFiles(new List<string> { pendingPatch.FileName }, directory);
        await LoadGameVersion(forceReload: true);
        NetworkDiagnosticsLogger.Log($"PATCH RECOVERY: {pendingPatch.FileName} reached {pendingPatch.TargetVersion}");
        return true;
    }

    private void LogPatchRecoveryDecision(PendingPatchInfo pendingPatch, string currentVersion, PatchRecoveryEvaluation decision, bool waitingForProcess)
    {
        NetworkDiagnosticsLogger.Log(
            $"PATCH RECOVERY: file={pendingPatch.FileName}; source={pendingPatch.SourceVersion}; target={pendingPatch.TargetVersion}; current={currentVersion ?? "missing"}; " +
            $"decision={decision.Decision}; code={decision.Code}; md5={decision.Md5Status}; attempt={pendingPatch.AttemptCount}; waiting={waitingForProcess}; error={decision.Error}");
    }

    private Process StartUpdateProcess(string directory, string patchFileName, string sourceVersion)
    {
        string patchPath = Path.Combine(directory, patchFileName);
        NetworkDiagnosticsLogger.Log($"PATCH PROCESS START: file={patchFileName}; source={sourceVersion}");
        // On Windows the patch starts through the shell, so a patch that needs elevation can raise
        // the UAC prompt. Elsewhere it is started directly.
        var process = Process.Start(new ProcessStartInfo(patchPath)
        {
            WorkingDirectory = directory,
            UseShellExecute = OperatingSystem.IsWindows()
        });
        // Process.Start can return null without throwing. That case is treated as a failure to
        // start.
        return process ?? throw new InvalidOperationException($"Patch {patchFileName} could not be started.");
    }

    private static bool TryGetProcessRunning(string processName, out bool running)
    {
        // A false return means the lookup failed. running is then false but says nothing, so
        // callers must check the return value first.
        running = false;
        try
        {
            Process[] processes = Process.GetProcessesByName(processName);
            running = processes.Length > 0;
            foreach (Process process in processes)
            {
                process.Dispose();
            }

            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PatchRecovery] Could not check process {processName}: {ex.Message}");
            return false;
        }
    }

    private async Task ShowPatchPackagesMissingAsync(string directory, PendingPatchInfo pendingPatch, string? currentVersion, IReadOnlyList<string> missingPackages)
    {
        _patchSafetyBlocked = true;
        _disableAutoUpdateForSession = true;
        _playButtonManager.SetState(PlayButtonState.Error, GetLocalizedString("PatchRecoveryFailedButton", "Update failed"), "patch_packages_missing", source: nameof(ShowPatchPackagesMissingAsync));
        NetworkDiagnosticsLogger.Log($"PATCH RECOVERY: packages missing for {pendingPatch.FileName} at {currentVersion ?? "missing"}: {string.Join(", ", missingPackages)}");
        await RequestInstallErrorDialogAsync(
            GetLocalizedString("PatchPackagesMissingTitle", "Game files are missing"),
            string.Format(
                GetLocalizedString("PatchPackagesMissingMessageFormat", "The update cannot continue because these game files are missing:\n{0}\n\nPlease repair the game installation."),
                string.Join(Environment.NewLine, missingPackages)));
    }

    private Task ShowPatchChainTooLongAsync(PatchChainValidationResult patchPlan)
    {
        _playButtonManager.SetState(PlayButtonState.Error, Resources.UpdateFailed, "patch_chain_too_long", source: nameof(ShowPatchChainTooLongAsync));
        return RequestInstallErrorDialogAsync(
            Resources.UpdateError,
            string.Format(
                GetLocalizedString("PatchChainTooLongFormat", "Your game needs {0} patches, more than the launcher installs in a row. Please reinstall the game."),
                patchPlan.RequiredPatchCount));
    }

    private Task ShowUnknownLocalVersionAsync(PatchChainValidationResult patchPlan, string currentVersion)
    {
        _playButtonManager.SetState(PlayButtonState.Error, Resources.UpdateFailed, "patch_local_version_unknown", source: nameof(ShowUnknownLocalVersionAsync));
        return RequestInstallErrorDialogAsync(
            Resources.UpdateError,
            string.Format(
                GetLocalizedString("PatchUnknownLocalVersionFormat", "The installed game version {0} is not known to the update server. Please reinstall the game."),
                currentVersion));
    }

    private Task ShowPatchPlanErrorAsync(string message)
    {
        _playButtonManager.SetState(PlayButtonState.Error, Resources.UpdateFailed, "patch_plan_invalid", source: nameof(ShowPatchPlanErrorAsync));
        return RequestInstallErrorDialogAsync(Resources.UpdateError, message);
    }

    /// <summary>
    /// A patch is a Windows program: at least 1024 bytes, starting with "MZ", never an HTML page.
    /// </summary>
    private async Task ValidateUpdateFile(string file, string destinationFile)
    {
        // The test switch skips every check below.
        if (TestDisableExeValidation)
        {
            return;
        }

        var info = new FileInfo(destinationFile);
        if (!info.Exists || info.Length < 1024)
        {
            throw new InvalidDataException($"Patch {file} is missing or too small.");
        }

        // The HTML check comes before the header check, so an error page gets its own message.
        // Files under 1024 bytes never reach it.
        if (await IsHtmlContentAsync(destinationFile))
        {
            throw new InvalidDataException($"Patch {file} is an HTML page, not a patch.");
        }

        byte[] header = new byte[2];
        await using (var stream = File.OpenRead(destinationFile))
        {
            // Reading two bytes cannot hit the end, because the file is at least 1024 bytes long.
            await stream.ReadExactlyAsync(header);
        }

        if (header[0] != (byte)'M' || header[1] != (byte)'Z')
        {
            throw new InvalidDataException($"Patch {file} is not a Windows program.");
        }
    }

    private async Task ExecuteUpdateProcess(string file, string destinationFile, string directory, string expectedMd5)
    {
        var (actualMd5, md5Error) = await TryCalculateInstallerMd5Async(destinationFile);
        if (actualMd5 == null)
        {
            // A hash that cannot be computed stops the install even when the MD5 check is
            // disabled. The switch below skips only the comparison.
            throw new InstallationFailureException(GetInstallationFailureKind(md5Error!), BuildInstallationProcessErrorMessage(md5Error!), md5Error);
        }

        if (!TestDisableMd5Check && !string.Equals(actualMd5, expectedMd5, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Patch {file} failed its MD5 check (expected {expectedMd5}, got {actualMd5}).");
        }

        ValidatePatchSourceVersion(file, directory);
        PatchUpdateSafeguard.TryGetPatchSourceVersion(file, out var sourceVersion);
        // The marker is written just before the patch starts. If the launcher stops mid-patch, the
        // next launch finds it and recovers.
        PatchUpdateSafeguard.BeginPendingPatch(directory, file, expectedMd5);

        Process process;
        try
        {
            process = StartUpdateProcess(directory, file, sourceVersion);
        }
        catch (Exception ex)
        {
            // A patch that never started must not leave a marker that would trigger recovery.
            PatchUpdateSafeguard.CancelPendingPatchBeforeStart(directory, file);
            var startFailureKind = ex is System.ComponentModel.Win32Exception win32
                ? GetInstallationFailureKind(win32.NativeErrorCode)
                : GetInstallationFailureKind(ex);
            throw new InstallationFailureException(startFailureKind, BuildInstallationProcessErrorMessage(ex), ex);
        }

        using (process)
        {
            string? prompt = await WaitForPatchProcessAsync(process);
            // ExitCode is read only after the wait. Diagnostics are recorded for success and
            // failure alike.
            int exitCode = process.ExitCode;
            var diagnostics = new UpdateOperationDiagnostics("patch_install")
            {
                FileName = file,
                ExpectedMd5 = expectedMd5,
                ActualMd5 = actualMd5,
                SourceVersion = sourceVersion,
                TargetVersion = _activeUpdateTargetVersion?.ToString(),
                ExitCode = exitCode,
                PatcherPrompt = prompt,
                Outcome = exitCode == 0 ? "success" : "failed",
                FailureStage = exitCode == 0 ? "none" : "patch_process_exit"
            };
            RecordPatchAttempt(diagnostics, 1, exitCode, directory, file);
            if (exitCode == 0)
            {
                return;
            }

            var failureKind = GetInstallationFailureKind(exitCode);
            EnrichPatchInstallationDiagnostics(diagnostics, failureKind, destinationFile);
            // The failure is remembered before throwing, so a retry context built afterwards
            // carries this diagnostic.
            RememberUpdateDiagnostic(diagnostics);
            throw new InstallationFailureException(failureKind, GetInstallationErrorMessage(exitCode));
        }
    }

    private Task CleanupUpdateFiles(List<string> files, string directory)
    {
        foreach (string file in files)
        {
            PatchFilePaths paths = PatchUpdateSafeguard.ResolvePatchFilePaths(directory, file);
            // Each file leaves up to three paths: the patch, its temporary download and the resume
            // data. A file that cannot be deleted is logged and skipped.
            foreach (string path in new[] { paths.DestinationPath, paths.TemporaryPath, paths.TemporaryPath + ".resume" })
            {
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[CleanupUpdateFiles] Could not delete {path}: {ex.Message}");
                }
            }
        }

        // The work is synchronous, so the returned task is always complete.
        return Task.CompletedTask;
    }

    private async Task FinalizeInstallation(string directory)
    {
        // The version is reloaded first, so the Ready state and the log show the patched version.
        await LoadGameVersion(forceReload: true);
        ClearUpdateRetryContext();
        _activeUpdateTargetVersion = null;
        _playButtonManager.SetState(PlayButtonState.Ready, null, "patch_install_complete", source: nameof(FinalizeInstallation));
        Console.WriteLine($"[FinalizeInstallation] Update finished in {directory}; version {GameVersion}");
    }

    private async Task HandleInstallationError(Exception ex)
    {
        _updateErrorOccurred = true;
        await HandleUpdateFileError(GetInstallationFailureKind(ex).ToString(), ex);
    }

    private bool ShouldOfferRunAsAdministratorForInstallation(Exception ex)
    {
        // Running as administrator is offered only on Windows and only for access denied or a
        // cancelled UAC prompt.
        return OperatingSystem.IsWindows() && GetInstallationFailureKind(ex) is InstallationFailureKind.AccessDenied or InstallationFailureKind.UacCancelled;
    }

    private static string? GetGameFolderAccessRepairPath(InstallationFailureKind failureKind)
    {
        // Only access denied yields a folder to repair: the launcher's own directory.
        return failureKind == InstallationFailureKind.AccessDenied
            ? Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory
            : null;
    }

    private static string? GetPatchLogHelpText(string? patchLogPhase)
    {
        // A phase with no help reason gets no text. Otherwise the help uses the retry wording.
        return PatchSupportCode.ReasonForPatchLogHelp(patchLogPhase) switch
        {
            null => null,
            var reason => GetPatchRecoveryUserMessage(reason.Value, true, null)
        };
    }

    private static string GetPatchRecoveryUserMessage(PatchSupportReason reason, bool canOfferUserRetry, string? lockedPackageFileName)
    {
        if (reason == PatchSupportReason.FileInUse)
        {
            return string.Format(
                GetLocalizedString("PatchRecoveryFileInUseFormat", "The game file {0} is in use by another program. Close the game and any program using it, then try again."),
                lockedPackageFileName ?? "?");
        }

        if (reason == PatchSupportReason.SecuritySoftware)
        {
            return GetSecuritySoftwareBlockedUserMessage();
        }

        return canOfferUserRetry
            ? GetLocalizedString("PatchRecoveryRetryUserMessage", "The update could not finish. Click Retry to try again.")
            : GetLocalizedString("PatchRecoveryManualUserMessage", "The update could not finish. Please download the manual patches and install them.");
    }
    #endregion

    private sealed partial class InstallRegistrationContext
    {
        private readonly bool isRuntimeGameDirectory;
        private readonly string installPath;
        private readonly bool isDevelopmentClient;
        private readonly GameInstallLocationService? locationService;
        private readonly string gameVersion;

        internal InstallRegistrationContext(
            bool isRuntimeGameDirectory,
            string installPath,
            bool isDevelopmentClient,
            GameInstallLocationService? locationService,
            string gameVersion)
        {
            this.isRuntimeGameDirectory = isRuntimeGameDirectory;
            this.installPath = installPath;
            this.isDevelopmentClient = isDevelopmentClient;
            this.locationService = locationService;
            this.gameVersion = gameVersion;
        }
    }
}
