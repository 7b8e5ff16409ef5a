/*
 * Part of the launcher's main window class; it wires the window's lifecycle, title bar, tray icon
 * and view-model or service events in the constructor, restores and saves window geometry in the
 * [Launcher] section of MelroTra.ini next to the executable, and starts a settings backup check at
 * startup. When the window opens, LoadWindowSettings tries the handoff placement first, then the
 * ini values, then a default size centred on the primary screen. Any later move, resize or
 * window-state change schedules a save that is debounced by 500 ms and then rewrites the window
 * keys on the UI thread. The _isApplyingWindowSettings flag is shared by loading and scheduling,
 * so geometry set during a load never triggers a save.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using LoadingIndicators.Avalonia;
using Newtonsoft.Json.Linq;
using SoltaLor.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Threading.Tasks;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using System.Text;
using SoltaLor.Services;
using CommunityToolkit.Mvvm.Messaging;
using IniParser.Parser;
using Projektanker.Icons.Avalonia;
using SoltaLor.Assets.Resources;
using System.Threading;
using AppResources = SoltaLor.Assets.Resources.Resources;

namespace SoltaLor.Views
{
    public partial class MainView : Window, ILauncherDialogOwnerState
    {
        /// <summary>
        /// Explicit interface member that exposes _isClosingForDialogs to dialog code; the flag
        /// itself is set elsewhere in the class.
        /// </summary>
        bool ILauncherDialogOwnerState.IsClosingForDialogs => _isClosingForDialogs;

        private DateTime? _trayTimeClick;
        private WindowState _previousWindowState;
        private PixelPoint _previousPosition;
        private Size _previousSize;

        /// <summary>
        /// Created in the constructor only on the runtime-services path, so it stays null when the
        /// window is built without those services.
        /// </summary>
        private ChickenBucketEasterEggService? _easterEggService;

        // Window size limits
        private const double MinWindowWidthDip = 900;
        /// <summary>
        /// Floor for the restored height, and also the floor for the largest allowed height, so a
        /// small screen can never push the cap below this value.
        /// </summary>
        private const double MinWindowHeightDip = 580;
        /// <summary>
        /// Size in DIPs of the top-left band of the window that must overlap some screen's working
        /// area for a saved position to be accepted; each screen converts it to pixels with its own
        /// scaling.
        /// </summary>
        private const double TitleBarVisibilityWidthDip = 120;
        private const double TitleBarVisibilityHeightDip = 40;
        /// <summary>
        /// Each new move or resize restarts this delay, so a burst of changes within 500 ms leads
        /// to a single write.
        /// </summary>
        private const int WindowSettingsSaveDebounceMs = 500;
        /// <summary>
        /// Subtracted from the working area in DIPs to get the largest restored size, but never so
        /// far that the result falls below the minimum size.
        /// </summary>
        private const int WorkingAreaSafetyMarginDip = 70;

        /// <summary>
        /// Replaced on every scheduled save; cancelling the previous source drops that save while
        /// it is still waiting.
        /// </summary>
        private CancellationTokenSource? _windowSettingsSaveCts;
        /// <summary>
        /// True only while LoadWindowSettings runs, so the Width, Height, Position and WindowState
        /// changes it makes do not schedule a save of geometry that is only half applied.
        /// </summary>
        private bool _isApplyingWindowSettings;
        /// <summary>
        /// Semaphore with a single slot, so only one holder at a time can pass it.
        /// </summary>
        private readonly SemaphoreSlim _playButtonActionGate = new(1, 1);
        private readonly bool _initializeRuntimeServices;
        private bool _isClosingForDialogs;
        /// <summary>
        /// Time of the last left press on the title bar that started a drag; it is reset to null
        /// after a double-click, so a third press starts a new pair.
        /// </summary>
        private DateTime? _lastTitleBarClickTime;
        private static int _gameClientStartDialogOpen;

        /// <summary>
        /// Win32 import that returns the system double-click interval in milliseconds.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetDoubleClickTime();

        private TrayIcon? _trayIcon;

        private DateTime _lastMessageBoxShown = DateTime.MinValue;

        /// <summary>
        /// Runtime constructor; it delegates with all services turned on.
        /// </summary>
        public MainView() : this(initializeRuntimeServices: true)
        {
        }

        /// <summary>
        /// With initializeRuntimeServices false, only the XAML, localized texts, menu item template
        /// and play button template are set up; no events are subscribed and no tray icon, taskbar
        /// handling, easter egg or backup check is started.
        /// </summary>
        internal MainView(bool initializeRuntimeServices)
        {
            _initializeRuntimeServices = initializeRuntimeServices;
            // Must run before ApplyLocalizationDefaults, which looks up controls by name.
            InitializeComponent();
            ApplyLocalizationDefaults();
            // The visual for each menu item is built by NavigationMenuTemplates with this window
            // passed in.
            NavigationMenu.ItemTemplate = new FuncDataTemplate<object>((_, scope) => NavigationMenuTemplates.BuildMainMenuItem(this, scope));
            SidebarPlayButton.Template = PlayButtonTemplate;

            if (!initializeRuntimeServices)
            {
                return;
            }

            Closing += OnWindowClosing;
            Opened += MainView_Opened;

            WindowsTaskbarIconService.KeepTaskbarIconVisible(this);

            // Every move or resize restarts the debounced save; while settings are being loaded
            // the call returns at once.
            PositionChanged += (_, _) => ScheduleWindowSettingsSave();
            Resized += (_, _) => ScheduleWindowSettingsSave();

            // FindControl returns null when no control has that name, so each handler below is
            // attached only if its control exists.
            var maximizeRestoreButton = this.FindControl<Button>("MaximizeRestoreButton");
            var titleBar = this.FindControl<Border>("TitleBar");

            if (maximizeRestoreButton != null)
            {
                maximizeRestoreButton.Click += MaximizeRestoreWindow_Click;
            }

            if (titleBar != null)
            {
                titleBar.PointerPressed += TitleBar_PointerPressed;
            }

            InitializeTrayIcon();

            _easterEggService = new ChickenBucketEasterEggService(this, EasterEggLayer);

            // The backup check runs only when the run context reports a runtime game directory,
            // and it is fire-and-forget; its errors are caught and logged inside
            // RunStartupBackupCheckAsync.
            if (LauncherRunContextService.DetectCurrent().IsRuntimeGameDirectory)
            {
                var backupService = new BackupService();
                _ = RunStartupBackupCheckAsync(backupService);
            }
            else
            {
                Console.WriteLine("[STARTUP] Startup backup skipped outside runtime game startup.");
            }

            // Static events on MainViewModel and MessageService are routed to this window's
            // dialog, notification and message box handlers.
            MainViewModel.ShowConfirmationDialogRequested += ShowConfirmationDialogHandler;
            MainViewModel.ShowConfirmationDialogWithOptionRequested += ShowConfirmationDialogWithOptionHandler;
            MessageService.NotificationRequested += ShowNotification;

            // The event passes title, message, link, while ShowMessageBox takes the message first,
            // so the arguments are reordered here.
            MessageService.MessageBoxRequestedWithLink += (title, message, link) =>
            {
                ShowMessageBox(message, title, link);
            };
            MainViewModel.ShowMessageBoxRequested += OnShowMessageBoxRequested;
            MainViewModel.InstallErrorDialogRequested += OnInstallErrorDialogRequested;
            MainViewModel.InstallChoiceDialogRequested += OnInstallChoiceDialogRequested;

            // Track window state changes to update maximize icon
            PropertyChanged += MainView_PropertyChanged;
            // Each new view model receives a reference to this window and is told the current
            // presence state.
            DataContextChanged += (_, _) =>
            {
                (DataContext as MainViewModel)?.SetMainView(this);
                PublishWindowPresence();
            };
            PublishWindowPresence();
        }

        /// <summary>
        /// The window counts as present when it is visible and not minimized; this runs on
        /// construction, on DataContext changes and when WindowState or IsVisible changes.
        /// </summary>
        private void PublishWindowPresence()
        {
            LauncherWindowPresence.Update(IsVisible && WindowState != WindowState.Minimized);
            (DataContext as MainViewModel)?.NotifyLauncherWindowPresenceChanged();
        }

        /// <summary>
        /// If a backup for today exists, it may take a snapshot of damaged settings and then cleans
        /// SaveVariables, with a notice when files were removed; otherwise it creates a backup,
        /// reports the result and cleans silently. Cleanup runs on the thread pool while it holds
        /// the settings folder lock.
        /// </summary>
        private async Task RunStartupBackupCheckAsync(BackupService backupService)
        {
            try
            {
                if (backupService.BackupExistsToday())
                {
                    Console.WriteLine("Backup for today already exists.");

                    var damagedTodayBackupExists = backupService.DamagedBackupExistsToday();
                    // Because && short-circuits, CreateBackupIfSettingsDamagedAsync is called only
                    // when no damaged backup exists for today.
                    var createdFreshDamageSnapshot = !damagedTodayBackupExists &&
                        await backupService.CreateBackupIfSettingsDamagedAsync();
                    if (createdFreshDamageSnapshot)
                    {
                        var damage = backupService.LastBackupDamage;
                        // Comparing with true treats a null LastBackupDamage the same as false.
                        if (damage?.FirstStrike == true)
                        {
                            ShowSettingsDamageNotification(damage);
                        }
                    }

                    // Jeśli backup istnieje, sprawdzamy SaveVariables i usuwamy duplikaty
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // The lock is held until the lambda exits, so cleanup does not overlap
                            // other work that takes the same settings folder lock.
                            using var settingsLock = await BackupService.LockSettingsFolderAsync();
                            var cleanedFilesCount = backupService.CleanupSaveVariables();
                            if (cleanedFilesCount > 0)
                            {
                                // Cleanup runs on a pool thread, so the notice is sent to the UI
                                // thread; it is shown only when at least one file was removed.
                                _ = Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    var title = AppResources.ResourceManager.GetString("SettingsCleanupTitle", AppResources.Culture);
                                    var messageFormat = AppResources.ResourceManager.GetString("RemovedUnnecessarySaveVariablesFormat", AppResources.Culture);
                                    ShowNotification(title, string.Format(messageFormat, cleanedFilesCount));
                                });
                            }
                        }
                        catch (Exception cleanupEx)
                        {
                            Console.WriteLine($"Error during SaveVariables cleanup: {cleanupEx.Message}");
                            // Logging and upload run in their own task, so the catch block returns
                            // at once.
                            _ = Task.Run(() => App.LogErrorAndUpload(cleanupEx, "SaveVariablesCleanupError"));
                        }
                    });
                }
                else
                {
                    Console.WriteLine("No backup for today found. Creating backup using settings-defined method.");
                    var created = await backupService.CreateBackupAsync("_CoABackup");
                    // On failure the user is told that the launcher continues, and the method
                    // returns before cleanup, so no cleanup runs after a failed backup.
                    if (!created)
                    {
                        _ = Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            ShowNotification(
                                AppResources.ResourceManager.GetString("BackupFailedTitle", AppResources.Culture),
                                AppResources.ResourceManager.GetString("FailedToCreateSettingsBackupButContinueMessage", AppResources.Culture));
                        });
                        return;
                    }
                    else
                    {
                        // A first-strike damage notice replaces the normal success notice; only
                        // one of the two is shown.
                        var damage = backupService.LastBackupDamage;
                        if (damage?.FirstStrike == true)
                        {
                            ShowSettingsDamageNotification(damage);
                        }
                        else
                        {
                            _ = Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                ShowNotification(AppResources.SettingsBackup, AppResources.AutomaticSettingsBackupCreatedSuccessfully);
                            });
                        }
                    }

                    // Po utworzeniu backupu, uruchamiamy czyszczenie SaveVariables asynchronicznie
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            using var settingsLock = await BackupService.LockSettingsFolderAsync();
                            // The removed-file count is ignored here, unlike in the other branch,
                            // so this cleanup shows no notice.
                            backupService.CleanupSaveVariables();
                        }
                        catch (Exception cleanupEx)
                        {
                            Console.WriteLine($"Error during SaveVariables cleanup: {cleanupEx.Message}");
                            _ = Task.Run(() => App.LogErrorAndUpload(cleanupEx, "SaveVariablesCleanupError"));
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Catches failures from the synchronous and awaited backup calls; errors in the
                // background cleanup tasks are handled by their own catch blocks.
                Console.WriteLine($"Startup backup check failed: {ex.Message}");
                _ = Task.Run(() => App.LogErrorAndUpload(ex, "BackupStartupCheckError"));
            }
        }

        /// <summary>
        /// Posts to the UI thread, so it can be called from continuations that are not running on
        /// it.
        /// </summary>
        private void ShowSettingsDamageNotification(BackupService.SettingsBackupDamage damage)
        {
            _ = Dispatcher.UIThread.InvokeAsync(() =>
            {
                ShowNotification(
                    AppResources.SettingsBackup,
                    SettingsView.FormatSettingsDamageMessage(damage.KeptBackupTime));
            });
        }

        /// <summary>
        /// Geometry is applied on Opened rather than in the constructor; the Background-priority
        /// post logs the bounds again once layout has settled, for comparison with the values
        /// logged right after loading.
        /// </summary>
        private void MainView_Opened(object sender, EventArgs e)
        {
            Console.WriteLine($"[WINDOW_SETTINGS] Opened fired. Bounds={Bounds} ClientSize={ClientSize} Width={Width} Height={Height} WindowState={WindowState} [{DateTime.Now:HH:mm:ss.fff}]");
            Console.WriteLine("[APP_ICON] MainView.Icon loaded from XAML: " + (Icon != null ? "yes" : "NO - avares icon failed to load"));
            LoadWindowSettings();
            Console.WriteLine($"[WINDOW_SETTINGS] LoadWindowSettings returned. Bounds={Bounds} ClientSize={ClientSize} Width={Width} Height={Height} WindowState={WindowState} [{DateTime.Now:HH:mm:ss.fff}]");
            Dispatcher.UIThread.Post(
                () => Console.WriteLine($"[WINDOW_SETTINGS] Settled geometry (post-layout). Bounds={Bounds} ClientSize={ClientSize} WindowState={WindowState} [{DateTime.Now:HH:mm:ss.fff}]"),
                DispatcherPriority.Background);
        }

        private void ApplyLocalizationDefaults()
        {
            Title = $"{AppResources.Launcher}: {AppResources.ChroniclesOfArcadiaFolderName}";
            var checkServerStatusText = this.FindControl<TextBlock>("CheckServerStatusText");

            checkServerStatusText.Text = AppResources.ResourceManager.GetString("CheckServerStatus", AppResources.Culture);
        }

        /// <summary>
        /// IsVisible and WindowState changes both update presence, while only WindowState changes
        /// also switch the maximize icon and schedule a save.
        /// </summary>
        private void MainView_PropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == Window.WindowStateProperty || e.Property == Visual.IsVisibleProperty)
            {
                PublishWindowPresence();
            }

            if (e.Property == Window.WindowStateProperty)
            {
                var maximizeIcon = this.FindControl<Icon>("MaximizeIcon");
                if (maximizeIcon != null)
                {
                    // Shows the restore glyph while maximized and the square glyph in any other
                    // state.
                    maximizeIcon.Value = WindowState == WindowState.Maximized
                        ? "fa-regular fa-window-restore"
                        : "fa-regular fa-square";
                }

                // Maximize and restore are saved through the same debounce as moves; a state
                // change made while loading is ignored.
                ScheduleWindowSettingsSave();
            }
        }

        private void MaximizeRestoreWindow_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void TitleBar_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            // Only left presses are handled; other buttons pass through unhandled.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                // Check for double-click
                if (_lastTitleBarClickTime.HasValue && (DateTime.Now - _lastTitleBarClickTime.Value) <= DoubleClickThreshold)
                {
                    // A second left press within the threshold toggles maximize instead of
                    // starting a drag.
                    MaximizeRestoreWindow_Click(sender, new RoutedEventArgs());
                    _lastTitleBarClickTime = null; // Reset to prevent triple-click triggering again immediately
                }
                else
                {
                    // Starts the system move loop; the timestamp is recorded afterwards so the
                    // next press can be compared with it.
                    BeginMoveDrag(e);
                    _lastTitleBarClickTime = DateTime.Now;
                }
                // Marks the press as handled so it does not bubble to parent controls.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Tries handoff placement, then MelroTra.ini, then defaults; if DataContext is not a
        /// MainViewModel it returns without applying anything.
        /// </summary>
        private void LoadWindowSettings()
        {
            _isApplyingWindowSettings = true;
            try
            {
                // Environment.ProcessPath can be null, in which case the application base
                // directory is used.
                var exeDirectory = Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory;
                var configPath = Path.Combine(exeDirectory, "MelroTra.ini");

                // Use the existing MainViewModel instance instead of creating a new one
                if (DataContext is not MainViewModel mainViewModel)
                {
                    return;
                }

                if (TryApplyHandoffWindowGeometry(mainViewModel))
                {
                    return;
                }

                // With no ini file the default centred geometry is used.
                if (!File.Exists(configPath))
                {
                    ApplyDefaultWindowGeometry(mainViewModel);
                    return;
                }

                // Odczyt z MelroTra.ini
                var lines = File.ReadAllLines(configPath);
                // Only lines inside [Launcher] are read; a key that appears twice keeps its last
                // value, and a value that is not an integer is skipped.
                bool inLauncherSection = false;
                int? savedX = null, savedY = null, savedWidth = null, savedHeight = null;
                bool? isMaximized = null;

                foreach (var line in lines)
                {
                    var trimmedLine = line.Trim();

                    // Sprawdź czy to początek nowej sekcji
                    if (trimmedLine == "[Launcher]")
                    {
                        inLauncherSection = true;
                        continue;
                    }
                    else if (trimmedLine.StartsWith("[") && trimmedLine.EndsWith("]"))
                    {
                        inLauncherSection = false;
                        continue;
                    }

                    // Odczyt wartości w sekcji [Launcher]
                    if (inLauncherSection)
                    {
                        // Splits at the first '=' only, so the value keeps any later '=' and then
                        // simply fails the integer parse.
                        var parts = trimmedLine.Split('=', 2);
                        if (parts.Length == 2)
                        {
                            var key = parts[0].Trim();
                            if (int.TryParse(parts[1].Trim(), out var value))
                            {
                                switch (key)
                                {
                                    case "WindowPositionX":
                                        savedX = value;
                                        break;
                                    case "WindowPositionY":
                                        savedY = value;
                                        break;
                                    case "WindowWidth":
                                        savedWidth = value;
                                        break;
                                    case "WindowHeight":
                                        savedHeight = value;
                                        break;
                                    case "WindowMaximized":
                                        // Only 1 means maximized; any other integer means normal.
                                        isMaximized = value == 1;
                                        break;
                                }
                            }
                        }
                    }
                }

                Console.WriteLine($"[WINDOW_SETTINGS] Ini values parsed: x={savedX} y={savedY} width={savedWidth} height={savedHeight} isMaximized={isMaximized}");

                // All four numbers are required, while a missing WindowMaximized is allowed and
                // treated as not maximized.
                if (!savedWidth.HasValue || !savedHeight.HasValue || !savedX.HasValue || !savedY.HasValue)
                {
                    Console.WriteLine("[WINDOW_SETTINGS] Incomplete ini geometry, falling back to defaults");
                    ApplyDefaultWindowGeometry(mainViewModel);
                    return;
                }

                // Returns false when there is no primary screen or when the saved title bar area
                // is off-screen, and the defaults are used in that case.
                if (!TryApplyWindowGeometry(
                    mainViewModel,
                    savedX.Value,
                    savedY.Value,
                    savedWidth.Value,
                    savedHeight.Value,
                    isMaximized == true,
                    "ini"))
                {
                    ApplyDefaultWindowGeometry(mainViewModel);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to load window settings: {ex.Message}");
                // Even after a failure, defaults are applied when a view model is available.
                if (DataContext is MainViewModel fallbackViewModel)
                {
                    ApplyDefaultWindowGeometry(fallbackViewModel);
                }
            }
            finally
            {
                // Clears the flag on every exit, including early returns and exceptions, so later
                // moves are saved again.
                _isApplyingWindowSettings = false;
            }
        }

        /// <summary>
        /// Returns false when no acknowledged handoff request or no placement exists, which lets
        /// the ini path run.
        /// </summary>
        private bool TryApplyHandoffWindowGeometry(MainViewModel mainViewModel)
        {
            var request = App.AcknowledgedHandoffRequest;
            var placement = request?.WindowPlacement;
            return placement != null &&
                TryApplyWindowGeometry(
                    mainViewModel,
                    placement.X,
                    placement.Y,
                    placement.Width,
                    placement.Height,
                    placement.Maximized,
                    "setup file");
        }

        /// <summary>
        /// Size is clamped in DIPs against the primary screen, while the position stays in physical
        /// pixels and is checked against every screen. Example: a 1920x1040 px working area at
        /// scaling 1.5 is 1280x693.3 DIP, so the caps are 1210x623.3; a saved 1600x500 becomes
        /// 1210x580.
        /// </summary>
        private bool TryApplyWindowGeometry(
            MainViewModel mainViewModel,
            int physicalX,
            int physicalY,
            int width,
            int height,
            bool isMaximized,
            string source)
        {
            // We need to validate the saved position based on actual screen dimensions
            var primaryScreen = Screens.Primary;
            if (primaryScreen is null)
            {
                Console.WriteLine($"[WINDOW_SETTINGS] No primary screen detected for {source} geometry, falling back to defaults");
                return false;
            }

            var scaling = primaryScreen.Scaling;
            var workingArea = primaryScreen.WorkingArea;
            var workingAreaWidthDip = workingArea.Width / scaling;
            var workingAreaHeightDip = workingArea.Height / scaling;

            // Example: an 800 DIP working width gives 730, which is lifted to the 900 minimum, so
            // a restored window may be wider than a small screen.
            var maxAllowedWidthDip = Math.Max(MinWindowWidthDip, workingAreaWidthDip - WorkingAreaSafetyMarginDip);
            var maxAllowedHeightDip = Math.Max(MinWindowHeightDip, workingAreaHeightDip - WorkingAreaSafetyMarginDip);

            var boundedWidth = Math.Max(MinWindowWidthDip, Math.Min(width, maxAllowedWidthDip));
            var boundedHeight = Math.Max(MinWindowHeightDip, Math.Min(height, maxAllowedHeightDip));

            // Checked before any property is set, so rejected geometry leaves the window
            // untouched.
            if (!IsTitleBarVisibleOnAnyScreen(physicalX, physicalY))
            {
                Console.WriteLine($"[WINDOW_SETTINGS] {source} position off-screen, falling back to defaults");
                return false;
            }

            Width = boundedWidth;
            Height = boundedHeight;
            Position = new PixelPoint(physicalX, physicalY);

            // Maximized is set after Width, Height and Position, so the normal-state bounds are
            // already in place when the window maximizes.
            if (isMaximized)
            {
                WindowState = WindowState.Maximized;
            }

            Console.WriteLine($"[WINDOW_SETTINGS] Applied from {source}: widthDip={boundedWidth} heightDip={boundedHeight} position=({physicalX},{physicalY}) WindowState={WindowState}");

            // The view model receives the clamped size, not the saved one.
            mainViewModel.WindowWidth = boundedWidth;
            mainViewModel.WindowHeight = boundedHeight;
            return true;
        }

        /// <summary>
        /// Returns null while hidden or minimized; X and Y are physical pixels, and Width and
        /// Height are DIPs truncated to whole numbers.
        /// </summary>
        internal HandoffWindowPlacement? CaptureWindowPlacement()
        {
            if (!IsVisible || WindowState == WindowState.Minimized)
            {
                return null;
            }

            return new HandoffWindowPlacement
            {
                X = Position.X,
                Y = Position.Y,
                Width = (int)Width,
                Height = (int)Height,
                Maximized = WindowState == WindowState.Maximized
            };
        }

        /// <summary>
        /// The view model picks the size in DIPs from the working area, and it is converted to
        /// pixels for centring. Example: 1920x1040 px at scaling 1.25 and a 1200x700 DIP choice
        /// give 1500x875 px, so X is the area's X plus 210 and Y is the area's Y plus 82 (integer
        /// division).
        /// </summary>
        private void ApplyDefaultWindowGeometry(MainViewModel mainViewModel)
        {
            // Compute default window size directly from the primary screen working area.
            // Avoid expensive init-time size probing (hidden window screen/layout lifecycle).
            var primaryScreen = Screens.Primary;
            if (primaryScreen is null)
            {
                // Without screen information the view model's own sizing is used and the position
                // is left unchanged.
                mainViewModel.AdjustWindowSize();
                Width = mainViewModel.WindowWidth;
                Height = mainViewModel.WindowHeight;
                Console.WriteLine($"[WINDOW_SETTINGS] Applied default geometry (no screen info): widthDip={Width} heightDip={Height}");
                return;
            }

            var scaling = primaryScreen.Scaling;
            var workingArea = primaryScreen.WorkingArea;
            var workingAreaWidthDip = workingArea.Width / scaling;
            var workingAreaHeightDip = workingArea.Height / scaling;

            mainViewModel.AdjustWindowSizeFromWorkingArea(workingAreaWidthDip, workingAreaHeightDip);

            var defaultWidthDip = mainViewModel.WindowWidth;
            var defaultHeightDip = mainViewModel.WindowHeight;
            var defaultWidthPx = (int)Math.Round(defaultWidthDip * scaling);
            var defaultHeightPx = (int)Math.Round(defaultHeightDip * scaling);

            // Math.Max(0, ...) keeps a window larger than the working area at the area's top-left
            // corner instead of moving it to a negative offset.
            var defaultX = workingArea.X + Math.Max(0, (workingArea.Width - defaultWidthPx) / 2);
            var defaultY = workingArea.Y + Math.Max(0, (workingArea.Height - defaultHeightPx) / 2);

            Width = defaultWidthDip;
            Height = defaultHeightDip;
            Position = new PixelPoint(defaultX, defaultY);

            mainViewModel.WindowWidth = defaultWidthDip;
            mainViewModel.WindowHeight = defaultHeightDip;

            Console.WriteLine($"[WINDOW_SETTINGS] Applied default geometry: widthDip={defaultWidthDip} heightDip={defaultHeightDip} position=({defaultX},{defaultY})");
        }

        /// <summary>
        /// Example: at scaling 2 the band is 240x80 px, so a window at X = -200 on a screen
        /// starting at 0 reaches 40 &gt; 0 and still passes if the vertical ranges also overlap.
        /// </summary>
        private bool IsTitleBarVisibleOnAnyScreen(int physicalX, int physicalY)
        {
            // The title bar is a horizontal DIP band across the top-left of the window frame,
            // not just the window's top-left corner. Check whether any title-bar pixel falls
            // inside any screen's working area.
            foreach (var screen in Screens.All)
            {
                var workingArea = screen.WorkingArea;
                var scaling = screen.Scaling;

                var regionRight = physicalX + (int)Math.Round(TitleBarVisibilityWidthDip * scaling);
                var regionBottom = physicalY + (int)Math.Round(TitleBarVisibilityHeightDip * scaling);

                // Strict comparisons mean a band that only touches a working-area edge does not
                // count as visible.
                var horizontalOverlap = physicalX < workingArea.X + workingArea.Width && regionRight > workingArea.X;
                var verticalOverlap = physicalY < workingArea.Y + workingArea.Height && regionBottom > workingArea.Y;

                if (horizontalOverlap && verticalOverlap)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns at once while settings are being applied; otherwise it replaces any pending save
        /// with a new one that fires after the debounce delay.
        /// </summary>
        private void ScheduleWindowSettingsSave()
        {
            if (_isApplyingWindowSettings)
            {
                return;
            }

            // Cancelling makes the old task's Task.Delay throw OperationCanceledException, which
            // is swallowed below, so only the newest request writes.
            _windowSettingsSaveCts?.Cancel();
            _windowSettingsSaveCts?.Dispose();
            _windowSettingsSaveCts = new CancellationTokenSource();
            var token = _windowSettingsSaveCts.Token;

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(WindowSettingsSaveDebounceMs, token);
                    // The save reads window properties, so it is run on the UI thread.
                    await Dispatcher.UIThread.InvokeAsync(() => SaveWindowSettings());
                }
                catch (OperationCanceledException)
                {
                }
            }, token);
        }

        /// <summary>
        /// Only updates an existing file that already has a [Launcher] section and never creates
        /// either one. Window keys are removed from every section, ignoring case, and five fresh
        /// entries are inserted right after the header, so repeated saves do not add duplicates.
        /// </summary>
        private void SaveWindowSettings()
        {
            try
            {
                // --- ZAPIS DO MELROTRA.INI ---
                var exeDirectory = Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory;
                var configPath = Path.Combine(exeDirectory, "MelroTra.ini");

                // Values are read on the UI thread before entering the synchronized block; Width
                // and Height are truncated to whole DIPs.
                var x = Position.X;
                var y = Position.Y;
                var width = (int)Width;
                var height = (int)Height;
                var isMaximized = WindowState == WindowState.Maximized ? 1 : 0;

                // Reading, filtering and writing run as one unit under MelroTraIniService's
                // synchronization, so another writer cannot interleave.
                MelroTraIniService.ExecuteSynchronized(() =>
                {
                // Returning inside the delegate leaves the save with nothing written when the file
                // is missing.
                if (!File.Exists(configPath))
                    return;

                // Odczyt istniejących linii
                var lines = MelroTraIniService.ReadAllLinesStrict(configPath).ToList();

                // Usuwamy wszystkie poprzednie wpisy dotyczące okna, aby uniknąć duplikatów
                string[] windowSettingKeys =
                {
                    "WindowPositionX",
                    "WindowPositionY",
                    "WindowWidth",
                    "WindowHeight",
                    "WindowMaximized"
                };

                lines = lines
                    .Where(line =>
                    {
                        // Lines without '=' yield an empty key and are kept, which includes
                        // section headers, blank lines and comments.
                        var separatorIndex = line.IndexOf('=');
                        var keyName = separatorIndex >= 0 ? line.Substring(0, separatorIndex).Trim() : string.Empty;
                        return !windowSettingKeys.Contains(keyName, StringComparer.OrdinalIgnoreCase);
                    })
                    .ToList();

                // Znalezienie sekcji [Launcher]
                int launcherIndex = lines.FindIndex(line => string.Equals(line.Trim(), "[Launcher]", StringComparison.OrdinalIgnoreCase));
                // Without a [Launcher] section the method returns before writing, so the filtered
                // list is discarded and the file stays as it was.
                if (launcherIndex < 0)
                    return;

                // Nowe wartości
                string[] sectionUpdates =
                {
                    $"WindowPositionX={x}",
                    $"WindowPositionY={y}",
                    $"WindowWidth={width}",
                    $"WindowHeight={height}",
                    $"WindowMaximized={isMaximized}"
                };

                // Wstawienie wpisów zaraz po [Launcher]
                lines.InsertRange(launcherIndex + 1, sectionUpdates);

                    // Throwing turns a failed write into an exception that the outer catch logs.
                    if (!MelroTraIniService.SafeWriteAllLines(configPath, lines))
                    {
                        throw new IOException("Failed to save MelroTra.ini window settings.");
                    }
                });
            }
            catch (Exception ex)
            {
                // Errors are only logged; nothing retries until the next move, resize or state
                // change.
                Console.WriteLine($"Failed to save window settings: {ex.Message}");
            }
        }

        /// <summary>
        /// Adapts the static MainViewModel event to the window's confirmation dialog.
        /// </summary>
        private async Task<bool> ShowConfirmationDialogHandler(string message, string title)
        {
            return await ShowConfirmationDialog(message, title);
        }

        /// <summary>
        /// Returns both the confirmation result and whether the option checkbox was ticked.
        /// </summary>
        private async Task<(bool result, bool optionChecked)> ShowConfirmationDialogWithOptionHandler(string message, string title, string optionText)
        {
            return await ShowConfirmationDialogWithOption(message, title, optionText);
        }

        /// <summary>
        /// Every notification raised by this window, including those from background tasks once
        /// marshalled, goes through NotificationService.
        /// </summary>
        private void ShowNotification(string title, string message)
        {
            NotificationService.Show(title, message);
        }

        /// <summary>
        /// Returns the fallback when ResourceManager finds no string for the key in the current
        /// culture or its parent cultures.
        /// </summary>
        private static string GetResourceString(string key, string fallback)
        {
            return AppResources.ResourceManager.GetString(key, AppResources.Culture) ?? fallback;
        }
    }
}
