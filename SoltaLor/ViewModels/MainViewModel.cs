/*
 * Holds the launcher's main window state: window size, game version text, server status, and which
 * content view is shown. Settings and language open as modal views over a saved previous view,
 * backed by a short stack of earlier view types. Setting CurrentView disposes the outgoing view
 * and its data context unless that view is the saved modal-return view or the context is shared,
 * then updates menu selection and the sidebar play button. Static request methods forward dialog
 * requests to whichever handler subscribed, running them on the Avalonia UI thread. It also checks
 * an optional texture file by comparing its local CRC32 with a checksum fetched from download
 * mirrors, and downloads and replaces the file when they differ.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AlteRio.Downloads;
using SoltaLor.Services;
using SoltaLor.Views;
using CheckBox = Avalonia.Controls.CheckBox;
using Avalonia.Threading;

namespace SoltaLor.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Buffer size in bytes for the FileStream opened by CalculateFileChecksumAsync when
        /// hashing a file.
        /// </summary>
        private const int BufferSize = 81920;
        private const int DefaultRetryCooldownSeconds = 30;
        private const int ApplicationControlBlockedErrorCode = 4551;
        private const int ApplicationControlBlockedHResult = unchecked((int)0x800711C7);
        private const int AccessDisabledByPolicyHResult = unchecked((int)0x800704EC);
        private const int InvalidImageHashHResult = unchecked((int)0x80070241);
        /// <summary>
        /// The L suffix keeps these products in long arithmetic, because 2 * 1024 * 1024 * 1024 in
        /// int arithmetic would overflow; 512L * 1024 * 1024 here evaluates to 536,870,912 bytes.
        /// </summary>
        private const long PatchDiskSpaceMarginBytes = 512L * 1024 * 1024;
        private const long PatcherTempMinimumFreeBytes = 1024L * 1024 * 1024;
        private const long DefaultLargestPackageBytes = 2L * 1024 * 1024 * 1024;
        private const long MaxAddonRequestArchiveBytes = 200L * 1024 * 1024;
        private const string ApiKeyValue = "YOUR_LAUNCHER_API_KEY";
        private const string AddonDataUploadUrl = "https://launcher.gamehost.example/upload_addon_data.php";
        private const string UploadAddonsUrl = "https://launcher.gamehost.example/upload_addons.php";
        private const string CompleteEmptyAddonsUrl = "https://launcher.gamehost.example/complete_empty_addons.php";
        private const string ManualPatchDownloadUrl = "https://portal.example/manual-patches";

        private double _windowWidth;
        private double _windowHeight;
        private double _lastGameInstallProgressPercent;
        /// <summary>
        /// Starts as Gray until a status is assigned; the setter raises a change notification only
        /// when the string actually differs.
        /// </summary>
        private string _serverStatusColor = "Gray";
        private string _gameVersion = string.Empty;
        /// <summary>
        /// Version text with any label before a colon and every ".en" removed; the GameVersion
        /// setter fills it and GetCleanVersion reads it.
        /// </summary>
        private string _rawGameVersion = string.Empty;
        private string _serverStatus = string.Empty;
        private string _crashFolderPath;
        private string _cachedCrc32;
        /// <summary>
        /// Per-user cache folder under local application data; the constructor creates it before
        /// building the marker and cache file paths inside it.
        /// </summary>
        private readonly string _cacheDirectory;
        /// <summary>
        /// Marker file that receives a timestamp once texture0.fdb matches its expected CRC32;
        /// while it exists, CheckTexture0FdbCrc32 skips the whole check.
        /// </summary>
        private readonly string _verificationFilePath;
        private readonly string _autoUpdatePopupCacheFile;
        private readonly string _gameLanguageNudgeDismissedCacheFile;
        private readonly string _logUploadCacheFile;
        private readonly string _patchlogCacheFile;
        private readonly string _legalDocumentsUrl = "https://portal.example/legal_documents.php";
        private readonly string _legalDocsCachePath;
        private string? _updateServicesLocalBlockMessage;
        private string? _preferredGameInstallTargetPath;
        private RequestedInstallPathSource _preferredGameInstallTargetPathSource;
        /// <summary>
        /// View instance now shown. Replacing it through the CurrentView setter disposes the
        /// outgoing view; SetCurrentViewWithoutDispose leaves it alive.
        /// </summary>
        private object _currentView;
        /// <summary>
        /// View that was showing when settings or language opened; DisposeCurrentView will not
        /// dispose this instance, so it can be shown again when the modal view closes.
        /// </summary>
        private object _previousViewForModal;
        private readonly object _zipLock = new();
        private readonly object _addonBackgroundSync = new();
        private readonly object _serverStatusLoopSync = new();
        private object? _wbpUpdateOperation;
        private int _wbpUpdateRunning;
        /// <summary>
        /// Earlier view types rather than instances; going back builds a fresh view through
        /// CreateViewInstance, and PushToViewHistory caps the count.
        /// </summary>
        private readonly Stack<Type> viewHistory = new();
        /// <summary>
        /// Settings view kept alive while IntegrityReport is busy or showing success, so reopening
        /// settings shows this same instance instead of a new one.
        /// </summary>
        private Views.SettingsView _cachedSettingsView;
        private RelayCommand _openSettingsCommand;
        private RelayCommand _openLanguageCommand;
        private MenuItem _promoMenuItem;
        private Avalonia.Media.Imaging.Bitmap _currentLanguageFlag;
        private MainView? _mainView;
        private readonly PlayButtonManager _playButtonManager;
        private AddonsViewModel? _addonsViewModel;
        private GameInstallViewModel _gameInstallViewModel;
        private readonly GameInstallService _gameInstallService = new();
        private readonly GameInstallLocationService _gameInstallLocationService = new();
        private readonly CloudflareConnectivityProbe _cloudflareConnectivityProbe = new();
        internal readonly PatchUrlService _patchUrlService = new();
        private readonly IServerStatusChecker _serverStatusChecker = new ServerStatusService();
        private readonly GameClientSessionMonitor _gameClientSessionMonitor;
        private readonly LauncherRemoteRequestService _launcherRemoteRequestService;
        private readonly LauncherUpdateWatcher _launcherUpdateWatcher;
        private DownloadBenchmarkLogClient? _patchBenchmarkLogClient;
        private Version? _activeUpdateTargetVersion;
        private Version? _firstStartBackupAttemptedVersion;
        private UpdateOperationDiagnostics? _lastUpdateDiagnostic;
        private UpdateRetryContext? _updateRetryContext;
        private DownloadProvider? _preferredPatchProvider;
        private DiskSpaceShortage? _lastDiskSpaceShortage;
        private GameInstallationState _detectedInstallationState;
        private LauncherConnectivityState _connectivityState;
        private readonly Action<Exception?, string, string, string> _onErrorReported;
        private CancellationTokenSource? _lifetimeCts = new();
        private CancellationTokenSource? _networkAvailabilityDebounceCts;
        private CancellationTokenSource? _retryCooldownCts;
        private CancellationTokenSource? _addonBackgroundCts;
        private CancellationTokenSource? _serverStatusLoopCts;
        private CancellationTokenSource? _serverStatusProbeCts;
        private Task? _addonBackgroundTask;
        private Task? _serverStatusLoopTask;
        private Task? _pendingGameInstallHandoffCompletionTask;
        private SemaphoreSlim? _updateOperationGate;
        /// <summary>
        /// Each gate starts with an initial and maximum count of one, so at most one caller holds
        /// it at a time.
        /// </summary>
        private SemaphoreSlim? _onlineReadinessGate = new(1, 1);
        private SemaphoreSlim? _serverStatusProbeGate = new(1, 1);
        private readonly SemaphoreSlim _uploadSemaphore = new(1, 1);
        private readonly SemaphoreSlim _launcherFileOperationSemaphore = new(1, 1);
        private readonly System.Collections.Concurrent.ConcurrentQueue<string> _crashFilesToUpload = new();
        private readonly System.Collections.Concurrent.ConcurrentQueue<string> _logFilesToUpload = new();
        private readonly Dictionary<string, DateTime> _lastUploadedLogs = new();
        /// <summary>
        /// Starts at DateTime.MinValue, earlier than any real timestamp.
        /// </summary>
        private DateTime _lastPatchlogUpload = DateTime.MinValue;
        private FileSystemWatcher _crashFolderWatcher;
        private System.Timers.Timer _directoryCheckTimer;
        private Timer _logUploadTimer;
        private DispatcherTimer _gameLanguageNudgeTimer;
        /// <summary>
        /// Zero means this instance is not disposed; the remote request service's readiness
        /// callback reads it with Volatile.Read.
        /// </summary>
        private int _disposeState;
        private int _addonUpdatesDeferred;
        private int _gameLaunchRequested;
        private int _automaticInstallResumeEvaluated;
        private int _gameHostDnsCheckRunning;
        private int _networkMenuInitializationInProgress;
        private int _patchDownloadAttempts;
        private int _addonsUpdateCount;
        private long _networkAvailabilityVersion;
        private bool _addonCatalogLoaded;
        private bool _addonRecoveryBlocksPlay;
        private bool _allowPlayDuringMaintenanceForDebug;
        private bool _crashTrackingInitialized;
        private bool _disableAutoUpdateForSession;
        private bool _gameHostDnsFailed;
        private bool _gameHostDnsVerified;
        private bool _gameVersionLoaded;
        private bool _hasUserSelectedContentView;
        private bool _installScreenSessionApplied;
        private bool _integrityReportSuggested;
        private bool _isDevVersionHigher;
        private bool _isGameInstallProcessActive;
        private bool _isGameInstallViewActive;
        private bool _isGameLanguageNudgeActive;
        private bool _isGameLanguageNudgePulseOn;
        private bool _isRetryInProgress;
        private bool _isRetryCooldownVisible;
        private int _retryCountdownSeconds;
        private bool _showRetryButton;
        private bool _isUploading;
        private bool _isUploadingLogs;
        private bool _isUploadingPatchlog;
        private bool _migrationCompleted;
        private bool _networkMenuInitialized;
        private bool _patchRecoveryUserRetryRequested;
        private bool _patchSafetyBlocked;
        private bool _statusUnavailableGameReachable;
        private bool _supportsBrotli;
        private bool _updateErrorOccurred;
        private bool _updateServicesUnreachable;
        private bool _uploadAddonDataEnabled;

        public MainViewModel()
        {
            // Falls back to AppContext.BaseDirectory when the process path yields no directory;
            // the Crash folder is placed beside the executable.
            string baseDirectory = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
            _cacheDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LauncherCoA",
                "Cache");
            // Created before any cache file path is used; CreateDirectory does nothing when the
            // folder already exists.
            Directory.CreateDirectory(_cacheDirectory);
            _crashFolderPath = Path.Combine(baseDirectory, "Crash");
            _verificationFilePath = Path.Combine(_cacheDirectory, "texture0_verified.txt");
            _autoUpdatePopupCacheFile = Path.Combine(_cacheDirectory, "auto_update_popup.txt");
            _gameLanguageNudgeDismissedCacheFile = Path.Combine(_cacheDirectory, "game_language_nudge_dismissed.txt");
            _logUploadCacheFile = Path.Combine(_cacheDirectory, "log_upload_cache.json");
            _patchlogCacheFile = Path.Combine(_cacheDirectory, "patchlog_upload_cache.txt");
            _legalDocsCachePath = Path.Combine(_cacheDirectory, "legal_documents.json");
            // Errors go to App.LogErrorAndUpload, with a null exception replaced by a new
            // Exception carrying the message; the title argument is not used and the returned task
            // is discarded.
            _onErrorReported = (ex, message, title, context) => _ = App.LogErrorAndUpload(ex ?? new Exception(message), context);
            _uploadAddonDataEnabled = ReadLauncherIniFlag("UploadAddonData");
            // _wbpUpdateOperation gets a new object only when the file at WbpPath exists and
            // otherwise stays null.
            if (File.Exists(WbpPath))
            {
                _wbpUpdateOperation = new object();
            }

            // Created before the menu is built and before its PropertyChanged event is subscribed
            // below.
            _playButtonManager = new PlayButtonManager();
            MenuItems = new System.Collections.ObjectModel.ObservableCollection<MenuItem>();
            InitializeBasicMenuItems();
            RegionalInfoBar = new RegionalInfoBarViewModel(new RegionalConnectivityGuideService());
            SetupUpdateInfoBar = new SetupUpdateInfoBarViewModel(RestartIntoReadySetup);
            LauncherUpdateIndicator = new LauncherUpdateIndicatorViewModel(InstallLauncherUpdateFromTitleBarAsync);
            IntegrityReport = new IntegrityReportSession();
            _gameClientSessionMonitor = new GameClientSessionMonitor(OnGameCharacterDetectedAsync, OnGameCharacterRemoved, OnGameClientSessionEnded);
            // The readiness callback allows remote requests only while this instance is not
            // disposed and no installation operation is in progress; file work is coordinated
            // through the same _launcherFileOperationSemaphore this class holds.
            _launcherRemoteRequestService = new LauncherRemoteRequestService(
                ApiKeyValue,
                GetClientExeVersion(),
                () => Volatile.Read(ref _disposeState) == 0 && !IsInstallationOperationInProgress,
                ExecuteRemoteRequestAsync,
                _launcherFileOperationSemaphore);

            // Subscribing to these static events makes NetworkChange and SetupSelfUpdateService
            // hold a reference to this instance for as long as the handlers stay attached.
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            SetupSelfUpdateService.StatusChanged += OnSetupSelfUpdateStatusChanged;
            _playButtonManager.PropertyChanged += OnMaintenancePropertyChanged;
            _launcherUpdateWatcher = new LauncherUpdateWatcher(OnLauncherUpdateAvailabilityChanged);

            // Startup housekeeping runs synchronously inside the constructor, before the
            // asynchronous initialization starts.
            LoadLogUploadCache();
            LoadPatchlogUploadCache();
            CheckAndDeleteTempFile();
            DeletePatchFiles();
            StartGameHostDnsCheck();
            // Uses the "eneu" language code when no effective language settings are available.
            UpdateLanguageFlag(App.PeekEffectiveLanguageSettings()?.GameLanguageCode ?? "eneu");

            // Started without awaiting, so the constructor returns before initialization finishes
            // and any exception from InitializeAsync is not observed here.
            _ = InitializeAsync();
        }

        /// <summary>
        /// Returns null without showing anything when no handler is subscribed. The event is copied
        /// to a local once, so the checked handler is the one invoked. Calls from other threads go
        /// through Dispatcher.UIThread.InvokeAsync, and the handler's task is awaited.
        /// </summary>
        public static async Task<InstallChoiceDialogResult?> RequestInstallChoiceDialogAsync(string title, string message, string primaryButtonText, string secondaryButtonText)
        {
            var handler = InstallChoiceDialogRequested;
            if (handler == null)
            {
                return null;
            }

            if (Dispatcher.UIThread.CheckAccess())
            {
                return await handler(title, message, primaryButtonText, secondaryButtonText);
            }

            return await Dispatcher.UIThread.InvokeAsync(() => handler(title, message, primaryButtonText, secondaryButtonText));
        }
        public static event Func<string, string, Task<bool>>? ShowConfirmationDialogRequested;
        public static event Func<string, string, string, Task<(bool Confirmed, bool OptionChecked)>>? ShowConfirmationDialogWithOptionRequested;

        /// <summary>
        /// A handler must be subscribed before calling, since the event is invoked with the
        /// null-forgiving operator and no check; calls from other threads are run on the UI thread.
        /// </summary>
        public static async Task<bool> RequestShowConfirmationDialog(string message, string title)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                return await ShowConfirmationDialogRequested!(message, title);
            }

            return await Dispatcher.UIThread.InvokeAsync(() => ShowConfirmationDialogRequested!(message, title));
        }

        public double WindowWidth
        {
            get => _windowWidth;
            set => SetProperty(ref _windowWidth, value);
        }

        public double WindowHeight
        {
            get => _windowHeight;
            set => SetProperty(ref _windowHeight, value);
        }

        public string ServerStatusColor
        {
            get => _serverStatusColor;
            set
            {
                if (_serverStatusColor != value)
                {
                    _serverStatusColor = value;
                    OnPropertyChanged(nameof(ServerStatusColor));
                }
            }
        }

        /// <summary>
        /// Setting the value also derives _rawGameVersion. For "Game Version: 11.1.1.5002.en", the
        /// split on ':' gives " 11.1.1.5002.en", which is trimmed and stripped of ".en" to
        /// "11.1.1.5002". Only the piece between the first and second colon is kept. Without a
        /// colon, the whole value is used minus every ".en".
        /// </summary>
        public string GameVersion
        {
            get => _gameVersion;
            set
            {
                if (_gameVersion != value)
                {
                    _gameVersion = value;

                    // Extract raw version (strip "Game Version: " and ".en")
                    if (value.Contains(":"))
                    {
                        var parts = value.Split(':');
                        if (parts.Length > 1)
                            _rawGameVersion = parts[1].Trim().Replace(".en", "");
                    }
                    else
                    {
                        _rawGameVersion = value.Replace(".en", "");
                    }

                    OnPropertyChanged(nameof(GameVersion));
                }
            }
        }

        private string GetCleanVersion()
        {
            if (string.IsNullOrEmpty(_rawGameVersion))
            {
                System.Console.WriteLine("[GetCleanVersion] Raw game version is null or empty");
                return "0.0.0.0"; // Return default version if null or empty
            }

            try
            {
                // Only keep digits and dots (e.g., "11.1.1.5002")
                var cleanVersion = string.Join("", _rawGameVersion.Where(c => char.IsDigit(c) || c == '.'));

                // Validate the version format
                if (string.IsNullOrEmpty(cleanVersion) || cleanVersion == "...")
                {
                    System.Console.WriteLine($"[GetCleanVersion] Invalid version format from '{_rawGameVersion}', returning default");
                    return "0.0.0.0"; // Default version if parsing fails
                }
                
                // Handle incomplete version numbers (like "11.")
                var parts = cleanVersion.Split('.');
                // Only the number of parts is checked, so a value with five or more parts is
                // returned as it stands.
                if (parts.Length < 4)
                {
                    System.Console.WriteLine($"[GetCleanVersion] Incomplete version '{cleanVersion}', returning default");
                    return "0.0.0.0"; // Default version if format is incomplete
                }

                return cleanVersion;
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine($"[GetCleanVersion] Error processing version '{_rawGameVersion}': {ex.Message}");
                return "0.0.0.0"; // Default version on error
            }
        }

        public string ServerStatus
        {
            get => _serverStatus;
            set
            {
                if (_serverStatus != value)
                {
                    _serverStatus = value;
                    OnPropertyChanged(nameof(ServerStatus));
                }
            }
        }

        /// <summary>
        /// Assigning the view already shown does nothing, by reference comparison. Otherwise the
        /// old view is disposed before the new one is stored, because DisposeCurrentView works on
        /// and then clears _currentView; reversing the order would dispose the incoming view.
        /// </summary>
        public object CurrentView
        {
            get => _currentView;
            set
            {
                if (_currentView == value)
                {
                    return;
                }

                DisposeCurrentView();
                _currentView = value;
                UpdateGameInstallViewState();
                PublishCurrentViewState();
            }
        }
       
        /// <summary>
        /// True both while the settings loading view is shown and once the full settings view
        /// replaces it.
        /// </summary>
        public bool IsSettingsViewActive => _currentView is Views.SettingsView || _currentView is Views.SettingsLoadingView;
        public bool IsLanguageViewActive => _currentView is Views.LanguageView;

        private void PublishCurrentViewState()
        {
            SynchronizeMenuSelectionWithCurrentView();
            OnPropertyChanged(nameof(CurrentView));
            OnPropertyChanged(nameof(IsSettingsViewActive));
            OnPropertyChanged(nameof(IsLanguageViewActive));
        }

        /// <summary>
        /// Selects exactly the top-level and sub menu items whose ViewType equals the current
        /// view's runtime type; with no current view, every item is deselected.
        /// </summary>
        private void SynchronizeMenuSelectionWithCurrentView()
        {
            if (MenuItems == null)
            {
                return;
            }

            Type currentViewType = _currentView?.GetType();
            foreach (MenuItem item in MenuItems)
            {
                item.IsSelected = currentViewType != null && item.ViewType == currentViewType;
                if (item.SubItems != null)
                {
                    foreach (MenuItem subItem in item.SubItems)
                    {
                        subItem.IsSelected = currentViewType != null && subItem.ViewType == currentViewType;
                    }
                }
            }
        }

        /// <summary>
        /// A change also refreshes the play button's install-progress presentation and raises
        /// change notifications for the sidebar navigation and tooltip properties.
        /// </summary>
        public bool IsGameInstallViewActive
        {
            get => _isGameInstallViewActive;
            private set
            {
                if (_isGameInstallViewActive != value)
                {
                    _isGameInstallViewActive = value;
                    OnPropertyChanged(nameof(IsGameInstallViewActive));
                    OnSidebarPlayButtonStateChanged();
                }
            }
        }

        public bool IsGameInstallProcessActive
        {
            get => _isGameInstallProcessActive;
            private set
            {
                if (_isGameInstallProcessActive != value)
                {
                    _isGameInstallProcessActive = value;
                    OnPropertyChanged(nameof(IsGameInstallProcessActive));
                    OnSidebarPlayButtonStateChanged();
                }
            }
        }

        /// <summary>
        /// The sidebar button works as a way back only while an install runs and its view is not
        /// already showing.
        /// </summary>
        public bool CanSidebarPlayButtonNavigate => IsGameInstallProcessActive && !IsGameInstallViewActive;

        /// <summary>
        /// While navigating back to an install is possible, the return hint is shown. Otherwise the
        /// checks run in order: maintenance override, unreachable update services (preferring any
        /// local block message), then failed game-host DNS. The first match wins, and null means no
        /// tooltip.
        /// </summary>
        public string SidebarPlayButtonTooltipText
        {
            get
            {
                if (!CanSidebarPlayButtonNavigate)
                {
                    if (_playButtonManager?.IsMaintenanceOverride == true)
                    {
                        return GetLauncherResourceString(
                            "PlayMaintenanceOverrideTooltip",
                            "Server maintenance is in progress. Play is available only because this client is allowed to start the game during maintenance.");
                    }

                    if (ShouldReportUpdateServicesUnreachable())
                    {
                        return _updateServicesLocalBlockMessage
                            ?? GetLauncherResourceString(
                                "UpdateServiceUnreachableDetails",
                                "The game server is online, but the launcher cannot reach the update service. Check your internet connection, VPN or antivirus and try again.");
                    }

                    if (_gameHostDnsFailed)
                    {
                        return GetLauncherResourceString(
                            "GameHostDnsFailedTooltip",
                            "Your internet connection's DNS cannot find the game server. The game will try a backup address; if logging in still fails, set your DNS to 1.1.1.1 or 8.8.8.8 or use a VPN.");
                    }

                    return null;
                }

                return GetLauncherResourceString(
                    "GameInstallSidebarReturnTooltip",
                    "Click to return to the installation");
            }
        }

        private void UpdateGameInstallViewState()
        {
            IsGameInstallViewActive = _currentView is Views.GameInstallView;
        }

        private void OnSidebarPlayButtonStateChanged()
        {
            _playButtonManager?.SetGameInstallProgressPresentation(IsGameInstallProcessActive);
            OnPropertyChanged(nameof(CanSidebarPlayButtonNavigate));
            OnPropertyChanged(nameof(SidebarPlayButtonTooltipText));
        }

        /// <summary>
        /// True when the user has not yet picked a content view, or when the install view is
        /// already showing; for example (true, false) gives false, so a view the user chose is not
        /// replaced.
        /// </summary>
        internal static bool ShouldAutoNavigateToInstallView(bool hasUserSelectedContentView, bool isGameInstallViewActive)
        {
            return !hasUserSelectedContentView || isGameInstallViewActive;
        }

        /// <summary>
        /// Disposes the view if it is IDisposable, then its DataContext unless that is this view
        /// model or the shared addons view model, and detaches the DataContext either way. The
        /// saved modal-return view is not disposed here, only dropped from _currentView. Exceptions
        /// are logged and swallowed, so the CurrentView setter always goes on to store the new
        /// view.
        /// </summary>
        private void DisposeCurrentView()
        {
            try
            {
                if (_currentView != null)
                {
                    Console.WriteLine($"Disposing view: {_currentView.GetType().Name}");

                    // Check if we're trying to dispose the previous view that we saved for a modal view
                    if (_previousViewForModal != null && _currentView == _previousViewForModal)
                    {
                        Console.WriteLine("Skipping disposal of modal previous view");
                        _currentView = null; // Just clear the reference without disposing
                        return;
                    }

                    // Dispose the view if it implements IDisposable
                    if (_currentView is IDisposable disposableView)
                    {
                        disposableView.Dispose();
                    }

                    // If the view has a DataContext, dispose it too if it's disposable
                    if (_currentView is Avalonia.Controls.Control control)
                    {
                        if (control.DataContext is IDisposable disposableDataContext &&
                            ShouldDisposeViewDataContext(disposableDataContext, this, _addonsViewModel))
                        {
                            disposableDataContext.Dispose();
                        }

                        // Clear the DataContext to release references
                        control.DataContext = null;
                    }

                    _currentView = null;
                    Console.WriteLine("View disposed and references released");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error disposing view: {ex.Message}");
            }
        }

        /// <summary>
        /// Pure reference test: false for the main view model or the shared addons instance, which
        /// outlive any single view, and true for any other context.
        /// </summary>
        internal static bool ShouldDisposeViewDataContext(object dataContext, object mainViewModel, object? sharedAddonsViewModel)
        {
            return !ReferenceEquals(dataContext, mainViewModel)
                && !ReferenceEquals(dataContext, sharedAddonsViewModel);
        }

        /// <summary>
        /// Built on first access and cached; always executable, and starts OpenSettingsAsync
        /// without awaiting it.
        /// </summary>
        public RelayCommand OpenSettingsCommand => _openSettingsCommand ??= new RelayCommand(
            execute: _ =>
            {
                _ = OpenSettingsAsync();
            },
            canExecute: _ => true);

        /// <summary>
        /// Works as a toggle: from settings it returns to the saved or previous view, and from
        /// anywhere else it shows a loading view first and then the settings view.
        /// </summary>
        private async Task OpenSettingsAsync()
        {
            // Check if current view is already settings.
            if (CurrentView is SettingsView existingSettingsView)
            {
                SettingsViewModel settingsViewModel = existingSettingsView.DataContext as SettingsViewModel;
                // The settings view model can refuse to close, in which case the settings view
                // stays.
                if (settingsViewModel != null && !await settingsViewModel.TryConfirmCloseAsync())
                {
                    return;
                }

                // While IntegrityReport is busy or showing success, the settings view is cached
                // and swapped out without disposal, so ShouldReuseSettingsView can bring back the
                // same instance.
                bool isReleaseChannelInstallInProgress = IntegrityReport.IsBusy || IntegrityReport.ShowSuccess;
                if (isReleaseChannelInstallInProgress)
                {
                    _cachedSettingsView = existingSettingsView;
                }

                // If we have a stored previous view for modal navigation, use it.
                if (_previousViewForModal != null)
                {
                    object previousView = _previousViewForModal;
                    _previousViewForModal = null;
                    if (isReleaseChannelInstallInProgress)
                    {
                        SetCurrentViewWithoutDispose(previousView);
                    }
                    else
                    {
                        CurrentView = previousView;
                    }
                }
                else if (viewHistory.Any())
                {
                    // Otherwise, navigate back using history.
                    Type previousViewType = viewHistory.Pop();
                    if (isReleaseChannelInstallInProgress)
                    {
                        SetCurrentViewWithoutDispose(CreateViewInstance(previousViewType));
                    }
                    else
                    {
                        CurrentView = CreateViewInstance(previousViewType);
                    }
                }
            }
            else
            {
                // Repeat requests are ignored while the loader is up, which also keeps the loader
                // from being saved as the view to return to.
                if (CurrentView is Views.SettingsLoadingView)
                {
                    return;
                }

                // Capture the current view and save it for potential back navigation.
                object previousView = CurrentView;
                Type previousViewType = previousView?.GetType();
                // Saving the outgoing view before the loading view is assigned makes
                // DisposeCurrentView skip it, so it stays intact for the way back.
                _previousViewForModal = previousView;

                // Also push the current view onto the history stack
                if (previousViewType != null && !(previousView is Views.LanguageView))
                {
                    // Add the current view to history for back navigation
                    PushToViewHistory(previousViewType);
                }

                // The loader's DataContext is this view model, which ShouldDisposeViewDataContext
                // excludes, so replacing the loader never disposes the main view model.
                Views.SettingsLoadingView loadingView = new Views.SettingsLoadingView
                {
                    DataContext = this
                };
                CurrentView = loadingView;
                Console.WriteLine("[SETTINGS] Loading transition view shown.");

                // Posted at Background priority so the loading view can render before translations
                // load and the heavier settings view is built.
                Dispatcher.UIThread.Post(async () =>
                {
                    // Checked before and after the await so that, if the user navigated elsewhere
                    // meanwhile, a late completion does not replace their choice.
                    if (!ReferenceEquals(CurrentView, loadingView))
                    {
                        return;
                    }

                    try
                    {
                        await SettingsViewModel.EnsureGameTranslationsLoadedAsync();
                        if (!ReferenceEquals(CurrentView, loadingView))
                        {
                            return;
                        }

                        Console.WriteLine("[SETTINGS] Creating full settings view after loader render.");
                        CurrentView = ShouldReuseSettingsView()
                            ? _cachedSettingsView!
                            : new Views.SettingsView(this, previousViewType);
                    }
                    catch (Exception ex)
                    {
                        // On failure the saved modal view is cleared and the previous view is put
                        // back, replacing the loader.
                        Console.WriteLine($"[Settings] Failed to create settings view: {ex.Message}");
                        _previousViewForModal = null;
                        CurrentView = previousView;
                    }
                }, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Returns true when settings are not showing; otherwise the settings view model decides
        /// and may refuse to close.
        /// </summary>
        internal async Task<bool> TryConfirmSettingsNavigationAsync()
        {
            if (CurrentView is Views.SettingsView settingsView &&
                settingsView.DataContext is SettingsViewModel settingsViewModel)
            {
                return await settingsViewModel.TryConfirmCloseAsync();
            }

            return true;
        }

        /// <summary>
        /// Reuse needs both a cached instance and IntegrityReport still busy or showing success;
        /// otherwise a new SettingsView is built.
        /// </summary>
        private bool ShouldReuseSettingsView()
        {
            return _cachedSettingsView != null && (IntegrityReport.IsBusy || IntegrityReport.ShowSuccess);
        }

        /// <summary>
        /// Pushes a view type to the history stack for back navigation, limiting the stack size to prevent memory leaks
        /// </summary>
        /// <param name="viewType">The view type to push to history</param>
        private void PushToViewHistory(Type viewType)
        {
            // Push first, then trim: once the count passes five, the top four entries are moved to
            // a temporary stack and pushed back after clearing. A sixth push therefore leaves only
            // the four newest types, in their original order.
            viewHistory.Push(viewType);
            // Limit the view history to prevent memory leaks
            if (viewHistory.Count > 5)
            {
                // Remove oldest items from the stack if it's too large
                var tempStack = new Stack<Type>();
                // Copy the first few items we want to keep
                for (int i = 0; i < 4; i++)
                {
                    if (viewHistory.Count > 0)
                    {
                        tempStack.Push(viewHistory.Pop());
                    }
                }
                
                // Clear original stack
                viewHistory.Clear();
                
                // Push the saved items back in reverse order to maintain order
                while (tempStack.Count > 0)
                {
                    viewHistory.Push(tempStack.Pop());
                }
            }
        }

        // Method for ViewModel to call when its view is no longer needed
        public void RestorePreviousView()
        {
            // The saved modal view takes priority over the history stack; with neither, the
            // current view stays.
            if (_previousViewForModal != null)
            {
                object previousView = _previousViewForModal;
                _previousViewForModal = null;
                // As in OpenSettingsAsync, settings is cached and left undisposed while
                // IntegrityReport is busy or showing success.
                if (CurrentView is Views.SettingsView settingsView &&
                    (IntegrityReport.IsBusy || IntegrityReport.ShowSuccess))
                {
                    _cachedSettingsView = settingsView;
                    SetCurrentViewWithoutDispose(previousView);
                    return;
                }

                CurrentView = previousView;
            }
            else if (viewHistory.Any())
            {
                // Otherwise, navigate back using history.
                Type previousViewType = viewHistory.Pop();
                CurrentView = CreateViewInstance(previousViewType);
            }
        }

        /// <summary>
        /// Bypasses the setter's equality check and disposal, so the outgoing view stays alive;
        /// callers use it only where they keep a reference to that view for reuse.
        /// </summary>
        private void SetCurrentViewWithoutDispose(object view)
        {
            _currentView = view;
            UpdateGameInstallViewState();
            PublishCurrentViewState();
        }

        public RelayCommand OpenLanguageCommand => _openLanguageCommand ??= new RelayCommand(
            execute: _ =>
            {
                _ = OpenLanguageAsync();
            },
            canExecute: _ => true);

        /// <summary>
        /// Toggles the language view. Closing returns to the saved modal view, or else to a fresh
        /// instance of the last type in history; nothing happens while the settings loader is
        /// showing.
        /// </summary>
        internal async Task OpenLanguageAsync()
        {
            if (CurrentView is Views.SettingsLoadingView)
            {
                return;
            }

            if (CurrentView is Views.LanguageView)
            {
                // Navigate back using saved view or history
                if (_previousViewForModal != null)
                {
                    // The setter disposes the outgoing language view; the saved view is not
                    // touched, because it is not the current view at that moment.
                    CurrentView = _previousViewForModal;
                    _previousViewForModal = null;
                }
                else if (viewHistory.Any())
                {
                    Type previousViewType = viewHistory.Pop();
                    CurrentView = CreateViewInstance(previousViewType);
                }
            }
            else
            {
                // Opening is blocked when a settings view is showing and its view model refuses to
                // close.
                if (!await TryConfirmSettingsNavigationAsync())
                {
                    return;
                }

                StopGameLanguageNudge();
                // Push current view to stack, except for SettingsPage (which is reused)
                _previousViewForModal = CurrentView;
                // Settings is left out of history but still kept as the modal-return view, so the
                // setter below does not dispose it.
                if (CurrentView != null && !(CurrentView is Views.SettingsView))
                {
                    PushToViewHistory(CurrentView.GetType());
                }
                // CurrentView?.GetType() is evaluated before the assignment, so the language view
                // receives the type of the view it replaces.
                CurrentView = new Views.LanguageView(this, CurrentView?.GetType());
            }
        }

        /// <summary>
        /// Returns null when the file is missing; otherwise returns the hash as lowercase hex
        /// without separators. For example, bytes 0x1A 0x2B become "1A-2B" from BitConverter and
        /// then "1a2b". Hashing runs on a thread-pool thread over an asynchronous, sequential-scan
        /// stream, and after ConfigureAwait(false) the method may finish off the UI thread.
        /// </summary>
        public async Task<string?> CalculateFileChecksumAsync(string filePath, Func<Stream, byte[]> hashFunction)
        {
            if (!File.Exists(filePath))
            {
                Console.WriteLine($"File {filePath} does not exist.");
                return null;
            }
            
            await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
            var hash = await Task.Run(() => hashFunction(stream)).ConfigureAwait(false);
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Goes through the same path with a Crc32 hash, so a match needs the expected value in
        /// lowercase hex, which is how GetExpectedCrc32Async returns it.
        /// </summary>
        public Task<string?> CalculateFileCrc32Async(string filePath) => 
            CalculateFileChecksumAsync(filePath, stream => new Crc32().ComputeHash(stream));

        /// <summary>
        /// Serialized by _semaphore so only one check runs at a time. Returns null without hashing
        /// when a pending replacement task or the verification marker exists; otherwise it returns
        /// the final CRC32 after any download and replacement. The marker is written only on a
        /// match, so after a mismatch the check runs again next time.
        /// </summary>
        public async Task<string?> CheckTexture0FdbCrc32()
        {
            await _semaphore.WaitAsync();
            try
            {
                var replaceTextureTaskPath = Path.Combine(_cacheDirectory, "replace_texture0.task");
                if (File.Exists(replaceTextureTaskPath))
                {
                    Console.WriteLine("Replacement task exists. Skipping CRC32 check.");
                    return null; 
                }

                if (File.Exists(_verificationFilePath))
                {
                    Console.WriteLine("Verification already performed. Skipping CRC32 check.");
                    return null; 
                }

                ProgressWindow? progressWindow = null;
                try
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        progressWindow = new ProgressWindow();
                        progressWindow.Show();
                    });

                    Console.WriteLine("CheckTexture0FdbCrc32 method called.");
                    var gameBasePath = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
                    var filePath = Path.Combine(gameBasePath, "fdb", "texture0.fdb");
                    
                    // Report initial step
                    await progressWindow.SetIndeterminateAsync(Assets.Resources.Resources.ResourceManager.GetString("TextureUpdate_CheckingTextureFile", Assets.Resources.Resources.Culture));

                    // A missing file hashes to null, which never equals the expected value, so a
                    // missing file is always downloaded.
                    _cachedCrc32 = await CalculateFileCrc32Async(filePath);
                    var expectedCrc32 = await GetExpectedCrc32Async();

                    Console.WriteLine($"Cached CRC32: {_cachedCrc32}, Expected CRC32: {expectedCrc32}");

                    if (_cachedCrc32 != expectedCrc32)
                    {
                        await DownloadCorrectFileAsync(filePath, progressWindow, expectedCrc32);
                        
                        // DownloadCorrectFileAsync closes the progress window in its own finally
                        // block, so the consistency message is shown only if the window is still
                        // open.
                        if (!progressWindow.IsClosed)
                        {
                            await progressWindow.SetIndeterminateAsync(Assets.Resources.Resources.ResourceManager.GetString("TextureUpdate_CheckingFileConsistency", Assets.Resources.Resources.Culture));
                        }
                        // Hashed again after the download attempt, since the file was either
                        // replaced or left as it was when replacement was deferred to the next
                        // launch.
                        _cachedCrc32 = await CalculateFileCrc32Async(filePath);
                    }

                    if (_cachedCrc32 == expectedCrc32)
                    {
                        File.WriteAllText(_verificationFilePath, DateTime.Now.ToString("o"));
                        await progressWindow.UpdateProgressAsync(100, Assets.Resources.Resources.ResourceManager.GetString("TextureUpdate_VerificationCompleted", Assets.Resources.Resources.Culture)!);
                    }
                    else
                    {
                        await progressWindow.UpdateProgressAsync(100, Assets.Resources.Resources.ResourceManager.GetString("TextureUpdate_VerificationFailedRestartLauncher", Assets.Resources.Resources.Culture)!);
                    }

                    Console.WriteLine($"Final CRC32 for texture0.fdb: {_cachedCrc32}");
                    return _cachedCrc32;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"An error occurred: {ex.Message}");
                    // Reports the failure to the user, shows the message in the window if it is
                    // still open, then rethrows; the finally blocks still close the window and
                    // release the semaphore.
                    await UserFacingErrorService.Default.ReportAsync(new UserFacingErrorRequest(
                        "TextureVerificationFailed",
                        Assets.Resources.Resources.ErrorText,
                        GetLocalizedString("TextureUpdateVerificationFailedUserMessage", "The launcher could not verify an optional texture file. Restart the launcher and try again."),
                        ex,
                        "texture_update"));
                    if (progressWindow is not null && !progressWindow.IsClosed)
                    {
                        await progressWindow.UpdateProgressAsync(
                            0,
                            GetLocalizedString("TextureUpdateVerificationFailedUserMessage", "The launcher could not verify an optional texture file. Restart the launcher and try again."));
                    }
                    throw;
                }
                finally
                {
                    if (progressWindow is not null && !progressWindow.IsClosed)
                    {
                        // Leaves the final message visible for two seconds, then closes on the UI
                        // thread, checking IsClosed again there because the window may have closed
                        // during the delay.
                        await Task.Delay(2000); 
                        Console.WriteLine("Attempting to close ProgressWindow...");
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            if (!progressWindow.IsClosed)
                            {
                                progressWindow.Close();
                                Console.WriteLine("ProgressWindow closed.");
                            }
                        });
                    }
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }
        
        /// <summary>
        /// Tries each mirror candidate in turn and returns the first valid checksum. A candidate is
        /// rejected if the status is not 200, the final request URI fails the mirror's expected-URI
        /// check, the body looks like HTML, or the text after the first colon is not exactly eight
        /// hex digits. For example, "texture0.fdb: 1A2B3C4D" yields "1a2b3c4d". If every candidate
        /// fails, the last error is wrapped in an HttpRequestException.
        /// </summary>
        private async Task<string> GetExpectedCrc32Async()
        {
            Exception? lastException = null;
            // Current Unix time in milliseconds, passed to BuildCandidates as the cache-buster
            // value.
            string cacheBuster = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            foreach (var candidate in AlteRio.Downloads.DownloadMirrorCatalog.BuildCandidates(AlteRio.Downloads.DownloadContentRoot.Client, "11.1.1.5002_fix/texture0.fdb.checksum.txt", cacheBuster))
            {
                try
                {
                    using var response = await NetworkService.Instance.HttpClient.GetAsync(candidate.Uri);
                    if (response.StatusCode != System.Net.HttpStatusCode.OK
                        || !AlteRio.Downloads.DownloadMirrorCatalog.IsExpectedResponseUri(
                            candidate.Mirror,
                            candidate.Uri,
                            response.RequestMessage?.RequestUri))
                    {
                        throw new InvalidDataException($"Invalid checksum response from {candidate.ProviderName}.");
                    }

                    string value = await response.Content.ReadAsStringAsync();
                    if (LooksLikeHtmlResponse(value))
                    {
                        throw new InvalidDataException($"HTML checksum response from {candidate.ProviderName}.");
                    }

                    string[] parts = value.Split(':', 2);
                    if (parts.Length != 2 || !Regex.IsMatch(parts[1].Trim(), "^[A-Fa-f0-9]{8}$"))
                    {
                        throw new InvalidDataException($"Texture checksum response from {candidate.ProviderName} is invalid.");
                    }

                    return parts[1].Trim().ToLowerInvariant();
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    Console.WriteLine($"Texture checksum failed on {candidate.ProviderName}: {ex.Message}");
                }
            }

            throw new HttpRequestException("All texture checksum mirrors failed.", lastException);
        }
        
        /// <summary>
        /// Downloads into a temporary file in the cache folder, then loops until the target is
        /// replaced or replacement is deferred to the next launch. A flag file marks the download
        /// while it runs. The finally block deletes that flag and closes the progress window after
        /// a one-second pause, whether or not an exception was thrown.
        /// </summary>
        private async Task DownloadCorrectFileAsync(string destinationPath, ProgressWindow progressWindow, string expectedCrc32)
        {
            var tempFilePath = Path.Combine(_cacheDirectory, "texture0.fdb.temp");
            var downloadingFlagPath = Path.Combine(_cacheDirectory, "downloading_texture0.tmp");
            
            // Throws before any file is written when CheckDiskSpace reports less free space than
            // the given byte count.
            if (!CheckDiskSpace(3000000000))
            {
                throw new Exception(Assets.Resources.Resources.ResourceManager.GetString("TextureUpdate_NotEnoughDiskSpaceToDownloadFile", Assets.Resources.Resources.Culture));
            }

            try
            {
                File.WriteAllText(downloadingFlagPath, DateTime.Now.ToString());
                await DownloadTextureFileFromMirrorsAsync(tempFilePath, expectedCrc32, progressWindow);

                await progressWindow.UpdateProgressAsync(100, Assets.Resources.Resources.ResourceManager.GetString("TextureUpdate_DownloadCompletePreparingToReplaceFile", Assets.Resources.Resources.Culture));
                await Task.Delay(1000); 

                var fileReplaced = false;
                // Repeats while replacement has not succeeded, checking again on each pass whether
                // the game is running.
                while (!fileReplaced)
                {
                    if (IsGameRunning())
                    {
                        await progressWindow.SetIndeterminateAsync(Assets.Resources.Resources.ResourceManager.GetString("TextureUpdate_GameIsRunningChooseOption", Assets.Resources.Resources.Culture));
                        
                        // Closing the game shuts the game clients first and then replaces the
                        // file. Choosing the next launch creates a replacement task and returns
                        // without replacing. Any other answer goes round the loop and asks again.
                        var replaceOption = await progressWindow.ShowReplaceFileOptionsAsync();
                        
                        if (replaceOption == ProgressWindow.ReplaceFileOption.CloseGameAndReplace)
                        {
                            await progressWindow.SetIndeterminateAsync(Assets.Resources.Resources.ResourceManager.GetString("TextureUpdate_AttemptingToReplaceFile", Assets.Resources.Resources.Culture));
                            await GameClientProcesses.CloseGameClientsAsync();
                            fileReplaced = await CloseGameAndReplaceFileAsync(tempFilePath, destinationPath);
                            if (fileReplaced)
                            {
                                await progressWindow.UpdateProgressAsync(100, Assets.Resources.Resources.ResourceManager.GetString("TextureUpdate_FileUpdatedSuccessfully", Assets.Resources.Resources.Culture));
                            }
                        }
                        else if (replaceOption == ProgressWindow.ReplaceFileOption.ReplaceOnNextLaunch)
                        {
                            await progressWindow.SetIndeterminateAsync(Assets.Resources.Resources.ResourceManager.GetString("TextureUpdate_PreparingUpdateOnNextLaunch", Assets.Resources.Resources.Culture));
                            await CreateReplacementTaskAsync(tempFilePath, destinationPath);
                            await progressWindow.UpdateProgressAsync(100, Assets.Resources.Resources.ResourceManager.GetString("TextureUpdate_FileWillBeUpdatedOnNextLaunch", Assets.Resources.Resources.Culture));
                            await Task.Delay(3000);
                            return; 
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // With no game running, the file is replaced directly; if that fails, the
                        // loop runs again.
                        await progressWindow.SetIndeterminateAsync(Assets.Resources.Resources.ResourceManager.GetString("TextureUpdate_ReplacingFile", Assets.Resources.Resources.Culture));
                        fileReplaced = await CloseGameAndReplaceFileAsync(tempFilePath, destinationPath);
                        if (fileReplaced)
                        {
                            await progressWindow.UpdateProgressAsync(100, Assets.Resources.Resources.ResourceManager.GetString("TextureUpdate_FileUpdatedSuccessfully", Assets.Resources.Resources.Culture));
                        }
                    }
                    
                    if (fileReplaced)
                    {
                        await Task.Delay(2000);
                        break;
                    }
                }
            }
            finally
            {
                // The one-second pause leaves the last message visible; the close runs on the UI
                // thread and is skipped if the window is already closed.
                await Task.Delay(1000);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (!progressWindow.IsClosed)
                    {
                        progressWindow.Close();
                    }
                });
                
                if (File.Exists(downloadingFlagPath))
                {
                    File.Delete(downloadingFlagPath);
                }
            }
        }
    }
}
