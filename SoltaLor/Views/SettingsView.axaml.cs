/*
 * Code-behind for the settings screen. It lays out the action buttons and the settings-path tile
 * to fit the available width, and it delays view-model setup and the scan for backup archives
 * until after the first paint. It also handles picking, opening and creating folders, starts
 * shortcut creation, and chooses which restore archive is preselected. On Loaded, the view
 * refreshes the action layout and then posts InitializeSettingsAsync. That method awaits the view
 * model, enumerates backups on the thread pool, and hands them to ApplyBackupList, which uses
 * ChooseDefaultBackupIndex. A cached label signature and column count keep resize events from
 * rebuilding the button grid when nothing relevant changed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SoltaLor.ViewModels;
using SoltaLor.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Avalonia.Platform.Storage;
using IniParser;
using IniParser.Model;
using Avalonia.Layout;
using Avalonia.Threading;
using System.Threading.Tasks;

namespace SoltaLor.Views
{
    public partial class SettingsView : UserControl
    {
        private DateTime _lastBackupSuccess = DateTime.MinValue;
        /// <summary>
        /// Starts true, and the constructor's extra DataContextChanged handler sets it back to true
        /// on every DataContext change.
        /// </summary>
        private bool _isInitialToggleSetup = true;

        private readonly Dictionary<StackPanel, Thickness> _stickyColumnBaseMargins = new();

        public SettingsView()
        {
            // InitializeComponent must run first, because ApplyLocalizationDefaults writes to
            // named controls that it creates.
            InitializeComponent();
            ApplyLocalizationDefaults();
            // Connect event handlers
            AttachEventHandlers();

            // Bind DataContext when view is loaded
            DataContextChanged += SettingsView_DataContextChanged;
            Loaded += SettingsView_Loaded;
            CollectNetworkInfoButton.Click += CollectNetworkInfoButton_Click;
            // Showing or hiding the reset button changes the width the button row needs, so the
            // path layout is recomputed. It is posted to the dispatcher rather than run inside the
            // property-change notification.
            ResetPathButton.PropertyChanged += (s, e) =>
            {
                if (e.Property == IsVisibleProperty)
                    Dispatcher.UIThread.Post(ApplySettingsPathLayout, DispatcherPriority.Loaded);
            };
            // This is a second, separate handler alongside SettingsView_DataContextChanged; both
            // run on every DataContext change, including the one made by the view-model
            // constructor.
            DataContextChanged += (s, e) => _isInitialToggleSetup = true;
        }

        private void ApplyLocalizationDefaults()
        {
            LauncherHeaderText.Text = Assets.Resources.Resources.Launcher;
            // This text is looked up through the ResourceManager with the resource Culture. If the
            // key is missing, GetString returns null despite the null-forgiving operator, and Text
            // ends up null.
            OpenBackupsDirectoryText.Text = Assets.Resources.Resources.ResourceManager.GetString(
                "OpenBackupsDirectory",
                Assets.Resources.Resources.Culture)!;
        }

        private void SettingsActionsGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplySettingsActionsLayout(e.NewSize.Width);
        }

        private void SettingsPathTile_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplySettingsPathLayout();
        }

        /// <summary>
        /// Decides whether the path buttons sit beside the path text or drop below it. For example,
        /// a tile 400 wide with 16 padding and a 1 border on each side leaves 366 of content width;
        /// if icon width + minimum text width + button width + 24 of spacing exceeds 366, the
        /// buttons stack.
        /// </summary>
        private void ApplySettingsPathLayout()
        {
            var contentWidth = SettingsPathTile.Bounds.Width
                - SettingsPathTile.Padding.Left
                - SettingsPathTile.Padding.Right
                - SettingsPathTile.BorderThickness.Left
                - SettingsPathTile.BorderThickness.Right;
            // Before the first layout pass, the bounds are zero. Returning here keeps the buttons
            // from being forced into the stacked position by a width that is not real yet.
            if (contentWidth <= 0) return;

            // Measuring with infinite space gives the buttons' natural single-line width, which is
            // what inline placement would need.
            SettingsPathButtons.Measure(Size.Infinity);
            var requiredInlineWidth = SettingsPathIcon.Width
                + SettingsPathMinimumTextWidth
                + SettingsPathButtons.DesiredSize.Width
                + 24;
            var stackButtons = contentWidth < requiredInlineWidth;

            // When stacked, the buttons move to row 1 and span columns 1 and 2, stretched under
            // the text with an 8 top gap. Otherwise they stay in row 0, column 2, aligned right.
            Grid.SetRow(SettingsPathButtons, stackButtons ? 1 : 0);
            Grid.SetColumn(SettingsPathButtons, stackButtons ? 1 : 2);
            Grid.SetColumnSpan(SettingsPathButtons, stackButtons ? 2 : 1);
            SettingsPathButtons.HorizontalAlignment = stackButtons
                ? HorizontalAlignment.Stretch
                : HorizontalAlignment.Right;
            SettingsPathButtons.Margin = stackButtons
                ? new Thickness(0, 8, 0, 0)
                : new Thickness();
        }

        /// <summary>
        /// Clearing both caches forces the label widths to be measured again and the grid to be
        /// reapplied, even if the column count comes out the same as before.
        /// </summary>
        private void RefreshSettingsActionsLayout()
        {
            _settingsActionLabelSignature = null;
            _settingsActionColumns = 0;
            ApplySettingsActionsLayout(SettingsActionsGrid.Bounds.Width);
        }

        private void ApplySettingsActionsLayout(double availableWidth)
        {
            var buttons = new[]
            {
                CreateBackupButton,
                ResetSettingsButton,
                OpenSettingsDirectoryButton,
                OpenBackupsDirectoryButton
            };

            // The narrowest a button may be is its widest single label word plus the button
            // chrome, so ChooseColumns picks a count for which no button must split a word.
            var columns = SettingsActionLayout.ChooseColumns(
                availableWidth,
                MeasureWidestActionWord() + SettingsActionButtonChrome);
            // SizeChanged fires on every resize, so the grid is only rearranged when the column
            // count actually changes.
            if (columns == _settingsActionColumns) return;

            _settingsActionColumns = columns;
            SettingsActionLayout.Apply(SettingsActionsGrid, buttons, columns);
        }

        private double MeasureWidestActionWord()
        {
            var labels = new[]
            {
                CreateBackupLabel,
                ResetSettingsLabel,
                OpenDirectoryLabel,
                OpenBackupsDirectoryText
            };
            // The joined label texts, separated by the ASCII unit-separator control character, act
            // as a cache key. The words are measured again only when some label text changes.
            var signature = string.Join('\u001F', labels.Select(label => label.Text));
            if (signature == _settingsActionLabelSignature) return _settingsActionLabelWidth;

            double widest = 0;
            foreach (var label in labels)
            {
                var typeface = new Avalonia.Media.Typeface(
                    label.FontFamily,
                    label.FontStyle,
                    label.FontWeight);
                // A null Text counts as empty. RemoveEmptyEntries drops the gaps made by repeated
                // spaces, so "Open  backups" measures "Open" and "backups" and keeps the larger
                // width.
                foreach (var word in (label.Text ?? string.Empty).Split(
                    ' ',
                    StringSplitOptions.RemoveEmptyEntries))
                {
                    // Each word is laid out with the label's own family, style, weight and size.
                    // Only Width is read, so no brush is given.
                    var measured = new Avalonia.Media.FormattedText(
                        word,
                        System.Globalization.CultureInfo.CurrentCulture,
                        Avalonia.Media.FlowDirection.LeftToRight,
                        typeface,
                        label.FontSize,
                        null);
                    widest = Math.Max(widest, measured.Width);
                }
            }

            _settingsActionLabelSignature = signature;
            _settingsActionLabelWidth = widest;
            return widest;
        }

        private void SettingsView_DataContextChanged(object sender, EventArgs e)
        {
            // Each time a SettingsViewModel becomes the DataContext, its cancel action is pointed
            // at that view model's IntegrityReport.Cancel. Other DataContext types are ignored.
            if (DataContext is SettingsViewModel settingsViewModel)
            {
                settingsViewModel.CancelReportGenerationAction = settingsViewModel.IntegrityReport.Cancel;
            }
        }

        private void SettingsView_Loaded(object sender, RoutedEventArgs e)
        {
            // The action layout is refreshed on every Loaded, before the one-time initialization
            // guard.
            RefreshSettingsActionsLayout();

            // If the DataContext is not yet a SettingsViewModel, the flag stays unset, so a later
            // Loaded can still start initialization.
            if (_initialLoadStarted || DataContext is not SettingsViewModel viewModel)
                return;

            _initialLoadStarted = true;

            // Give the switched view one idle frame to paint before running any
            // remaining setup work or enumerating restore archives.
            Dispatcher.UIThread.Post(() => InitializeSettingsAsync(viewModel), DispatcherPriority.Background);
        }

        /// <summary>
        /// View-model setup comes first, then the backup scan, then the list is applied. Any
        /// exception is only logged.
        /// </summary>
        private async Task InitializeSettingsAsync(SettingsViewModel viewModel)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            Console.WriteLine("[SETTINGS] SettingsView loaded; deferred initialization started.");
            try
            {
                await viewModel.InitializeAsync();
                Console.WriteLine($"[SETTINGS] ViewModel ready after {stopwatch.ElapsedMilliseconds}ms.");
                // Enumerating archives touches the file system, so it runs on the thread pool. The
                // await brings ApplyBackupList back to the UI thread that started this method.
                var backupFiles = await Task.Run(EnumerateBackupFiles);
                ApplyBackupList(backupFiles);
                Console.WriteLine($"[SETTINGS] Backup list ready after {stopwatch.ElapsedMilliseconds}ms.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SettingsView] Failed to finish settings initialization: {ex.Message}");
            }
            finally
            {
                // This sits in finally so the view model is told initialization ended even when
                // InitializeAsync or the backup scan throws.
                viewModel.CompleteInitialization();
                Console.WriteLine($"[SETTINGS] Settings view ready after {stopwatch.ElapsedMilliseconds}ms.");
            }
        }

        private void CancelReportGeneration()
        {
            if (DataContext is SettingsViewModel viewModel)
            {
                viewModel.IntegrityReport.Cancel();
            }
        }

        private void AttachEventHandlers()
        {
        }

        /// <summary>
        /// Constructor with ViewModel parameters
        /// </summary>
        /// <param name="mainViewModel">Reference to the main ViewModel for navigation</param>
        /// <param name="previousView">Previous view for navigation return</param>
        public SettingsView(MainViewModel mainViewModel, object previousView) : this()
        {
            _mainViewModel = mainViewModel;
            _previousView = previousView;

            // Create ViewModel and set it as DataContext
            var viewModel = new SettingsViewModel(mainViewModel, previousView);

            // Connect notification handling
            viewModel.InitializeNotificationHandler(ShowNotification);

            // DataContext is set last, after the notification handler is connected. The
            // DataContextChanged handlers that this() registered then link the cancel action and
            // reset the toggle flag.
            DataContext = viewModel;
        }

        private async void GenerateReportButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is SettingsViewModel viewModel)
            {
                await viewModel.StartIntegrityReportAsync();
            }
        }

        /// <summary>
        /// Returns true when the path, after full-path normalization, matches a configured backup
        /// folder while ignoring case. It also returns true when the folder directly contains a
        /// .zip that TryParseDailyBackupName accepts or whose name without extension ends in
        /// _addons. Subfolders are not searched.
        /// </summary>
        private bool IsBackupFolder(string path)
        {
            // A null or empty path returns false immediately.
            if (string.IsNullOrEmpty(path)) return false;

            try
            {
                var backupService = new BackupService();
                var backupFolderPaths = backupService.GetBackupFolderPaths();
                var normalizedPath = Path.GetFullPath(path);
                var isBackupFolderPath = backupFolderPaths.Any(backupFolderPath =>
                    string.Equals(normalizedPath, Path.GetFullPath(backupFolderPath), StringComparison.OrdinalIgnoreCase));

                // Vérifier si le dossier contient les fichiers standards de backup
                var hasBackupFiles = false;
                if (Directory.Exists(normalizedPath))
                {
                    var backupFiles = Directory.GetFiles(normalizedPath, "*.zip")
                                             .Where(f => {
                                                 var name = Path.GetFileNameWithoutExtension(f);
                                                 return BackupService.TryParseDailyBackupName(f, out _, out _) || name.EndsWith("_addons");
                                             });
                    hasBackupFiles = backupFiles.Any();
                }

                return isBackupFolderPath || hasBackupFiles;
            }
            catch (Exception ex)
            {
                // Any error, such as a folder that cannot be read, is logged and counts as "not a
                // backup folder", so the selection goes ahead.
                Console.WriteLine($"Error checking if path is backup folder: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Walks up from the current folder to the nearest ancestor that exists. For example, with
        /// only C:\A present, the walk checks C:\A\B\C, then C:\A\B, then returns C:\A.
        /// GetDirectoryName of a root gives null, which ends the loop.
        /// </summary>
        internal static string? GetSettingsFolderPickerStartPath(string? currentFolder, string? documentsFolder)
        {
            try
            {
                for (var start = string.IsNullOrWhiteSpace(currentFolder)
                    ? null
                    : Path.GetFullPath(currentFolder);
                    !string.IsNullOrEmpty(start);
                    start = Path.GetDirectoryName(start))
                {
                    if (Directory.Exists(start)) return start;
                }
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException
                or UnauthorizedAccessException or System.Security.SecurityException)
            {
            }

            // When the current folder is blank, or it or its parents are invalid, missing or
            // inaccessible, the Documents folder is used if it exists. Otherwise null is returned
            // and the picker chooses its own start.
            return !string.IsNullOrWhiteSpace(documentsFolder) && Directory.Exists(documentsFolder)
                ? documentsFolder
                : null;
        }

        /// <summary>
        /// Turns the computed path into a storage folder for the picker. Failures are logged and
        /// give null, so the dialog still opens.
        /// </summary>
        private async Task<IStorageFolder?> GetSettingsFolderPickerStartAsync(IStorageProvider storageProvider)
        {
            var currentFolder = (DataContext as SettingsViewModel)?.InterfaceSaveFolderFullPath;
            var startPath = GetSettingsFolderPickerStartPath(
                currentFolder,
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            if (startPath is null) return null;

            try
            {
                return await storageProvider.TryGetFolderFromPathAsync(startPath);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[SETTINGS] Folder picker start location unavailable: {ex.Message}");
                return null;
            }
        }

        private async void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless the view is hosted directly in a Window.
            if (VisualRoot is Window parentWindow)
            {
                var topLevel = TopLevel.GetTopLevel(parentWindow);
                var storageProvider = topLevel!.StorageProvider;

                var folderDialogOptions = new FolderPickerOpenOptions
                {
                    Title = Assets.Resources.Resources.BrowseButton_Click_SelectCustomSettingsFolder,
                    SuggestedStartLocation = await GetSettingsFolderPickerStartAsync(topLevel.StorageProvider)
                };
                var folders = await storageProvider.OpenFolderPickerAsync(folderDialogOptions);

                // A cancelled picker returns an empty list; only the first folder chosen is used.
                if (folders.Count >= 1)
                {
                    var path = folders[0].TryGetLocalPath();
                    // Folders without a local file-system path cannot be saved as the interface
                    // save path, so the current setting is kept.
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        Console.WriteLine($"[SETTINGS] Selected folder '{folders[0].Name}' has no local file-system path; keeping the current folder.");
                        return;
                    }

                    // A backup location is refused with a message box, and the view model is not
                    // changed.
                    if (IsBackupFolder(path))
                    {
                        MainViewModel.RaiseShowMessageBoxRequested(
                            Assets.Resources.Resources.ResourceManager.GetString("InvalidFolderSelectionTitle", Assets.Resources.Resources.Culture)!,
                            Assets.Resources.Resources.ResourceManager.GetString("InvalidFolderSelectionMessage", Assets.Resources.Resources.Culture)!);
                        return;
                    }

                    if (DataContext is SettingsViewModel viewModel)
                    {
                        viewModel.InterfaceSavePath = path;
                    }
                }
            }
        }

        private void ChangelogButton_Click(object sender, RoutedEventArgs e)
        {
            var url = "https://launcher-news.example/launcher-changelog/";

            // UseShellExecute lets the operating system choose the handler for the address. A
            // failure is only written to the console, so the user sees no message.
            try
            {
                // ✅ Open URL in the system's default browser
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to open URL: {ex.Message}");
            }
        }

        /// <summary>
        /// Creates the interface save folder when it is missing, then opens it in the system file
        /// browser. A failure to create or to open shows a notification with the folder attached,
        /// and a failed creation stops before the open is tried.
        /// </summary>
        private void OpenSettingsDirectory()
        {
            var backupService = new BackupService();
            string settingsDirectory = backupService.GetInterfaceSavePath();

            if (!Directory.Exists(settingsDirectory))
            {
                try
                {
                    Directory.CreateDirectory(settingsDirectory);
                }
                catch (Exception ex)
                {
                    UserFacingErrorService.Default.ShowNotification(new UserFacingErrorRequest(
                        "SettingsFolderCreationFailed",
                        Assets.Resources.Resources.Error,
                        GetLauncherResourceString("FolderCreateFailedUserMessage"),
                        ex,
                        "settings_folder",
                        "folder=" + settingsDirectory));
                    return;
                }
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = settingsDirectory,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                UserFacingErrorService.Default.ShowNotification(new UserFacingErrorRequest(
                    "SettingsFolderOpenFailed",
                    Assets.Resources.Resources.Error,
                    GetLauncherResourceString("FolderOpenFailedUserMessage"),
                    ex,
                    "settings_folder",
                    "folder=" + settingsDirectory));
            }
        }

        private void OpenBackupsDirectory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var backupService = new BackupService();
                // Prefer the location containing existing archives; otherwise choose the first folder that exists.
                var latestBackup = backupService.GetLatestBackup();
                // If GetLatestBackup returns null, GetDirectoryName yields null. The chain then
                // falls through to the first configured folder that exists, and finally to the
                // default backup folder path.
                string backupsDir = Path.GetDirectoryName(latestBackup)
                    ?? backupService.GetBackupFolderPaths().FirstOrDefault(Directory.Exists)
                    ?? backupService.GetBackupFolderPath();

                // Creation is attempted only for a folder that does not exist yet. A creation
                // failure shows its own notification and stops before the shell open is tried.
                if (!Directory.Exists(backupsDir))
                {
                    try
                    {
                        Directory.CreateDirectory(backupsDir);
                    }
                    catch (Exception ex)
                    {
                        UserFacingErrorService.Default.ShowNotification(new UserFacingErrorRequest(
                            "BackupFolderCreationFailed",
                            Assets.Resources.Resources.Error,
                            GetLauncherResourceString("FolderCreateFailedUserMessage"),
                            ex,
                            "backup_folder",
                            "folder=" + backupsDir));
                        return;
                    }
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = backupsDir,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // This outer catch also covers errors thrown by BackupService and Process.Start.
                // Unlike the creation failure, its notification carries no folder detail.
                UserFacingErrorService.Default.ShowNotification(new UserFacingErrorRequest(
                    "BackupFolderOpenFailed",
                    Assets.Resources.Resources.Error,
                    GetLauncherResourceString("FolderOpenFailedUserMessage"),
                    ex,
                    "backup_folder"));
            }
        }

        /// <summary>
        /// This method is handed to the view model in the constructor so that view-model messages
        /// go to NotificationService.
        /// </summary>
        private void ShowNotification(string title, string message)
        {
            NotificationService.Show(title, message);
        }

        private void CreateDesktopShortcut_Click(object sender, RoutedEventArgs e)
        {
            // The two shortcut handlers differ only in the boolean argument and the messages. The
            // task is discarded, so the click returns at once and CreateShortcutAsync must report
            // its own outcome.
            _ = CreateShortcutAsync(
                sender as Button,
                true,
                SettingsViewModel.GetLauncherString("SettingsDesktopShortcutCreatedMessage", "The shortcut was created on the Desktop."),
                SettingsViewModel.GetLauncherString("SettingsDesktopShortcutFailedMessage", "The Desktop shortcut could not be created. Make sure the Desktop folder is writable, then try again."));
        }

        private void CreateStartMenuShortcut_Click(object sender, RoutedEventArgs e)
        {
            _ = CreateShortcutAsync(
                sender as Button,
                false,
                SettingsViewModel.GetLauncherString("SettingsStartMenuShortcutCreatedMessage", "The shortcut was added to the Start menu."),
                SettingsViewModel.GetLauncherString("SettingsStartMenuShortcutFailedMessage", "The Start menu shortcut could not be created. Make sure the Start menu folder is writable, then try again."));
        }

        private void LoadBackupList()
        {
            // Here the scan runs on the calling thread, unlike InitializeSettingsAsync, which
            // moves it to the thread pool.
            ApplyBackupList(EnumerateBackupFiles());
        }

        /// <summary>
        /// The method is static and never touches controls, so it can run on the thread pool. It
        /// keeps restorable .zip names only and sorts newest first, the order
        /// ChooseDefaultBackupIndex relies on.
        /// </summary>
        private static IReadOnlyList<BackupFile> EnumerateBackupFiles()
        {
            // Only list archives the restore flow can launch directly.
            var backupService = new BackupService();
            return backupService.EnumerateBackupFiles("*.zip")
                .Where(f => IsRestorableBackupName(Path.GetFileNameWithoutExtension(f)))
                .Select(filePath => new BackupFile(filePath))
                .OrderByDescending(backupFile => backupFile.BackupTime)
                .ToList();
        }

        /// <summary>
        /// Decides which archive names the restore flow accepts: every daily backup name
        /// BackupService writes (current, damaged and legacy), names ending in _addons, and any
        /// name whose text before the final underscore is 14 to 18 digits, e.g.
        /// "20240101120000_x" passes, "2024_x" does not.
        /// </summary>
        internal static bool IsRestorableBackupName(string fileName) =>
            BackupService.TryParseDailyBackupName(fileName, out _, out _)
            || fileName.EndsWith("_addons")
            || fileName.Contains("_") && Regex.IsMatch(fileName[..fileName.LastIndexOf('_')], @"^\d{14,18}$");

        /// <summary>
        /// The default is index 0, the newest archive. If the newest daily backup is damaged and
        /// not older than the preselection window, the first undamaged daily backup older than it
        /// is chosen instead. For example, [damaged daily 12:00, addons 11:00, good daily the day
        /// before] at 12:30 gives index 2. A backup time after now gives a negative age, which
        /// counts as inside the window.
        /// </summary>
        internal static int ChooseDefaultBackupIndex(IReadOnlyList<BackupFile> newestFirst, DateTime now)
        {
            var latestDaily = newestFirst.FirstOrDefault(backup => backup.IsDaily);
            // Index 0 is returned when the list is empty or has no daily backup, when the newest
            // daily is undamaged, or when the window has passed.
            if (latestDaily is null || !latestDaily.IsDamaged
                || now - latestDaily.BackupTime > DamagedBackupPreselectionWindow)
                return 0;

            for (var index = 0; index < newestFirst.Count; index++)
            {
                var backup = newestFirst[index];
                if (backup.IsDaily && !backup.IsDamaged
                    && backup.BackupTime < latestDaily.BackupTime)
                    return index;
            }

            // Index 0 is also the result when no older undamaged daily backup exists.
            return 0;
        }

        /// <summary>
        /// Puts the kept backup's time, written with a year-month-day, 24-hour pattern, into the
        /// localized format string.
        /// </summary>
        internal static string FormatSettingsDamageMessage(DateTime keptBackupTime) =>
            string.Format(
                GetLauncherResourceString("SettingsDamagedBackupKeptFormat"),
                keptBackupTime.ToString("yyyy-MM-dd HH:mm:ss"));

        private void ApplyBackupList(IReadOnlyList<BackupFile> backupFiles)
        {
            // Replacing ItemsSource discards the old list. An empty list sets no selection, so the
            // combo box stays unselected.
            BackupSelectionComboBox.ItemsSource = backupFiles;
            if (backupFiles.Count > 0)
            {
                BackupSelectionComboBox.SelectedIndex = ChooseDefaultBackupIndex(backupFiles, DateTime.Now);
            }
        }
    }
}
