/*
 * Runs the launcher's Avalonia application and keeps one running instance per executable path,
 * using a named mutex plus a named pipe that later launches use to ask the first instance to show
 * its window. The constructor builds both names from an MD5 of the executable path and hooks the
 * process-wide exception events into a lazily created error-report service. Framework startup
 * takes one of three paths. An uninstall command line opens an uninstall window under its own
 * guard. A second instance signals the first one and exits. The first instance resolves languages,
 * checks for launcher updates behind a splash window, then opens the main window. Language
 * resolution reads or creates MelroTra.ini, stores the result in a lock-guarded static snapshot
 * and points the generated Resources class at external or embedded translations.
 */
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using SoltaLor.Converters;
using SoltaLor.Assets.Resources;
using SoltaLor.ViewModels;
using SoltaLor.Views;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.Resources;

namespace SoltaLor
{
    public partial class App : Application
    {
        /// <summary>
        /// Holds the single-instance mutex for the life of the process. It is set to null only by
        /// ReleaseSingleInstanceMutexForRelaunch. In the uninstall path it holds the uninstall
        /// dialog guard instead, so that handle stays referenced.
        /// </summary>
        private static Mutex? _mutex = null;
        /// <summary>
        /// Base name only. The constructor appends "_" and the lowercase MD5 hex of the executable
        /// path, so launchers run from different folders get different mutexes.
        /// </summary>
        private static string MutexName = "##||SoltaLor||##";
        /// <summary>
        /// Gets the same path-hash suffix as the mutex name, so a second launch finds the pipe of
        /// the instance started from the same executable.
        /// </summary>
        private static string PipeName = "SoltaLorPipe";
        /// <summary>
        /// Guards every read and write of _effectiveLanguageSettings, because startup code and
        /// later callers may reach it from different threads.
        /// </summary>
        private static readonly object EffectiveLanguageSettingsLock = new();
        /// <summary>
        /// Lazy, so the error-report service is created on first use: by an exception handler, by
        /// StartAsync in the first instance, or by any of the logging helpers below.
        /// </summary>
        private static readonly Lazy<SoltaLor.Services.LauncherErrorReportService> LauncherErrorReports =
            new(SoltaLor.Services.LauncherErrorReportService.CreateDefault);
        /// <summary>
        /// Null until language settings are resolved or remembered.
        /// ResolveEffectiveLanguageSettings keeps the first value stored, while
        /// RememberEffectiveLanguageSettings overwrites it.
        /// </summary>
        private static SoltaLor.Services.LanguageSettingsSnapshot? _effectiveLanguageSettings;
        /// <summary>
        /// Passed to AllowSetForegroundWindow. The value -1 grants foreground rights to any
        /// process, so the already running instance may bring its window to the front when this
        /// launch asks it to.
        /// </summary>
        private const int AllowSetForegroundAnyProcess = -1;
        /// <summary>
        /// Compared with the low 16 bits of an IOException HResult. For example, 0x800700E7 &amp;
        /// 0xFFFF = 0xE7 = 231.
        /// </summary>
        private const int ErrorPipeBusy = 231;
        /// <summary>
        /// Windows-only import. SendShowWindowRequest calls it only after
        /// OperatingSystem.IsWindows() returns true, and wraps the call in a try.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);

        /// <summary>
        /// Set only in the first instance, and only when a pending install handoff was acknowledged
        /// and a setup file is waiting on its token. Startup reads it to delay the splash, reuse
        /// the setup's update check, activate the main window and signal the setup's wait.
        /// </summary>
        internal static SoltaLor.Services.GameInstallHandoffRequest? AcknowledgedHandoffRequest
        {
            get;
            private set;
        }

        /// <summary>
        /// Set to true by InitializeApplicationLanguage when session language arguments on the
        /// command line override the languages read from MelroTra.ini or detected from the system.
        /// </summary>
        internal static bool LanguagesChosenByPlayer
        {
            get;
            set;
        }

        /// <summary>
        /// Lets a newly started setup become the first instance. The field is cleared before any
        /// release attempt, so a second call does nothing. Mutex ownership belongs to the thread
        /// that acquired it. OnFrameworkInitializationCompleted runs on the UI thread, which is why
        /// TryRestartIntoReleaseAsync dispatches this method to that thread.
        /// </summary>
        public static void ReleaseSingleInstanceMutexForRelaunch()
        {
            var mutex = _mutex;
            _mutex = null;
            if (mutex == null)
            {
                return;
            }

            try
            {
                // ReleaseMutex throws when the calling thread does not own the mutex. That
                // exception is ignored so the handle is still disposed below.
                mutex.ReleaseMutex();
            }
            catch
            {
            }

            try
            {
                // Closes this process's handle even when the release failed, so that failure
                // cannot keep the handle open.
                mutex.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called after a relaunch could not start. It creates the mutex again with initial
        /// ownership, but only when the field is still null. The createdNew result is discarded, so
        /// this call does not test whether another process took the name in the meantime.
        /// </summary>
        public static void ReacquireSingleInstanceMutexAfterRelaunchFailure()
        {
            try
            {
                // Any exception from creating the mutex is swallowed, which leaves the field null.
                _mutex ??= new Mutex(true, MutexName, out _);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the stored snapshot when there is one; otherwise it stores loadedSettings and
        /// returns it. A snapshot remembered during startup therefore wins over any settings loaded
        /// later. Example: startup stored game "eneu"; a later call passing a file snapshot with
        /// another game code still gets the "eneu" snapshot back.
        /// </summary>
        internal static SoltaLor.Services.LanguageSettingsSnapshot ResolveEffectiveLanguageSettings(
            SoltaLor.Services.LanguageSettingsSnapshot loadedSettings)
        {
            lock (EffectiveLanguageSettingsLock)
            {
                return _effectiveLanguageSettings ??= loadedSettings;
            }
        }

        /// <summary>
        /// Reads the snapshot without storing anything. The result is null before
        /// InitializeApplicationLanguage has run.
        /// </summary>
        internal static SoltaLor.Services.LanguageSettingsSnapshot? PeekEffectiveLanguageSettings()
        {
            lock (EffectiveLanguageSettingsLock)
            {
                return _effectiveLanguageSettings;
            }
        }

        /// <summary>
        /// Normalizes both codes and replaces the stored snapshot. The snapshot's same-language
        /// flag is computed from the normalized codes, not taken from useSameLanguageForLauncher,
        /// so two different inputs that normalize to one code still count as the same language.
        /// </summary>
        internal static void RememberEffectiveLanguageSettings(
            string gameLanguageCode,
            string launcherLanguageCode,
            bool useSameLanguageForLauncher,
            SoltaLor.Services.LanguageSettingsSourceStatus sourceStatus)
        {
            var normalizedGameLanguage = SoltaLor.Services.LanguageSettingsService.NormalizeGameLanguageCode(gameLanguageCode);
            // When useSameLanguageForLauncher is true, launcherLanguageCode is ignored and the
            // launcher uses the game code, normalized by the game rules.
            var normalizedLauncherLanguage = useSameLanguageForLauncher
                ? normalizedGameLanguage
                : SoltaLor.Services.LanguageSettingsService.NormalizeLauncherLanguageCode(launcherLanguageCode);
            lock (EffectiveLanguageSettingsLock)
            {
                _effectiveLanguageSettings = new SoltaLor.Services.LanguageSettingsSnapshot(
                    normalizedGameLanguage,
                    normalizedLauncherLanguage,
                    normalizedGameLanguage == normalizedLauncherLanguage,
                    sourceStatus);
            }
        }
        /// <summary>
        /// Loads the XAML declared for this Application class.
        /// </summary>
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }
        
        public App()
        {
            // Capture the OS regional format while it is still the OS value.
            SoltaLor.Services.RegionalDateFormat.Capture();
            // The path is normalized first, and MD5 turns it into 32 lowercase hex characters.
            // Mutex and pipe names therefore never contain the path's separators or other
            // characters, and their length does not grow with the path.
            string md5 = CreateMd5ForFilePath(GetSingleInstancePath(Process.GetCurrentProcess().MainModule!.FileName));

            // The static names are extended here, before OnFrameworkInitializationCompleted
            // creates the mutex or any pipe is opened.
            MutexName = MutexName + "_" + md5;
            PipeName = PipeName + "_" + md5;

            // These handlers are registered in the constructor, so failures during framework
            // initialization are already logged.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        /// <summary>
        /// On Windows the path becomes absolute and upper-case, so spellings that differ only in
        /// case or relative form hash the same. Example: "c:\games\x.exe" becomes "C:\GAMES\X.EXE".
        /// If GetFullPath throws, the raw path is upper-cased. Other systems, and blank input,
        /// return the path unchanged.
        /// </summary>
        internal static string GetSingleInstancePath(string appPath)
        {
            if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(appPath)) return appPath;
            try { return Path.GetFullPath(appPath).ToUpperInvariant(); }
            catch (Exception) { return appPath.ToUpperInvariant(); }
        }

        private static string CreateMd5ForFilePath(string path)
        {
            // Hashes the UTF-8 bytes of the path, then converts the digest to lowercase
            // hexadecimal.
            using var md5 = System.Security.Cryptography.MD5.Create();
            return Convert.ToHexString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(path))).ToLowerInvariant();
        }

        /// <summary>
        /// Only a launcher running from the real game directory may write MelroTra.ini. Bootstrap or
        /// setup runs keep language choices in memory only.
        /// </summary>
        internal static bool ShouldPersistLanguageIni(
            SoltaLor.Services.LauncherRunContextKind runContextKind)
        {
            // Every run context other than RuntimeGameDirectory returns false.
            // InitializeApplicationLanguage then still resolves languages but writes nothing to
            // MelroTra.ini.
            return runContextKind == SoltaLor.Services.LauncherRunContextKind.RuntimeGameDirectory;
        }
        /// <summary>
        /// Blocks the crashing thread until the error report is logged and flushed, allowing up to
        /// three seconds for the flush.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject is not always an Exception, so other objects are wrapped. The
                // report service therefore always receives an Exception; a null object gets a
                // fixed message.
                Exception exception = e.ExceptionObject as Exception
                    ?? new Exception(e.ExceptionObject?.ToString() ?? "Unknown unhandled exception");
                LauncherErrorReports.Value.LogErrorAndTryFatalFlushAsync(exception, "UnhandledException", TimeSpan.FromSeconds(3))
                    .GetAwaiter()
                    .GetResult();
            }
            catch
            {
            }
            // Runs after the logging attempt whether it succeeded or threw. GetSetupText supplies
            // the localized notice text.
            SoltaLor.Services.SetupSelfUpdateService.ShowFailureNoticeIfSetupFileRun(GetSetupText);
        }

        /// <summary>
        /// Waits for the error to be logged, then calls SetObserved. Marking the exception observed
        /// keeps the runtime's unobserved-task policy from acting on it.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                // Any failure while logging is swallowed, so SetObserved below is still reached.
                LogErrorAndUpload(e.Exception, "UnobservedTaskException").GetAwaiter().GetResult();
            }
            catch
            {
            }
            e.SetObserved();
        }
        
        /// <summary>
        /// The emoji probe and the cleanup of renamed launcher backups are best effort; their
        /// failures are only written to the console. The startup path chosen below depends on the
        /// command line and on whether this process got the single-instance mutex.
        /// </summary>
        public override void OnFrameworkInitializationCompleted()
        {
            try
            {
                SoltaLor.Controls.EmojiText.UseSystemGlyphProbe();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[EMOJI] Glyph probe unavailable: " + ex.Message);
            }

            try
            {
                // Uses the folder of the running executable, or AppContext.BaseDirectory when
                // ProcessPath has no directory part.
                SoltaLor.Services.InstallRuntimeGuard.CleanupRenamedLauncherBackup(
                    Path.GetDirectoryName(Environment.ProcessPath!) ?? AppContext.BaseDirectory);
            }
            catch (Exception guardCleanupEx)
            {
                Console.WriteLine("[App] Failed to cleanup renamed launcher backup: " + guardCleanupEx.Message);
            }

            // Removes only the first registered binding data validator, and only when at least one
            // exists. Any validators after it stay registered.
            if (BindingPlugins.DataValidators.Count > 0)
            {
                BindingPlugins.DataValidators.RemoveAt(0);
            }

            // Only the classic desktop lifetime gets windows. Any other lifetime goes straight to
            // the base call at the end of the method.
            var desktop = ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

            if (desktop != null)
            {
                // Uninstall runs skip the single-instance mutex and use a guard named after the
                // install's registration entry. An uninstall window can therefore open while the
                // launcher is running, and a second uninstall launch exits at once.
                if (SoltaLor.Services.GameUninstallService.IsUninstallCommandLine(Environment.GetCommandLineArgs()))
                {
                    string installPath = Path.GetDirectoryName(Environment.ProcessPath!) ?? AppContext.BaseDirectory;
                    // The guard is stored in _mutex so the handle stays referenced for the whole
                    // process.
                    _mutex = SoltaLor.Services.GameUninstallService.TryAcquireDialogGuard(
                        @"Local\" + SoltaLor.Services.GameUninstallRegistrationService.GetEntryName(installPath) + "_Uninstall",
                        out bool guardAcquired);
                    if (!guardAcquired) { Environment.Exit(0); return; }
                    InitializeApplicationLanguage();
                    // Closing the uninstall window shuts the application down.
                    desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
                    var window = new SoltaLor.Views.UninstallWindow();
                    desktop.MainWindow = window;
                    window.Show();
                    // Called here because the early return skips the base call at the end of the
                    // method.
                    base.OnFrameworkInitializationCompleted();
                    return;
                }
                // The mutex is created with initial ownership. isNewInstance is false when another
                // process started from the same executable path already owns the name.
                _mutex = new Mutex(true, MutexName, out bool isNewInstance);
                if (isNewInstance)
                {
                    try
                    {
                        string currentLauncherDirectory = Path.GetDirectoryName(Environment.ProcessPath!) ?? AppContext.BaseDirectory;
                        var installLocations = new SoltaLor.Services.GameInstallLocationService();
                        // Any pending handoff is acknowledged. It is stored in
                        // AcknowledgedHandoffRequest only when a setup file waits on its token;
                        // otherwise startup continues exactly as it would without a handoff.
                        if (installLocations.TryAcknowledgePendingHandoffStartup(currentLauncherDirectory, out var handoffRequest))
                        {
                            if (SoltaLor.Services.InstallHandoffWindowSignal.IsSetupFileWaiting(
                                    handoffRequest?.HandoffToken))
                            {
                                AcknowledgedHandoffRequest = handoffRequest;
                            }
                            else
                            {
                                // Not a setup file launch (a shortcut or the updated launcher started while no setup
                                // file waits): continue the handed-over installation without stealing focus.
                                Console.WriteLine("[App] Continuing a handed-over installation without a waiting setup file; starting normally.");
                            }
                        }
                    }
                    catch (Exception handoffEx)
                    {
                        Console.WriteLine("[App] Failed to acknowledge install handoff startup: " + handoffEx.Message);
                    }

                    // Order: migrate old logs, configure network logging from MelroTra.ini, then
                    // start the error-report service. StartAsync is not awaited, so startup does
                    // not wait for it.
                    SoltaLor.Services.LauncherLogStorage.MigrateLegacyLogs();
                    SoltaLor.Services.NetworkDiagnosticsLogger.ConfigureFromMelroTraIni(SoltaLor.Services.MelroTraIniService.GetMelroTraIniPath());
                    _ = LauncherErrorReports.Value.StartAsync();

                    // Publish setup self-update results through the launcher's error-report pipeline.
                    SoltaLor.Services.SetupSelfUpdateService.SetFailureReporter((summary, details) =>
                        LogErrorAndUpload(new InvalidOperationException(summary), "SetupSelfUpdateFailed", "setup_update", details));

                    // Runs off the UI thread and is never awaited. After five seconds it migrates
                    // logs a second time, refreshes the report service and imports updater
                    // failures.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                        SoltaLor.Services.LauncherLogStorage.MigrateLegacyLogs();
                        await LauncherErrorReports.Value.RefreshAfterMigrationAsync().ConfigureAwait(false);
                        await SoltaLor.Services.LauncherUpdaterFailureImporter.ImportAsync().ConfigureAwait(false);
                    });

                    // Initialize language before creating any windows
                    InitializeApplicationLanguage();

                    // Check for --autostart flag to determine if window should be hidden even with ShowWindowOnStartup enabled
                    bool isAutostartLaunch = Environment.GetCommandLineArgs().Any(arg =>
                        string.Equals(arg, "--autostart", StringComparison.OrdinalIgnoreCase));
                    // Applies only with --autostart. The window is shown only when the trimmed ini
                    // value is exactly "1". Any other value, such as "0" or "true", keeps it
                    // hidden; so do a missing file, a missing key, an unparsable file or a read
                    // error.
                    bool shouldHideOnAutostart = true; // Default: hide on autostart
                    if (isAutostartLaunch)
                    {
                        try
                        {
                            string melroTraPath = SoltaLor.Services.MelroTraIniService.GetMelroTraIniPath();
                            if (File.Exists(melroTraPath))
                            {
                                var data = SoltaLor.Services.LanguageSettingsService.ReadMelroTraIni(melroTraPath);
                                string? showWindowOnStartup = data == null
                                    ? null
                                    : SoltaLor.Services.LanguageSettingsService.GetValue(data, "Launcher", "ShowWindowOnStartup");
                                if (showWindowOnStartup != null)
                                {
                                    // If ShowWindowOnStartup=1, treat autostart as normal startup and show window
                                    bool showWindow = showWindowOnStartup.Trim() == "1";
                                    shouldHideOnAutostart = !showWindow;
                                }
                            }
                        }
                        catch (Exception outerEx)
                        {
                            Console.WriteLine("[AUTOSTART] Failed to read ShowWindowOnStartup: " + outerEx.Message);
                        }
                    }

                    // Now do the heavy initialization in background
                    _ = Task.Run(async () =>
                    {
                        // Declared outside the try so the catch block can see which windows
                        // already exist and avoid creating a second main window.
                        SplashWindow? splashScreen = null;
                        MainView? mainWindow = null;

                        try
                        {
                            var handoffRequest = AcknowledgedHandoffRequest;

                            // Creates and shows the splash once, on the UI thread. A second call
                            // finds splashScreen set and does nothing, so it is safe for both this
                            // method and the update check to call it.
                            async Task ShowSplashOnUiAsync()
                            {
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    if (splashScreen == null)
                                    {
                                        splashScreen = new SplashWindow();
                                        splashScreen.Show();
                                    }
                                });
                            }

                            // Without a setup file handoff, show the splash screen immediately; with one, the
                            // splash only appears once its update check cannot be reused.
                            if (handoffRequest == null)
                            {
                                await ShowSplashOnUiAsync();
                            }

                            // CLEAN UP any leftover updater files from previous update
                            SoltaLor.Services.LauncherUpdateService.CleanupOnStartup();

                            // Check for launcher updates first
                            Console.WriteLine("[STARTUP] Splash screen shown, checking for launcher updates...");
                            // The splash callback is passed in so that, for a handoff, the update
                            // check can show the splash only when it has to check over the
                            // network.
                            bool updatePerformed = await CheckAndHandleLauncherUpdateAsync(handoffRequest, ShowSplashOnUiAsync);

                            // If update was performed, exit immediately (updater will start new launcher)
                            if (updatePerformed)
                            {
                                // updatePerformed is true after a successful in-place update or
                                // after a newer setup was started, so this process ends with exit
                                // code 0.
                                Console.WriteLine("[STARTUP] Launcher update completed or cancelled, exiting...");
                                Environment.Exit(0);
                                return;
                            }

                            Console.WriteLine("[STARTUP] No launcher update needed, proceeding with normal startup...");

                            // Start a background remover for leftover updater files.
                            SoltaLor.Services.LauncherUpdateService.StartUpdaterRemovalInBackground();

                            // Create and show main window first
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                // The main window is created, shown and then the splash is closed
                                // within one UI dispatch, so the main window is up before the
                                // splash closes.
                                mainWindow = new MainView();
                                mainWindow.DataContext = new MainViewModel();
                                desktop.MainWindow = mainWindow;
                                mainWindow.Show();
                                // With a handoff, the window is activated and the setup's wait is
                                // released. The signal is posted at Background priority, so it
                                // runs after the UI work already queued.
                                if (handoffRequest != null)
                                {
                                    mainWindow.Activate();
                                    string handoffToken = handoffRequest.HandoffToken;
                                    Dispatcher.UIThread.Post(() =>
                                        SoltaLor.Services.InstallHandoffWindowSignal.Signal(handoffToken),
                                        DispatcherPriority.Background);
                                }

                                // If autostart should be hidden, minimize to tray after main window is fully shown
                                // This ensures minimize button becomes active before minimizing
                                if (isAutostartLaunch && shouldHideOnAutostart)
                                {
                                    // Minimizing is done after Show so the window is fully created
                                    // first. showNotification: false hides it to the tray without
                                    // the tray notification.
                                    mainWindow.MinimizeToTray(showNotification: false);
                                }

                                // The splash is null when a handoff reused the setup's update
                                // check, because it was never shown.
                                if (splashScreen != null && !splashScreen.IsClosed)
                                {
                                    splashScreen.Close();
                                }
                            });

                            Console.WriteLine("[STARTUP] Main window shown, startup sequence completed");
                        }
                        catch (Exception ex)
                        {
                            // Recovery creates a main window only if none was created before the
                            // failure. The handoff signal may receive a null token when there was
                            // no handoff.
                            Console.WriteLine($"[STARTUP] Critical startup error: {ex}");
                            // Emergency recovery: ensure at least a main window can be shown
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                try
                                {
                                    if (mainWindow == null)
                                    {
                                        mainWindow = new MainView();
                                        mainWindow.DataContext = new MainViewModel();
                                        desktop.MainWindow = mainWindow;
                                        mainWindow.Show();
                                        SoltaLor.Services.InstallHandoffWindowSignal.Signal(
                                            AcknowledgedHandoffRequest?.HandoffToken);
                                    }

                                    if (splashScreen != null && !splashScreen.IsClosed)
                                    {
                                        splashScreen.Close();
                                    }
                                }
                                catch (Exception recoveryEx)
                                {
                                    Console.WriteLine("[STARTUP] Recovery failed: " + recoveryEx.Message);
                                    // Last resort: exit application
                                    Environment.Exit(1);
                                }
                            });
                        }

                        // Listen for show-window requests from later launches.
                        _ = Task.Run(ListenForShowWindowRequests);
                    });
                }
                else
                {
                    // Second instance: it still acknowledges any pending handoff. Only an
                    // OpenExisting handoff has its acknowledged claim released here; other actions
                    // keep their claim.
                    SoltaLor.Services.GameInstallHandoffRequest? secondHandoffRequest = null;
                    try
                    {
                        string currentLauncherDirectory = Path.GetDirectoryName(Environment.ProcessPath!) ?? AppContext.BaseDirectory;
                        var installLocations = new SoltaLor.Services.GameInstallLocationService();
                        if (installLocations.TryAcknowledgePendingHandoffStartup(currentLauncherDirectory,
                                out var handoffRequest))
                        {
                            secondHandoffRequest = handoffRequest;
                            if (handoffRequest.Action == SoltaLor.Services.GameInstallHandoffAction.OpenExisting)
                            {
                                installLocations.TryReleaseAcknowledgedClaim(
                                    currentLauncherDirectory,
                                    handoffRequest.HandoffToken);
                            }
                        }
                    }
                    catch (Exception secondHandoffEx)
                    {
                        Console.WriteLine("[App] Failed to acknowledge install handoff startup from the second instance: " +
                                          secondHandoffEx.Message);
                    }

                    try
                    {
                        // SendShowWindowRequest catches every exception itself, so the catches
                        // below receive failures from the handoff signal. A null token is passed
                        // when there was no handoff.
                        SendShowWindowRequest();
                        SoltaLor.Services.InstallHandoffWindowSignal.Signal(
                            secondHandoffRequest?.HandoffToken);
                    }
                    catch (UnauthorizedAccessException uaEx)
                    {
                        // Logging completes before Environment.Exit below, so the report is not
                        // lost when the process ends.
                        LogErrorAndUpload(uaEx, "NamedPipe_InitializationUnauthorizedAccess").GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        LogErrorAndUpload(ex, "NamedPipe_InitializationError").GetAwaiter().GetResult();
                    }
                    // A second instance always exits with code 0, whether or not the request
                    // reached the running instance.
                    Environment.Exit(0);
                }
            }

            // Reached by the first instance after the background startup task is queued, and by
            // the non-desktop lifetime path.
            base.OnFrameworkInitializationCompleted();
        }

        
        /// <summary>
        /// Checks for launcher updates and starts the update process if available
        /// </summary>
        private static async Task<bool> CheckAndHandleLauncherUpdateAsync(
            SoltaLor.Services.GameInstallHandoffRequest? handoff,
            Func<Task>? showSplashAsync)
        {
            // Declared outside the try so the finally block can dispose the service on every
            // return. It stays null only if the constructor itself threw.
            SoltaLor.Services.LauncherUpdateService? updateService = null;
            try
            {
                Console.WriteLine("[LAUNCHER_UPDATE] Checking for launcher updates...");

                updateService = new SoltaLor.Services.LauncherUpdateService();

                // If the handoff carries an update check that the service accepts as still valid
                // at the current UTC time, the network check is skipped. This return comes before
                // the splash callback, so the splash never appears in this case.
                if (handoff?.LauncherUpdateCheck is { } launcherUpdateCheck &&
                    updateService.CanReuseCheck(launcherUpdateCheck, DateTime.UtcNow))
                {
                    Console.WriteLine("[LAUNCHER_UPDATE] Reusing the setup file's update check: no launcher update available");
                    return false;
                }

                // A setup file handoff shows the splash window only once its check cannot be reused.
                if (handoff != null && showSplashAsync != null)
                {
                    await showSplashAsync();
                }

                // Any exception from here on, including one from PerformUpdateAsync, is caught
                // below and ends in a normal startup.
                bool updateAvailable = await updateService.IsUpdateAvailableAsync();

                // A setup file run records the check result and may restart into a newer setup
                // instead of updating the running launcher in place.
                if (SoltaLor.Services.SetupSelfUpdateService.IsCurrentProcessSetupFileRun())
                {
                    // A setup-file run records the check in the static BootstrapUpdateCheck for
                    // later use. A null result is treated as a failed check and reported to the
                    // setup file.
                    var result = updateService.CreateCheckResult(updateAvailable, DateTime.UtcNow);
                    SoltaLor.Services.LauncherUpdateService.BootstrapUpdateCheck = result;
                    Console.WriteLine(
                        $"[LAUNCHER_UPDATE] Setup file run: update available={updateAvailable}.");

                    // A missing result means the check failed; report that to the setup file.
                    if (result is null)
                    {
                        SoltaLor.Services.SetupSelfUpdateService.ReportCheckFailed();
                        return false;
                    }

                    bool restarted = false;
                    // A restart is attempted when an update is available or when the check found
                    // an older published release. The method returns true only if a newer setup
                    // was started.
                    if (updateAvailable || updateService.LastCheckFoundOlderRelease)
                    {
                        restarted = await TryRestartIntoNewerSetupAsync(updateService);
                    }

                    return restarted;
                }

                if (!updateAvailable)
                {
                    Console.WriteLine("[LAUNCHER_UPDATE] No launcher update available");
                    return false; // No update needed, proceed with normal startup
                }

                Console.WriteLine("[LAUNCHER_UPDATE] Launcher update available, starting update process...");

                // Hide the splash window while update window is shown
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var applicationLifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
                    if (applicationLifetime != null)
                    {
                        var splashWindow = applicationLifetime.Windows.ToList()
                            .FirstOrDefault(w => w is SoltaLor.Views.SplashWindow);
                        splashWindow?.Hide();
                    }
                });

                // The updater window is about to take over; release the setup window's wait immediately.
                SoltaLor.Services.InstallHandoffWindowSignal.Signal(handoff?.HandoffToken);

                // Start the update process (this will show update window and download/install)
                bool updateSucceeded = await updateService.PerformUpdateAsync();

                // true tells startup to exit so the updater can start the new launcher; false
                // continues with the current build.
                if (updateSucceeded)
                {
                    Console.WriteLine("[LAUNCHER_UPDATE] Update completed successfully, launcher should restart");
                    return true; // Update completed, launcher will restart automatically
                }
                else
                {
                    Console.WriteLine("[LAUNCHER_UPDATE] Update failed, continuing with normal startup");
                    return false; // Update failed, proceed with normal startup
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LAUNCHER_UPDATE] Update check failed: {ex.Message}");
                return false; // Error occurred, proceed with normal startup
            }
            finally
            {
                // Disposes the service on every path, including the early returns and exceptions.
                updateService?.Dispose();
            }
        }

        /// <summary>
        /// Handles a publish that happened after this build was resolved: downloads the newer setup, starts it with
        /// the original arguments, and closes once it is running. Returns false whenever the current build should
        /// continue - the publish was not newer, or the newer setup could not be resolved.
        /// </summary>
        private static async Task<bool> TryRestartIntoNewerSetupAsync(
            SoltaLor.Services.LauncherUpdateService updateService)
        {
            // Without an identity for the current build there is nothing to compare a release
            // with, so the current build continues.
            if (!SoltaLor.Services.SetupSelfUpdateService.TryReadCurrentIdentity(out var currentIdentity))
            {
                return false;
            }

            // The release service may differ from updateService. Only a different instance is
            // disposed here, because the caller disposes updateService.
            var (release, releaseService) =
                await SoltaLor.Services.SetupSelfUpdateService.GetReleaseToFollowAsync(updateService, currentIdentity);
            try
            {
                return await TryRestartIntoReleaseAsync(releaseService, release, currentIdentity);
            }
            finally
            {
                if (!ReferenceEquals(releaseService, updateService))
                {
                    releaseService.Dispose();
                }
            }
        }

        /// <summary>
        /// Downloads and starts a resolved newer release; otherwise reports why the current build continues.
        /// </summary>
        private static async Task<bool> TryRestartIntoReleaseAsync(
            SoltaLor.Services.LauncherUpdateService updateService,
            SoltaLor.Services.SetupRelease? release,
            SoltaLor.Services.LauncherBuildIdentity current)
        {
            // A release that could not be resolved is reported to the setup file as a failed
            // check.
            if (release == null)
            {
                SoltaLor.Services.SetupSelfUpdateService.ReportCheckFailed();
                return false;
            }
            // CompareTo returns 0 for the same release and a negative value for an older one; both
            // keep the current build. Only a strictly newer release goes on to download.
            if (release.Identity.CompareTo(current) <= 0)
            {
                return false; // Already the newest release; continue with the current build.
            }

            // Created on the UI thread and captured by the progress callback below. It stays null
            // if no desktop dispatch ran.
            DownloadProgressWindow? progressWindow = null;
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                var applicationLifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
                if (applicationLifetime != null)
                {
                    foreach (var window in applicationLifetime.Windows.ToList().OfType<SoltaLor.Views.SplashWindow>())
                    {
                        window.Hide();
                    }
                }

                progressWindow = new DownloadProgressWindow
                {
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ShowInTaskbar = true
                };
                progressWindow.ConfigureForSetupUpdate();
                progressWindow.Show();
                progressWindow.UpdateProgress(
                    0,
                    GetSetupText("SetupUpdateDownloadingEllipsis", "Downloading the latest installer..."),
                    0,
                    0);
            });

            string? readySetup = null;
            try
            {
                // Progress is reported at most every quarter second (Stopwatch.Frequency / 4
                // ticks), except for the final report, where written equals total. Speed is the
                // average since the start, with elapsed time floored at 1 ms. Example: 5,000,000
                // of 20,000,000 bytes after 2 s gives 25% and 2,500,000 B/s. A null or zero total
                // shows 0%.
                var speedClock = Stopwatch.StartNew();
                long lastReportTicks = 0;
                readySetup = await SoltaLor.Services.SetupSelfUpdateService.PrepareNewerSetupAsync(
                    updateService,
                    release,
                    current,
                    Environment.ProcessPath!,
                    SoltaLor.Services.SetupSelfUpdateService.DefaultCacheRoot,
                    (written, total) =>
                    {
                        long now = speedClock.ElapsedTicks;
                        if (now - lastReportTicks < Stopwatch.Frequency / 4 && written != total)
                        {
                            return;
                        }

                        lastReportTicks = now;
                        double seconds = Math.Max(speedClock.Elapsed.TotalSeconds, 0.001);
                        double percent = total is > 0 ? written * 100.0 / total.Value : 0;
                        progressWindow?.UpdateProgress(
                            percent,
                            GetSetupText("SetupUpdateDownloadingEllipsis", "Downloading the latest installer..."),
                            (long)(written / seconds),
                            written,
                            total);
                    },
                    CancellationToken.None);
            }
            catch (Exception ex)
            {
                // A failed download leaves readySetup null, so the reporting branches below decide
                // what to log.
                SoltaLor.Services.SetupSelfUpdateService.Log(
                    "Download of the newer setup failed: " + SoltaLor.Services.SetupSelfUpdateService.Describe(ex));
            }

            bool started = false;
            if (readySetup != null)
            {
                // The mutex must be released before the new setup starts, so that it becomes the
                // first instance. This runs on the UI thread, which owns the mutex. Skip(1) drops
                // the executable path, which GetCommandLineArgs puts first.
                await Dispatcher.UIThread.InvokeAsync(ReleaseSingleInstanceMutexForRelaunch);
                // Forward the arguments this setup was launched with, minus its own executable path.
                started = SoltaLor.Services.SetupSelfUpdateService.TryStartSetup(
                    readySetup,
                    Environment.GetCommandLineArgs().Skip(1));
                // If the setup did not start, the mutex is taken again so later launches still
                // find this instance.
                if (!started)
                {
                    await Dispatcher.UIThread.InvokeAsync(ReacquireSingleInstanceMutexAfterRelaunchFailure);
                }
            }

            if (started)
            {
                progressWindow?.UpdateProgress(
                    100,
                    GetSetupText("SetupUpdateStartingEllipsis", "Starting the latest installer..."),
                    0,
                    0);
                // The one-second pause keeps the starting message visible before true leads the
                // caller to exit.
                await Task.Delay(1000);
                return true;
            }

            // Three outcomes: a setup that is ready but did not start reports both the failure and
            // its file, a release known not to be newer is only logged, and any other case reports
            // this build as outdated.
            if (readySetup != null)
            {
                SoltaLor.Services.SetupSelfUpdateService.ReportFailure(
                    "not-started",
                    $"The newer setup {readySetup} is ready but did not start.");
                SoltaLor.Services.SetupSelfUpdateService.ReportReady(current, release, readySetup);
            }
            else if (SoltaLor.Services.SetupSelfUpdateService.IsKnownNotNewer(release))
            {
                SoltaLor.Services.SetupSelfUpdateService.Log("The published file is not newer than this setup; continuing.");
            }
            else
            {
                SoltaLor.Services.SetupSelfUpdateService.Log("Continuing with this setup version.");
                SoltaLor.Services.SetupSelfUpdateService.ReportOutdated(current, release);
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Only a window that was created and is still open is closed.
                if (progressWindow is { IsClosed: false })
                {
                    progressWindow.AllowClose();
                    progressWindow.Close();
                }
            });
            return false;
        }

        /// <summary>
        /// Looks the key up in the current Resources culture through whichever manager the
        /// Resources class currently uses. The fallback text is returned when that lookup yields
        /// null.
        /// </summary>
        private static string GetSetupText(string key, string fallback)
        {
            return SoltaLor.Assets.Resources.Resources.ResourceManager.GetString(
                key, SoltaLor.Assets.Resources.Resources.Culture) ?? fallback;
        }

        /// <summary>
        /// Priority: session command-line languages, then MelroTra.ini values, then the system UI
        /// culture, then "eneu". MelroTra.ini is written only in the runtime game directory
        /// context. Any exception sets both languages to "eneu" with status Unreadable and applies
        /// en-US.
        /// </summary>
        private void InitializeApplicationLanguage()
        {
            try
            {
                var gameLanguageCode = "eneu"; // Default game language
                var determinedLauncherLanguageCode = "eneu"; // Default launcher language
                // Missing means no file, Unreadable means the file would not parse, and Loaded
                // means it parsed, a new file was saved or session arguments applied.
                var sourceStatus = SoltaLor.Services.LanguageSettingsSourceStatus.Missing;
                var runContext = SoltaLor.Services.LauncherRunContextService.DetectCurrent();
                bool shouldPersistLanguageIni = ShouldPersistLanguageIni(runContext.Kind);

                // Read MelroTra.ini for language settings
                string melroTraPath = SoltaLor.Services.MelroTraIniService.GetMelroTraIniPath();

                // The whole read, decide and maybe write sequence runs under the MelroTra.ini
                // synchronization, so another launcher process cannot interleave writes to the
                // same file.
                SoltaLor.Services.MelroTraIniService.ExecuteSynchronized(() =>
                {
                // The lambda assigns the captured locals, and the code after ExecuteSynchronized
                // reads those values.
                if (File.Exists(melroTraPath))
                {
                    var data = SoltaLor.Services.LanguageSettingsService.ReadMelroTraIni(melroTraPath);
                    // An unparsable file keeps the "eneu" defaults and is not rewritten.
                    if (data == null)
                    {
                        sourceStatus = SoltaLor.Services.LanguageSettingsSourceStatus.Unreadable;
                        Console.WriteLine("[App] Could not parse MelroTra.ini, using default language settings");
                    }
                    else
                    {
                        sourceStatus = SoltaLor.Services.LanguageSettingsSourceStatus.Loaded;
                    bool changed = false;
                    // Read game language from [Locale] Language
                    string? gameLanguageCodeStr = SoltaLor.Services.LanguageSettingsService.GetValue(data, "Locale", "Language");
                    // A present Language key is normalized. A missing key is filled from the
                    // system UI culture, falling back to "eneu", and marks the file for rewriting.
                    if (gameLanguageCodeStr != null)
                    {
                        gameLanguageCode = SoltaLor.Services.LanguageSettingsService.NormalizeGameLanguageCode(gameLanguageCodeStr);
                    }
                    else
                    {
                        // Language not set, detect from system
                        Console.WriteLine("[App] Language not set in MelroTra.ini. Detecting system language.");
                        string systemCulture = System.Globalization.CultureInfo.CurrentUICulture.Name;
                        if (SoltaLor.Services.LanguageSettingsService.TryGetSystemLanguageCode(
                                System.Globalization.CultureInfo.CurrentUICulture,
                                out string detectedLanguageCode))
                        {
                            gameLanguageCode = detectedLanguageCode;
                            Console.WriteLine($"[App] System language '{systemCulture}' detected. Setting game language to '{gameLanguageCode}'.");
                        }
                        else
                        {
                            Console.WriteLine($"[App] System language '{systemCulture}' is not supported. Defaulting to '{"eneu"}'.");
                            gameLanguageCode = "eneu";
                        }
                        changed = true;
                    }

                    // Read launcher language from [Launcher] LauncherLanguage or legacy KeepEnglishLauncher
                    string? launcherLanguageCodeStr = SoltaLor.Services.LanguageSettingsService.GetValue(data, "Launcher", "LauncherLanguage");
                    string? keepEnglishLauncherStr = SoltaLor.Services.LanguageSettingsService.GetValue(data, "Launcher", "KeepEnglishLauncher");

                    // LauncherLanguage wins over the legacy key. A legacy KeepEnglishLauncher
                    // value of "1" (after trimming) gives "eneu"; any other value follows the game
                    // language, and the file is rewritten. Example: KeepEnglishLauncher=0 with
                    // game code "x" gives launcher "x". With neither key present, the launcher
                    // follows the game language without a rewrite.
                    if (launcherLanguageCodeStr != null)
                    {
                        determinedLauncherLanguageCode = SoltaLor.Services.LanguageSettingsService.NormalizeLauncherLanguageCode(launcherLanguageCodeStr);
                    }
                    else if (keepEnglishLauncherStr != null)
                    {
                        // Legacy support: convert KeepEnglishLauncher to LauncherLanguage
                        bool keepEnglish = keepEnglishLauncherStr.Trim() == "1";
                        determinedLauncherLanguageCode = keepEnglish ? "eneu" : gameLanguageCode;
                        changed = true;
                        Console.WriteLine($"Converted legacy KeepEnglishLauncher. Set LauncherLanguage to: {determinedLauncherLanguageCode} and removed old key.");
                    }
                    else
                    {
                        // Neither key exists, follow game language
                        determinedLauncherLanguageCode = gameLanguageCode;
                        Console.WriteLine($"LauncherLanguage not set, following game language: {determinedLauncherLanguageCode}");
                    }

                    // Save with MyPlayUIData preservation (if changes were made)
                    if (changed && shouldPersistLanguageIni)
                    {
                        // The third Save argument is true when both resolved codes are equal.
                        bool keepSame = (determinedLauncherLanguageCode == gameLanguageCode);
                        if (!new SoltaLor.Services.LanguageSettingsService(melroTraPath).Save(
                                gameLanguageCode,
                                determinedLauncherLanguageCode,
                                keepSame).Succeeded)
                        {
                            Console.WriteLine("[App] Failed to persist detected language settings; keeping the resolved language for this run.");
                        }
                    }
                    else if (changed)
                    {
                        Console.WriteLine(
                            $"[App] MelroTra.ini changes kept in memory for {runContext.Kind}; bootstrap startup will not modify the file.");
                    }
                    }
                }
                else
                {
                    // MelroTra.ini doesn't exist, detect from system for both languages
                    Console.WriteLine("[App] MelroTra.ini not found. Detecting system language.");
                    // Without a file, the game language comes from the system UI culture, or stays
                    // "eneu" if that culture is unsupported.
                    string systemCulture = System.Globalization.CultureInfo.CurrentUICulture.Name;

                    // Detect game language
                    if (SoltaLor.Services.LanguageSettingsService.TryGetSystemLanguageCode(
                            System.Globalization.CultureInfo.CurrentUICulture,
                            out string detectedLanguageCode))
                    {
                        gameLanguageCode = detectedLanguageCode;
                        Console.WriteLine($"[App] System language '{systemCulture}' detected. Setting game language to '{gameLanguageCode}'.");
                    }
                    else
                    {
                        Console.WriteLine($"[App] System language '{systemCulture}' is not supported. Defaulting to '{"eneu"}'.");
                    }

                    // Detect launcher language
                    if (SoltaLor.Services.LanguageSettingsService.TryGetSystemLauncherLanguageCode(
                            System.Globalization.CultureInfo.CurrentUICulture,
                            out string detectedLauncherLanguageCode))
                    {
                        // The launcher language is detected by a separate method, so it can differ
                        // from the game language. When no launcher code is detected, the launcher
                        // follows the game language.
                        determinedLauncherLanguageCode = detectedLauncherLanguageCode;
                    }
                    else
                    {
                        determinedLauncherLanguageCode = gameLanguageCode; // Default to game language
                    }

                    // Save both settings with MyPlayUIData preservation
                    if (shouldPersistLanguageIni
                        && new SoltaLor.Services.LanguageSettingsService(melroTraPath).Save(
                               gameLanguageCode,
                               determinedLauncherLanguageCode,
                               determinedLauncherLanguageCode == gameLanguageCode).Succeeded)
                    {
                        // The status becomes Loaded only when the new file was actually saved. A
                        // failed save or a non-persisting context leaves it Missing.
                        sourceStatus = SoltaLor.Services.LanguageSettingsSourceStatus.Loaded;
                        Console.WriteLine($"[App] Created new MelroTra.ini with game language '{gameLanguageCode}' and launcher language '{determinedLauncherLanguageCode}'.");
                    }
                    else if (shouldPersistLanguageIni)
                    {
                        Console.WriteLine("[App] Failed to persist detected language settings; keeping the resolved language for this run.");
                    }
                    else
                    {
                        Console.WriteLine(
                            $"[App] MelroTra.ini not created for {runContext.Kind}; language is used in memory for bootstrap startup.");
                    }
                }
                });

                // Session arguments override everything resolved above and are not written to
                // MelroTra.ini. Both outputs are asserted non-null after a successful read.
                if (SoltaLor.Services.LanguageSettingsService.TryReadSessionLanguageArguments(
                    Environment.GetCommandLineArgs(),
                    out var sessionGameLanguageCode,
                    out var sessionLauncherLanguageCode))
                {
                    gameLanguageCode = sessionGameLanguageCode!;
                    determinedLauncherLanguageCode = sessionLauncherLanguageCode!;
                    sourceStatus = SoltaLor.Services.LanguageSettingsSourceStatus.Loaded;
                    LanguagesChosenByPlayer = true;
                    Console.WriteLine(
                        $"[App] Using the languages picked before the restart: game '{gameLanguageCode}', launcher '{determinedLauncherLanguageCode}'.");
                }

                // Normalizes once more so that every source, including system detection and
                // session arguments, ends up in normalized form before it is stored.
                gameLanguageCode = SoltaLor.Services.LanguageSettingsService.NormalizeGameLanguageCode(gameLanguageCode);
                determinedLauncherLanguageCode = SoltaLor.Services.LanguageSettingsService.NormalizeLauncherLanguageCode(determinedLauncherLanguageCode);
                RememberEffectiveLanguageSettings(
                    gameLanguageCode,
                    determinedLauncherLanguageCode,
                    determinedLauncherLanguageCode == gameLanguageCode,
                    sourceStatus);

            // Set culture to launcher language (determinedLauncherLanguageCode)
            string cultureCode = SoltaLor.Services.LanguageSettingsService.GetCultureCode(determinedLauncherLanguageCode);
            // The culture name comes from the launcher language, not the game language.
            var launcherCulture = new CultureInfo(cultureCode);

            // External translation files in data/launcher or the game folder take precedence over the
            // translations compiled into the assembly.
            string launcherDirectory = Path.GetDirectoryName(Environment.ProcessPath!) ?? AppContext.BaseDirectory;
            string externalResourcesPath = Path.Combine(launcherDirectory, "data", "launcher");
            // The data/launcher folder is tried first, then the launcher folder itself. The first
            // source that loads applies the culture and returns, so the embedded setup below runs
            // only when both return false.
            if (TryLoadExternalTranslations(externalResourcesPath, "data/launcher", launcherCulture))
            {
                return;
            }
            if (TryLoadExternalTranslations(launcherDirectory, "game folder", launcherCulture))
            {
                return;
            }

            ConfigureEmbeddedResourceManager(launcherCulture);
            ApplyApplicationCulture(launcherCulture);
                Console.WriteLine("Using embedded Assets/Resources translations for launcher.");
            }
            catch (Exception ex)
            {
                // The fallback stores "eneu" for both languages and applies en-US. The stored
                // snapshot therefore matches the culture shown, even when the failure happened
                // after languages were resolved.
                Console.WriteLine("Error initializing language: " + ex.Message);
                RememberEffectiveLanguageSettings(
                    "eneu",
                    "eneu",
                    true,
                    SoltaLor.Services.LanguageSettingsSourceStatus.Unreadable);
                ApplyApplicationCulture(new CultureInfo("en-US"));
            }
        }

        /// <summary>
        /// Returns false when the folder does not exist. Text files are tried before RESX files,
        /// and for each format the full culture name is tried, then the two-letter language, then
        /// the neutral file. Example: de-DE tries Resources.de-DE.txt, Resources.de.txt,
        /// Resources.txt.
        /// </summary>
        internal static bool TryLoadExternalTranslations(string resourcesPath, string sourceLabel, CultureInfo launcherCulture)
        {
            if (!Directory.Exists(resourcesPath))
            {
                return false;
            }

            Console.WriteLine($"Checking for translations in {resourcesPath} ({sourceLabel})");
            try
            {
                string? textResourceFile = new[]
                {
                    Path.Combine(resourcesPath, "Resources." + launcherCulture.Name + ".txt"),
                    Path.Combine(resourcesPath, "Resources." + launcherCulture.TwoLetterISOLanguageName + ".txt"),
                    Path.Combine(resourcesPath, "Resources.txt")
                }.FirstOrDefault(File.Exists);
                if (!string.IsNullOrEmpty(textResourceFile))
                {
                    Console.WriteLine("Found text resource file: " + textResourceFile);
                    var textTranslations = new System.Collections.Generic.Dictionary<string, string>();
                    foreach (string line in File.ReadAllLines(textResourceFile))
                    {
                        // Each line is split at its first '=', and both sides are trimmed. Lines
                        // without '=' or starting with '=' are skipped, and a later duplicate key
                        // replaces the earlier one. Example: "Title = A=B" gives key "Title" and
                        // value "A=B".
                        int separatorIndex = line.IndexOf('=');
                        if (separatorIndex > 0)
                        {
                            string key = line.Substring(0, separatorIndex).Trim();
                            string value = line.Substring(separatorIndex + 1).Trim();
                            textTranslations[key] = value;
                        }
                    }

                    // A text file without any valid entries falls through to the RESX search
                    // rather than returning.
                    if (textTranslations.Count > 0 && UseExternalTranslations(textTranslations, "text file", launcherCulture))
                    {
                        return true;
                    }
                }

                string? resxResourceFile = new[]
                {
                    Path.Combine(resourcesPath, "Resources." + launcherCulture.Name + ".resx"),
                    Path.Combine(resourcesPath, "Resources." + launcherCulture.TwoLetterISOLanguageName + ".resx"),
                    Path.Combine(resourcesPath, "Resources.resx")
                }.FirstOrDefault(File.Exists);
                if (!string.IsNullOrEmpty(resxResourceFile))
                {
                    Console.WriteLine("Found RESX resource file: " + resxResourceFile);
                    var resxTranslations = SoltaLor.Services.ExternalResxResourceLoader.Load(resxResourceFile);
                    if (resxTranslations.Count > 0 && UseExternalTranslations(resxTranslations, "RESX file", launcherCulture))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read or parse error is logged and treated as not found, so the caller moves
                // on to the next source.
                Console.WriteLine("Error checking for external resources in " + resourcesPath + ": " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Uses reflection to replace the private static resourceMan field of the generated
        /// Resources class. Its ResourceManager property then returns the dynamic manager, which
        /// holds these translations and the compiled manager. Returns false, without applying the
        /// culture, when the field is not found.
        /// </summary>
        private static bool UseExternalTranslations(
            System.Collections.Generic.Dictionary<string, string> translations,
            string sourceKind,
            CultureInfo launcherCulture)
        {
            var dynamicManager = new SoltaLor.Services.TranslationService.DynamicResourceManager(
                translations, SoltaLor.Assets.Resources.Resources.ResourceManager);
            var resourceManField = typeof(SoltaLor.Assets.Resources.Resources).GetField("resourceMan", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            if (resourceManField == null)
            {
                return false;
            }

            resourceManField.SetValue(null, dynamicManager);
            Console.WriteLine($"Successfully loaded {translations.Count} translations from {sourceKind}.");
            ApplyApplicationCulture(launcherCulture);
            return true;
        }

        /// <summary>
        /// Sets both the current-thread cultures and the process defaults, so threads without an
        /// explicitly set culture use it too. The same culture is then given to the Resources
        /// class.
        /// </summary>
        private static void ApplyApplicationCulture(CultureInfo culture)
        {
            // Re-capture the regional format so a run that uses a culture-changing path
            // still formats dates exactly once. See SoltaLor.Services.RegionalDateFormat.
            SoltaLor.Services.RegionalDateFormat.Capture();
            CultureInfo.CurrentUICulture = culture;
            CultureInfo.CurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            SoltaLor.Assets.Resources.Resources.Culture = culture;
        }

        /// <summary>
        /// Installs a dynamic manager that holds only keys whose value for the culture is non-blank
        /// and differs from the invariant value. If the field or the invariant resource set is not
        /// found, it returns without changing anything and the generated manager stays in use.
        /// </summary>
        private static void ConfigureEmbeddedResourceManager(CultureInfo culture)
        {
            var resourceType = typeof(SoltaLor.Assets.Resources.Resources);
            var resourceManField = resourceType.GetField("resourceMan", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            if (resourceManField == null)
            {
                return;
            }

            var compiledManager = new ResourceManager("SoltaLor.Assets.Resources.Resources", resourceType.Assembly);
            var defaultResourceSet = compiledManager.GetResourceSet(CultureInfo.InvariantCulture, true, false);
            if (defaultResourceSet == null)
            {
                return;
            }

            var dynamicResources = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            foreach (System.Collections.DictionaryEntry entry in defaultResourceSet)
            {
                if (entry.Key is not string key)
                {
                    continue;
                }

                // GetString falls back through parent cultures to the neutral resources, so an
                // untranslated key returns the invariant value and is dropped by the comparison
                // below.
                string value = compiledManager.GetString(key, culture);
                string defaultValue = compiledManager.GetString(key, CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(value) && !string.Equals(value, defaultValue, StringComparison.Ordinal))
                {
                    dynamicResources[key] = value;
                }
            }

            var dynamicManager = new SoltaLor.Services.TranslationService.DynamicResourceManager(dynamicResources, compiledManager);
            resourceManField.SetValue(null, dynamicManager);
        }

        
        /// <summary>
        /// Safely flushes all pending error reports with a timeout
        /// </summary>
        internal static void TryFlushErrorReports(TimeSpan maximumWait)
        {
            try
            {
                // Task.Run runs the async flush on a pool thread before the blocking Wait. The
                // wait allows one second more than maximumWait, its false result is not checked,
                // and exceptions are swallowed.
                Task.Run(() => LauncherErrorReports.Value.TryFlushPendingAsync(maximumWait)).Wait(maximumWait + TimeSpan.FromSeconds(1));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the report service's answer on whether today's reports were sent within
        /// maximumWait.
        /// </summary>
        internal static Task<bool> FlushErrorReportsAndCheckSentAsync(TimeSpan maximumWait)
        {
            return LauncherErrorReports.Value.FlushTodayAndCheckSentAsync(maximumWait);
        }
        
        /// <summary>
        /// Logs the exception through the launcher's error-report service
        /// </summary>
        public static Task LogErrorAndUpload(Exception ex, string exceptionType)
        {
            // Returns the logging task without waiting. The exception handlers block on it, while
            // the pipe listener starts it on a pool thread.
            return LauncherErrorReports.Value.LogErrorAsync(ex, exceptionType);
        }

        /// <summary>
        /// Attaches diagnosticText under diagnosticEntryPrefix. The setup self-update reporter uses
        /// the prefix "setup_update" and wraps the summary in an InvalidOperationException.
        /// </summary>
        internal static Task LogErrorAndUpload(
            Exception ex,
            string exceptionType,
            string diagnosticEntryPrefix,
            string? diagnosticText)
        {
            return LauncherErrorReports.Value.LogErrorAsync(
                ex, exceptionType, diagnosticEntryPrefix, diagnosticText);
        }

        /// <summary>
        /// Forwards update diagnostics, with an optional exception, and returns the report
        /// service's boolean result.
        /// </summary>
        internal static Task<bool> ReportUpdateOperationAsync(
            SoltaLor.Services.UpdateOperationDiagnostics diagnostics,
            Exception? exception = null)
        {
            return LauncherErrorReports.Value.LogUpdateOperationAsync(diagnostics, exception);
        }

        /// <summary>
        /// Logs an updater failure with no exception and attaches the updater log under the prefix
        /// "launcher_updater".
        /// </summary>
        internal static Task ReportUpdaterFailureAsync(
            SoltaLor.Services.UpdateOperationDiagnostics diagnostics,
            string? updaterLog)
        {
            return LauncherErrorReports.Value.LogUpdateOperationAsync(
                diagnostics, null, "launcher_updater", updaterLog);
        }

        /// <summary>
        /// Forwards to the archive trimmer, which receives the directory and the largest number of
        /// archives to keep.
        /// </summary>
        internal static void CleanupOldZipFiles(string directoryPath, int maxFiles)
        {
            SoltaLor.Services.LauncherErrorLogRetention.TrimArchives(directoryPath, maxFiles);
        }

        /// <summary>
        /// On Windows it first allows any process to take the foreground, then writes "show" to the
        /// running instance's pipe. The text has no newline; the server's ReadLine still returns
        /// it, because the client closes the stream. A GetResourceString failure inside the catches
        /// would escape to the caller.
        /// </summary>
        private void SendShowWindowRequest()
        {
            if (OperatingSystem.IsWindows())
            {
                try { AllowSetForegroundWindow(AllowSetForegroundAnyProcess); }
                catch (Exception ex) { Console.WriteLine($"[App] Could not pass the foreground to the running launcher: {ex.Message}"); }
            }
            try
            {
                // Each attempt waits up to 3 s to connect. An IOException on the first attempt
                // sleeps 250 ms and tries once more; on the second attempt it reaches the outer
                // catch and is ignored. A TimeoutException from Connect is not retried.
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        using var client = new System.IO.Pipes.NamedPipeClientStream(".", PipeName, System.IO.Pipes.PipeDirection.Out);
                        client.Connect(3000);
                        using var writer = new StreamWriter(client);
                        writer.Write("show"); writer.Flush();
                        return;
                    }
                    catch (IOException) when (attempt < 2) { Thread.Sleep(250); }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException unauthorizedEx)
            {
                // The dialog owner is resolved lazily from the desktop lifetime's main window when
                // the dialog opens.
                SoltaLor.Services.UserFacingErrorService.Default.ShowDialog(
                    new SoltaLor.Services.UserFacingErrorRequest(
                        "NamedPipe_UnauthorizedAccess",
                        GetResourceString("NamedPipeInstanceCommunicationErrorTitle", "Application Instance Communication Error"),
                        GetResourceString(
                            "NamedPipeInsufficientPermissionsMessage",
                            "Windows blocked communication with the already running launcher. Close the other launcher instance and try again."),
                        unauthorizedEx,
                        "named_pipe",
                        null,
                        null,
                        true,
                        true),
                    () => (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);
            }
            // Launches that arrive while the running launcher is already shutting down can time out
            // on any operating system; avoid blocking startup and reporting an ordinary restart race.
            catch (TimeoutException) { }
            catch (Exception ex)
            {
                SoltaLor.Services.UserFacingErrorService.Default.ShowDialog(
                    new SoltaLor.Services.UserFacingErrorRequest(
                        "NamedPipe_GeneralError",
                        GetResourceString("NamedPipeCommunicationErrorTitle", "Application Communication Error"),
                        GetResourceString(
                            "NamedPipeUnexpectedCommunicationErrorMessage",
                            "The launcher could not communicate with the already running instance. Close it and try again."),
                        ex,
                        "named_pipe",
                        null,
                        null,
                        false,
                        true),
                    () => (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);
            }
        }
        /// <summary>
        /// Performs the same lookup as GetSetupText: the key in the current Resources culture, with
        /// the fallback used when the result is null.
        /// </summary>
        private static string GetResourceString(string key, string fallback)
        {
            return SoltaLor.Assets.Resources.Resources.ResourceManager.GetString(key, SoltaLor.Assets.Resources.Resources.Culture)
                ?? fallback;
        }

        /// <summary>
        /// Runs forever on a pool thread. Each pass creates one server, waits for one client, reads
        /// one line and disposes the server. Only the exact text "show" acts, and its UI dispatch
        /// is not awaited. Errors are logged on separate tasks, so the loop does not wait for
        /// uploads.
        /// </summary>
        private void ListenForShowWindowRequests()
        {
            while (true)
            {
                try
                {
                    using var pipeServer = CreateShowWindowPipeServer(PipeName);
                    try
                    {
                        pipeServer.WaitForConnection();
                        using var reader = new StreamReader(pipeServer);
                        string? message = reader.ReadLine();
                        if (message == "show")
                        {
                            Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                var desktop = ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
                                if (desktop != null && desktop.MainWindow is MainView mainView)
                                {
                                    mainView.ShowWindow();
                                }
                            });
                        }
                    }
                    catch (IOException ioEx)
                    {
                        // Routine disconnects (a normal client exit, a broken pipe, or the OS
                        // reporting ERROR_NO_DATA/232) are not errors worth reporting.
                        if (!IsExpectedNamedPipeDisconnect(ioEx))
                        {
                            Task.Run(() => LogErrorAndUpload(ioEx, "NamedPipe_Server_IOException"));
                        }
                    }
                    catch (Exception ex) { Task.Run(() => LogErrorAndUpload(ex, "NamedPipe_Server_ConnectionError")); }
                    finally
                    {
                        // Disconnects before the using block disposes the server, so the next pass
                        // can create a fresh instance under the same name.
                        if (pipeServer.IsConnected) pipeServer.Disconnect();
                    }
                }
                catch (UnauthorizedAccessException uaEx)
                {
                    Task.Run(() => LogErrorAndUpload(uaEx, "NamedPipe_Server_UnauthorizedAccess"));
                    // An access error while creating the server waits five seconds before
                    // retrying, and so does any other creation error below, so repeated failures
                    // do not spin.
                    Thread.Sleep(5000); // Wait 5 seconds before retrying
                }
                catch (IOException pipeBusyEx) when ((pipeBusyEx.HResult & 0xFFFF) == ErrorPipeBusy)
                {
                    // The server allows only one instance per name. A name still held by an
                    // earlier instance reports this busy code, and the loop retries after one
                    // second.
                    Thread.Sleep(1000); // Wait 1 second before retrying if pipe is busy
                }
                catch (Exception serverEx)
                {
                    Task.Run(() => LogErrorAndUpload(serverEx, "NamedPipe_Server_CreationError"));
                    Thread.Sleep(5000); // Wait 5 seconds before retrying
                }
            }
        }

        /// <summary>
        /// Non-Windows systems create the server with default security. Windows builds an explicit
        /// access list.
        /// </summary>
        internal static NamedPipeServerStream CreateShowWindowPipeServer(string pipeName)
        {
            // Windows launches additionally restrict connections to the current account, local Administrators and SYSTEM.
            if (!OperatingSystem.IsWindows())
            {
                return new NamedPipeServerStream(pipeName, PipeDirection.In);
            }

            return CreateCurrentUserPipeServer(pipeName);
        }

        /// <summary>
        /// Grants full control to the current account, if it has a SID, to local Administrators and
        /// to SYSTEM; no other account gets a rule. The pipe is inbound only, byte mode, with one
        /// instance and buffer sizes of 0 left to the system.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static NamedPipeServerStream CreateCurrentUserPipeServer(string pipeName)
        {
            var pipeSecurity = new System.IO.Pipes.PipeSecurity();
            using (var current = System.Security.Principal.WindowsIdentity.GetCurrent())
            {
                if (current.User != null)
                {
                    pipeSecurity.AddAccessRule(new PipeAccessRule(
                        current.User,
                        PipeAccessRights.FullControl,
                        System.Security.AccessControl.AccessControlType.Allow));
                }
            }
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid,
                    null),
                PipeAccessRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(
                new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.LocalSystemSid,
                    null),
                PipeAccessRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));

            return System.IO.Pipes.NamedPipeServerStreamAcl.Create(
                pipeName,
                PipeDirection.In,
                maxNumberOfServerInstances: 1,
                PipeTransmissionMode.Byte,
                PipeOptions.None,
                inBufferSize: 0,
                outBufferSize: 0,
                pipeSecurity);
        }

        /// <summary>
        /// The low 16 bits of the HResult hold the Win32 error code. Example: 0x800700E8 &amp;
        /// 0xFFFF = 0xE8 = 232. Only the three listed codes count as ordinary disconnects; anything
        /// else is reported by the listener.
        /// </summary>
        private static bool IsExpectedNamedPipeDisconnect(IOException exception)
        {
            int errorCode = exception.HResult & 0xFFFF;
            return errorCode is 109      // ERROR_BROKEN_PIPE
                or 232                   // ERROR_NO_DATA
                or 233;                  // ERROR_PIPE_NOT_CONNECTED
        }
    }

}
