/*
 * Handles the launcher window's lifecycle: bringing it forward, minimizing it to the taskbar or
 * tray, showing modal dialogs and shutting the process down. The main path is
 * LaunchGameClientAsync, which reads MelroTra.ini through LoadLauncherSettings, checks that
 * client.exe exists, limits how many clients run at once, starts the client, and then hides,
 * minimizes or exits the launcher. The message box and both confirmation dialogs share the
 * `_lastMessageBoxShown` timestamp, so together they allow at most one dialog per second. Every
 * exit path goes through PrepareForProcessExit, which saves settings, unsubscribes from static
 * events, disposes the tray icon and view model, and then ends the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using J = Newtonsoft.Json.JsonPropertyAttribute;
using Avalonia;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Controls.Primitives;
using SoltaLor.ViewModels;
using SoltaLor.Services;
using SoltaLor.Assets.Resources;
using System.Management;
using System.Runtime.Versioning;
using System.Text.Json;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Text;
using System.Security.Cryptography;
using Projektanker.Icons.Avalonia;
using System.Net.Http;
using System.Collections.Concurrent;
using Polly;
using Polly.Retry;
using Polly.Timeout;
using IniParser.Parser;
using Avalonia.Data;
using Avalonia.VisualTree;
using LoadingIndicators.Avalonia;
using Newtonsoft.Json.Linq;

namespace SoltaLor.Views
{
    /// <summary>
    /// Main launcher window.
    /// Coordinates the game client launch, tray minimization and dialogs.
    /// </summary>
    public partial class MainView : Window, ILauncherDialogOwnerState
    {
        /// <summary>
        /// The value passed to FromMilliseconds is in milliseconds. On Windows it comes from
        /// GetDoubleClickTime; on any other OS it is a fixed 500 ms.
        /// </summary>
        private static readonly TimeSpan DoubleClickThreshold = TimeSpan.FromMilliseconds(OperatingSystem.IsWindows() ? GetDoubleClickTime() : 500u);
        /// <summary>
        /// A fixed two-minute span.
        /// </summary>
        private static readonly TimeSpan BackupWaitBeforeSelfExit = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Окно лаунчера, отображаемое пользователю.
        /// </summary>
        public void ShowWindow()
        {
            // A hidden or minimized window is restored to Normal and shown before it is raised.
            // Otherwise Topmost and Activate would act on a window the user cannot see.
            if (WindowState == WindowState.Minimized || !IsVisible)
            {
                WindowState = WindowState.Normal;
                Show();
            }
            // Принудительно поднять окно поверх других
            this.Topmost = true;
            // Setting Topmost and then clearing it right away lifts the window above the others
            // without leaving it pinned on top.
            this.Topmost = false;
            this.Activate();
            this.Focus();
        }

        /// <summary>
        /// Exits through PrepareForProcessExit with the default hideWindow false, so the window is
        /// minimized rather than hidden while it shuts down.
        /// </summary>
        private async void CloseApplicationAsync()
        {
            PrepareForProcessExit();
        }

        /// <summary>
        /// Hides the window and exits the process after handing off to the installer.
        /// </summary>
        public void ShutdownAfterInstallHandoff()
        {
            // The window is hidden, not minimized, so nothing stays on screen or in the taskbar
            // while the installer takes over.
            PrepareForProcessExit(hideWindow: true);
        }

        /// <summary>
        /// Uses the same hidden-window exit path as the installer handoff.
        /// </summary>
        internal void CloseForLauncherUpdate()
        {
            PrepareForProcessExit(hideWindow: true);
        }

        /// <summary>
        /// Window settings are saved first, before any teardown. Then handlers are removed from the
        /// static MainViewModel and MessageService events, so requests raised during disposal no
        /// longer reach this window. After that the tray icon is disposed and the view model is
        /// cleaned up. The method does not return to its caller, because it ends with
        /// ProcessExitGuard.Exit(0).
        /// </summary>
        private void PrepareForProcessExit(bool hideWindow = false)
        {
            SaveWindowSettings();

            // Отписываемся от статических событий
            MainViewModel.ShowMessageBoxRequested -= OnShowMessageBoxRequested;
            MainViewModel.InstallErrorDialogRequested -= OnInstallErrorDialogRequested;
            MainViewModel.InstallChoiceDialogRequested -= OnInstallChoiceDialogRequested;
            MainViewModel.ShowConfirmationDialogRequested -= ShowConfirmationDialogHandler;
            MainViewModel.ShowConfirmationDialogWithOptionRequested -= ShowConfirmationDialogWithOptionHandler;
            MessageService.NotificationRequested -= ShowNotification;

            // Скрываем и освобождаем иконку трея
            if (_trayIcon != null)
            {
                // The tray icon is made invisible before Dispose, and the field is set to null so
                // that later checks see no icon.
                _trayIcon.IsVisible = false;
                _trayIcon.Dispose();
                _trayIcon = null;
            }

            if (hideWindow)
            {
                // hideWindow true removes the window from view entirely. The default path only
                // minimizes it.
                Hide();
            }
            else
            {
                WindowState = WindowState.Minimized;
            }

            // Очищаем ресурсы
            if (DataContext is IDisposable disposable)
            {
                // A failure while disposing must not stop the exit. It is logged, and the error
                // upload gets at most two seconds before shutdown continues.
                try
                {
                    disposable.Dispose();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error disposing the main view model on exit: {ex}");
                    try { App.LogErrorAndUpload(ex, "ShutdownDisposeError").Wait(TimeSpan.FromSeconds(2)); } catch { }
                }
            }

            // Pending error reports are flushed for up to three seconds, but only when this
            // process is running as the setup file. Otherwise the exit goes ahead without waiting.
            if (SetupSelfUpdateService.IsCurrentProcessSetupFileRun())
            {
                App.TryFlushErrorReports(TimeSpan.FromSeconds(3));
            }

            // Exit code 0 is used on every path, including after a disposal error.
            ProcessExitGuard.Exit(0);
        }

        /// <summary>
        /// Starts the game client process if it's not already running.
        /// </summary>
        /// <returns>Whether the game client process was actually started (false if it was already running or there was an error)</returns>
        private async Task<bool> LaunchGameClientAsync()
        {
            // Returns true only when the client process was started and is still running after the
            // input-idle wait. Returning true also means the launcher has been minimized, hidden
            // or scheduled to exit. Every refusal, error or early client exit returns false.
            try
            {
                // Получаем доступ к MainViewModel для сохранения PID клиента
                if (DataContext is not MainViewModel mainViewModel)
                {
                    Console.WriteLine("DataContext is not MainViewModel in LaunchGameClientAsync");
                    // Without a MainViewModel there is nowhere to record the client PID, so
                    // nothing is launched.
                    return false;
                }
                // When the Play button is ready to install, it starts the game installation instead of the client.
                if (mainViewModel.PlayButton?.CurrentState == PlayButtonState.InstallReady)
                {
                    // In the InstallReady state the Play button starts or opens the game install
                    // instead. Returning false signals that no client process was started.
                    await mainViewModel.OpenOrStartGameInstallAsync();
                    return false;
                }

                // Получаем путь к папке лаунчера
                var (disableMinimizeTray, closeLauncherOnGameLaunch) = LoadLauncherSettings();
                // While this texture download marker file exists, the launcher is always minimized
                // instead of closed, whatever the close-on-launch setting says.
                string cacheFile = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LauncherCoA", "Cache"), "downloading_texture0.tmp");
                // client.exe is looked up in the launcher's own folder. If Environment.ProcessPath
                // is null, the app base directory is used.
                var launcherFolder = Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory;
                var clientExePath = Path.Combine(launcherFolder, "client.exe");

                // Проверяем, что папка существует
                if (!Directory.Exists(launcherFolder))
                {
                    string reason = string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        GetResourceString(
                            "GameClientLaunchReasonFolderMissingFormat",
                            "The launcher folder was not found: {0}"),
                        launcherFolder);
                    // A missing folder and a missing client.exe use different localized reasons. A
                    // resource that cannot be found falls back to the English text passed to
                    // GetResourceString.
                    ShowGameClientLaunchError(clientExePath, null, reason);
                    return false;
                }
                if (!File.Exists(clientExePath))
                {
                    ShowGameClientLaunchError(clientExePath, null,
                        GetResourceString(
                            "GameClientLaunchReasonClientMissing",
                            "client.exe was not found next to Launcher.exe."));
                    return false;
                }

                // Проверка на дублирующиеся запуски (client.exe)
                try
                {
                    // Only client processes whose command line contains "Launcher" are counted.
                    // That is the argument this method passes when it starts a client, so the
                    // count covers clients launched this way. A process whose command line cannot
                    // be read is left out.
                    var existingClients = Process.GetProcessesByName("client")
                        .Where(p =>
                        {
                            try
                            {
                                string cmd = GetProcessCommandLine(p);
                                return cmd != null && cmd.Contains("Launcher");
                            }
                            catch
                            {
                                return false;
                            }
                        }).ToList();

                    // On a dev server the limit applies per install location. Only clients whose
                    // executable path matches this clientExePath, compared without regard to case,
                    // are counted.
                    if (mainViewModel.IsDevServer)
                    {
                        var existingDevClients = existingClients.Where(p =>
                        {
                            try
                            {
                                return string.Equals(p.MainModule?.FileName, clientExePath, StringComparison.OrdinalIgnoreCase);
                            }
                            catch
                            {
                                return false;
                            }
                        }).ToList();

                        // The limit is three. For example, with three clients already running from
                        // this folder, Count is 3, the user sees the localized message and nothing
                        // is started.
                        if (existingDevClients.Count >= 3)
                        {
                            ShowMessageBox(
                                string.Format(
                                    Assets.Resources.Resources.ResourceManager.GetString("MaxGameClientsPerLocationMessageFormat", Assets.Resources.Resources.Culture)!,
                                    3),
                                Assets.Resources.Resources.LaunchError,
                                null
                            );
                            Console.WriteLine($"Cannot launch dev client: already {existingDevClients.Count} instances running from this location.");
                            return false;
                        }
                        Console.WriteLine($"Current running dev clients from this location: {existingDevClients.Count}/{3}");
                    }
                    else
                    {
                        // Outside dev mode the same limit of three covers every matching client on
                        // the machine, wherever it was installed.
                        if (existingClients.Count >= 3)
                        {
                            ShowMessageBox(
                                string.Format(
                                    Assets.Resources.Resources.ResourceManager.GetString("MaxGameClientsGlobalMessageFormat", Assets.Resources.Resources.Culture)!,
                                    3),
                                Assets.Resources.Resources.LaunchError,
                                null
                            );
                            Console.WriteLine($"Cannot launch client: already {existingClients.Count} instances running globally.");
                            return false;
                        }
                        Console.WriteLine($"Current running clients globally: {existingClients.Count}/{3}");
                    }
                }
                catch (Exception ex)
                {
                    // If counting the running clients fails, the error is logged and the launch
                    // goes ahead without the limit.
                    Console.WriteLine($"Error checking running client instances: {ex.Message}");
                }

                // Запускаем игровой клиент
                System.Diagnostics.Process? process = null;
                // The log excerpt and renderer state are captured before Process.Start, so the
                // start context holds what was on disk before this client ran.
                var clientStartContext = new GameClientStartContext(
                    clientExePath,
                    launcherFolder,
                    IntegrityClientLogExcerpt.CaptureEnd(launcherFolder),
                    GameClientStartWatcher.ReadRendererState(launcherFolder));
                try
                {
                    // "Launcher" is also the marker the duplicate check looks for in command
                    // lines, so this launch counts toward the limit on later attempts.
                    string clientArgs = "Launcher";
                    Console.WriteLine($"Starting client with arguments: {clientArgs}");
                    // UseShellExecute false starts client.exe directly, with the launcher folder
                    // as its working directory.
                    process = Process.Start(new ProcessStartInfo(clientExePath, clientArgs)
                    {
                        WorkingDirectory = launcherFolder,
                        UseShellExecute = false
                    });
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed to start client process: {ex.Message}");
                    // If Start throws, the error dialog receives the exception and the method
                    // returns without recording a PID.
                    ShowGameClientLaunchError(clientExePath, ex);
                    return false; // Process was not started
                }

                if (process != null)
                {
                    // The start watcher begins before the input-idle wait. It is checked
                    // afterwards to see whether the client start already finished or failed.
                    var clientStart = WatchGameClientStartAsync(
                        new GameClientStartWatcher.SystemStartedGameClient(process),
                        clientStartContext);

                    try
                    {
                        // Клиент запущен, сохраняем PID
                        if (DataContext is MainViewModel mvm)
                        {
                            // The PID is recorded as soon as the process exists, before the client
                            // has finished starting.
                            mvm.OnGameClientLaunched(process.Id);
                            Console.WriteLine($"Game client launched with PID: {process.Id}");
                        }

                        // Используем таймаут для предотвращения зависания
                        var waitTask = Task.Run(() => process.WaitForInputIdle(10000)); // Максимум 10 секунд ожидания
                        if (await Task.WhenAny(waitTask, Task.Delay(10000)) == waitTask)
                        {
                            // Awaiting the finished task surfaces any exception from
                            // WaitForInputIdle into the catch below. A timeout is only logged.
                            await waitTask; // Обработать возможные исключения
                        }
                        else
                        {
                            Console.WriteLine("WaitForInputIdle timed out");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"WaitForInputIdle failed: {ex.Message}");
                        // WaitForInputIdle can fail, for example for a process without a window.
                        // In that case a one-second pause takes its place before the launcher
                        // decides what to do next.
                        await Task.Delay(1000); // небольшая задержка для инициализации окна
                    }

                    {
                        // Если наблюдение за стартом уже завершилось или процесс вышел, лаунчер не сворачиваем
                        if (clientStart.IsCompleted || HasExitedSafely(process))
                        {
                            // If the watcher has already completed or the process has exited, the
                            // launcher stays as it is and the method reports that no client is
                            // running.
                            return false;
                        }

                        ShowNotification(Assets.Resources.Resources.ClientLaunched, Assets.Resources.Resources.TheGameClientIsNowRunning);

                        try
                        {
                            if (File.Exists(cacheFile))
                            {
                                // A download still in progress takes priority: the launcher only
                                // minimizes, even when closeLauncherOnGameLaunch is set.
                                ShowNotification(Assets.Resources.Resources.DownloadInProgress, Assets.Resources.Resources.TextureFileIsStillDownloading);
                                await SafeMinimizeWindow(disableMinimizeTray);
                            }
                            else if (closeLauncherOnGameLaunch)
                            {
                                Hide();
                                // The window is hidden first. Exiting is left to
                                // ExitAfterGameClientStartAsync, which receives the start watcher
                                // task and is not awaited here.
                                ExitAfterGameClientStartAsync(clientStart);
                            }
                            else
                            {
                                await SafeMinimizeWindow(disableMinimizeTray);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error handling window state: " + ex.Message);
                            // Passing true forces a plain minimize without the tray, which needs
                            // fewer steps that could fail.
                            await SafeMinimizeWindow(true); // Force minimize in case of error
                        }

                        return true; // Process was started
                    }
                }

                return false; // Process is null
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Critical error in LaunchGameClientAsync: {ex.Message}");
                // Используем путь к client.exe рядом с лаунчером
                string clientPath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory, "client.exe");
                // The client path is rebuilt here because the exception may come from before
                // clientExePath was assigned.
                ShowGameClientLaunchError(clientPath, ex);
                return false; // Process was not started due to exception
            }
        }

        /// <summary>
        /// Safe method for minimizing window, processing exceptions
        /// </summary>
        private async Task SafeMinimizeWindow(bool disableMinimizeTray)
        {
            // disableMinimizeTray true means minimize to the taskbar. false means hide the window
            // and show the tray icon. Every failure falls back to minimizing or hiding, so the
            // method never throws to its caller.
            try
            {
                if (disableMinimizeTray)
                {
                    try
                    {
                        WindowState = WindowState.Minimized;
                        return;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Failed to set WindowState: " + ex.Message);
                        // Hiding leaves the window out of sight even when WindowState cannot be
                        // changed.
                        Hide(); // alternative option if minimizing does not work
                        return;
                    }
                }

                // The window is hidden before the tray icon exists. If the tray setup then fails,
                // the fallbacks below minimize the window instead.
                Hide();

                try
                {
                    if (_trayIcon == null)
                    {
                        InitializeTrayIcon();
                        // A newly created tray icon gets a short delay of
                        // WindowSettingsSaveDebounceMs before it is made visible.
                        await Task.Delay(WindowSettingsSaveDebounceMs);
                    }

                    if (_trayIcon != null)
                    {
                        try
                        {
                            _trayIcon.IsVisible = true;
                            return;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Failed to show tray icon: " + ex.Message);
                            WindowState = WindowState.Minimized; // fallback option
                            return;
                        }
                    }
                    else
                    {
                        // If InitializeTrayIcon leaves `_trayIcon` null, there is no way back from
                        // the tray, so the window is minimized to the taskbar instead.
                        WindowState = WindowState.Minimized; // if tray still not initialized, simply minimize
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error handling tray icon: " + ex.Message);
                    // If there are tray problems, still try to minimize
                    try
                    {
                        WindowState = WindowState.Minimized;
                        return;
                    }
                    catch
                    {
                        // If it doesn't work even this way - just hide
                        Hide();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Critical error in SafeMinimizeWindow: " + ex.Message);
                // Last alternative option - just hide
                try
                {
                    Hide();
                    return;
                }
                catch { /* Игнорируем ошибки при скрытии */ }
            }
        }

        /// <summary>
        /// Shows an informational dialog and opens the link if the user confirms it.
        /// </summary>
        private async void ShowMessageBox(string contentMessage, string contentTitle, string? link = null)
        {
            // Anti-spam: block dialogs within 1 second of the previous one
            if ((DateTime.Now - _lastMessageBoxShown).TotalSeconds < 1.0)
            {
                // Suppressed calls return without any trace. For example, a second request 0.6
                // seconds after any dialog is dropped, whether the first was a message box or a
                // confirmation.
                return;
            }
            // The timestamp is set before the dialog opens, so the one-second window is measured
            // from when a dialog was shown, not when it was closed.
            _lastMessageBoxShown = DateTime.Now;

            // The dialog needs a visible owner window, so a minimized or hidden launcher is
            // restored first.
            if (WindowState == WindowState.Minimized || !IsVisible)
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
            }

            bool result = await LocalizedMessageBox.ShowOkAsync(this, contentTitle, contentMessage);
            if (result && !string.IsNullOrEmpty(link))
            {
                // The link opens only when the OK dialog returns true and a non-empty link was
                // given.
                OpenWebLink(link);
            }
        }

        /// <summary>
        /// Обработчик запросов MainViewModel на отображение подтверждающих диалогов
        /// </summary>
        public async Task<bool> ShowConfirmationDialog(string contentMessage, string contentTitle, string? link = null)
        {
            // Защита от спама: блокируем вызовы чаще чем раз в секунду
            var timeSinceLastDialog = (DateTime.Now - _lastMessageBoxShown).TotalSeconds;
            // A throttled call returns false, which the caller cannot tell apart from the user
            // answering No.
            if (timeSinceLastDialog < 1.0)
            {
                return false;
            }

            _lastMessageBoxShown = DateTime.Now;

            // Убеждаемся, что окно видимо для отображения диалога
            if (WindowState == WindowState.Minimized || !IsVisible)
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
            }

            // Отображаем диалог и ждем ответ пользователя
            bool result = await LocalizedMessageBox.ShowYesNoAsync(this, contentTitle, contentMessage);

            // Если пользователь нажал "Да" и есть ссылка - открываем её
            if (result && !string.IsNullOrEmpty(link))
            {
                // The link opens only after a Yes answer. A No answer or a throttled call never
                // opens it.
                OpenWebLink(link);
            }

            return result;
        }

        /// <summary>
        /// Обработчик запросов MainViewModel на отображение подтверждающих диалогов с опцией (чекбокс)
        /// </summary>
        public async Task<(bool userConfirmed, bool option)> ShowConfirmationDialogWithOption(string contentMessage, string contentTitle, string optionText)
        {
            // Защита от спама: блокируем вызовы чаще чем раз в секунду
            var timeSinceLastDialog = (DateTime.Now - _lastMessageBoxShown).TotalSeconds;
            if (timeSinceLastDialog < 1.0)
            {
                // When throttled, both the confirmation and the checkbox value come back false.
                return (false, false);
            }

            _lastMessageBoxShown = DateTime.Now;

            // Убеждаемся, что окно видимо для отображения диалога
            if (WindowState == WindowState.Minimized || !IsVisible)
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
            }

            // Отображаем диалог с опцией 
            var result = await LocalizedMessageBox.ShowYesNoWithOptionAsync(this, contentTitle, contentMessage, optionText, false);

            // Возвращаем ответ пользователя и выбранную опцию
            return result;
        }

        /// <summary>
        /// Загружает настройку "Сворачивать лаунчер в трей при закрытии"
        /// </summary>
        private bool LoadMinimizeTraySetting()
        {
            // MelroTra.ini is read from the launcher's folder, the same file LoadLauncherSettings
            // reads.
            string settingsPath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ??
                AppDomain.CurrentDomain.BaseDirectory, "MelroTra.ini");

            try
            {
                // Only the first line whose trimmed text starts with "MinimizeToTray" is used. Any
                // later line with the same key is ignored.
                string? traySetting = File.ReadAllLines(settingsPath)
                    .FirstOrDefault(line => line.Trim().StartsWith("MinimizeToTray"));

                if (traySetting != null)
                {
                    string[] parts = traySetting.Split('=');
                    if (parts.Length > 1)
                    {
                        // The result means "tray disabled", so only the value 1 enables the tray.
                        // For example, "MinimizeToTray = 1" gives false, while "MinimizeToTray=0"
                        // or "=yes" gives true.
                        return parts[1].Trim() != "1";
                    }
                }
                return true; // По умолчанию включено
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading from config file: " + ex.Message);
                // A missing or unreadable file yields true, which means minimize to the taskbar
                // instead of the tray.
                return true;
            }
        }

        /// <summary>
        /// Загружает настройки "Свернуть в трей при закрытии" и "Закрывать лаунчер при запуске клиента Arcadia"
        /// </summary>
        private (bool disableMinimizeTray, bool closeLauncherOnGameLaunch) LoadLauncherSettings()
        {
            // Both values are read in a single pass over MelroTra.ini. Their defaults are "tray
            // disabled" and "do not close on launch".
            string settingsPath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ??
                AppDomain.CurrentDomain.BaseDirectory, "MelroTra.ini");

            bool disableMinimizeTray = true;
            bool closeLauncherOnGameLaunch = false;

            try
            {
                // Every line is scanned, so if a key appears more than once, the last occurrence
                // wins.
                foreach (string line in File.ReadAllLines(settingsPath))
                {
                    if (line.Trim().StartsWith("MinimizeToTray"))
                    {
                        // A matching line without '=' makes Split return one element, so [1]
                        // throws. The catch then resets both settings, even ones already parsed.
                        disableMinimizeTray = !(line.Split('=')[1].Trim() == "1");
                    }
                    else if (line.Trim().StartsWith("CloseLauncherOnGameLaunch"))
                    {
                        // Only the exact value 1, after trimming, turns on closing the launcher
                        // when a game client starts.
                        closeLauncherOnGameLaunch = line.Split('=')[1].Trim() == "1";
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error reading from config file: " + ex.Message);
                disableMinimizeTray = true;
                closeLauncherOnGameLaunch = false;
            }

            return (disableMinimizeTray, closeLauncherOnGameLaunch);
        }

        private void ScrollViewer_PointerEntered(object? sender, PointerEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                // Показываем полосу прокрутки при наведении курсора
                scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            }
        }

        private void ScrollViewer_PointerExited(object? sender, PointerEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                // Скрываем полосу прокрутки, когда курсор уходит
                scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            }
        }

        private async void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // The flag is set before the possible dialogs and notification below. It is cleared
            // again only if the close is cancelled.
            _isClosingForDialogs = true; // Устанавливаем флаг перед любым потенциальным диалогом

            bool disableMinimizeTray = LoadMinimizeTraySetting();
            // This is the same texture download marker file that LaunchGameClientAsync checks.
            string cacheFile = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LauncherCoA", "Cache"), "downloading_texture0.tmp");
            if (DataContext is MainViewModel vm)
            {
                bool downloading = vm.IsInstallationOperationInProgress;
                if (downloading || File.Exists(cacheFile))
                {
                    // An install in progress or a texture download still running cancels the
                    // close, so the work can continue in the background.
                    e.Cancel = true; // отменяем закрытие

                    // show notification
                    string kind = downloading ? Assets.Resources.Resources.TheInstallationIsStillProceedingInTheBackground : Assets.Resources.Resources.TheTextureFileIsStillDownloadingInTheBackground;
                    ShowNotification(Assets.Resources.Resources.ProcessContinues, kind + " " + Assets.Resources.Resources.LauncherWillMinimize);

                    // hide instead of close
                    if (disableMinimizeTray)
                    {
                        WindowState = WindowState.Minimized;
                    }
                    else
                    {
                        Hide();

                        // Show tray icon so that user can re-show the window
                        if (_trayIcon == null)
                        {
                            InitializeTrayIcon();
                        }

                        // InitializeTrayIcon is expected to have set `_trayIcon` here. The icon is
                        // made visible so the user has a way to bring the window back.
                        _trayIcon.IsVisible = true;
                    }
                }
                else
                {
                    // Close application
                    CloseApplicationAsync();
                }

                // If DataContext is not a MainViewModel, nothing here runs, the close is not
                // cancelled and the flag stays set.
                if (e.Cancel == true)
                {
                    _isClosingForDialogs = false; // ← Сбрасываем, если закрытие отменено
                }
            }
        }


        /// <summary>
        /// Возвращает командную строку процесса или null, если она недоступна
        /// </summary>
        private static string? GetProcessCommandLine(Process process)
        {
            // The command line is read through WMI's Win32_Process class, looked up by process ID.
            try
            {
                // Получаем командную строку процесса через WMI
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                    $"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {process.Id}"))
                {
                    using (ManagementObjectCollection results = searcher.Get())
                    {
                        // SingleOrDefault returns null when the process has already gone, and the
                        // method then returns null.
                        var result = results.Cast<ManagementBaseObject>().SingleOrDefault();
                        return result?["CommandLine"]?.ToString();
                    }
                }
            }
            catch
            {
                // При ошибке возвращаем аргументы запуска процесса
                try
                {
                    // This fallback returns the arguments from the process's StartInfo. If reading
                    // them throws, the result is null, and a null result keeps the process out of
                    // the client count.
                    return process.StartInfo.Arguments;
                }
                catch
                {
                    return null;
                }
            }
        }

        private void OnWindowPositionChanged(object? sender, PixelPointEventArgs e)
        {
            // Moving or resizing the window only schedules a save through
            // ScheduleWindowSettingsSave. PrepareForProcessExit saves directly on exit.
            ScheduleWindowSettingsSave();
        }

        private void OnWindowResized(object? sender, WindowResizedEventArgs e)
        {
            ScheduleWindowSettingsSave();
        }

        private void OnMessageBoxRequested(string title, string message, string? link)
        {
            // The event passes title before message, but ShowMessageBox takes message first, so
            // the arguments are reordered here. Such requests are also subject to the one-second
            // throttle.
            ShowMessageBox(message, title, link);
        }

        private void OnWindowPresenceChanged(object? sender, EventArgs e)
        {
            // Any change in the window's visibility state is forwarded to PublishWindowPresence.
            PublishWindowPresence();
        }

    }
}
