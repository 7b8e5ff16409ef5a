/*
 * Keeps the Windows installed-apps entry and remembered install location in step with the game
 * folder, runs a promo countdown timer that hides the promo once it expires, and decides when
 * client logs are queued for upload and when the auto-update popup appears. It also shows an
 * option dialog on the UI thread and repeats server status checks on a delay that is read again
 * after each run. When a patch recovery fails, it blocks play and further updates for the session,
 * reports a diagnostic and shows a recovery dialog whose message and buttons depend on the
 * failure. Most steps catch and log their own exceptions instead of passing them to the caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using SoltaLor.Services;
using IniParser;

namespace SoltaLor.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    private sealed partial class InstallRegistrationContext
    {
        internal void MaintainInstalledAppsEntry()
        {
            try
            {
                // Tidying runs before the runtime-directory check, so stale entries are cleaned up
                // even when the rest of the method returns early.
                GameUninstallRegistrationService registrationService = GameUninstallRegistrationService.CreateForCurrentUser();
                registrationService.TidyEntries();

                if (!isRuntimeGameDirectory)
                {
                    return;
                }

                // When no reason can be read, nothing is hidden, remembered or registered; the
                // reason value is only a placeholder here because IsDevelopmentFolder overwrites
                // it.
                if (!GameUninstallRegistrationService.TryGetTeamClientReason(installPath, out string reason))
                {
                    Console.WriteLine("[InstalledApps] Folder not remembered or registered: MelroTra.ini could not be read.");
                    return;
                }

                GameInstallArtifacts.TryHideInstallerCacheFolder(installPath);

                // A development folder is forgotten and any other folder is remembered; if
                // locationService is null neither happens, but registration below still runs.
                if (GameUninstallRegistrationService.IsDevelopmentFolder(installPath, isDevelopmentClient, out reason))
                {
                    locationService?.ForgetInstallLocation(installPath);
                }
                else
                {
                    locationService?.RememberRuntimeInstallLocation(installPath);
                }

                // A failed registration is only logged, and the method still returns normally.
                if (!registrationService.RegisterOrRefresh(installPath, gameVersion, isDevelopmentClient, out string error))
                {
                    Console.WriteLine($"[InstalledApps] Entry not written for '{installPath}': {error}.");
                }
            }
            catch (Exception ex)
            {
                // Every failure, including one from the service factory, is swallowed here, so
                // callers never see an exception from this method.
                Console.WriteLine("[InstalledApps] Registration maintenance failed: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Holds the state shared by the timer tick and the window-presence handler; the fields start
    /// as null! and must be assigned before either handler is attached.
    /// </summary>
    private sealed class PromoCountdownContext
    {
        public DispatcherTimer timer = null!;
        public MainViewModel owner = null!;
        public MenuItem promoMenuItem = null!;

        /// <summary>
        /// Reached from either handler once the promo has expired; it stops the timer, detaches the
        /// presence handler and hides the promo item.
        /// </summary>
        internal void StopCountdown()
        {
            timer.Stop();
            LauncherWindowPresence.Changed -= OnWindowPresenceChanged;
            owner.HideExpiredPromo(promoMenuItem);
        }

        internal void OnWindowPresenceChanged(bool isShown)
        {
            // Only a window becoming shown forces an immediate refresh; hiding the window does
            // nothing and leaves the timer running.
            if (isShown && !RefreshPromoCountdown(promoMenuItem, promoMenuItem.PromoEndDateUtc, DateTime.UtcNow))
            {
                StopCountdown();
            }
        }

        internal void OnTimerTick(object? sender, EventArgs e)
        {
            DateTime now = DateTime.UtcNow;
            // While the window is hidden the item is not refreshed and only the end time is
            // compared, so an end time equal to now already counts as expired and stops the
            // countdown.
            bool stillActive = LauncherWindowPresence.IsShown
                ? RefreshPromoCountdown(promoMenuItem, promoMenuItem.PromoEndDateUtc, now)
                : promoMenuItem.PromoEndDateUtc > now;

            if (!stillActive)
            {
                StopCountdown();
            }
        }
    }

    /// <summary>
    /// Each kind has an explicit integer, so reordering the members does not change its numeric
    /// value.
    /// </summary>
    private enum InstallationFailureKind
    {
        Unknown = 0,
        MissingFile = 1,
        AccessDenied = 2,
        UacCancelled = 3,
        ApplicationControlBlocked = 4,
        Timeout = 5,
        ProcessStuck = 6,
        SecuritySoftwareBlocked = 7,
    }

    /// <summary>
    /// Queues today's client log for upload when it has changed since the last upload.
    /// </summary>
    private async Task CheckClientLogsForUploadAsync()
    {
        try
        {
            // The log folder sits beside the running executable; the base directory is used when
            // the process path has no directory part.
            string logRoot = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory, "Log");
            if (!Directory.Exists(logRoot))
            {
                return;
            }

            DateTime today = DateTime.Today;
            // Only today's log is checked, under a yyyy folder and then an MM-dd folder; an empty
            // or missing file is skipped.
            string logPath = Path.Combine(logRoot, today.ToString("yyyy"), today.ToString("MM-dd"), "Client.log");
            if (File.Exists(logPath))
            {
                var logInfo = new FileInfo(logPath);
                if (logInfo.Length > 0)
                {
                    // The key joins the date and the byte length, so a log whose length changed is
                    // always queued, while one of the same length is skipped unless it was written
                    // after the recorded upload time.
                    string uploadKey = $"{today:yyyy-MM-dd}_{logInfo.Length}";
                    if (_lastUploadedLogs.TryGetValue(uploadKey, out DateTime lastUpload) && logInfo.LastWriteTime <= lastUpload)
                    {
                        Console.WriteLine("Log file " + Path.GetFileName(logPath) + " hasn't changed since last upload, skipping");
                        return;
                    }

                    Console.WriteLine("Log file " + Path.GetFileName(logPath) + " has changed, adding to upload queue");
                    _logFilesToUpload.Enqueue(logPath);
                    // A new pass starts only when none is running; otherwise the path waits in the
                    // queue for the pass already in progress.
                    if (!_isUploadingLogs)
                    {
                        ProcessLogUploadQueue();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error processing client logs: " + ex.Message);
        }
    }

    /// <summary>
    /// Shows a confirmation dialog with an extra option, falling back to the plain confirmation dialog.
    /// </summary>
    public static async Task<(bool, bool)> RequestShowConfirmationDialogWithOption(string message, string title, string optionText)
    {
        if (ShowConfirmationDialogWithOptionRequested == null)
        {
            // With no option handler attached, the plain confirmation result is returned and the
            // option is always reported as false.
            return (await RequestShowConfirmationDialog(message, title), false);
        }

        // On the UI thread the handler is awaited directly; from any other thread the call is
        // passed through Dispatcher.UIThread.InvokeAsync.
        if (Dispatcher.UIThread.CheckAccess())
        {
            return await ShowConfirmationDialogWithOptionRequested(message, title, optionText);
        }

        return await Dispatcher.UIThread.InvokeAsync(() => ShowConfirmationDialogWithOptionRequested!(message, title, optionText));
    }

    /// <summary>
    /// Runs a tick repeatedly, waiting the provided interval between runs, until cancelled.
    /// </summary>
    private static async Task RunServerStatusCheckLoopAsync(Func<CancellationToken, Task> tickAsync, Func<TimeSpan> nextIntervalProvider, TimeSpan initialDelay, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(tickAsync);
        ArgumentNullException.ThrowIfNull(nextIntervalProvider);
        // A negative initial delay is rejected, while a zero delay skips waiting so the first tick
        // runs at once.
        if (initialDelay < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(initialDelay));
        }

        if (initialDelay > TimeSpan.Zero)
        {
            await Task.Delay(initialDelay, cancellationToken);
        }

        // The loop ends only by exception: cancellation from the token check or from Task.Delay,
        // any exception from the tick, or a non-positive interval.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await tickAsync(cancellationToken);

            // The interval is asked for after every tick, so the provider can change the spacing
            // between runs.
            TimeSpan nextInterval = nextIntervalProvider();
            if (nextInterval <= TimeSpan.Zero)
            {
                throw new InvalidOperationException("Server status check interval must be greater than zero.");
            }

            await Task.Delay(nextInterval, cancellationToken);
        }
    }

    /// <summary>
    /// Decides whether the auto-update popup should be shown, based on the INI setting and the popup cache file.
    /// </summary>
    private async Task<bool> ShouldShowAutoUpdatePopupAsync()
    {
        try
        {
            var parser = new FileIniDataParser();
            string iniPath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory, "MelroTra.ini");
            // The value is trimmed, so " 1 " counts as "1"; a missing key or section, or an
            // unreadable file, leads to the catch or fall-through and returns false.
            string? autoUpdateGame = parser.ReadFile(iniPath)["Launcher"]["AutoUpdateGame"]?.Trim();
            Console.WriteLine("AutoUpdateGame setting from INI: " + autoUpdateGame);

            // With "1" and no cache file, the file is created and false is returned, so later
            // calls also return false.
            if (autoUpdateGame == "1" && !File.Exists(_autoUpdatePopupCacheFile))
            {
                File.WriteAllText(_autoUpdatePopupCacheFile, DateTime.Now.ToString());
                Console.WriteLine("Created cache file because AutoUpdateGame is enabled");
                return false;
            }

            // With "0" the cache file is not created here, so every call returns true for as long
            // as it is absent.
            if (autoUpdateGame == "0" && !File.Exists(_autoUpdatePopupCacheFile))
            {
                Console.WriteLine("Popup condition met.");
                return true;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error checking auto-update setting: " + ex.Message);
        }

        Console.WriteLine("Popup condition NOT met.");
        return false;
    }

    private async Task ShowPatchRecoveryFailureAsync(PendingPatchInfo? pendingPatch, string? currentVersion, string decisionCode, string? error, bool canOfferUserRetry, string? expectedMd5, string? actualMd5, bool securitySoftwareBlocked)
    {
        // A recovery file already had a failed install attempt. Mark the current
        // update target as denied and show a local recovery prompt that reads the
        // patchlog we actually saw during this run.
        _patchSafetyBlocked = true;
        // Play is disabled and the button is put in its error state before any reporting, so a
        // slow report cannot leave play enabled.
        _disableAutoUpdateForSession = true;
        IsGameFilesAvailable = false;
        ShowRetryButton = false;
        _playButtonManager.SetState(PlayButtonState.Error, GetLocalizedString("PatchRecoveryFailedButton", "Update failed"), reason: "patch_recovery_blocked", forceAnimation: false, source: "ShowPatchRecoveryFailureAsync");

        // The phase may be null, in which case the details line shows an empty phase.
        string? patchLogPhase = PatchUpdateSafeguard.GetLastPatchLogPhase(Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory, pendingPatch?.FileName);
        string technicalDetails = string.Join(Environment.NewLine, new[]
        {
            $"Decision: {decisionCode}",
            $"File: {pendingPatch?.FileName ?? "unknown"}",
            $"Source: {pendingPatch?.SourceVersion ?? "unknown"}",
            $"Target: {pendingPatch?.TargetVersion ?? "unknown"}",
            $"Current: {currentVersion ?? "missing or unreadable"}",
            $"Expected MD5: {expectedMd5 ?? pendingPatch?.ExpectedMd5 ?? "unknown"}",
            $"Actual MD5: {actualMd5 ?? "not checked"}",
            $"Attempt: {pendingPatch?.AttemptCount.ToString(CultureInfo.InvariantCulture) ?? "unknown"}",
            $"Patchlog phase: {patchLogPhase}",
            $"Error: {error}"
        });

        var failureException = new Exception("Patch recovery could not complete.");
        var diagnostic = new UpdateOperationDiagnostics("patch_recovery")
        {
            FailureStage = decisionCode,
            Outcome = "failed",
            Attempts = pendingPatch?.AttemptCount ?? 1,
            FileName = pendingPatch?.FileName,
            // Preserve a known hash even if this recovery prompt could not run
            // a fresh verification pass.
            ExpectedMd5 = expectedMd5 ?? pendingPatch?.ExpectedMd5,
            ActualMd5 = actualMd5,
            SourceVersion = pendingPatch?.SourceVersion,
            TargetVersion = pendingPatch?.TargetVersion,
            PatchLogPhase = patchLogPhase,
            LauncherVersion = typeof(MainViewModel).Assembly.GetName().Version?.ToString(),
            ClientVersion = GetClientExeVersion(),
            Important = securitySoftwareBlocked
        };

        // The locked package is searched for only when the patch process name can be checked and
        // is not running, and the decision code is one of the five retry or blocked codes;
        // otherwise it stays null.
        string? lockedPackageFileName = pendingPatch != null &&
            TryGetProcessRunning(Path.GetFileNameWithoutExtension(pendingPatch.FileName), out var lockedPackageProcessRunning) &&
            !lockedPackageProcessRunning &&
            (decisionCode is "installation_retry_failed" or "retry_failed" or "automatic_retry_limit" or "user_retry_limit" or "security_software_blocked")
                ? PatchUpdateSafeguard.FindLockedClientPackage(Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory)
                : null;
        if (lockedPackageFileName != null)
        {
            diagnostic.Stages.Add($"locked_package={lockedPackageFileName}");
        }

        // Patchlog help text is offered only when the user may retry and security software did not
        // block the install.
        string? patchlogHelpText = canOfferUserRetry && !securitySoftwareBlocked
            ? GetPatchLogHelpText(patchLogPhase)
            : null;

        // Priority: file in use, then security software, then the help reason, which applies only
        // when help text exists and ReasonForPatchLogHelp returns non-null, and finally the stage
        // reason for the decision code.
        diagnostic.SupportReason = lockedPackageFileName != null
            ? PatchSupportReason.FileInUse
            : securitySoftwareBlocked
                ? PatchSupportReason.SecuritySoftware
                : (patchlogHelpText != null ? PatchSupportCode.ReasonForPatchLogHelp(patchLogPhase) : null) ?? PatchSupportCode.ReasonForStage(decisionCode);
        // With ConfigureAwait(false), the steps below can resume on a thread-pool thread rather
        // than the UI thread.
        await UpdateOperationDiagnosticsReporter.ReportAsync(diagnostic, failureException).ConfigureAwait(false);

        RememberUpdateDiagnostic(diagnostic);

        var attemptedVersion = _activeUpdateTargetVersion;
        var pendingTargetVersion = pendingPatch?.TargetVersion;
        // The ".en" suffix is removed before parsing, so "1.2.3.en" parses as 1.2.3; an active
        // target of 1.2.0 is raised to 1.2.3, and a null active target stays null.
        if (!string.IsNullOrWhiteSpace(pendingTargetVersion)
            && Version.TryParse(pendingTargetVersion.Replace(".en", string.Empty), out var offeredTargetVersion)
            && attemptedVersion != null
            && attemptedVersion < offeredTargetVersion)
        {
            attemptedVersion = offeredTargetVersion;
        }

        SetUpdateRetryContext(diagnostic, attemptedVersion, canOfferUserRetry, blocking: true);

        // The manual download button shows when security software blocked the install or no retry
        // is offered; the message then prefers the locked-package text, then the security text
        // (only when a retry is offered), then the help text or the support-reason text.
        bool showManualButton = securitySoftwareBlocked || !canOfferUserRetry;
        // The locked-package branch has priority over the patchlog/security branches.
        string message = lockedPackageFileName != null
            ? GetPatchRecoveryUserMessage(PatchSupportReason.FileInUse, canOfferUserRetry, lockedPackageFileName)
            : securitySoftwareBlocked && canOfferUserRetry
                ? GetSecuritySoftwareBlockedUserMessage()
                : patchlogHelpText ?? GetPatchRecoveryUserMessage(diagnostic.SupportReason.Value, canOfferUserRetry, null);

        // The dialog key includes the decision code, and the retry callback is passed only when
        // canOfferUserRetry is true.
        await UserFacingErrorService.Default.ShowDialogAsync(
            new UserFacingErrorRequest($"PatchRecoveryBlocked_{decisionCode}",
                GetLocalizedString("PatchRecoveryFailedTitle", "Couldn't finish the update"),
                message, failureException, "patch_recovery",
                technicalDetails, canOfferUserRetry ? (Func<Task>?)RetryUpdateOperationAsync : null,
                false, true, null, null, showManualButton ? ManualPatchDownloadUrl : null,
                showManualButton ? GetManualPatchButtonText() : null, null, diagnostic),
            GetCurrentWindow).ConfigureAwait(false);
    }
}
