/*
 * Runs the main launcher window: starting the game, reporting failed starts, hosting dialogs,
 * minimizing and the tray icon. PlayButton_Click lets only one play action run at a time through a
 * one-slot gate. In the Ready state it runs preparation and verification steps before
 * LaunchGameClientAsync. WatchGameClientStartAsync then watches the started client, classifies an
 * early exit and passes it to ReportGameClientStartFailureAsync, which builds a diagnostics record
 * and shows at most one dialog at a time, guarded by _gameClientStartDialogOpen. MinimizeWindow,
 * MinimizeToTray and ToggleWindowVisibility share the lazily created _trayIcon and fall back to a
 * plain minimize when no icon can be made.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using SoltaLor.Services;
using Projektanker.Icons.Avalonia;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using SoltaLor.ViewModels;
using System.Net.Http;
using System.Linq;
using System.Runtime.InteropServices; 
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Reflection;
using Avalonia.Input.GestureRecognizers;
using Avalonia.Styling;
using System.Security.Cryptography;
using System.Windows;
using System.Security.Principal;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Management;
namespace SoltaLor.Views
{
    public partial class MainView : Window, SoltaLor.Services.ILauncherDialogOwnerState
    {
        /// <summary>
        /// Shows a dialog for a client that could not be started at all, as async void so callers
        /// do not await it. The caller's reason only feeds the technical details and the synthetic
        /// exception. The user message and the Run as Administrator button depend on the exception
        /// alone.
        /// </summary>
        private async void ShowGameClientLaunchError(
            string clientExePath,
            Exception? exception = null,
            string? reason = null)
        {
            // Without an exception, a synthetic one carries the reason, or a default sentence when
            // the reason is also null, so the dialog always has an exception to show.
            Exception dialogException = exception
                ?? new InvalidOperationException(reason ?? "The game client could not be started.");

            // Builds three key=value lines. A null exception gives failure_kind=unexpected and a
            // null reason gives reported_reason=not_provided. For example, a Win32Exception with
            // native code 193 gives failure_kind=invalid_file.
            string technicalDetails =
                $"client_path={clientExePath}{Environment.NewLine}" +
                $"reported_reason={reason ?? "not_provided"}{Environment.NewLine}" +
                $"failure_kind={GetGameClientLaunchFailureKind(exception)}";

            // The message and the admin button are derived from the original exception, not
            // dialogException, so a synthetic exception never changes them. The dialog owner is
            // supplied lazily as this window.
            await SoltaLor.Services.UserFacingErrorService.Default.ShowDialogAsync(
                new SoltaLor.Services.UserFacingErrorRequest(
                    "GameClientLaunchFailed",
                    Assets.Resources.Resources.LaunchError,
                    GetGameClientLaunchUserMessage(exception),
                    dialogException,
                    "game_launch",
                    technicalDetails,
                    ShowRunAsAdministratorButton: ShouldOfferRunAsAdministrator(exception)),
                () => this);
        }

        /// <summary>
        /// Reads Process.HasExited without letting it throw, so a polling caller always gets a
        /// plain bool. An InvalidOperationException counts as exited and a Win32Exception counts as
        /// still running.
        /// </summary>
        private static bool HasExitedSafely(Process process)
        {
            try
            {
                return process.HasExited;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Waits for the launch outcome and ends the launcher process after a successful start. A
        /// false result brings the window back on the UI thread instead of exiting.
        /// </summary>
        private async Task ExitAfterGameClientStartAsync(Task<bool> clientStart)
        {
            if (!await clientStart)
            {
                await Dispatcher.UIThread.InvokeAsync(ShowWindow);
                return;
            }

            // Waits up to BackupWaitBeforeSelfExit for the settings-folder lock. The using
            // declaration keeps the lock held through the visibility check and the exit call
            // below.
            using var settingsLock = await SoltaLor.Services.BackupService.TryLockSettingsFolderAsync(
                BackupWaitBeforeSelfExit);

            // Honour a window the user reopened during the wait.
            if (await Dispatcher.UIThread.InvokeAsync(() => IsVisible))
                return;

            // Reached only after a successful start while the window is still hidden. The process
            // ends with code 0 through ProcessExitGuard.
            SoltaLor.Services.ProcessExitGuard.Exit(0);
        }

        /// <summary>
        /// Returns false only when a failure was classified and reporting was attempted. Every
        /// other path returns true, including an exception while watching, so a watch problem never
        /// counts as a failed start.
        /// </summary>
        private async Task<bool> WatchGameClientStartAsync(
            SoltaLor.Services.IStartedGameClient client,
            GameClientStartContext context)
        {
            // These are declared outside the try so that values captured while the client is alive
            // stay usable after it has been disposed.
            SoltaLor.Services.GameClientStartResult result;
            DateTime startedUtc;
            int processId;
            string? crashDump;

            try
            {
                // The client is disposed as soon as watching ends. Its Id and start time are read
                // first because the crash-dump search and the renderer-state read need them after
                // disposal.
                using (client)
                {
                    processId = client.Id;
                    startedUtc = SoltaLor.Services.GameClientStartWatcher.ReadStartTimeUtc(client);
                    result = await SoltaLor.Services.GameClientStartWatcher
                        .WatchAsync(
                            client,
                            SoltaLor.Services.GameClientStartWatcher.WatchDuration,
                            SoltaLor.Services.GameClientStartWatcher.WindowlessWatchDuration,
                            SoltaLor.Services.GameClientStartWatcher.PollInterval)
                        .ConfigureAwait(false);
                }

                // An exit during the watch is not a failure when the launcher itself asked the
                // client to close after the recorded start time.
                if (!result.ExitedDuringWatch
                    || SoltaLor.Services.GameClientProcessService.CloseRequestedSince(startedUtc))
                {
                    return true;
                }

                // Searches the game's Crash folder, narrowed by the start time and the observed
                // exit code.
                crashDump = await SoltaLor.Services.GameClientStartWatcher
                    .FindCrashDumpAsync(
                        Path.Combine(context.GameDirectory, "Crash"),
                        startedUtc,
                        result.ExitCode)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Errors while watching are logged and uploaded, then treated as a successful
                // start.
                await App.LogErrorAndUpload(ex, "GameClientStartWatchException").ConfigureAwait(false);
                return true;
            }

            // The classifier only learns whether a dump was found. A null result means the exit
            // does not count as a failure.
            var failure = SoltaLor.Services.GameClientStartFailureClassifier
                .Classify(result, crashDump is not null);
            if (failure is null) return true;

            // Reporting errors are logged, but the method still returns false because a failure
            // was already classified.
            try
            {
                await ReportGameClientStartFailureAsync(
                        failure,
                        result,
                        context,
                        startedUtc,
                        processId,
                        crashDump)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await App.LogErrorAndUpload(ex, "GameClientStartReportException").ConfigureAwait(false);
            }
            return false;
        }

        /// <summary>
        /// Gathers evidence about a failed start into one diagnostics record, then either only
        /// sends it or shows the user a dialog that carries it. The caller's ConfigureAwait(false)
        /// means this usually runs off the UI thread, so only the dialog is marshalled back to it.
        /// </summary>
        private async Task ReportGameClientStartFailureAsync(
            SoltaLor.Services.GameClientStartFailure failure,
            SoltaLor.Services.GameClientStartResult result,
            GameClientStartContext context,
            DateTime startedUtc,
            int processId,
            string? crashDump)
        {
            // System info, the log excerpt and the dependency check read the file system, so each
            // runs on the thread pool, one after another. The crash dump is read inline, and only
            // when a dump path was found.
            var systemInfo = await Task.Run(SoltaLor.Services.GameClientSystemInfo.Read)
                .ConfigureAwait(false);
            // The excerpt is capped at MaximumExcerptCharacters and taken from the client session
            // that started after the ClientLogBefore snapshot in the start context.
            var clientLog = await Task.Run(() => IntegrityClientLogExcerpt.ReadSessionStartedAfter(
                context.GameDirectory, context.ClientLogBefore, IntegrityClientLogExcerpt.MaximumExcerptCharacters)).ConfigureAwait(false);
            var crash = crashDump is null
                ? null
                : SoltaLor.Services.GameClientStartWatcher.ReadCrashDump(crashDump);
            var dependencies = await Task.Run(() => SoltaLor.Services.GameClientDependencyCheck
                .Inspect(
                    context.ClientExePath,
                    context.GameDirectory,
                    Path.Combine(context.GameDirectory, "win64"))).ConfigureAwait(false);

            // StartedUtc labels the watcher's DateTime as UTC with a zero offset. ExceptionType
            // uses ExitCode, or 0 when no exit code was observed. ClientMessages is null for an
            // empty list and otherwise joined, so ["a","b"] becomes "a | b". ClientLogSessionFound
            // is false without an excerpt and otherwise tests for the start marker with ordinal
            // comparison.
            var diagnostics = new SoltaLor.Services.UpdateOperationDiagnostics("game_client_start")
            {
                StartedUtc = new DateTimeOffset(startedUtc, TimeSpan.Zero),
                FailureStage = failure.Stage,
                LauncherVersion = typeof(MainView).Assembly.GetName().Version?.ToString(),
                ClientVersion = SoltaLor.Services.GameClientStartWatcher.ReadFileVersion(context.ClientExePath),
                ExitCode = result.ExitCode,
                ExitStatus = failure.ExitStatus,
                ExceptionType = SoltaLor.Services.GameClientStartFailureClassifier
                    .StatusName(result.ExitCode ?? 0),
                ClientAliveMs = (long)result.Alive.TotalMilliseconds,
                ClientWindowSeen = result.GameWindowSeen,
                ClientIntroSeen = result.IntroSeen,
                ClientMessages = result.Messages.Count == 0 ? null : string.Join(" | ", result.Messages),
                ClientLogSessionFound = clientLog?.Contains(
                    "###################### Binary Started", StringComparison.Ordinal) ?? false,
                CrashDumpWritten = failure.CrashDumpWritten,
                CrashCode = crash?.Code,
                CrashModule = crash?.FaultModule,
                RendererBefore = context.RendererBefore,
                RendererAfter = SoltaLor.Services.GameClientStartWatcher
                    .ReadRendererState(context.GameDirectory, processId),
                Dependencies = SoltaLor.Services.GameClientDependencyCheck.Format(dependencies)
            };
            // The fingerprint is computed last, after every field including the system info has
            // been set on the record.
            systemInfo.AddTo(diagnostics);
            diagnostics.Fingerprint = diagnostics.CreateFingerprint();

            // Only reports the record when the client explained the failure itself, or when
            // another start dialog is already open. CompareExchange atomically switches the flag
            // from 0 to 1, so among concurrent failures only the one that sees 0 claims the
            // dialog. Because || short-circuits, an explained failure never touches the flag.
            if (failure.ClientExplained
                || Interlocked.CompareExchange(ref _gameClientStartDialogOpen, 1, 0) != 0)
            {
                await SoltaLor.Services.UpdateOperationDiagnosticsReporter
                    .ReportAsync(diagnostics)
                    .ConfigureAwait(false);
                return;
            }

            try
            {
                // Builds the advice text, the external link and its label from the failure, system
                // info and dependency results, with GetResourceString supplying the localized
                // wording.
                var advice = SoltaLor.Services.GameClientStartAdviceBuilder.Build(
                    failure,
                    systemInfo,
                    dependencies,
                    GetResourceString);
                // The synthetic exception states exit status, lifetime and stage. The lifetime
                // uses invariant culture and one decimal, so 1.27 seconds always prints as 1.3 s
                // whatever the locale. The log excerpt fills the details slot and the diagnostics
                // record travels with the request.
                var request = new SoltaLor.Services.UserFacingErrorRequest(
                    "GameClientStartFailed",
                    GetResourceString("GameStartFailedTitle", "The game closed right after start"),
                    advice.Message,
                    new InvalidOperationException(
                        $"Game client ended with {failure.ExitStatus} after " +
                        $"{result.Alive.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)} s " +
                        $"({failure.Stage})."),
                    "game_start",
                    clientLog,
                    ExternalActionUrl: advice.ActionUrl,
                    ExternalActionText: advice.ActionText,
                    Diagnostics: diagnostics);

                // The dialog is shown on the UI thread and awaited there, so the flag stays set
                // until the dialog finishes.
                await Dispatcher.UIThread.InvokeAsync(async () =>
                    await SoltaLor.Services.UserFacingErrorService.Default.ShowDialogAsync(
                        request,
                        () => this));
            }
            finally
            {
                // The flag is cleared in finally, so an exception while building or showing the
                // dialog still lets a later failure open one.
                Interlocked.Exchange(ref _gameClientStartDialogOpen, 0);
            }
        }

        /// <summary>
        /// Picks the localized message for the failure kind, with English text passed as the
        /// default. The "windows_error" and "unexpected" kinds both fall to the generic message.
        /// </summary>
        private static string GetGameClientLaunchUserMessage(Exception? exception)
        {
            return GetGameClientLaunchFailureKind(exception) switch
            {
                "missing" => GetResourceString(
                    "GameClientLaunchMissingUserMessage",
                    "The launcher could not find the files required to start the game. " +
                    "Make sure the launcher is in the main game folder, " +
                    "then repair or reinstall the game files if necessary."),
                "access_denied" => GetResourceString(
                    "GameClientLaunchAccessDeniedUserMessage",
                    "Windows blocked access to the game files. " +
                    "Choose Run as Administrator below and check whether security software quarantined or blocked the game."),
                "invalid_file" => GetResourceString(
                    "GameClientLaunchInvalidFileUserMessage",
                    "The game executable appears to be damaged or incompatible. " +
                    "Repair the game installation and try again."),
                _ => GetResourceString(
                    "GameClientLaunchUnknownUserMessage",
                    "The game could not be started. " +
                    "Close other game instances and try again. " +
                    "If the problem continues, contact support.")
            };
        }

        /// <summary>
        /// Exception types are checked before Win32 native codes. Codes 2 or 3 map to missing, 5 or
        /// 740 to access_denied, 193 to invalid_file, and any other code to windows_error. Null and
        /// every other exception type give unexpected.
        /// </summary>
        private static string GetGameClientLaunchFailureKind(Exception? exception)
        {
            if (exception is FileNotFoundException or DirectoryNotFoundException)
                return "missing";
            if (exception is UnauthorizedAccessException)
                return "access_denied";
            if (exception is System.ComponentModel.Win32Exception win32)
            {
                return win32.NativeErrorCode switch
                {
                    2 or 3 => "missing",
                    5 or 740 => "access_denied",
                    193 => "invalid_file",
                    _ => "windows_error"
                };
            }

            return "unexpected";
        }

        /// <summary>
        /// Returns true in the same cases that GetGameClientLaunchFailureKind calls access_denied.
        /// The admin button therefore appears only beside the access-denied message.
        /// </summary>
        private static bool ShouldOfferRunAsAdministrator(Exception? exception)
        {
            if (exception is UnauthorizedAccessException)
                return true;
            if (exception is System.ComponentModel.Win32Exception win32)
            {
                return win32.NativeErrorCode is 5 or 740;
            }

            return false;
        }

        /// <summary>
        /// The event delivers the title first but ShowMessageBox takes the message first, so the
        /// arguments are swapped here.
        /// </summary>
        private void OnShowMessageBoxRequested(string title, string message, string link)
        {
            ShowMessageBox(message, title, link);
        }
        
        /// <summary>
        /// A minimized or hidden window is restored and activated first so the modal box has a
        /// visible owner. The time of showing is recorded in _lastMessageBoxShown.
        /// </summary>
        private async Task OnInstallErrorDialogRequested(string title, string message)
        {
            if (WindowState == WindowState.Minimized || !IsVisible)
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
            }
            _lastMessageBoxShown = DateTime.Now;
            await LocalizedMessageBox.ShowOkAsync(this, title, message);
        }

        /// <summary>
        /// Follows the same restore-first rule as the error dialog. Any result other than Primary
        /// or Secondary, such as closing the box, becomes Closed.
        /// </summary>
        private async Task<InstallChoiceDialogResult> OnInstallChoiceDialogRequested(
            string title,
            string message,
            string primaryButtonText,
            string secondaryButtonText)
        {
            if (WindowState == WindowState.Minimized || !IsVisible)
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
            }
            _lastMessageBoxShown = DateTime.Now;

            var result = await LocalizedMessageBox.ShowPrimarySecondaryAsync(
                this,
                title,
                message,
                primaryButtonText,
                secondaryButtonText);

            return result switch
            {
                LocalizedMessageBox.DialogResult.Primary => InstallChoiceDialogResult.Primary,
                LocalizedMessageBox.DialogResult.Secondary => InstallChoiceDialogResult.Secondary,
                _ => InstallChoiceDialogResult.Closed
            };
        }

        /// <summary>
        /// Base close handling runs first. The handlers are attached to static MainViewModel
        /// events, which would keep this window reachable if they were not removed. The easter-egg
        /// service is disposed only if it exists.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Disassemble events to prevent memory leaks
            ViewModels.MainViewModel.ShowMessageBoxRequested -= OnShowMessageBoxRequested;
            ViewModels.MainViewModel.InstallErrorDialogRequested -= OnInstallErrorDialogRequested;
            ViewModels.MainViewModel.InstallChoiceDialogRequested -= OnInstallChoiceDialogRequested;
            ViewModels.MainViewModel.ShowConfirmationDialogRequested -= ShowConfirmationDialogHandler;
            ViewModels.MainViewModel.ShowConfirmationDialogWithOptionRequested -= ShowConfirmationDialogWithOptionHandler;
            _easterEggService?.Dispose();
            
            // The view model is disposed only when this window initialized the runtime services;
            // otherwise the DataContext is left alone.
            if (_initializeRuntimeServices && DataContext is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }

        /// <summary>
        /// Recursively writes every file under path into the open zip stream, putting each folder's
        /// files before its subfolders. The first folderOffset characters of each full path are cut
        /// off to make the entry name relative. For example, with offset 8, C:\Data\Logs\a.txt
        /// becomes Logs\a.txt, which CleanName turns into Logs/a.txt. Folders without files produce
        /// no entry.
        /// </summary>
        private void CompressFolder(string path, ZipOutputStream zipStream, int folderOffset)
        {
            string[] files = Directory.GetFiles(path);
            foreach (string filePath in files)
            {
                FileInfo fileInfo = new FileInfo(filePath);
                // Timestamp and size are set on the entry before PutNextEntry writes its header.
                ZipEntry entry = new ZipEntry(ZipEntry.CleanName(filePath.Substring(folderOffset)))
                {
                    DateTime = fileInfo.LastWriteTime,
                    Size = fileInfo.Length
                };
                zipStream.PutNextEntry(entry);

                // Each file is streamed through a 4 KB buffer, so memory use does not grow with
                // file size. CloseEntry finishes the entry before the next one begins.
                byte[] buffer = new byte[4096];
                using (FileStream fileStream = File.OpenRead(filePath))
                {
                    StreamUtils.Copy(fileStream, zipStream, buffer);
                }
                zipStream.CloseEntry();
            }

            string[] directories = Directory.GetDirectories(path);
            foreach (string directoryPath in directories)
            {
                CompressFolder(directoryPath, zipStream, folderOffset);
            }
        }

        /// <summary>
        /// Handles the title-bar minimize button. Depending on the tray setting, it either
        /// minimizes in place or hides the window into the tray. Each step that throws falls back
        /// to minimizing or hiding instead.
        /// </summary>
        public void MinimizeWindow(object? sender, RoutedEventArgs e)
        {
            try
            {
                // The setting is read before the window changes. True means a plain minimize
                // instead of the tray.
                bool disableMinimizeTray = LoadMinimizeTraySetting();

                try
                {
                    // While an installation runs, a notification says it continues in the
                    // background. A failure here is only logged, so minimizing still goes ahead.
                    if (DataContext is ViewModels.MainViewModel viewModel && viewModel.IsInstallationOperationInProgress)
                    {
                        ShowNotification(Assets.Resources.Resources.InstallationContinues, Assets.Resources.Resources.InstallationContinuesInBackground);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error checking installation status: " + ex.Message);
                }

                if (disableMinimizeTray)
                {
                    try
                    {
                        WindowState = WindowState.Minimized;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Failed to minimize window: " + ex.Message);
                        this.Hide();
                    }
                }
                else
                {
                    // The window is hidden first. The tray path then either shows the icon or
                    // falls back to a minimized window.
                    Hide();
                    try
                    {
                        if (_trayIcon == null)
                        {
                            InitializeTrayIcon();
                            System.Threading.Thread.Sleep(100);
                        }
                        // InitializeTrayIcon already makes a new icon visible, so this branch and
                        // its notification run only for an existing icon that had been hidden. A
                        // freshly created or already visible icon takes the else branch.
                        if (_trayIcon != null && !_trayIcon.IsVisible)
                        {
                            _trayIcon.IsVisible = true;
                            ShowNotification(Assets.Resources.Resources.LauncherMinimizedToTray, Assets.Resources.Resources.LauncherHasBeenMinimizedToTheSystemTray);
                        }
                        else
                        {
                            // The window is shown again only when no icon could be created, so a
                            // minimized window remains in reach.
                            if (_trayIcon == null) Show();
                            WindowState = WindowState.Minimized;
                        }
                    }
                    catch (Exception trayEx)
                    {
                        Console.WriteLine("Tray icon error: " + trayEx.Message);
                        try
                        {
                            Show();
                            WindowState = WindowState.Minimized;
                        }
                        catch
                        {
                            this.Hide();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Critical error in MinimizeWindow: " + ex.Message);
                // A last-resort hide, with its own errors swallowed so the handler never throws.
                try { this.Hide(); } catch { }
            }
        }

        public void CloseWindow(object? sender, RoutedEventArgs e)
        {
            Close();
        }

        public void DragWindow(object? sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }

        /// <summary>
        /// Each social button opens a fixed web address in the default browser. UseShellExecute is
        /// needed for Process.Start to hand a URL to the shell on .NET.
        /// </summary>
        private void DiscordButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://launcher-portal.example/go.php?to=discord&src=launcher",
                UseShellExecute = true
            });
        }

        private void TikTokButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://launcher-portal.example/go.php?to=tiktok&src=launcher",
                UseShellExecute = true
            });
        }

        private void FacebookButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://launcher-portal.example/go.php?to=facebook&src=launcher",
                UseShellExecute = true
            });
        }

        private void InstagramButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://launcher-portal.example/go.php?to=instagram&src=launcher",
                UseShellExecute = true
            });
        }

        private void YoutubeButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://launcher-portal.example/go.php?to=youtube&src=launcher",
                UseShellExecute = true
            });
        }

        private void VimeoButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://launcher-portal.example/go.php?to=vimeo&src=launcher",
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Handles taps on menu entries. It finds the MenuItem from whichever templated element
        /// raised the tap, and ignores the tap when that element type is not recognized or the item
        /// is unavailable. It asks for confirmation before leaving settings, then opens a link or
        /// switches the view.
        /// </summary>
        private async void OnMenuItemTapped(object? sender, PointerPressedEventArgs e)
        {
            if (DataContext is ViewModels.MainViewModel viewModel)
            {
                // Find the MenuItem from the TextBlock, StackPanel or Border that triggered this event
                ViewModels.MenuItem? menuItem = null;
                if (sender is TextBlock textBlock)
                {
                    menuItem = textBlock.DataContext as ViewModels.MenuItem;
                }
                else if (sender is StackPanel stackPanel)
                {
                    menuItem = stackPanel.DataContext as ViewModels.MenuItem;
                }
                else if (sender is Border border)
                {
                    menuItem = border.DataContext as ViewModels.MenuItem;
                }

                if (menuItem != null)
                {
                    if (!menuItem.IsAvailable)
                    {
                        return;
                    }

                    // Confirmation is needed only for a real switch away from SettingsView.
                    // Tapping the settings entry itself, or an item without a view, never asks.
                    bool navigatingAwayFromSettings =
                        menuItem.ViewType != null &&
                        viewModel.CurrentView is SettingsView &&
                        viewModel.CurrentView.GetType() != menuItem.ViewType;

                    if (navigatingAwayFromSettings &&
                        !await viewModel.TryConfirmSettingsNavigationAsync())
                    {
                        return;
                    }
                    
                    // Sync selection of all menu items and sub-items with the current view
                    var currentViewType = viewModel.CurrentView?.GetType();
                    // Selection is reset to match the current view before acting, so an earlier
                    // highlight is cleared; the tapped item is marked just below.
                    foreach(var item in viewModel.MenuItems)
                    {
                        item.IsSelected = item.ViewType == currentViewType;
                        if (item.SubItems != null)
                        {
                            foreach(var subItem in item.SubItems)
                            {
                                subItem.IsSelected = subItem.ViewType == currentViewType;
                            }
                        }
                    }

                    // Items without a ViewType are never marked selected, since they do not change
                    // the view.
                    if (menuItem.ViewType != null)
                    {
                        menuItem.IsSelected = true;
                    }

                    // One specific link first runs the view model's legal-documentation handling
                    // and then opens like any other link. When an item has both a link and a
                    // ViewType, the link wins.
                    if (menuItem.Link == "https://portal.example/legal")
                    {
                        await viewModel.HandleLegalDocumentationClick();
                        OpenWebLink(menuItem.Link);
                    }
                    else if (!string.IsNullOrEmpty(menuItem.Link))
                    {
                        OpenWebLink(menuItem.Link);
                    }
                    else if (menuItem.ViewType != null)
                    {
                        viewModel.HandleMenuItemClick(menuItem);
                    }
                    else
                    {
                        // Fallback
                        var currentType = viewModel.CurrentView?.GetType();
                        // An item with neither a link nor a view only repeats the selection sync,
                        // which keeps the highlight on the current view.
                        foreach(var item in viewModel.MenuItems)
                        {
                            item.IsSelected = item.ViewType == currentType;
                            if (item.SubItems != null)
                            {
                                foreach(var subItem in item.SubItems)
                                {
                                    subItem.IsSelected = subItem.ViewType == currentType;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns without opening anything when the view model disables internet features. Without
        /// a MainViewModel the check is skipped and the URL is passed on.
        /// </summary>
        public void OpenWebLink(string url)
        {
            if (DataContext is ViewModels.MainViewModel viewModel && !viewModel.CanUseInternetFeatures)
            {
                return;
            }

            ExternalLinkService.TryOpenAllowedHttpUrl(url);
        }

        /// <summary>
        /// The single entry point for the play button. What it does depends on
        /// PlayButton.CurrentState.
        /// </summary>
        private async void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ViewModels.MainViewModel viewModel)
                return;

            // WaitAsync(0) does not wait, so a tap while an earlier action is still running is
            // dropped rather than queued.
            if (!await _playButtonActionGate.WaitAsync(0))
                return;

            try
            {
                switch (viewModel.PlayButton.CurrentState)
                {
                    case SoltaLor.Services.PlayButtonState.Ready:
                        // The launching flag is raised before the first await so the button shows
                        // that work is in progress.
                        viewModel.PlayButton.SetLaunching(true);
                        await viewModel.PrepareAddonsForGameLaunchAsync();
                        // The state is checked again after the awaited steps because it can change
                        // while they run. Every abort calls CancelGameLaunchPreparation before
                        // returning.
                        if (viewModel.PlayButton.CurrentState != PlayButtonState.Ready)
                        {
                            viewModel.CancelGameLaunchPreparation();
                            return;
                        }

                        // The first-start settings backup is made before verification and launch.
                        await viewModel.EnsureFirstStartSettingsBackupAsync();
                        if (!await viewModel.VerifyGameReadyBeforeLaunchAsync())
                        {
                            viewModel.CancelGameLaunchPreparation();
                            return;
                        }

                        if (viewModel.PlayButton.CurrentState != PlayButtonState.Ready)
                        {
                            viewModel.CancelGameLaunchPreparation();
                            return;
                        }

                        if (!await LaunchGameClientAsync())
                        {
                            viewModel.CancelGameLaunchPreparation();
                            return;
                        }
                        break;
                    case SoltaLor.Services.PlayButtonState.UpdateReady:
                        if (viewModel.IsUpdateRetryAvailable)
                            await viewModel.RetryUpdateOperationAsync();
                        else
                            await viewModel.StartDownloadUpdates();
                        break;
                    case SoltaLor.Services.PlayButtonState.InstallReady:
                        await viewModel.OpenOrStartGameInstallAsync();
                        break;
                    case SoltaLor.Services.PlayButtonState.Installing:
                        if (viewModel.CanSidebarPlayButtonNavigate)
                            viewModel.ShowGameInstallPanel();
                        break;
                    // A tap while downloading has no effect.
                    case SoltaLor.Services.PlayButtonState.Downloading:
                        break;
                }
            }
            finally
            {
                // Runs for every state, not only Ready. Releasing the gate lets the next tap be
                // accepted.
                viewModel.PlayButton.SetLaunching(false);
                _playButtonActionGate.Release();
            }
        }
    
        /// <summary>
        /// Hides the window into the tray and creates the icon on first use. When no icon can be
        /// made, or anything throws, the window is shown minimized instead. showNotification lets
        /// callers suppress the tray notification.
        /// </summary>
        public void MinimizeToTray(bool showNotification = true)
        {
            try
            {
                Hide();
                
                if (_trayIcon == null)
                {
                    InitializeTrayIcon();
                }
                
                if (_trayIcon != null)
                {
                    _trayIcon.IsVisible = true;
                    if (showNotification) ShowNotification(Assets.Resources.Resources.LauncherMinimizedToTray, 
                        Assets.Resources.Resources.TheLauncherHasBeenMinimizedToTheSystemTray);
                }
                else
                {
                    Show();
                    WindowState = WindowState.Minimized;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in MinimizeToTray: {ex.Message}");
                Show();
                WindowState = WindowState.Minimized;
            }
        }
        
        /// <summary>
        /// Creates the icon only once; later calls only make it visible again. A
        /// DllNotFoundException switches to the legacy builder. Any other error leaves _trayIcon
        /// null, so callers use their minimize fallbacks.
        /// </summary>
        private void InitializeTrayIcon()
        {
            try
            {
                if (_trayIcon == null)
                {
                    _trayIcon = new TrayIcon
                    {
                        Icon = Icon,
                        ToolTipText = Assets.Resources.Resources.ResourceManager.GetString("Tray_ToolTip", Assets.Resources.Resources.Culture)
                    };

                    _trayIcon.Clicked += OnTrayClicked;

                    var trayMenu = new NativeMenu();
                    var toggleMenuItem = new NativeMenuItem(Assets.Resources.Resources.ResourceManager.GetString("Tray_ShowHide", Assets.Resources.Resources.Culture));
                    toggleMenuItem.Click += (sender, args) => ToggleWindowVisibility();
                    var exitMenuItem = new NativeMenuItem(Assets.Resources.Resources.ResourceManager.GetString("Tray_Exit", Assets.Resources.Resources.Culture));
                    // Exit is refused with a message while an installation runs. Otherwise
                    // CloseApplicationAsync is started without being awaited.
                    exitMenuItem.Click += (sender, args) => 
                    {
                        if (DataContext is ViewModels.MainViewModel viewModel && viewModel.IsInstallationOperationInProgress)
                        {
                            ShowMessageBox(Assets.Resources.Resources.YouCannotCloseTheApplicationDuringInstallation, Assets.Resources.Resources.InstallationInProgress);
                            return;
                        }
                        CloseApplicationAsync();
                    };

                    trayMenu.Items.Add(toggleMenuItem);
                    trayMenu.Items.Add(exitMenuItem);
                    _trayIcon.Menu = trayMenu;
                }

                _trayIcon.IsVisible = true;
            }
            catch (DllNotFoundException)
            {
                InitializeTrayIconLegacy();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to initialize tray icon: {ex.Message}");
                _trayIcon = null;
            }
        }

        // Fallback tray icon version
        private void InitializeTrayIconLegacy()
        {
            // Builds the same icon and menu as InitializeTrayIcon, but each menu handler catches
            // its own errors and any failure leaves _trayIcon null.
            try
            {
                if (_trayIcon == null)
                {
                    _trayIcon = new TrayIcon();
                    _trayIcon.Icon = Icon;
                    _trayIcon.ToolTipText = Assets.Resources.Resources.ResourceManager.GetString("Tray_ToolTip", Assets.Resources.Resources.Culture);
                    _trayIcon.Clicked += OnTrayClicked;

                    var trayMenu = new NativeMenu();
                    var toggleMenuItem = new NativeMenuItem(Assets.Resources.Resources.ResourceManager.GetString("Tray_ShowHide", Assets.Resources.Resources.Culture));
                    toggleMenuItem.Click += (sender, args) => 
                    {
                        try
                        {
                            ToggleWindowVisibility();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Error toggling window: {ex.Message}");
                        }
                    };
                    
                    var exitMenuItem = new NativeMenuItem(Assets.Resources.Resources.ResourceManager.GetString("Tray_Exit", Assets.Resources.Resources.Culture));
                    exitMenuItem.Click += (sender, args) => 
                    {
                        try
                        {
                            if (DataContext is ViewModels.MainViewModel viewModel && viewModel.IsInstallationOperationInProgress)
                            {
                                ShowMessageBox(Assets.Resources.Resources.YouCannotCloseTheApplicationDuringInstallation, Assets.Resources.Resources.InstallationInProgress);
                                return;
                            }
                            CloseApplicationAsync();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Error handling exit: {ex.Message}");
                            // If starting CloseApplicationAsync throws, the process ends at once
                            // with code 0.
                            Environment.Exit(0);
                        }
                    };

                    trayMenu.Items.Add(toggleMenuItem);
                    trayMenu.Items.Add(exitMenuItem);
                    _trayIcon.Menu = trayMenu;
                }

                _trayIcon.IsVisible = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to initialize legacy tray icon: {ex.Message}");
                _trayIcon = null;
            }
        }

        private void OnTrayClicked(object? sender, EventArgs e)
        {
            ToggleWindowVisibility();
        }

        /// <summary>
        /// A visible, non-minimized window is minimized and then hidden. A minimized or hidden
        /// window is brought back through ShowWindow.
        /// </summary>
        private void ToggleWindowVisibility()
        {
            if (this.IsVisible && WindowState != WindowState.Minimized)
            {
                WindowState = WindowState.Minimized;
                Hide();
            }
            else
            {
                ShowWindow();
            }
        }
    }
}
