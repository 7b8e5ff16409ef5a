/*
 * Runs the game's uninstall as a stage machine, where `_stage` decides what the primary button
 * does and whether the window may close. The constructor prepares one `GameUninstallPlan` and
 * shows the confirmation. From there a primary click moves through `StartUninstallAsync`
 * (running-program check), `ContinueWhenNothingRunsAsync` (folder-access check) and
 * `RunUninstallAsync`; each check can stop in a stage that waits for another click. While the
 * stage is `Busy` or `Running`, every close path is refused. After a successful uninstall,
 * `OnClosed` schedules removal of the launcher's own files when the launcher runs from the install
 * folder.
 */
using AppResources = SoltaLor.Assets.Resources.Resources;
using SoltaLor.Services;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SoltaLor.Views;

/// <summary>
/// Uninstall dialog for the game. It asks for confirmation, closes programs still running
/// from the game folder, asks for folder access when needed and removes the game.
/// </summary>
public partial class UninstallWindow : Window
{
    /// <summary>
    /// `PrimaryButton_Click` has no case for `Busy` or `Running`, so clicks in those stages do
    /// nothing; `IsBusy` treats both stages as "do not close".
    /// </summary>
    private enum Stage { Confirm, CloseRunningPrograms, NeedsFolderAccess, Busy, Running, Finished }

    private readonly GameUninstallService _uninstallService;
    private readonly GameUninstallPlan _plan;
    /// <summary>
    /// Only `ShowConfirmation`, `ShowBusy`, `ShowActionable`, `ShowFinished` and
    /// `RunUninstallAsync` change this, and it is read by every click and close handler.
    /// </summary>
    private Stage _stage = Stage.Confirm;
    /// <summary>
    /// Set only after a successful uninstall when the folder existed, and consumed once by
    /// `OnClosed`.
    /// </summary>
    private bool _cleanupPending;
    /// <summary>
    /// Captured at confirmation so later stages use the choice made then, even though the checkbox
    /// is hidden afterwards.
    /// </summary>
    private bool _deleteUserData;

    /// <summary>
    /// Uses the directory of the running executable, falling back to `AppContext.BaseDirectory`
    /// when `ProcessPath` is null or has no directory. For example, "C:\Games\X\Launcher.exe" gives
    /// "C:\Games\X".
    /// </summary>
    public UninstallWindow()
        : this(Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory)
    {
    }

    public UninstallWindow(string installPath)
    {
        InitializeComponent();
        WindowsSystemCornerService.SuppressSystemRoundedCorners(this);
        WindowsTaskbarIconService.KeepTaskbarIconVisible(this);
        TrySetGameIcon();

        _uninstallService = GameUninstallService.CreateDefault();
        // The plan is made once, so its refusal state and paths stay fixed for the window's whole
        // lifetime.
        _plan = _uninstallService.Prepare(installPath);

        TitleText.Text = GetText("UninstallWindowTitle", "Uninstall Chronicles of Arcadia");
        Title = TitleText.Text;

        // The `Closing` handler is what blocks the title-bar and system close while busy; the
        // buttons check `IsBusy` on their own.
        Closing += OnClosing;
        Closed += OnClosed;
        ShowConfirmation();
    }

    private void ShowConfirmation()
    {
        _stage = Stage.Confirm;
        PathText.Text = _plan.InstallPath;
        PathText.IsVisible = !string.IsNullOrWhiteSpace(_plan.InstallPath);

        // The stage stays `Confirm`, so the primary button still goes through
        // `StartUninstallAsync`, which then removes only the list entry.
        if (_plan.Refusal == GameUninstallRefusal.FolderMissing)
        {
            MessageText.Text = GetText(
                "UninstallFolderMissing",
                "The game folder no longer exists. Chronicles of Arcadia will be removed from the list of installed apps.");
            NoteText.IsVisible = false;
            DeleteUserDataCheckBox.IsVisible = false;
            PrimaryButton.Content = GetText("UninstallRemoveEntryButton", "Remove from list");
            SecondaryButton.Content = GetText("UninstallCancelButton", "Cancel");
            return;
        }

        if (!_plan.CanProceed)
        {
            // Nothing is removed when the plan refuses the folder.
            ShowFinished(GetText(
                "UninstallUnsafeFolder",
                "For your safety this folder cannot be removed automatically. Close this window and delete the game files manually if you no longer need them."),
                showPath: true);
            return;
        }

        MessageText.Text = GetText(
            "UninstallConfirmMessage",
            "Chronicles of Arcadia will be removed from this computer. Game folder:");
        NoteText.IsVisible = true;
        DeleteUserDataCheckBox.Content = GetText(
            "UninstallDeleteUserDataOption",
            "Also delete my game settings, addon data and screenshots");
        // The checkbox appears only when the plan allows deleting user data, and it starts
        // unchecked so data is kept unless the player opts in.
        DeleteUserDataCheckBox.IsVisible = _plan.CanDeleteUserData;
        DeleteUserDataCheckBox.IsChecked = false;
        UpdateUserDataNote();
        PrimaryButton.Content = GetText("UninstallButton", "Uninstall");
        SecondaryButton.Content = GetText("UninstallCancelButton", "Cancel");
        SecondaryButton.IsVisible = true;
    }

    private void DeleteUserDataCheckBox_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        // The null check covers events raised before the constructor assigns `_plan`. The stage
        // check leaves the note alone once confirmation is over.
        if (_stage == Stage.Confirm && _plan is not null)
            UpdateUserDataNote();
    }

    private void UpdateUserDataNote()
    {
        // A hidden checkbox counts as unchecked, which matches how `StartUninstallAsync` reads the
        // choice.
        NoteText.Text = DeleteUserDataCheckBox.IsVisible && DeleteUserDataCheckBox.IsChecked == true
            ? string.Format(
                AppResources.Culture,
                GetText(
                    "UninstallDeleteUserDataFolderFormat",
                    "The settings folder {0} and its backups are deleted too."),
                _plan.InterfaceSavePath)
            : GetText(
                "UninstallKeepsUserDataNote",
                "Your game settings and addon data are kept, and your screenshots are moved to the Pictures folder.");
    }

    /// <summary>
    /// The stage at the moment of the click picks the action; `Finished` simply closes the window.
    /// </summary>
    private async void PrimaryButton_Click(object? sender, RoutedEventArgs e)
    {
        switch (_stage)
        {
            case Stage.Confirm:
                await StartUninstallAsync().ConfigureAwait(true);
                break;
            case Stage.CloseRunningPrograms:
                await CloseRunningProgramsAndContinueAsync().ConfigureAwait(true);
                break;
            case Stage.NeedsFolderAccess:
                await RequestFolderAccessAndContinueAsync().ConfigureAwait(true);
                break;
            case Stage.Finished:
                Close();
                break;
        }
    }

    private void SecondaryButton_Click(object? sender, RoutedEventArgs e)
    {
        // `OnClosing` also cancels while busy; this check avoids even starting a close.
        if (!IsBusy)
            Close();
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        if (!IsBusy)
            Close();
    }

    private bool IsBusy => _stage == Stage.Busy || _stage == Stage.Running;

    private async Task StartUninstallAsync()
    {
        // The choice is final once the uninstall has been confirmed.
        _deleteUserData = DeleteUserDataCheckBox.IsVisible && DeleteUserDataCheckBox.IsChecked == true;
        NoteText.IsVisible = false;
        DeleteUserDataCheckBox.IsVisible = false;

        if (_plan.CanProceed)
        {
            // The list is used only to see whether anything is running; each `Process` is disposed
            // at once, and the close step finds the programs again by path.
            IReadOnlyList<Process> blockers =
                _uninstallService.FindBlockingProcesses(_plan.InstallPath);
            // When nothing is running, or the plan cannot proceed, the flow goes straight on to
            // the folder-access check.
            if (blockers is not null && blockers.Count > 0)
            {
                foreach (Process process in blockers)
                    process.Dispose();

                // No busy state is shown here, so the buttons stay enabled and the next primary
                // click closes the programs.
                _stage = Stage.CloseRunningPrograms;
                MessageText.Text = GetText(
                    "UninstallCloseRunningMessage",
                    "Chronicles of Arcadia or its launcher is still running from this folder. Close it to continue.");
                PrimaryButton.Content = GetText("UninstallCloseAndContinueButton", "Close and continue");
                return;
            }
        }

        await ContinueWhenNothingRunsAsync().ConfigureAwait(true);
    }

    private async Task CloseRunningProgramsAndContinueAsync()
    {
        ShowBusy(GetText("UninstallClosingPrograms", "Closing Chronicles of Arcadia..."));

        // On failure the window returns to the `CloseRunningPrograms` stage with the buttons
        // enabled, so the player can close the programs by hand and retry.
        if (!await _uninstallService.CloseBlockingProcessesAsync(_plan.InstallPath).ConfigureAwait(true))
        {
            ShowActionable(
                Stage.CloseRunningPrograms,
                GetText(
                    "UninstallCloseRunningFailed",
                    "The game could not be closed automatically. Close Chronicles of Arcadia and its launcher (also in the system tray), then try again."),
                GetText("UninstallCloseAndContinueButton", "Close and continue"));
            return;
        }

        await ContinueWhenNothingRunsAsync().ConfigureAwait(true);
    }

    private async Task ContinueWhenNothingRunsAsync()
    {
        // This runs only after no blocking program remains, so the access prompt never appears
        // while files are still locked.
        if (_uninstallService.NeedsFolderAccess(_plan))
        {
            ShowActionable(
                Stage.NeedsFolderAccess,
                GetText(
                    "UninstallFolderAccessMessage",
                    "Windows lets only administrators change files in this folder. Choose \"Allow access\" and confirm the Windows prompt to remove the game."),
                GetText("GameInstallFolderAccessGrantButton", "Allow access"));
            return;
        }

        await RunUninstallAsync().ConfigureAwait(true);
    }

    private async Task RequestFolderAccessAndContinueAsync()
    {
        ShowBusy(GetText("GameInstallFolderAccessWaiting", "Waiting for Windows approval..."));
        // The grant result is used only to choose the message when access is still needed
        // afterwards.
        FolderAccessGrantResult result =
            await InstallFolderAccessService.RequestAccessAsync(_plan.InstallPath).ConfigureAwait(true);

        // Continue as soon as access is no longer needed, whatever the prompt returned.
        if (!_uninstallService.NeedsFolderAccess(_plan))
        {
            await RunUninstallAsync().ConfigureAwait(true);
            return;
        }

        ShowActionable(
            Stage.NeedsFolderAccess,
            result == FolderAccessGrantResult.Cancelled
                ? GetText(
                    "UninstallFolderAccessCanceled",
                    "Windows did not receive administrator approval, so nothing was removed. Choose \"Allow access\" to try again.")
                : GetText(
                    "RepairGameFolderAccessFailed",
                    "Access to the game folder could not be fixed. If Controlled folder access is turned on in Windows Security, allow Launcher.exe there and try again."),
            GetText("GameInstallFolderAccessGrantButton", "Allow access"));
    }

    /// <summary>
    /// The `Busy` stage makes `OnClosing` cancel and the button handlers ignore clicks. The bar is
    /// indeterminate because the wait has no measurable progress.
    /// </summary>
    private void ShowBusy(string message)
    {
        _stage = Stage.Busy;
        MessageText.Text = message;
        ProgressPanel.IsVisible = true;
        UninstallProgressBar.IsIndeterminate = true;
        SetButtonsEnabled(false);
        CloseButton.IsEnabled = false;
    }

    /// <summary>
    /// This undoes `ShowBusy`, and the stage it sets decides what the next primary click retries.
    /// </summary>
    private void ShowActionable(Stage stage, string message, string primaryButtonText)
    {
        _stage = stage;
        MessageText.Text = message;
        ProgressPanel.IsVisible = false;
        UninstallProgressBar.IsIndeterminate = false;
        PrimaryButton.Content = primaryButtonText;
        SetButtonsEnabled(true);
        CloseButton.IsEnabled = true;
    }

    private async Task RunUninstallAsync()
    {
        _stage = Stage.Running;
        // A local copy keeps the value passed to the service fixed for this run.
        bool deleteUserData = _deleteUserData;
        MessageText.Text = GetText(
            "UninstallInProgress",
            "Removing Chronicles of Arcadia...");
        NoteText.IsVisible = false;
        DeleteUserDataCheckBox.IsVisible = false;
        ProgressPanel.IsVisible = true;
        UninstallProgressBar.IsIndeterminate = false;
        UninstallProgressBar.Value = 0d;
        SetButtonsEnabled(false);
        CloseButton.IsEnabled = false;

        // Reports are fractions; they are clamped to 0..1 and scaled to percent, so 0.42 shows as
        // 42 and 1.3 as 100. Posting keeps the bar update on the UI thread.
        var progress = new Progress<double>(value =>
            Dispatcher.UIThread.Post(() =>
                UninstallProgressBar.Value = Math.Clamp(value, 0d, 1d) * 100d));

        GameUninstallResult result;
        try
        {
            result = await _uninstallService.UninstallAsync(_plan, deleteUserData, progress)
                .ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[UninstallWindow] Uninstall failed: {exception}");
            result = new GameUninstallResult { Success = false, Error = exception.Message };
        }

        // The controls are re-enabled before `ShowFinished`, so its Close button works and closing
        // is allowed again.
        CloseButton.IsEnabled = true;
        SetButtonsEnabled(true);
        ProgressPanel.IsVisible = false;

        if (!result.Success)
        {
            ShowFinished(
                GetText(
                    "UninstallFailed",
                    "Chronicles of Arcadia could not be removed completely. Close the game, restart Windows and try again."),
                showPath: true);
            return;
        }

        // The launcher's own files can only be removed once this process has exited.
        _cleanupPending = _plan.Refusal != GameUninstallRefusal.FolderMissing;

        string message = GetText(
            "UninstallCompleted",
            "Chronicles of Arcadia has been uninstalled.");

        // Tell the player where their screenshots went.
        if (!string.IsNullOrWhiteSpace(result.ScreenshotsMovedTo))
        {
            message += Environment.NewLine + Environment.NewLine + string.Format(
                GetText(
                    "UninstallScreenshotsMoved",
                    "Your screenshots were moved to:{0}{1}"),
                Environment.NewLine,
                result.ScreenshotsMovedTo);
        }

        // A kept settings folder is expected when user data is kept, so it is ignored here. If
        // that is the only kept entry, no manual-delete note appears and the path stays hidden.
        bool hasKeptEntries = result.KeptEntries.Any(entry =>
            !IsSamePath(entry, _plan.InterfaceSavePath));
        if (hasKeptEntries)
        {
            message += Environment.NewLine + Environment.NewLine +
                GetText(
                    "UninstallKeptFiles",
                    "Some files were kept because they are not part of the game or are still in use. You can delete the folder manually:");
        }

        // The same flag decides whether the install path is shown, so the player sees which folder
        // to clean.
        ShowFinished(message, hasKeptEntries);
    }

    /// <summary>
    /// In `Finished`, the primary click closes the window and the secondary button is hidden; the
    /// stage is not busy, so closing is allowed.
    /// </summary>
    private void ShowFinished(string message, bool showPath)
    {
        _stage = Stage.Finished;
        MessageText.Text = message;
        PathText.IsVisible = showPath && !string.IsNullOrWhiteSpace(_plan.InstallPath);
        NoteText.IsVisible = false;
        DeleteUserDataCheckBox.IsVisible = false;
        ProgressPanel.IsVisible = false;
        PrimaryButton.Content = GetText("UninstallCloseButton", "Close");
        SecondaryButton.IsVisible = false;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        if (!_cleanupPending)
            return;

        // The flag is cleared first, so cleanup is scheduled at most once.
        _cleanupPending = false;

        string? launcherPath = Environment.ProcessPath;
        // Cleanup is scheduled only when the running executable sits directly in the install
        // folder; a launcher elsewhere is left alone.
        if (!string.IsNullOrWhiteSpace(launcherPath) &&
            IsSamePath(Path.GetDirectoryName(launcherPath) ?? string.Empty, _plan.InstallPath))
        {
            GameUninstallService.ScheduleSelfCleanup(_plan.InstallPath, launcherPath);
        }
    }

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Closing mid-uninstall would leave a half-removed install with no explanation.
        if (IsBusy)
            e.Cancel = true;
    }

    private void SetButtonsEnabled(bool enabled)
    {
        PrimaryButton.IsEnabled = enabled;
        SecondaryButton.IsEnabled = enabled;
    }

    /// <summary>
    /// Only a left-button press starts a drag of the custom title bar.
    /// </summary>
    private void TitleBar_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    /// <summary>
    /// If the embedded icon cannot be loaded, the error is logged and the window keeps its default
    /// icon.
    /// </summary>
    private void TrySetGameIcon()
    {
        try
        {
            using Stream? icon = GameIconFile.OpenEmbeddedIcon();
            if (icon is not null)
                Icon = new WindowIcon(icon);
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[UninstallWindow] Game icon could not be loaded: {exception.Message}");
        }
    }

    /// <summary>
    /// Both paths are made absolute, trailing separators are trimmed, and they are compared
    /// ignoring case, so "C:\Games\X\" equals "c:\games\x". A blank path, or one that `GetFullPath`
    /// rejects, never matches.
    /// </summary>
    private static bool IsSamePath(string first, string second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            return false;

        try
        {
            return string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(first)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(second)),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A missing resource key yields the English fallback text given at the call site.
    /// </summary>
    private static string GetText(string key, string fallback) =>
        AppResources.ResourceManager.GetString(key, AppResources.Culture) ?? fallback;
}
