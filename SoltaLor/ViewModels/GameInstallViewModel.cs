using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using SoltaLor.Services;

namespace SoltaLor.ViewModels;

/// <summary>
/// State of the install screen: the target folder and shortcut choices, the idle or progress
/// panel, the footer actions and the rotating tips. An install into the launcher's own folder runs
/// here through GameInstallService; another folder is handed to a launcher copied there.
/// </summary>
public sealed class GameInstallViewModel : ViewModelBase
{
    private readonly MainViewModel _mainViewModel;
    private readonly GameInstallService _installService;
    private readonly InstallTip[] _tips;
    private CancellationTokenSource? _installCancellation;
    private string _targetPath = string.Empty;
    private RequestedInstallPathSource _requestedPathSource;
    private GameInstallationState _installationState;
    private bool _isInstalling;
    private bool _createDesktopShortcut = true;
    private bool _createStartMenuShortcut = true;
    /// <summary>
    /// Empty until a handoff request supplies it.
    /// </summary>
    private string _gameLanguageCode = string.Empty;
    private bool _deleteInterfaceSettings;
    private string _errorMessage = string.Empty;
    private string _progressHeadline = string.Empty;
    private double _progressValue;
    private long _progressTotalBytes;
    private long _progressCompletedBytes;
    private long _bytesPerSecond;
    private long _etaSeconds;
    private GameInstallStage _progressStage;
    private string _currentFile = string.Empty;
    /// <summary>
    /// Indexes both _tips and TipIndicators, which always have the same length.
    /// </summary>
    private int _tipIndex;

    public GameInstallViewModel(
        MainViewModel mainViewModel,
        GameInstallService installService,
        GameInstallationState installationState)
    {
        _mainViewModel = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
        _installService = installService ?? throw new ArgumentNullException(nameof(installService));
        _installationState = installationState;
        _tips =
        [
            new("fa-solid fa-download", "GameInstallTipResumeHeader", "Pause any time", "GameInstallTipResumeMessage", "If the download stops, the launcher continues where it left off the next time it starts."),
            new("fa-solid fa-folder-open", "GameInstallTipFolderHeader", "Your own folder", "GameInstallTipFolderMessage", "Install the game into an empty folder of its own, not into Program Files or a system folder."),
            new("fa-solid fa-puzzle-piece", "GameInstallTipAddonsHeader", "Addons", "GameInstallTipAddonsMessage", "After the installation, the Addons page installs and updates interface addons for you."),
            new("fa-brands fa-discord", "GameInstallTipCommunityHeader", "Join the community", "GameInstallTipCommunityMessage", "Meet other players and get help on our Discord server.",
                "GameInstallTipCommunityAction", "Open Discord", "https://launcher-portal.example/go.php?to=discord&src=launcher"),
        ];
        // One indicator per tip, so the indices in ShowTip line up.
        foreach (InstallTip _ in _tips)
        {
            TipIndicators.Add(new InstallTipIndicator());
        }

        // Assumes at least one tip; the first one is shown initially.
        TipIndicators[0].IsCurrent = true;
        // The task is discarded; exceptions from the install itself are caught inside
        // StartInstallAsync and turned into a failed result.
        StartInstallCommand = new RelayCommand(_ => _ = StartInstallAsync(), _ => CanStartInstall);
        // Retry always resumes the existing attempt rather than redetecting the folder state.
        RetryInstallCommand = new RelayCommand(_ => _ = StartInstallAsync(GameInstallHandoffAction.Continue), _ => CanRetry);
        ReinstallCommand = new RelayCommand(_ => _ = StartInstallAsync(GameInstallHandoffAction.Reinstall), _ => ShowReinstallAction);
        CancelInstallCommand = new RelayCommand(_ => CancelInstall(), _ => ShowCancelInstallAction);
        TipActionCommand = new RelayCommand(_ => ExternalLinkService.TryOpenAllowedHttpUrl(CurrentTip.ActionUrl), _ => HasTipAction);
    }

    public RelayCommand StartInstallCommand { get; }
    public RelayCommand RetryInstallCommand { get; }
    public RelayCommand ReinstallCommand { get; }
    public RelayCommand CancelInstallCommand { get; }
    public RelayCommand TipActionCommand { get; }
    public ObservableCollection<InstallTipIndicator> TipIndicators { get; } = new();

    public string TargetPath
    {
        get => _targetPath;
        set
        {
            // The source is set first, so listeners of the TargetPath change read the new one.
            if (string.Equals(_targetPath, value ?? string.Empty, StringComparison.Ordinal))
            {
                return;
            }

            // Any write through this setter marks the path as chosen manually, including writes
            // from SetManualTargetPath.
            _requestedPathSource = RequestedInstallPathSource.Manual;
            SetProperty(ref _targetPath, value ?? string.Empty);
            RaiseStateChanged();
        }
    }

    public RequestedInstallPathSource RequestedPathSource => _requestedPathSource;

    public GameInstallationState InstallationState => _installationState;

    public bool IsInstalling
    {
        get => _isInstalling;
        private set
        {
            if (SetProperty(ref _isInstalling, value))
            {
                RaiseStateChanged();
            }
        }
    }

    public bool CreateDesktopShortcut
    {
        get => _createDesktopShortcut;
        set => SetProperty(ref _createDesktopShortcut, value);
    }

    public bool CreateStartMenuShortcut
    {
        get => _createStartMenuShortcut;
        set => SetProperty(ref _createStartMenuShortcut, value);
    }

    public string TitleText => _installationState is GameInstallationState.RepairNeeded or GameInstallationState.InstallCanceled
        ? Text("GameInstallRepairTitle", "Continue the installation")
        : Text("GameInstallTitle", "Install Chronicles of Arcadia");
    public string TargetPathLabel => Text("GameInstallTargetPathLabel", "Installation folder");
    public string ChooseAnotherFolderText => Text("GameInstallChooseAnotherFolder", "Choose another folder");
    public string DesktopShortcutLabel => Text("GameInstallDesktopShortcut", "Desktop shortcut");
    public string StartMenuShortcutLabel => Text("GameInstallStartMenuShortcut", "Start menu shortcut");
    public bool CanEditTargetPath => !IsInstalling;
    public bool IsTargetPathReadOnly => IsInstalling;
    public bool CanChangeTargetPath => !IsInstalling;
    public bool CanEditShortcutOptions => !IsInstalling;

    /// <summary>
    /// The log path is looked up again on every read.
    /// </summary>
    public string LocalLogPathHint => string.Format(
        Text("GameInstallLocalLogPathHintFormat", "Installation log: {0}"),
        new InstallLogClient().GetLocalLogPath());
    public bool IsLocalLogPathHintVisible => _installService.DefaultLogMode == InstallLogMode.Local;

    public bool IsProgressSectionVisible => IsInstalling;

    public string IdleStateIcon => _installationState switch
    {
        GameInstallationState.RepairNeeded => "fa-solid fa-screwdriver-wrench",
        GameInstallationState.InstallCanceled => "fa-solid fa-pause",
        GameInstallationState.InstallFailed => "fa-solid fa-triangle-exclamation",
        GameInstallationState.Installed => "fa-solid fa-circle-check",
        _ => "fa-solid fa-download"
    };

    public string IdleStateHeadline => _installationState switch
    {
        GameInstallationState.RepairNeeded => Text("GameInstallIncomplete", "Installation is incomplete"),
        GameInstallationState.InstallCanceled => Text("GameInstallCanceledTitle", "Installation stopped"),
        GameInstallationState.InstallFailed => Text("GameInstallSidebarFailed", "Installation failed"),
        GameInstallationState.Installed => Text("GameInstallInstalledHeadline", "Game installed"),
        _ => Text("GameInstallReadyHeadline", "Ready to install")
    };

    public bool HasIdleStateHeadline => !string.IsNullOrWhiteSpace(IdleStateHeadline);

    public string IdleStateMessage => _installationState switch
    {
        GameInstallationState.RepairNeeded or GameInstallationState.InstallCanceled =>
            Text("GameInstallContinueMessage", "The installation continues where it stopped; files already downloaded are kept."),
        GameInstallationState.InstallFailed when HasError => ErrorMessage,
        GameInstallationState.Installed => Text("GameInstallInstalledMessage", "The game is installed in this folder."),
        _ => Text("GameInstallReadyMessage", "The game files are downloaded and installed into the folder above.")
    };

    public string ProgressHeadline => _progressHeadline;
    public bool IsProgressMetricsVisible => _progressTotalBytes > 0;
    public double ProgressValue => _progressValue;
    public string ProgressText => $"{_progressValue:0}%";
    public string ProgressDetailsText => $"{FormatBytes(_progressCompletedBytes)} / {FormatBytes(_progressTotalBytes)}";
    public string SpeedDisplayText => _bytesPerSecond > 0 ? FormatBytes(_bytesPerSecond) + "/s" : "-";
    public string CurrentFile => _currentFile;
    public bool HasCurrentFile => !string.IsNullOrWhiteSpace(_currentFile);
    public string EtaLabelText => Text("GameInstallEtaLabel", "Time left:");
    public string EtaValueText => FormatDuration(_etaSeconds);
    public bool HasEtaText => _etaSeconds > 0;
    public string EtaPausedNoteText => Text("GameInstallEtaWaiting", "Waiting for the download server...");
    /// <summary>
    /// The waiting note shows only while downloading with neither a speed nor an ETA yet.
    /// </summary>
    public bool HasEtaStatusText => _progressStage == GameInstallStage.Downloading && _bytesPerSecond <= 0 && _etaSeconds <= 0;

    public string ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            // Null is stored as empty, so HasError and the equality check never see null.
            if (SetProperty(ref _errorMessage, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(HasError));
                OnPropertyChanged(nameof(IdleStateMessage));
                OnPropertyChanged(nameof(ShouldRotatePromotionalContent));
            }
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(_errorMessage);

    public string CancelButtonText => Text("GameInstallCancelButton", "Stop installation");
    public bool ShowCancelInstallAction => IsInstalling && _installCancellation != null;
    public string RetryButtonText => Text("GameInstallRetryButton", "Try again");
    public bool CanRetry => !IsInstalling && _installationState == GameInstallationState.InstallFailed;
    public string StartButtonText => _installationState is GameInstallationState.RepairNeeded or GameInstallationState.InstallCanceled
        ? Text("GameInstallSidebarContinue", "Continue installation")
        : Text("GameInstallStartButton", "Install");
    /// <summary>
    /// Start is excluded while Retry applies, so only one of the two is enabled; an Installed state
    /// leaves only Reinstall.
    /// </summary>
    public bool CanStartInstall => !IsInstalling && !CanRetry && _installationState != GameInstallationState.Installed;
    public string ReinstallButtonText => Text("GameInstallReinstallButton", "Reinstall");
    /// <summary>
    /// The "is" pattern binds before &amp;&amp;, so this reads as "not installing, and status is
    /// one of the two". The status is detected again on every read.
    /// </summary>
    public bool ShowReinstallAction => !IsInstalling && GetTargetStatus() is GameInstallLocationStatus.Installed or GameInstallLocationStatus.InstalledMissingLauncher;

    public string TipIconValue => CurrentTip.Icon;
    public string TipHeaderText => Text(CurrentTip.HeaderKey, CurrentTip.Header);
    public string TipMessage => Text(CurrentTip.MessageKey, CurrentTip.Message);
    public string TipActionText => CurrentTip.ActionKey == null ? string.Empty : Text(CurrentTip.ActionKey, CurrentTip.Action!);
    public bool HasTipAction => !string.IsNullOrWhiteSpace(CurrentTip.ActionUrl);

    /// <summary>
    /// The art and tips stop rotating while an error is shown, so the player can read it.
    /// </summary>
    public bool ShouldRotatePromotionalContent => !HasError;

    private InstallTip CurrentTip => _tips[_tipIndex];

    public void SetResolvedTargetPath(string targetPath, RequestedInstallPathSource source)
    {
        if (IsInstalling || string.IsNullOrWhiteSpace(targetPath))
        {
            return;
        }

        // The same path with a different source still goes through, so the source is updated.
        if (string.Equals(_targetPath, targetPath, StringComparison.Ordinal) && _requestedPathSource == source)
        {
            return;
        }

        _requestedPathSource = source;
        // The backing field is written directly, because the TargetPath setter would overwrite the
        // source with Manual.
        SetProperty(ref _targetPath, targetPath, nameof(TargetPath));
        RaiseStateChanged();
    }

    public void SetManualTargetPath(string targetPath)
    {
        if (!IsInstalling && !string.IsNullOrWhiteSpace(targetPath))
        {
            TargetPath = targetPath;
            ErrorMessage = string.Empty;
        }
    }

    public string? GetBrowseStartPath()
    {
        string? path = TargetPath;
        // The picker starts in the nearest folder that exists, e.g. the parent of a folder the
        // installer has not created yet.
        while (!string.IsNullOrWhiteSpace(path) && !Directory.Exists(path))
        {
            // GetDirectoryName returns null above the root, which ends the loop. For example, if
            // only C:\Games exists, C:\Games\New\Game resolves to C:\Games.
            path = Path.GetDirectoryName(path);
        }

        return string.IsNullOrWhiteSpace(path) ? null : path;
    }

    public Task HandleInstallFolderSelectionFailureAsync(Exception exception)
    {
        ErrorMessage = Text("GameInstallFolderSelectionFailed", "The selected folder could not be used. Choose another folder.");
        return _installService.LogUnexpectedUiFailureAsync("ChooseInstallFolder", TargetPath, exception);
    }

    public void UpdateInstallationState(GameInstallationState installationState)
    {
        // While an install runs, its own result decides the state; an unchanged value raises
        // nothing.
        if (IsInstalling || _installationState == installationState)
        {
            return;
        }

        _installationState = installationState;
        OnPropertyChanged(nameof(InstallationState));
        RaiseStateChanged();
    }

    public void ApplyHandoffRequest(GameInstallHandoffRequest request)
    {
        if (request == null)
        {
            return;
        }

        // SetResolvedTargetPath ignores a blank path, but the shortcut, language and interface
        // options below are still applied.
        SetResolvedTargetPath(request.TargetPath, request.RequestedPathSource);
        CreateDesktopShortcut = request.CreateDesktopShortcut;
        CreateStartMenuShortcut = request.CreateStartMenuShortcut;
        _gameLanguageCode = request.GameLanguageCode;
        _deleteInterfaceSettings = request.DeleteInterfaceSettings;
    }

    public void AdvanceTip()
    {
        // Wraps around: with 4 tips, 3 goes to 0.
        ShowTip((_tipIndex + 1) % _tips.Length);
    }

    public void ShowPreviousTip()
    {
        // Adding the length before subtracting keeps the index non-negative: with 4 tips, 0 goes
        // to (0 + 4 - 1) % 4 = 3.
        ShowTip((_tipIndex + _tips.Length - 1) % _tips.Length);
    }

    /// <summary>
    /// Brings an install that is already running forward instead of starting a second one: this
    /// window's own install, or a launcher running from the target folder.
    /// </summary>
    public Task<bool> TryBringRunningInstallationForwardAsync()
    {
        if (IsInstalling)
        {
            _mainViewModel.ShowGameInstallPanel(userInitiated: true);
            return Task.FromResult(true);
        }

        // The current launcher folder is skipped, since an install there runs in this window.
        if (!string.IsNullOrWhiteSpace(TargetPath)
            && !_installService.LocationService.IsCurrentLauncherDirectory(TargetPath)
            && InstallRuntimeGuard.IsOtherProcessRunningFromPath(Path.Combine(TargetPath, "Launcher.exe")))
        {
            ErrorMessage = Text("GameInstallLauncherRunning", "Close the other launcher instance in this folder before continuing installation.");
            // True means the request was handled: the error is shown and no install starts.
            return Task.FromResult(true);
        }

        return Task.FromResult(false);
    }

    public async Task StartInstallAsync(GameInstallHandoffAction action = GameInstallHandoffAction.None, bool allowInterruptedResume = false)
    {
        if (IsInstalling)
        {
            return;
        }

        // A canceled install stays stopped until the player starts it again, unless the caller
        // resumes an interrupted one on purpose.
        if (!allowInterruptedResume && action == GameInstallHandoffAction.None
            && _installationState == GameInstallationState.InstallCanceled)
        {
            action = GameInstallHandoffAction.Continue;
        }

        // Captured once, so every later step uses the same path.
        string targetPath = TargetPath;
        if (action == GameInstallHandoffAction.None)
        {
            // Installed folders are opened rather than reinstalled; partial or stopped ones
            // continue; anything else is a fresh install.
            action = GetTargetStatus() switch
            {
                GameInstallLocationStatus.Installed or GameInstallLocationStatus.InstalledMissingLauncher => GameInstallHandoffAction.OpenExisting,
                GameInstallLocationStatus.RepairNeeded or GameInstallLocationStatus.InstallCanceled => GameInstallHandoffAction.Continue,
                _ => GameInstallHandoffAction.Install
            };
        }

        ErrorMessage = string.Empty;
        // The source is created before IsInstalling is set, so ShowCancelInstallAction is already
        // true when the IsInstalling setter raises the state change.
        _installCancellation = new CancellationTokenSource();
        ResetProgress(Text("PreparingInstallation", "Preparing installation..."));
        IsInstalling = true;
        _mainViewModel.OnGameInstallStarted(this);
        GameInstallResult result;
        try
        {
            // ConfigureAwait(true) resumes on the calling context, where the property updates
            // below run.
            result = _installService.LocationService.IsCurrentLauncherDirectory(targetPath)
                ? await InstallHereAsync(targetPath, action).ConfigureAwait(true)
                : await HandOffAsync(targetPath, action).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            await _installService.LogUnexpectedUiFailureAsync("StartInstallAsync", targetPath, ex).ConfigureAwait(true);
            result = GameInstallResult.Failed(targetPath, ex.Message);
        }
        finally
        {
            // The source is cleared before IsInstalling goes false, so the state change it raises
            // hides the cancel action.
            _installCancellation?.Dispose();
            _installCancellation = null;
            IsInstalling = false;
        }

        if (!result.Success)
        {
            // A cancel is not shown as an error, so the idle panel falls back to the continue
            // message.
            ErrorMessage = result.State == GameInstallationState.InstallCanceled ? string.Empty : result.Error;
            // This must run after IsInstalling is false, because UpdateInstallationState ignores
            // calls while an install is running.
            UpdateInstallationState(result.State);
        }

        await _mainViewModel.HandleGameInstallResultAsync(result).ConfigureAwait(true);
    }

    /// <summary>
    /// Records an existing installation as installed and creates the shortcuts the player asked
    /// for; a failed save is the error, missing shortcuts are not.
    /// </summary>
    public static async Task<GameInstallHandoffResult> PersistExistingInstallationStateWithShortcutsAsync(
        GameInstallLocationService locationService,
        string installPath,
        string launcherPath,
        bool createDesktopShortcut,
        bool createStartMenuShortcut,
        Func<string, bool, bool, Task<bool>> createShortcutsAsync)
    {
        try
        {
            // If saving throws, no shortcuts are created and the message carries the exception
            // text.
            locationService.SaveSuccessfulInstall(installPath, launcherPath);
        }
        catch (Exception ex)
        {
            return GameInstallHandoffResult.Failed(
                Text("GameInstallExistingSaveFailed", "The existing installation could not be recorded. Check access to the game folder and try again.")
                + " " + ex.Message);
        }

        // A null delegate, or no shortcut chosen, skips creation; the delegate's bool result is
        // not checked.
        if (createShortcutsAsync != null && (createDesktopShortcut || createStartMenuShortcut))
        {
            await createShortcutsAsync(installPath, createDesktopShortcut, createStartMenuShortcut).ConfigureAwait(false);
        }

        return GameInstallHandoffResult.Started(launcherPath);
    }

    private async Task<GameInstallResult> InstallHereAsync(string targetPath, GameInstallHandoffAction action)
    {
        if (action == GameInstallHandoffAction.OpenExisting)
        {
            // ProcessPath can be null, so the launcher in the target folder is used instead.
            string launcherPath = Environment.ProcessPath ?? Path.Combine(targetPath, "Launcher.exe");
            GameInstallHandoffResult opened = await PersistExistingInstallationStateWithShortcutsAsync(
                _installService.LocationService,
                targetPath,
                launcherPath,
                CreateDesktopShortcut,
                CreateStartMenuShortcut,
                (path, desktop, startMenu) => _installService.CreateShortcutsBestEffortAsync(path, desktop, startMenu, _installService.DefaultLogMode, "Launcher")).ConfigureAwait(true);
            return opened.Success
                ? GameInstallResult.Completed(targetPath, opened.LauncherPath, false)
                : GameInstallResult.Failed(targetPath, opened.Error);
        }

        var options = new GameInstallOptions(
            targetPath,
            _gameLanguageCode,
            CreateDesktopShortcut,
            CreateStartMenuShortcut,
            startInstalledLauncher: false,
            installLogMode: _installService.DefaultLogMode,
            requestedPathSource: _requestedPathSource,
            action: action,
            deleteInterfaceSettings: _deleteInterfaceSettings);
        // Progress captures the current synchronization context here, on the calling thread, so
        // OnInstallProgress reports back there even though the install runs inside Task.Run.
        var progress = new Progress<GameInstallProgress>(OnInstallProgress);
        // The token is non-null because StartInstallAsync creates the source before calling this
        // and clears it only afterwards.
        return await Task.Run(() => _installService.InstallAsync(options, progress, _installCancellation!.Token)).ConfigureAwait(true);
    }

    /// <summary>
    /// Another folder is installed by a launcher copied there: it gets the request, starts, and
    /// this launcher closes once it has taken over.
    /// </summary>
    private async Task<GameInstallResult> HandOffAsync(string targetPath, GameInstallHandoffAction action)
    {
        LanguageSettingsSnapshot? languages = App.PeekEffectiveLanguageSettings();
        var request = new GameInstallHandoffRequest
        {
            TargetPath = targetPath,
            GameLanguageCode = string.IsNullOrWhiteSpace(_gameLanguageCode) ? languages?.GameLanguageCode ?? "eneu" : _gameLanguageCode,
            LauncherLanguageCode = languages?.LauncherLanguageCode ?? string.Empty,
            LanguagesChosenByPlayer = App.LanguagesChosenByPlayer,
            CreateDesktopShortcut = CreateDesktopShortcut,
            CreateStartMenuShortcut = CreateStartMenuShortcut,
            Action = action,
            DeleteInterfaceSettings = _deleteInterfaceSettings,
            RequestedPathSource = _requestedPathSource,
            WindowPlacement = _mainViewModel.CaptureWindowPlacementForHandoff(),
        };
        GameInstallHandoffResult handoff = await _installService.LocationService.StartHandoffAsync(
            request,
            _installCancellation!.Token,
            () => Dispatcher.UIThread.Post(_mainViewModel.OnInstalledLauncherStarting)).ConfigureAwait(true);
        return handoff.Success
            ? GameInstallResult.Completed(targetPath, handoff.LauncherPath, true)
            : GameInstallResult.Failed(targetPath, handoff.Error);
    }

    private void CancelInstall()
    {
        _installCancellation?.Cancel();
        // Cancel only signals; the action stays visible until the install returns and the finally
        // block clears the source.
        OnPropertyChanged(nameof(ShowCancelInstallAction));
    }

    private void OnInstallProgress(GameInstallProgress progress)
    {
        _progressStage = progress.Stage;
        _progressHeadline = progress.Message;
        _progressTotalBytes = progress.TotalBytes;
        // The clamped count is used, so the byte details cannot exceed the total.
        _progressCompletedBytes = progress.ClampedBytesCompleted;
        _progressValue = progress.PhasePercent;
        _bytesPerSecond = progress.BytesPerSecond;
        _etaSeconds = progress.EstimatedSecondsRemaining;
        _currentFile = progress.FileName;
        RaiseProgressChanged();
        _mainViewModel.OnGameInstallProgress(progress, _progressValue);
    }

    private void ResetProgress(string headline)
    {
        _progressStage = GameInstallStage.Preparing;
        _progressHeadline = headline;
        _progressTotalBytes = 0;
        _progressCompletedBytes = 0;
        _progressValue = 0;
        _bytesPerSecond = 0;
        _etaSeconds = 0;
        _currentFile = string.Empty;
        RaiseProgressChanged();
    }

    private GameInstallLocationStatus GetTargetStatus()
    {
        try
        {
            return _installService.LocationService.DetectPathState(TargetPath);
        }
        catch (Exception)
        {
            // Any detection failure counts as not installed, so Start falls through to a fresh
            // install.
            return GameInstallLocationStatus.NotInstalled;
        }
    }

    private void ShowTip(int index)
    {
        // The old indicator is cleared before the index moves, so exactly one indicator is
        // current.
        TipIndicators[_tipIndex].IsCurrent = false;
        _tipIndex = index;
        TipIndicators[_tipIndex].IsCurrent = true;
        OnPropertyChanged(nameof(TipIconValue));
        OnPropertyChanged(nameof(TipHeaderText));
        OnPropertyChanged(nameof(TipMessage));
        OnPropertyChanged(nameof(TipActionText));
        OnPropertyChanged(nameof(HasTipAction));
        TipActionCommand.RaiseCanExecuteChanged();
    }

    private void RaiseProgressChanged()
    {
        foreach (string name in new[]
                 {
                     nameof(ProgressHeadline), nameof(IsProgressMetricsVisible), nameof(ProgressValue), nameof(ProgressText),
                     nameof(ProgressDetailsText), nameof(SpeedDisplayText), nameof(CurrentFile), nameof(HasCurrentFile),
                     nameof(EtaValueText), nameof(HasEtaText), nameof(HasEtaStatusText),
                 })
        {
            OnPropertyChanged(name);
        }
    }

    private void RaiseStateChanged()
    {
        foreach (string name in new[]
                 {
                     nameof(TitleText), nameof(CanEditTargetPath), nameof(IsTargetPathReadOnly), nameof(CanChangeTargetPath),
                     nameof(CanEditShortcutOptions), nameof(IsProgressSectionVisible), nameof(IdleStateIcon), nameof(IdleStateHeadline),
                     nameof(HasIdleStateHeadline), nameof(IdleStateMessage), nameof(ShowCancelInstallAction), nameof(CanRetry),
                     nameof(StartButtonText), nameof(CanStartInstall), nameof(ShowReinstallAction),
                 })
        {
            OnPropertyChanged(name);
        }

        StartInstallCommand.RaiseCanExecuteChanged();
        RetryInstallCommand.RaiseCanExecuteChanged();
        ReinstallCommand.RaiseCanExecuteChanged();
        CancelInstallCommand.RaiseCanExecuteChanged();
    }

    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = Math.Max(0, bytes);
        int unit = 0;
        // Divides until below 1024 or TB is reached: 1536 bytes shows "1.5 KB".
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        return $"{value:0.#} {units[unit]}";
    }

    private static string FormatDuration(long seconds)
    {
        // Negative seconds count as zero. 3725 s shows "1 h 2 min", and 75 s shows "1 min 15 s".
        TimeSpan duration = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return duration.TotalHours >= 1
            ? $"{(int)duration.TotalHours} h {duration.Minutes} min"
            : duration.TotalMinutes >= 1
                ? $"{duration.Minutes} min {duration.Seconds} s"
                : $"{duration.Seconds} s";
    }

    private static string Text(string key, string fallback)
    {
        // A missing key falls back to the built-in English text.
        return SoltaLor.Assets.Resources.Resources.ResourceManager.GetString(key, SoltaLor.Assets.Resources.Resources.Culture)
            ?? fallback;
    }

    private sealed record InstallTip(
        string Icon,
        string HeaderKey,
        string Header,
        string MessageKey,
        string Message,
        string? ActionKey = null,
        string? Action = null,
        string? ActionUrl = null);
}
