/*
 * Coordinates the addon side of the launcher's lifecycle. It migrates legacy MelroTra.ini launcher
 * keys, cleans up stale patch installers at startup, and recovers interrupted addon transactions
 * before navigation. It then runs a single background task that loads the addon catalog and may
 * start a silent update pass. Around game launch and game patching that pass is deferred through
 * the _gameLaunchRequested and _addonUpdatesDeferred flags, which are set with Interlocked and
 * read with Volatile, and TryResumeDeferredAddonUpdates restarts it once those gates clear. The
 * file also hosts versioned settings backups that wait only up to a bounded limit, plus the
 * connectivity properties and the network-availability handler, which drops stale events by
 * comparing a version counter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using System.Diagnostics;
using System.Linq;
using SoltaLor.Views;
using SoltaLor.Services;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using SoltaLor.Assets.Resources;
using IniParser;
using IniParser.Model;
using System.Net.NetworkInformation;

namespace SoltaLor.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Schedules disposal after the background task completes.
    /// </summary>
    ///
    /// Background initialization observes lifetime cancellation while Dispose is
    /// normally reached from the Avalonia UI thread. Waiting synchronously until
    /// that catalog refresh or automatic addon update finishes could deadlock
    /// the UI thread.
    private static void DisposeAddonsViewModelAfterBackgroundTask(
        AddonsViewModel addonsViewModel,
        Task? backgroundTask)
    {
        // With no task, or one that has already finished, there is nothing to wait for, so the
        // view model is disposed on the calling thread.
        if (backgroundTask == null || backgroundTask.IsCompleted)
        {
            // Reading Exception marks a faulted task's exception as observed, so it is not later
            // raised as an unobserved task exception; the value itself is discarded.
            _ = backgroundTask?.Exception;
            addonsViewModel.Dispose();
            return;
        }

        // Attach the continuation before disposing AddonsViewModel so a
        // background task that completes during shutdown unregisters its event
        // subscriptions and HttpClient exactly once.
        backgroundTask.ContinueWith(
            completedTask =>
            {
                _ = completedTask.Exception;
                // The continuation is registered with CancellationToken.None, so it runs whether
                // the task succeeded, faulted or was canceled, and disposal happens exactly once.
                addonsViewModel.Dispose();
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Verifies the final MelroTra.ini migration file before the destructive update purge.
    /// </summary>
    internal void MigrateSettings()
    {
        // Runs the core migration through MelroTraIniService.ExecuteSynchronized, so the read, the
        // edits and the write-back all happen inside that service's synchronized section.
        MelroTraIniService.ExecuteSynchronized(MigrateSettingsCore);
    }

    /// <summary>
    /// Sets _migrationCompleted only when there is nothing to migrate, or after all edits were
    /// applied and, if needed, saved. A missing or unreadable file, or a failed save, leaves the
    /// flag unchanged, and ShouldAutoUpdateAddons then refuses automatic addon updates.
    /// </summary>
    private void MigrateSettingsCore()
    {
        string iniPath = MelroTraIniService.GetMelroTraIniPath();

        // Without a file there is nothing to migrate, but the completion flag is not set either.
        if (!File.Exists(iniPath))
        {
            return;
        }

        IniData parsed = LanguageSettingsService.ReadMelroTraIni(iniPath);
        // Returning without writing keeps an unparseable file untouched instead of replacing it
        // with an empty model.
        if (parsed == null)
        {
            Console.WriteLine("[MigrateSettings] MelroTra.ini is unreadable; skipping migration without overwriting it.");
            return;
        }

        // A file without a Launcher section holds none of the legacy keys, so the migration counts
        // as done.
        if (LanguageSettingsService.GetSection(parsed, "Launcher") == null)
        {
            _migrationCompleted = true;
            return;
        }

        bool changed = false;

        // Upgrade the legacy startup preference.
        string? legacyAutoUpdateAddons = LanguageSettingsService.GetValue(parsed, "Launcher", "DisableAutoUpdate");
        if (legacyAutoUpdateAddons != null)
        {
            // The old key was a negative flag, so its value is inverted: DisableAutoUpdate=1
            // becomes AutoUpdateAddons=0, and any other value, such as "0", becomes
            // AutoUpdateAddons=1.
            string migratedValue = legacyAutoUpdateAddons == "1" ? "0" : "1";
            LanguageSettingsService.SetValue(parsed, "Launcher", "AutoUpdateAddons", migratedValue);
            LanguageSettingsService.RemoveValue(parsed, "Launcher", "DisableAutoUpdate");
            changed = true;
        }

        // Clean up an older prerelease setting name.
        if (LanguageSettingsService.RemoveValue(parsed, "Launcher", "DisableAutoUpdateAddons"))
        {
            changed = true;
        }

        // Migration for legacy DisableMinimizeTray to new MinimizeToTray.
        string? legacyDisable = LanguageSettingsService.GetValue(parsed, "Launcher", "DisableMinimizeTray");
        if (legacyDisable != null)
        {
            // Same inversion as above: DisableMinimizeTray=1 gives MinimizeToTray=0, and anything
            // else gives 1. AutoGameUpdate is removed only when this legacy key was present.
            string migratedValue = legacyDisable == "1" ? "0" : "1";
            LanguageSettingsService.SetValue(parsed, "Launcher", "MinimizeToTray", migratedValue);
            LanguageSettingsService.RemoveValue(parsed, "Launcher", "DisableMinimizeTray");
            LanguageSettingsService.RemoveValue(parsed, "Launcher", "AutoGameUpdate");
            changed = true;
        }

        // The file is written only when at least one key changed. A failed write returns before
        // the completion flag is set.
        if (changed && !MelroTraIniService.SafeWriteIni(iniPath, parsed))
        {
            Console.WriteLine("[MigrateSettings] Failed to save migrated MelroTra.ini settings.");
            return;
        }

        _migrationCompleted = true;
    }

    private void DeletePatchFiles()
    {
        try
        {
            // Falls back to AppContext.BaseDirectory when the process path is unavailable, so the
            // cleanup always has a directory to scan.
            string exeDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
            if (LauncherRunContextService.IsBootstrapRole(exeDir))
            {
                // A newly approved bootstrap must not delete previous-version update files.
                return;
            }

            // The cleanup reports problems as warning strings instead of throwing. Any exception
            // is caught below and only logged, so startup continues in every case.
            foreach (string cleanupWarning in PatchUpdateSafeguard.CleanupStalePatchInstallers(exeDir))
            {
                NetworkDiagnosticsLogger.Log("PATCH STARTUP CLEANUP WARNING: " + cleanupWarning);
            }
        }
        catch (Exception ex)
        {
            NetworkDiagnosticsLogger.Log("PATCH STARTUP CLEANUP FAILED: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Automatic updates stay off until migration has completed in this process. This avoids acting
    /// on a legacy DisableAutoUpdate value before it has been converted.
    /// </summary>
    private bool ShouldAutoUpdateAddons()
    {
        if (!_migrationCompleted)
        {
            Console.WriteLine("Migration has not completed yet.");
            return false;
        }

        // Bypasses LanguageSettingsService.GetSection() and reads the MelroTra.ini directly.
        var parser = new FileIniDataParser();
        // The path is built from the executable's directory, falling back to the AppDomain base
        // directory, rather than coming from MelroTraIniService.GetMelroTraIniPath.
        string iniPath = Path.Combine(
            Path.GetDirectoryName(Environment.ProcessPath)
            ?? AppDomain.CurrentDomain.BaseDirectory,
            "MelroTra.ini");

        IniData data;
        try
        {
            // Any read failure, including a missing file, is caught and turned into the default of
            // updating.
            data = parser.ReadFile(iniPath);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Could not read MelroTra.ini from {iniPath}: {ex.Message}");
            // Update by default if MelroTra.ini hasn't been created or is unreadable
            return true;
        }

        // The null-conditional lookup makes a missing Launcher section or AutoUpdateAddons key
        // compare unequal to "1", so only an explicit "1" enables updates.
        return data["Launcher"]?["AutoUpdateAddons"] == "1";
    }

    /// <summary>
    /// Pushes the updateable-addon count into the badge on the Addons nav item.
    /// </summary>
    internal void UpdateAddonsUpdateCount(int count)
    {
        // The count goes both to the view-model property and to the Addons navigation item's
        // badge. Only top-level menu items are searched, so an Addons entry nested in SubItems
        // would not get the badge.
        AddonsUpdateCount = count;
        var addonsMenuItem = MenuItems.FirstOrDefault(mi => mi.ViewType == typeof(AddonsView));
        if (addonsMenuItem != null)
        {
            addonsMenuItem.UpdateCount = count;
        }
    }

    /// <summary>
    /// Kicks off the silent "Update All" pass when the AutoUpdateAddons setting is on and batchable addon updates are pending.
    /// Runs after the catalog refresh so RequiresUpdateCount reflects the latest state.
    /// </summary>
    internal Task AutoUpdateAddonsIfEnabledAsync()
    {
        // Convenience overload for callers without a token; the update pass then cannot be
        // canceled from here.
        return AutoUpdateAddonsIfEnabledAsync(CancellationToken.None);
    }

    internal async Task AutoUpdateAddonsIfEnabledAsync(CancellationToken cancellationToken)
    {
        // The gates are evaluated left to right with short-circuiting, so the ini file is only
        // read when updates are actually pending. The pass runs only when the play button is
        // Ready, no game client is running and no launch has been requested.
        if (_addonsViewModel != null
            && _addonsViewModel.RequiresUpdateCount > 0
            && ShouldAutoUpdateAddons()
            && PlayButton.CurrentState == PlayButtonState.Ready
            && !IsGameClientRunning()
            && Volatile.Read(ref _gameLaunchRequested) == 0)
        {
            await UpdateAllAddonsAsync(cancellationToken);
        }
    }

    private async Task UpdateAllAddonsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // showDownloadProgress is false, so this batch runs silently, without the download
            // progress an interactive "Update All" would show.
            await _addonsViewModel!.UpdateAllAddonsWithFeedbackAsync(
                cancellationToken,
                showDownloadProgress: false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            NetworkDiagnosticsLogger.Log("MainViewModel.Addons: automatic update batch deferred by cancellation");
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error updating addons: " + ex.Message);
            await App.LogErrorAndUpload(ex, "AddonAutomaticBatchUnexpectedError");
        }
    }

    internal void NavigateToNewsView()
    {
        SwitchToNewsView();
    }

    internal void NavigateToEventsView()
    {
        // Flattens each top-level item followed by its direct sub items, so an Events entry is
        // found either at the top level or one level down. Deeper nesting is not searched.
        var eventsItem = MenuItems
            .SelectMany(item => item.SubItems != null
                ? item.SubItems.Prepend(item)
                : new[] { item })
            .FirstOrDefault(item => item.ViewType == typeof(EventsView));

        if (eventsItem != null)
        {
            HandleMenuItemClick(eventsItem);
        }
    }

    /// <summary>
    /// Prepares addon state before startup navigation so the Addons page renders already-recovered data.
    /// Recovery failures are surfaced to the user before navigation starts.
    /// </summary>
    ///
    /// Transaction recovery replaces the addon data and record files. Resolving
    /// the AddonsViewModel only after startup recovery prevents its startup
    /// initializer from reading a stale catalog during that replacement.
    internal async Task PrepareAddonRecoveryForStartupAsync()
    {
        // Creating the view model here, before recovery, also makes _addonsViewModel non-null.
        // StartAddonBackgroundInitialization depends on that and does nothing without it.
        var addonsViewModel = GetOrCreateAddonsViewModel();

        // Folder configuration is synchronized before recovery, so transactions are recovered
        // against the current addon folders.
        await SyncAddonsFoldersWithConfig();
        var recoveryResults = await addonsViewModel.RecoverPendingTransactionsAsync();
        // One failed result is enough to block Play. The flag is only assigned here, so it stays
        // set for the rest of this launcher run.
        _addonRecoveryBlocksPlay = recoveryResults.Any(result => !result.Succeeded);
        if (_addonRecoveryBlocksPlay)
        {
            await SetAddonRecoveryBlockingStateAsync();
        }
        // Successful recoveries are reported as well as failures, so any non-empty result list
        // leads to telemetry and a user message.
        if (recoveryResults.Count > 0)
        {
            await HandleAddonRecoveryResultsAsync(recoveryResults);
        }
    }

    private Task SetAddonRecoveryBlockingStateAsync()
    {
        // The play button and ShowRetryButton drive bound UI, so the change is marshalled to the
        // UI thread.
        return RunOnUiThreadAsync(() =>
        {
            string reason = GetLocalizedString(
                "Addons_RecoveryBlocksPlay",
                "Addon recovery must complete before the game can start.");
            _playButtonManager.SetState(
                PlayButtonState.Error,
                reason,
                "addon_recovery_required",
                false,
                "SetAddonRecoveryBlockingStateAsync");
            ShowRetryButton = false;
        });
    }

    /// <summary>
    /// Starts the catalog/update workflow in the background after startup navigation.
    /// </summary>
    ///
    /// Reusing one coordinator-owned task prevents a game-state change from
    /// starting a second catalog initialization while the first remains active.
    internal void StartAddonBackgroundInitialization()
    {
        // Does nothing after disposal has started, or before PrepareAddonRecoveryForStartupAsync
        // has created the addons view model.
        if (Volatile.Read(ref _disposeState) != 0 || _addonsViewModel == null)
        {
            return;
        }

        // The lock makes the check for a running task and the start of a new one atomic, so
        // concurrent callers cannot start two catalog initializations.
        lock (_addonBackgroundSync)
        {
            if (_addonBackgroundTask != null && !_addonBackgroundTask.IsCompleted)
            {
                return;
            }

            var lifetimeCts = Volatile.Read(ref _lifetimeCts);
            // A null or canceled lifetime source means the view model is shutting down, so no new
            // work is started.
            if (lifetimeCts == null || lifetimeCts.IsCancellationRequested)
            {
                return;
            }

            // Disposal cancels this source without waiting synchronously for the
            // task. Our explicit continuation below still owns its disposal.
            var backgroundCts = CancellationTokenSource.CreateLinkedTokenSource(
                lifetimeCts.Token);
            // The async method runs synchronously up to its first await, so it may already have
            // finished when it returns here.
            var backgroundTask = RunAddonBackgroundInitializationAsync(
                backgroundCts.Token);
            // The fields are assigned before the continuation is attached. If the task has already
            // finished, the continuation may run at once on this thread; Monitor locks are
            // reentrant, so it can still take _addonBackgroundSync, find its own task and clear
            // both fields.
            _addonBackgroundCts = backgroundCts;
            _addonBackgroundTask = backgroundTask;
            ObserveAddonBackgroundTask(backgroundTask, backgroundCts);
        }
    }

    private async Task RunAddonBackgroundInitializationAsync(
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // The catalog is loaded only once per launcher run. Later calls, for example from
            // TryResumeDeferredAddonUpdates, go straight to the update gates.
            if (!_addonCatalogLoaded)
            {
                // Offline at this point, the catalog stays unloaded and updates are marked
                // deferred, so a later resume loads the catalog again once the gates allow it.
                if (!IsInternetAvailable)
                {
                    Interlocked.Exchange(ref _addonUpdatesDeferred, 1);
                    return;
                }

                NetworkDiagnosticsLogger.Log("MainViewModel.Addons: background catalog initialization started");
                await _addonsViewModel!.InitializeCatalogAsync(cancellationToken);
                _addonCatalogLoaded = true;
                NetworkDiagnosticsLogger.Log($"MainViewModel.Addons: catalog initialized in {stopwatch.ElapsedMilliseconds}ms");
            }

            cancellationToken.ThrowIfCancellationRequested();
            // These gates are re-checked after the catalog load because the game may have been
            // launched while it was loading. Setting the deferred flag lets
            // TryResumeDeferredAddonUpdates restart the work later.
            if (PlayButton.CurrentState != PlayButtonState.Ready || IsGameClientRunning() || Volatile.Read(ref _gameLaunchRequested) != 0)
            {
                Interlocked.Exchange(ref _addonUpdatesDeferred, 1);
                NetworkDiagnosticsLogger.Log($"MainViewModel.Addons: automatic updates deferred; playState={PlayButton.CurrentState}, gameRunning={IsGameClientRunning()}");
                return;
            }

            // The deferred flag is cleared before the pass, because this run is about to process
            // the pending updates itself.
            Interlocked.Exchange(ref _addonUpdatesDeferred, 0);
            await AutoUpdateAddonsIfEnabledAsync(cancellationToken);
            NetworkDiagnosticsLogger.Log($"MainViewModel.Addons: background initialization completed in {stopwatch.ElapsedMilliseconds}ms");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            NetworkDiagnosticsLogger.Log($"MainViewModel.Addons: background initialization canceled after {stopwatch.ElapsedMilliseconds}ms");
        }
        catch (Exception ex)
        {
            NetworkDiagnosticsLogger.Log($"MainViewModel.Addons: background initialization failed after {stopwatch.ElapsedMilliseconds}ms - {ex.GetType().Name}: {ex.Message}");
            await App.LogErrorAndUpload(ex, "AddonBackgroundInitializationError");
        }
    }

    private void ObserveAddonBackgroundTask(
        Task operationTask,
        CancellationTokenSource operationCts)
    {
        // Runs after every outcome, because the continuation token is CancellationToken.None. A
        // faulted task is logged, the shared fields are released, and the linked token source is
        // disposed.
        operationTask.ContinueWith(
            completedTask =>
            {
                if (completedTask.IsFaulted)
                {
                    NetworkDiagnosticsLogger.Log(
                        "MainViewModel.Addons: unhandled background task failure - " +
                        completedTask.Exception?.GetBaseException().Message);
                }

                lock (_addonBackgroundSync)
                {
                    // The fields are cleared only if they still point at this task, so a newer
                    // task started after this one finished keeps its own references.
                    if (ReferenceEquals(_addonBackgroundTask, operationTask))
                    {
                        _addonBackgroundTask = null;
                        _addonBackgroundCts = null;
                    }
                }
                operationCts.Dispose();
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Called when Play is pressed. Both flags are set first, so a background pass that reads them
    /// at any later point stays deferred.
    /// </summary>
    internal async Task PrepareAddonsForGameLaunchAsync()
    {
        // Both flags must become visible before the active update batch is
        // deferred. Background initialization re-checks them, so in either
        // ordering it remains deferred.
        Interlocked.Exchange(ref _gameLaunchRequested, 1);
        Interlocked.Exchange(ref _addonUpdatesDeferred, 1);
        if (_addonsViewModel == null)
        {
            return;
        }

        // The notification is raised only when an active update batch was actually paused. When
        // nothing was running, the method returns silently.
        bool deferred = await _addonsViewModel.DeferUpdatesForGameLaunchAsync();
        if (!deferred)
        {
            return;
        }

        NetworkDiagnosticsLogger.Log("MainViewModel.Addons: active update batch safely deferred for Play");
        string message = GetLocalizedString(
            "Addons_UpdatesDeferredForGameLaunch",
            "Remaining addon updates were postponed so the game can start.");
        MainView.MessageService.RaiseNotification(Resources.ChroniclesOfArcadiaFolderName, message);
    }

    /// <summary>
    /// Reverts an intent to start a game that has not actually launched.
    /// Prepared updates remain pending and may resume after normal gates.
    /// </summary>
    internal void CancelGameLaunchPreparation()
    {
        // A running client means the launch did happen, so the deferral flags are left as they
        // are.
        if (IsGameClientRunning())
        {
            return;
        }

        Interlocked.Exchange(ref _gameLaunchRequested, 0);
        _addonsViewModel?.AllowDeferredUpdates();
        // Clearing the launch flag first lets the resume check pass if every other gate is also
        // open.
        TryResumeDeferredAddonUpdates();
    }

    /// <summary>
    /// Takes the source version from the first patch file and the target version from the last. The
    /// backup is skipped when the list is empty, either version cannot be parsed, or the source is
    /// newer than the target; equal versions are allowed.
    /// </summary>
    private async Task EnsurePreUpdateSettingsBackupAsync(
        IReadOnlyList<string> patchFiles)
    {
        if (patchFiles.Count == 0
            || !PatchUpdateSafeguard.TryGetPatchSourceVersion(patchFiles[0], out string fromRaw)
            || !PatchUpdateSafeguard.TryGetPatchTargetVersion(patchFiles[^1], out string toRaw)
            || !VersionedBackupName.TryNormalizeVersion(fromRaw, out Version fromVersion)
            || !VersionedBackupName.TryNormalizeVersion(toRaw, out Version toVersion)
            || fromVersion > toVersion)
        {
            Console.WriteLine("[BACKUP] Pre-update settings backup skipped: the patch versions are unknown.");
            return;
        }

        // The play button shows a Downloading state with a backup message while the bounded wait
        // below runs.
        _playButtonManager.SetState(
            PlayButtonState.Downloading,
            GetLocalizedString("BackingUpSettingsBeforeUpdate", "Backing up game settings before the update..."),
            null, false, "EnsurePreUpdateSettingsBackupAsync");

        // Wait for the backup up to a bounded limit; a longer backup keeps
        // running while the update continues.
        await RunVersionedSettingsBackupAsync(
            () => new BackupService().EnsurePreUpdateBackupAsync(
                fromVersion, toVersion, LifetimeToken),
            PreUpdateBackupWaitLimit,
            "PreUpdateBackupFailedMessage",
            "Your game settings could not be backed up before the update. The update continues and does not change your settings.");
    }

    internal async Task EnsureFirstStartSettingsBackupAsync()
    {
        // The backup is keyed on the normalized running game version, so an unparseable version
        // skips it entirely.
        if (!VersionedBackupName.TryNormalizeVersion(GetCleanVersion(), out Version launchedVersion))
        {
            Console.WriteLine("[BACKUP] First-start settings backup skipped: the game version is unknown.");
            return;
        }
        // The attempted version is kept only in this field, so the once-per-version rule holds
        // within one launcher process.
        if (launchedVersion.Equals(_firstStartBackupAttemptedVersion))
        {
            return;
        }
        // The first attempt per version wins even when its backup fails; a
        // later launch must not retry after the user chose to continue.
        _firstStartBackupAttemptedVersion = launchedVersion;

        await RunVersionedSettingsBackupAsync(
            () => new BackupService().EnsureFirstStartBackupAsync(
                launchedVersion, LifetimeToken),
            FirstStartBackupWaitLimit,
            "FirstStartBackupFailedMessage",
            "Your game settings could not be backed up before the first start of this game version. The game starts normally.");
    }

    /// <summary>
    /// Observes a versioned backup without ever blocking game launch for
    /// longer than the bounded wait limit.
    /// </summary>
    private static async Task RunVersionedSettingsBackupAsync(
        Func<Task<VersionedBackupResult>> startBackup,
        TimeSpan waitLimit,
        string failureMessageKey,
        string failureMessageFallback)
    {
        Task<VersionedBackupResult> backup;
        try
        {
            // If starting the backup throws synchronously, the catch below returns before any
            // report continuation is attached, so only the console line records it.
            backup = startBackup();
            // WhenAny never throws the backup's exception and returns whichever task finishes
            // first. When the delay wins, the backup keeps running, and its outcome is still
            // reported later by the continuation.
            if (await Task.WhenAny(backup, Task.Delay(waitLimit)) != backup)
            {
                Console.WriteLine($"[BACKUP] Settings backup still running after {waitLimit.TotalSeconds:0} s; continuing without it.");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[BACKUP] Settings backup could not start: " + ex.Message);
            return;
        }

        // The report is attached whether the backup finished within the limit or not. For a task
        // that has already completed, it may run immediately.
        backup.ContinueWith(completed => ReportVersionedSettingsBackup(
            completed, failureMessageKey, failureMessageFallback),
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private static void ReportVersionedSettingsBackup(
        Task<VersionedBackupResult> backup,
        string failureMessageKey,
        string failureMessageFallback)
    {
        // A canceled task has no Exception, so the log falls back to the word "cancelled". A
        // faulted one logs its innermost message.
        if (!backup.IsCompletedSuccessfully)
        {
            Console.WriteLine("[BACKUP] Settings backup ended without a result: "
                + (backup.Exception?.GetBaseException().Message ?? "cancelled"));
            return;
        }

        VersionedBackupResult result = backup.Result;
        Console.WriteLine($"[BACKUP] Versioned settings backup: {result.Outcome} {Path.GetFileName(result.BackupPath)}");
        // The user is only notified when the result says settings were left unprotected; every
        // other outcome is just logged.
        if (result.LeftSettingsUnprotected)
        {
            MainView.MessageService.RaiseNotification(
                GetLocalizedString("BackupFailedTitle", "Backup Failed"),
                GetLocalizedString(failureMessageKey, failureMessageFallback));
        }
    }

    private async Task DeferAddonUpdatesForGamePatchAsync()
    {
        // The flag is set before the view model is asked to defer, mirroring
        // PrepareAddonsForGameLaunchAsync. ConfigureAwait(false) lets the log line run off the UI
        // thread.
        Interlocked.Exchange(ref _addonUpdatesDeferred, 1);
        if (_addonsViewModel != null
            && await _addonsViewModel.DeferUpdatesForGamePatchAsync().ConfigureAwait(false))
        {
            NetworkDiagnosticsLogger.Log("MainViewModel.Addons: active update batch safely deferred for game patching");
        }
    }

    private void TryResumeDeferredAddonUpdates()
    {
        // Resumes only when not disposing, something is actually deferred, no launch is pending,
        // no client is running and the play button is Ready.
        if (Volatile.Read(ref _disposeState) != 0
            || Volatile.Read(ref _addonUpdatesDeferred) == 0
            || Volatile.Read(ref _gameLaunchRequested) != 0
            || IsGameClientRunning()
            || PlayButton.CurrentState != PlayButtonState.Ready)
        {
            return;
        }

        // The view model's deferral is lifted before a new background pass is started, so that
        // pass can process the pending updates.
        _addonsViewModel?.AllowDeferredUpdates();
        StartAddonBackgroundInitialization();
    }

    /// <summary>
    /// Reports recovery outcomes in the user's language and records correlated telemetry.
    /// Successful recovery is an incident report because transaction records make interruptions observable.
    /// </summary>
    internal async Task HandleAddonRecoveryResultsAsync(
        IReadOnlyList<AddonRecoveryResult> recoveryResults)
    {
        // One operation id appears in the diagnostics, the exception message and the uploaded
        // report, so these entries can be matched to each other.
        string operationId = Guid.NewGuid().ToString("N");
        var failures = recoveryResults.Where(result => !result.Succeeded).ToArray();
        var failurePaths = failures.Select(failure => failure.OperationPath).ToArray();

        var diagnostics = new System.Text.StringBuilder();
        diagnostics.AppendLine($"recovery_operation_id={operationId}");
        // For example, three results with one failure give recovered=2 and recovery_failed=1.
        diagnostics.AppendLine($"recovered={recoveryResults.Count - failures.Length}");
        diagnostics.AppendLine($"recovery_failed={failures.Length}");
        foreach (var recovery in recoveryResults)
        {
            diagnostics.AppendLine("--- recovery result ---");
            diagnostics.AppendLine($"operation_path={recovery.OperationPath}");
            diagnostics.AppendLine($"status={(recovery.Succeeded ? "restored" : "recovery-required")}");
            diagnostics.AppendLine(recovery.DiagnosticLog);
        }

        // The diagnostics are sanitized once, and the same text goes to the upload in the success
        // path and to the error dialog in the failure path.
        string sanitizedDiagnostics = AddonsViewModel.SanitizeDiagnosticText(diagnostics.ToString());
        // The exception is never thrown. It only carries the summary into the error report and the
        // dialog.
        var exception = new IOException(
            $"Addon recovery {operationId}: restored {recoveryResults.Count - failures.Length}, failed {failures.Length}.");

        // When every transaction was restored, the interruption is still uploaded as an incident,
        // and the user gets a notification instead of a dialog.
        if (failures.Length == 0)
        {
            await App.LogErrorAndUpload(
                exception,
                "AddonTransactionRecoveredAfterInterruption",
                "addon_updates",
                sanitizedDiagnostics);
            string message = GetLocalizedString(
                "Addons_RecoverySucceededNotification",
                "The launcher safely restored the previous addon version after an interrupted update.");
            MainView.MessageService.RaiseNotification(Resources.ChroniclesOfArcadiaFolderName, message);
            return;
        }

        string recoveryRequiredMessage = GetLocalizedString(
            "Addons_RecoveryRequiredMessage",
            "The launcher could not restore an interrupted addon update automatically. Your previous addon files were preserved. Restart the launcher and try again. If the problem continues, contact support.");
        await UserFacingErrorService.Default.ShowDialogAsync(
            new UserFacingErrorRequest(
                "AddonTransactionRecoveryFailed",
                GetLocalizedString("Addons_UpdateFailedTitle", "Addon update failed"),
                recoveryRequiredMessage,
                exception,
                "addon_updates",
                sanitizedDiagnostics,
                RecoveryFolderPath: failurePaths.FirstOrDefault(Directory.Exists)),
            () => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);
    }

    private void SwitchToNewsView()
    {
        // A new NewsView instance is created on every call, so that view's state is not kept
        // between visits.
        CurrentView = new NewsView();

        // Updating menu selection
        var newsItem = MenuItems.FirstOrDefault(item => item.ViewType == typeof(NewsView));
        // Selection is only changed when a News item exists. Otherwise the previous highlight
        // stays while the News view is shown.
        if (newsItem != null)
        {
            // Deselect all items, including subitems
            foreach (var item in MenuItems)
            {
                item.IsSelected = false;
                if (item.SubItems != null)
                {
                    foreach (var subItem in item.SubItems)
                    {
                        subItem.IsSelected = false;
                    }
                }
            }
            // Select the main item
            newsItem.IsSelected = true;
        }
    }

    public LauncherConnectivityState ConnectivityState
    {
        get => _connectivityState;
        private set
        {
            // Skipping unchanged values avoids resetting the reachability flag and sending
            // notifications for no change.
            if (_connectivityState == value)
            {
                return;
            }

            // Game reachability is valid only for the failed status probe.
            _statusUnavailableGameReachable = false;
            _connectivityState = value;
            OnPropertyChanged(nameof(ConnectivityState));
            // Every property derived from the connectivity state is notified, so bindings refresh
            // in one pass.
            OnPropertyChanged(nameof(IsInternetAvailable));
            OnPropertyChanged(nameof(IsCheckingConnection));
            OnPropertyChanged(nameof(IsRetryCooldownVisible));
            OnPropertyChanged(nameof(CanRetry));
            OnPropertyChanged(nameof(NetworkContentOpacity));
            OnPropertyChanged(nameof(CanUseInternetFeatures));
            OnPropertyChanged(nameof(InternetFeaturesToolTipText));
            OnPropertyChanged(nameof(InternetFeaturesOpacity));
            // Menu items that require internet are re-evaluated against the new
            // CanUseInternetFeatures value.
            RefreshMenuItemAvailability();
        }
    }

    public bool IsInternetAvailable
    {
        get
        {
            // Maintenance and ServerOffline still count as internet access. ConnectionError counts
            // only when the game endpoint was separately found reachable.
            return ConnectivityState == LauncherConnectivityState.Online
                || ConnectivityState == LauncherConnectivityState.Maintenance
                || ConnectivityState == LauncherConnectivityState.ServerOffline
                || IsGameReachableWithoutStatus;
        }
    }

    /// <summary>
    /// Reports whether the game endpoint responded although the server
    /// status could not be retrieved.
    /// </summary>
    internal bool IsGameReachableWithoutStatus
    {
        get => ConnectivityState == LauncherConnectivityState.ConnectionError
            && _statusUnavailableGameReachable;
    }

    private void SetStatusUnavailableGameReachable(bool gameReachable)
    {
        // Notifies only when the value changes, and only for IsInternetAvailable and
        // NetworkContentOpacity, which read this flag through IsGameReachableWithoutStatus.
        if (_statusUnavailableGameReachable == gameReachable)
        {
            return;
        }

        _statusUnavailableGameReachable = gameReachable;
        OnPropertyChanged(nameof(IsInternetAvailable));
        OnPropertyChanged(nameof(NetworkContentOpacity));
    }

    private bool HasPlayableConnectivity
    {
        get
        {
            // Stricter than IsInternetAvailable: Maintenance and ServerOffline do not count as
            // playable.
            return ConnectivityState == LauncherConnectivityState.Online
                || IsGameReachableWithoutStatus;
        }
    }

    public bool IsCheckingConnection
    {
        get
        {
            // A manual retry in progress also shows as checking, whatever the current state.
            return ConnectivityState == LauncherConnectivityState.Checking
                || _isRetryInProgress;
        }
    }

    /// <summary>
    /// Network-dependent content is dimmed to 0.48 opacity while no internet is available.
    /// </summary>
    public double NetworkContentOpacity => IsInternetAvailable ? 1.0 : 0.48;
    /// <summary>
    /// Only NoInternet disables internet features. ConnectionError and the other states leave them
    /// enabled.
    /// </summary>
    public bool CanUseInternetFeatures => ConnectivityState != LauncherConnectivityState.NoInternet;
    public string? InternetFeaturesToolTipText => CanUseInternetFeatures ? null : InternetConnectionRequiredText;
    public double InternetFeaturesOpacity => CanUseInternetFeatures ? 1.0 : 0.48;

    private void RefreshMenuItemAvailability()
    {
        // The promo item is kept outside MenuItems, so it is refreshed separately.
        if (PromoMenuItem != null)
        {
            RefreshMenuItemAvailability(PromoMenuItem);
        }

        if (MenuItems == null)
        {
            return;
        }

        foreach (MenuItem item in MenuItems)
        {
            RefreshMenuItemAvailability(item);
        }
    }

    private void RefreshMenuItemAvailability(MenuItem item)
    {
        // Items that do not require internet are always available; the others follow
        // CanUseInternetFeatures, with a tooltip explaining why they are disabled.
        bool isAvailable = !item.RequiresInternet || CanUseInternetFeatures;
        item.IsAvailable = isAvailable;
        item.AvailabilityToolTip = isAvailable ? null : InternetConnectionRequiredText;

        if (item.SubItems == null)
        {
            return;
        }

        foreach (MenuItem subItem in item.SubItems)
        {
            // The recursion reaches sub items at any depth.
            RefreshMenuItemAvailability(subItem);
        }
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        HandleNetworkAvailabilityChanged(e.IsAvailable);
    }

    internal void HandleNetworkAvailabilityChanged(bool isAvailable)
    {
        if (Volatile.Read(ref _disposeState) != 0)
        {
            return;
        }

        // Any pending recovery probe is canceled first, whether the network went up or down.
        Interlocked.Exchange(ref _networkAvailabilityDebounceCts, null)?.Cancel();
        // Each event gets a new version number. Handlers that finish later compare against it and
        // give up if a newer event has arrived.
        long availabilityVersion = Interlocked.Increment(ref _networkAvailabilityVersion);

        // An availability edge is stronger evidence than an older status probe.
        // Cancel it regardless of whether availability was lost or regained.
        CancelActiveServerStatusProbe();

        // Losing the network is applied at once, without the debounce delay used for regaining it.
        if (!isAvailable)
        {
            _ = ApplyNetworkUnavailableEventAsync(availabilityVersion);
            return;
        }

        // Unstable Wi-Fi can generate successive up/down callbacks. Keep the
        // newest "up" transition pending so a transient recovery cannot probe
        // before the disconnected state has had a chance to arrive.
        var debounceCts = CancellationTokenSource.CreateLinkedTokenSource(LifetimeToken);
        // Exchanging rather than assigning cancels any debounce source that a concurrent call
        // stored after the exchange above.
        Interlocked.Exchange(ref _networkAvailabilityDebounceCts, debounceCts)?.Cancel();
        _ = DebounceNetworkRecoveryAsync(debounceCts, availabilityVersion);
    }

    private async Task ApplyNetworkUnavailableEventAsync(long availabilityVersion)
    {
        try
        {
            // A newer availability event makes this offline update stale, so it is dropped.
            if (availabilityVersion != Volatile.Read(ref _networkAvailabilityVersion))
            {
                return;
            }

            await HandleNoInternetStatus(
                ServerStatusCheckOrigin.NetworkRecovery,
                availabilityVersion);
        }
        catch (OperationCanceledException) when (Volatile.Read(ref _disposeState) != 0)
        {
        }
        catch (Exception ex)
        {
            NetworkDiagnosticsLogger.Log(
                "MainViewModel.NetworkAvailability: failed to apply offline state - " +
                ex.GetType().Name + ": " + ex.Message);
        }
    }

    private async Task DebounceNetworkRecoveryAsync(
        CancellationTokenSource debounceCts,
        long availabilityVersion)
    {
        try
        {
            // Waits 1250 ms. A newer event either cancels this token or bumps the version, and
            // both make this probe give up.
            await Task.Delay(TimeSpan.FromMilliseconds(1250), debounceCts.Token);
            if (availabilityVersion != Volatile.Read(ref _networkAvailabilityVersion))
            {
                return;
            }

            await CheckServerStatusCore(
                CheckServerStatusOptions.NetworkRecovery,
                debounceCts.Token);

        }
        catch (OperationCanceledException) when (debounceCts.IsCancellationRequested)
        {
            // A newer availability event replaced this pending recovery probe.
        }
        finally
        {
            // The field is cleared only if it still holds this source, so a newer pending probe is
            // not lost. This source is then disposed in every case.
            Interlocked.CompareExchange(
                ref _networkAvailabilityDebounceCts,
                null,
                debounceCts);
            debounceCts.Dispose();
        }
    }

}
