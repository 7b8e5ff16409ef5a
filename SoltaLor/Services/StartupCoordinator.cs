/*
 * Runs the launcher's startup once per process through a lazily created singleton.
 * ExecuteStartupSequenceAsync lets one caller in at a time through a semaphore and walks through
 * fixed phases. Phase 1 migrates settings. Phase 2 detects install mode, shows the initial news
 * view, sets up crash tracking and prepares addon recovery. Phase 3 checks network status. Phases
 * 4, 5 and 6 then handle game readiness, UI preparation and background work, strictly in that
 * order. Most phase helpers catch and log their own exceptions so later phases still run; the
 * network phase rethrows, which ends the sequence. Background jobs are fire-and-forget tasks
 * delayed 2 to 5 seconds, and several of them first wait for a pending game-install handoff.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using SoltaLor.ViewModels;
using SoltaLor.Views;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace SoltaLor.Services
{
    /// <summary>
    /// StartupCoordinator - Manages controlled startup sequence to prevent multiple simultaneous initializations
    /// Ensures deterministic loading order and prevents race conditions
    /// </summary>
    public class StartupCoordinator
    {
        /// <summary>
        /// Created on first access of Instance and kept for the life of the process.
        /// </summary>
        private static StartupCoordinator? _instance;
        private static readonly object _lockObject = new object();
        
        public static StartupCoordinator Instance
        {
            get
            {
                // Double-checked creation: the outer check skips the lock once the instance
                // exists, and ??= inside the lock keeps two racing threads from creating two
                // instances.
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        _instance ??= new StartupCoordinator();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Set only after every phase returns without throwing; it makes later calls return at
        /// once.
        /// </summary>
        private bool _isStartupComplete = false;
        /// <summary>
        /// True while a sequence body runs; it is cleared in the finally block whether the sequence
        /// succeeds or fails.
        /// </summary>
        private bool _isStartupInProgress = false;
        /// <summary>
        /// One slot, so only one sequence body runs at a time; a caller that waited finds the flags
        /// set by the first one and returns.
        /// </summary>
        private readonly SemaphoreSlim _startupSemaphore = new(1, 1);

        public bool IsStartupComplete => _isStartupComplete;
        public bool IsStartupInProgress => _isStartupInProgress;

        private StartupCoordinator() { }

        /// <summary>
        /// Executes the controlled startup sequence with phased initialization
        /// </summary>
        public async Task ExecuteStartupSequenceAsync(MainViewModel mainViewModel)
        {
            // Fast path without waiting. The same check repeats after the semaphore because
            // another caller may have finished or started while this one waited.
            if (_isStartupComplete || _isStartupInProgress)
                return;

            await _startupSemaphore.WaitAsync();
            var startupStopwatch = Stopwatch.StartNew();
            
            try
            {
                if (_isStartupComplete || _isStartupInProgress)
                    return;

                _isStartupInProgress = true;
                Console.WriteLine($"=== STARTUP COORDINATOR: Beginning controlled startup sequence === [{DateTime.Now:HH:mm:ss.fff}]");

                // PHASE 1: Local Settings (synchronous, no network)
                var phaseStopwatch = Stopwatch.StartNew();
                Console.WriteLine($"[STARTUP] Phase 1: Local Settings [{DateTime.Now:HH:mm:ss.fff}]");
                // Runs synchronously, before any later phase.
                mainViewModel.MigrateSettings();
                Console.WriteLine($"[STARTUP] Phase 1 completed in {phaseStopwatch.ElapsedMilliseconds}ms [{DateTime.Now:HH:mm:ss.fff}]");

                // PHASE 2: Local readiness (no network requests here)
                phaseStopwatch.Restart();
                Console.WriteLine($"[STARTUP] Phase 2: Local Readiness [{DateTime.Now:HH:mm:ss.fff}]");
                await InitializeCoreServicesAsync(mainViewModel);
                // Addon recovery runs only in a runtime game directory. An exception from it is
                // not caught here; it reaches the outer catch, which logs it and rethrows.
                if (mainViewModel.IsRuntimeGameDirectory)
                {
                    await mainViewModel.PrepareAddonRecoveryForStartupAsync();
                }
                else
                {
                    Console.WriteLine($"[STARTUP] Addon recovery skipped for {mainViewModel.CurrentRunContext.Kind}.");
                }
                Console.WriteLine($"[STARTUP] Phase 2 completed in {phaseStopwatch.ElapsedMilliseconds}ms [{DateTime.Now:HH:mm:ss.fff}]");

                // PHASE 3: Network status
                phaseStopwatch.Restart();
                Console.WriteLine($"[STARTUP] Phase 3: Network Status [{DateTime.Now:HH:mm:ss.fff}]");
                // Unlike most phases, failures here are rethrown, so startup stops before Phases 4
                // to 6.
                await InitializeNetworkInfrastructureAsync(mainViewModel);
                Console.WriteLine($"[STARTUP] Phase 3 completed in {phaseStopwatch.ElapsedMilliseconds}ms [{DateTime.Now:HH:mm:ss.fff}]");

                // The three delegates run strictly one after another and share phaseStopwatch
                // through the closure, so each phase restarts it before logging its own time.
                await ExecuteReadinessBeforeBackgroundAsync(
                    async () =>
                    {
                        // PHASE 4: Game readiness
                        phaseStopwatch.Restart();
                        Console.WriteLine($"[STARTUP] Phase 4: Game Readiness [{DateTime.Now:HH:mm:ss.fff}]");
                        await FinalActivationAsync(mainViewModel);
                        Console.WriteLine($"[STARTUP] Phase 4 completed in {phaseStopwatch.ElapsedMilliseconds}ms with Play state {mainViewModel.PlayButton.CurrentState} [{DateTime.Now:HH:mm:ss.fff}]");
                    },
                    async () =>
                    {
                        // PHASE 5: Runtime UI preparation
                        phaseStopwatch.Restart();
                        Console.WriteLine($"[STARTUP] Phase 5: UI Preparation [{DateTime.Now:HH:mm:ss.fff}]");
                        await PrepareUIComponentsAsync(mainViewModel);
                        Console.WriteLine($"[STARTUP] Phase 5 completed in {phaseStopwatch.ElapsedMilliseconds}ms [{DateTime.Now:HH:mm:ss.fff}]");
                    },
                    () =>
                    {
                        // PHASE 6: Background work only after the UI has its readiness state.
                        phaseStopwatch.Restart();
                        Console.WriteLine($"[STARTUP] Phase 6: Background Operations [{DateTime.Now:HH:mm:ss.fff}]");

                        // The server status loop is given a 30 second interval.
                        mainViewModel.StartServerStatusLoop(TimeSpan.FromSeconds(30));
                        mainViewModel.StartAddonBackgroundInitialization();
                        mainViewModel.StartInstallationRegistrationMaintenance();
                        // Not awaited, so the sequence marks itself complete right after
                        // scheduling; failures inside are logged there.
                        _ = StartBackgroundOperationsAsync(mainViewModel);
                        Console.WriteLine($"[STARTUP] Phase 6 started in {phaseStopwatch.ElapsedMilliseconds}ms [{DateTime.Now:HH:mm:ss.fff}]");
                    });

                // Reached only without an exception; after a failure this stays false and the
                // finally block clears the in-progress flag, so a later call can run startup
                // again.
                _isStartupComplete = true;
                Console.WriteLine($"=== STARTUP COORDINATOR: Startup sequence completed successfully in {startupStopwatch.ElapsedMilliseconds}ms === [{DateTime.Now:HH:mm:ss.fff}]");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[STARTUP] Critical error during startup after {startupStopwatch.ElapsedMilliseconds}ms: {ex.Message}");
                // Rethrows the original exception to the caller after logging it.
                throw					;
            }
            finally
            {
                _isStartupInProgress = false;
                // Always released, so a waiting caller is never blocked after a failure.
                _startupSemaphore.Release();
            }
        }

        /// <summary>
        /// Runs the initial server status check and initializes the patch URL service.
        /// </summary>
        private async Task InitializeNetworkInfrastructureAsync(MainViewModel mainViewModel)
        {
            try
            {
                var stopwatch = Stopwatch.StartNew();

                // Initialize singleton network infrastructure explicitly through Instance for readability
                _ = NetworkService.Instance;
                // The outcome is kept only for the diagnostics log below.
                var outcome = await mainViewModel.CheckServerStatus(CheckServerStatusOptions.Startup);
                // Uses RetryOperation's defaults: up to 3 attempts with 1000ms between them, and
                // the third failure is rethrown.
                await RetryOperation("PatchUrlService", async () =>
                {
                    // The default token means this initialization cannot be cancelled.
                    await mainViewModel._patchUrlService.InitializeAsync(default(CancellationToken));
                });

                NetworkDiagnosticsLogger.Log(
                    $"StartupCoordinator: initial server status completed in {stopwatch.ElapsedMilliseconds}ms; outcome={outcome}, connectivity={mainViewModel.ConnectivityState}");
                Console.WriteLine("[STARTUP] Network infrastructure initialized");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[STARTUP] Network infrastructure failed: " + ex.Message);
                // Propagates so that ExecuteStartupSequenceAsync aborts startup.
                throw;
            }
        }

        /// <summary>
        /// Awaits readiness, then local UI preparation, then starts background work synchronously.
        /// If either awaited delegate throws, the later delegates do not run and the exception
        /// propagates.
        /// </summary>
        internal static async Task ExecuteReadinessBeforeBackgroundAsync(
            Func<Task> establishReadiness,
            Func<Task> prepareLocalUi,
            Action startBackgroundOperations)
        {
            await establishReadiness();
            await prepareLocalUi();
            startBackgroundOperations();
        }

        /// <summary>
        /// Phase 2: Core Services - Initialize core application services
        /// </summary>
        private async Task InitializeCoreServicesAsync(MainViewModel mainViewModel)
        {
            try
            {
                var stopwatch = Stopwatch.StartNew();
                // Captured by the retry lambda and set by the attempt that succeeds.
                bool installModeActive = false;

                Console.WriteLine($"[STARTUP] Starting initial game/install mode detection [{DateTime.Now:HH:mm:ss.fff}]");
                // Two attempts with 500ms between them. If both fail, RetryOperation rethrows, the
                // catch below logs it, and both the news view and crash tracking are skipped for
                // this run.
                await RetryOperation("InitialGameInstallMode", async () =>
                {
                    installModeActive = await mainViewModel.PrepareInitialGameInstallModeAsync();
                }, maxRetries: 2, delay: 500);
                Console.WriteLine($"[STARTUP] Initial game/install mode detection completed in {stopwatch.ElapsedMilliseconds}ms; installMode={installModeActive} [{DateTime.Now:HH:mm:ss.fff}]");

                // The news view is created only for a runtime game directory that is not in
                // install mode.
                if (mainViewModel.IsRuntimeGameDirectory && !installModeActive)
                {
                    // Set CurrentView and load NewsView BEFORE background tasks.
                    // This prevents AutoSelectTabForCurrentWindowSize from overwriting
                    // the news view with the settings view due to scroll viewer mode detection.
                    await CreateInitialNewsViewAsync(mainViewModel);
                }

                // Crash tracking must be initialized before checking for pending crash reports
                // This is critical to prevent false positive incomplete crash detection
                stopwatch.Restart();
                Console.WriteLine($"[STARTUP] Starting InitializeCrashTracking [{DateTime.Now:HH:mm:ss.fff}]");
                // Still reached if creating the news view failed, because
                // CreateInitialNewsViewAsync catches its own exceptions.
                mainViewModel.InitializeCrashTracking();
                Console.WriteLine($"[STARTUP] InitializeCrashTracking completed in {stopwatch.ElapsedMilliseconds}ms [{DateTime.Now:HH:mm:ss.fff}]");
                Console.WriteLine("[STARTUP] Core services initialized");
            }
            catch (Exception ex)
            {
                // Swallowed so Phase 2 continues with addon recovery.
                Console.WriteLine("[STARTUP] Core services failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Create the initial news view on the UI thread unless another startup view is already active.
        /// </summary>
        private async Task CreateInitialNewsViewAsync(MainViewModel mainViewModel)
        {
            try
            {
                // The view is created and CurrentView is assigned on the UI thread.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Checked on the UI thread, so an existing view or an active install mode is
                    // never replaced by the news view.
                    if (mainViewModel.CurrentView != null || mainViewModel.IsGameInstallModeActive)
                    {
                        Console.WriteLine("[STARTUP] Initial NewsView skipped because another startup view is already active");
                        return;
                    }

                    LogMainWindowGeometry("Before creating initial NewsView");
                    Console.WriteLine($"[STARTUP] Creating initial NewsView [{DateTime.Now:HH:mm:ss.fff}]");
                    // CreateViewInstance can return null; in that case CurrentView is left
                    // unchanged.
                    var newsView = mainViewModel.CreateViewInstance(typeof(NewsView));
                    if (newsView != null)
                    {
                        mainViewModel.CurrentView = newsView;
                        Console.WriteLine($"[STARTUP] NewsView created and news loading started [{DateTime.Now:HH:mm:ss.fff}]");
                    }
                    else
                    {
                        Console.WriteLine("[STARTUP] NewsView creation returned null, skipping initial view setup");
                    }
                });
            }
            catch (Exception ex)
            {
                // Logged only; startup continues without an initial view.
                Console.WriteLine("[STARTUP] Failed to create NewsView: " + ex.Message);
            }
        }

        /// <summary>
        /// Phase 5: UI Preparation - Prepare UI components without blocking UI
        /// </summary>
        private async Task PrepareUIComponentsAsync(MainViewModel mainViewModel)
        {
            try
            {
                // In a runtime directory the components are prepared and awaited here. Otherwise
                // preparation is deferred until a pending install handoff completes, and Phase 5
                // does not wait for it.
                if (mainViewModel.IsRuntimeGameDirectory)
                {
                    await InitializeRuntimeUIComponentsAsync(mainViewModel);
                }
                else
                {
                    Console.WriteLine($"[STARTUP] Runtime UI preparation skipped for {mainViewModel.CurrentRunContext.Kind}.");
                    // Not awaited; the deferred task logs its own failures.
                    _ = InitializeRuntimeUIComponentsAfterPendingHandoffAsync(mainViewModel);
                }

                // Schedule non-modal popups after the main UI has settled.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Each popup check gets its own awaited UI-thread dispatch, so the language
                    // nudge runs before the regional info bar is evaluated.
                    mainViewModel.StartGameLanguageNudgeIfNeeded();
                });
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    mainViewModel.EvaluateRegionalInfoBar();
                });
                Console.WriteLine("[STARTUP] UI components prepared");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[STARTUP] UI preparation failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Rechecks IsRuntimeGameDirectory after the handoff wait, because the run may still not be
        /// a runtime directory then. Exceptions are logged here because nobody awaits this task.
        /// </summary>
        private static async Task InitializeRuntimeUIComponentsAfterPendingHandoffAsync(MainViewModel mainViewModel)
        {
            try
            {
                await mainViewModel.WaitForPendingGameInstallHandoffCompletionAsync();

                if (!mainViewModel.IsRuntimeGameDirectory)
                {
                    Console.WriteLine($"[STARTUP] Deferred runtime UI preparation skipped for {mainViewModel.CurrentRunContext.Kind}.");
                    return;
                }

                await InitializeRuntimeUIComponentsAsync(mainViewModel);
                Console.WriteLine("[STARTUP] Deferred runtime UI preparation completed after game installation.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[STARTUP] Deferred runtime UI preparation failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Exceptions are not caught here; they reach the caller's catch, which logs them.
        /// </summary>
        private static async Task InitializeRuntimeUIComponentsAsync(MainViewModel mainViewModel)
        {
            mainViewModel.MigrateSettings();
            mainViewModel.GetOrCreateAddonsViewModel();
            await mainViewModel.SyncAddonsFoldersWithConfig();
        }

        /// <summary>
        /// Phase 6: Background Operations - Start background tasks that don't block UI
        /// </summary>
        private async Task StartBackgroundOperationsAsync(MainViewModel mainViewModel)
        {
            // Each job is started with Task.Run and not awaited, so this try only covers
            // scheduling; every job has its own try. The start delays stagger the jobs: patch log
            // at 2s, update popup at 3s, replacement task at 4s, and legal documents, log files
            // and cleanup at 5s.
            try
            {
                // Start automatic update check in background (non-blocking)
                _ = Task.Run(async () =>
                {
                    // The delay comes before the handoff wait, so the popup check can start no
                    // earlier than 3 seconds after scheduling.
                    await Task.Delay(3000);

                    try
                    {
                        await mainViewModel.WaitForPendingGameInstallHandoffCompletionAsync();
                        // The popup is shown only when CanShowAutoUpdatePopup accepts the
                        // directory, internet and installation state, read after the handoff wait.
                        if (MainViewModel.CanShowAutoUpdatePopup(
                                mainViewModel.IsRuntimeGameDirectory,
                                mainViewModel.IsInternetAvailable,
                                mainViewModel.IsInstallationOperationInProgress))
                        {
                            await mainViewModel.CheckAndShowAutoUpdatePopupAsync();
                        }
                        else
                        {
                            Console.WriteLine($"[STARTUP] CheckAndShowAutoUpdatePopupAsync skipped for {mainViewModel.CurrentRunContext.Kind} while installActive={mainViewModel.IsGameInstallProcessActive}.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[STARTUP] CheckAndShowAutoUpdatePopupAsync failed: " + ex.Message);
                    }
                });

                // Start replacement task check in background (non-blocking)
                _ = Task.Run(async () =>
                {
                    await Task.Delay(4000);

                    try
                    {
                        await mainViewModel.WaitForPendingGameInstallHandoffCompletionAsync();
                        // Same inputs as the update popup check, but decided by
                        // CanRunStartupOnlineOperation.
                        if (MainViewModel.CanRunStartupOnlineOperation(
                                mainViewModel.IsRuntimeGameDirectory,
                                mainViewModel.IsInternetAvailable,
                                mainViewModel.IsInstallationOperationInProgress))
                        {
                            await mainViewModel.CheckAndPerformReplacementTaskAsync();
                        }
                        else
                        {
                            Console.WriteLine($"[STARTUP] CheckAndPerformReplacementTaskAsync skipped for {mainViewModel.CurrentRunContext.Kind} while installActive={mainViewModel.IsGameInstallProcessActive}.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[STARTUP] CheckAndPerformReplacementTaskAsync failed: " + ex.Message);
                    }
                });

                _ = Task.Run(async () =>
                {
                    await Task.Delay(5000);
                    // This job does not wait for the install handoff, and the internet check sits
                    // outside its try.
                    if (!mainViewModel.IsInternetAvailable)
                        return;

                    try
                    {
                        await mainViewModel.CheckLegalDocumentsUpdates();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[STARTUP] CheckLegalDocumentsUpdates failed: " + ex.Message);
                    }
                });
                
                // Start log file management in background (non-blocking)
                _ = Task.Run(async () =>
                {
                    await Task.Delay(5000);
                    try
                    {
                        await mainViewModel.WaitForPendingGameInstallHandoffCompletionAsync();
                        // Log files are managed only when, after the handoff, the run is in a
                        // runtime game directory.
                        if (mainViewModel.IsRuntimeGameDirectory)
                        {
                            await mainViewModel.ManageLogFilesAsync();
                        }
                        else
                        {
                            Console.WriteLine($"[STARTUP] ManageLogFilesAsync skipped for {mainViewModel.CurrentRunContext.Kind} while installActive={mainViewModel.IsGameInstallProcessActive}.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[STARTUP] ManageLogFilesAsync failed: " + ex.Message);
                    }
                });

                // Remove staging leftovers only for the installed launcher. Bootstrap start must not delete the staged payload.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(5000);
                    try
                    {
                        string startupLauncherDirectory = LauncherLogStorage.BaseDirectory;
                        // Cleanup is skipped when the launcher directory has the bootstrap role,
                        // so a staged payload stays in place.
                        if (!LauncherRunContextService.IsBootstrapRole(startupLauncherDirectory))
                        {
                            RuntimeLauncherSynchronizer.CleanupHandoffLeftovers(startupLauncherDirectory);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[STARTUP] CleanupHandoffLeftovers failed: " + ex.Message);
                    }
                });

                // Process remaining patch log entries from a previous run after the startup phase.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(2000);
                    try
                    {
                        await mainViewModel.WaitForPendingGameInstallHandoffCompletionAsync();
                        // Requires both a runtime directory and internet access after the handoff
                        // wait.
                        if (mainViewModel.IsRuntimeGameDirectory && mainViewModel.IsInternetAvailable)
                        {
                            await mainViewModel.ProcessPatchlogAsync();
                        }
                        else
                        {
                            Console.WriteLine($"[STARTUP] ProcessPatchlogAsync skipped for {mainViewModel.CurrentRunContext.Kind}.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[STARTUP] ProcessPatchlogAsync failed: " + ex.Message);
                    }
                });
                
                Console.WriteLine("[STARTUP] Background operations started");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[STARTUP] Background operations failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Phase 4: Final Activation - Complete startup network initialization
        /// </summary>
        private async Task FinalActivationAsync(MainViewModel mainViewModel)
        {
            try
            {
                // CancellationToken.None means this step cannot be cancelled; a failure is logged
                // and Phases 5 and 6 still run.
                await mainViewModel.CompleteStartupNetworkInitializationAsync(CancellationToken.None);
                Console.WriteLine("[STARTUP] Final activation completed");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[STARTUP] Final activation failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Startup diagnostic for News columns width measurement.
        /// Logs MainWindow geometry without changing any UI behavior.
        /// </summary>
        private static void LogMainWindowGeometry(string checkpoint)
        {
            try
            {
                // The window is found only through a classic desktop lifetime; any other lifetime,
                // or no window yet, logs "not available".
                var mainWindow = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
                if (mainWindow == null)
                {
                    Console.WriteLine($"[NEWS_COLUMNS] [{checkpoint}] MainWindow not available yet [{DateTime.Now:HH:mm:ss.fff}]");
                    return;
                }

                Console.WriteLine($"[NEWS_COLUMNS] [{checkpoint}] MainWindow.Bounds={mainWindow.Bounds} ClientSize={mainWindow.ClientSize} WindowState={mainWindow.WindowState} IsVisible={mainWindow.IsVisible} [{DateTime.Now:HH:mm:ss.fff}]");
            }
            catch (Exception ex)
            {
                Console.WriteLine("[NEWS_COLUMNS] [" + checkpoint + "] Failed to read MainWindow geometry: " + ex.Message);
            }
        }

        /// <summary>
        /// Retry operation with a fixed delay between attempts
        /// </summary>
        private async Task RetryOperation(string operationName, Func<Task> operation, int maxRetries = 3, int delay = 1000)
        {
            // Example with maxRetries 3: attempts 1 and 2 fail, and each logs and waits the delay;
            // if attempt 3 fails, its exception is rethrown. With maxRetries 0 or less, the loop
            // never runs and the operation is never called.
            int attempt = 1;
            while (attempt <= maxRetries)
            {
                try
                {
                    await operation();
                    // Success is logged only when it took a retry.
                    if (attempt > 1)
                    {
                        Console.WriteLine($"[STARTUP] {operationName} succeeded on attempt {attempt}");
                    }
                    break;
                }
                catch (Exception ex)
                {
                    if (attempt == maxRetries)
                    {
                        Console.WriteLine($"[STARTUP] {operationName} failed after {maxRetries} attempts: {ex.Message}");
                        throw;
                    }
                    else
                    {
                        Console.WriteLine($"[STARTUP] {operationName} failed on attempt {attempt}, retrying... ({ex.Message})");
                        await Task.Delay(delay);
                    }
                }
                attempt++;
            }
        }

        /// <summary>
        /// Reset startup state (for testing or recovery purposes)
        /// </summary>
        public void Reset()
        {
            // Clears both flags under the singleton lock, so the next ExecuteStartupSequenceAsync
            // call runs every phase again; it neither waits for nor stops a sequence already
            // running.
            lock (_lockObject)
            {
                _isStartupComplete = false;
                _isStartupInProgress = false;
            }
        }
    }
}
