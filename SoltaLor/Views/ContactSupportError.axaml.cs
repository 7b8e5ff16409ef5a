/*
 * Shows an error dialog with a titled message and optional action buttons: retry, relaunch as
 * administrator or repair folder access, an external link, open the preserved-files folder,
 * contact support, and OK. The caller creates the window, then calls a Set...Error method and any
 * of ConfigureActions, ConfigureFolderAccessRepair, ConfigureExternalAction, SetSupportUrl and
 * ConfigureSupportCode. Each of these stores state in private fields that the click handlers read
 * later. Every change to button visibility ends in ApplyPrimaryEmphasis, which gives the primary
 * style to the first visible button in a fixed priority order. Pointer handlers added in the
 * constructor let the user drag the window while the left button is held.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using SoltaLor.Services;
using Avalonia;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using SoltaLor.ViewModels;
using System.Threading.Tasks;

namespace SoltaLor.Views
{
    public partial class ContactSupportError : Window
    {
        private string _supportUrl = "https://launcher-help.example/support";
        /// <summary>
        /// Null hides the Retry button. RetryButton_Click clears this field before awaiting, so one
        /// configured action runs at most once.
        /// </summary>
        private Func<Task> _retryAction; // Action to perform when Retry button is clicked
        /// <summary>
        /// Category reported to UserFacingErrorService when the retry action throws.
        /// ConfigureActions replaces this default.
        /// </summary>
        private string _retryErrorCategory = "ErrorDialogUserRetryFailed";
        private string _recoveryFolderPath;
        private string _externalActionUrl;
        /// <summary>
        /// Non-null only after ConfigureFolderAccessRepair receives a non-blank path. When set, the
        /// Run as Administrator button repairs folder access instead of relaunching the process.
        /// </summary>
        private string _folderAccessRepairPath;
        /// <summary>
        /// The same code is shown in the support panel, copied by the copy button, and appended to
        /// the support URL when Contact Support is clicked.
        /// </summary>
        private string _supportCode;

        public ContactSupportError()
        {
            // The XAML must load before ApplyLocalizationDefaults, because every FindControl call
            // there needs the loaded control tree.
            InitializeComponent();
            WindowsSystemCornerService.SuppressSystemRoundedCorners(this);
            ApplyLocalizationDefaults();

            // Passing true for handledEventsToo keeps dragging working even when a child control
            // has already handled the pointer event.
            AddHandler(PointerPressedEvent, OnPointerPressed, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, true);
            AddHandler(PointerReleasedEvent, OnPointerReleased, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, true);
            AddHandler(PointerMovedEvent, OnPointerMoved, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        }

        /// <summary>
        /// Initializes a new instance of ContactSupportError with custom window and error titles
        /// </summary>
        /// <param name="windowTitle">Title for the window title bar</param>
        /// <param name="errorTitle">Title displayed in the content area</param>
        public ContactSupportError(string windowTitle, string errorTitle) : this()
        {
            // this() runs first and applies the localized default titles, so these titles
            // overwrite them.
            SetTitles(windowTitle, errorTitle);
        }

        private new void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// Sets the window title and error title
        /// </summary>
        /// <param name="windowTitle">Title for the window title bar</param>
        /// <param name="errorTitle">Title displayed in the content area</param>
        public void SetTitles(string windowTitle, string errorTitle)
        {
            // Title is the window's own title. The two text blocks form the in-window title bar,
            // and either one is skipped if the XAML lacks it.
            Title = windowTitle;
            
            TextBlock windowTitleText = this.FindControl<TextBlock>("WindowTitleText");
            TextBlock errorTitleText = this.FindControl<TextBlock>("ErrorTitleText");
            
            if (windowTitleText != null)
            {
                windowTitleText.Text = windowTitle;
            }
            
            if (errorTitleText != null)
            {
                errorTitleText.Text = errorTitle;
            }
        }

        /// <summary>
        /// Sets the error message and optionally customizes titles
        /// </summary>
        /// <param name="message">Error message to display</param>
        /// <param name="windowTitle">Optional: Custom window title. If null, uses current title</param>
        /// <param name="errorTitle">Optional: Custom error title. If null, uses current error title</param>
        /// <param name="showRunAsAdministratorButton">Optional: Whether to show the Run as Administrator button</param>
        public void SetCustomError(string message, string windowTitle = null, string errorTitle = null, bool showRunAsAdministratorButton = false)
        {
            // Update titles if provided
            if (!string.IsNullOrEmpty(windowTitle) || !string.IsNullOrEmpty(errorTitle))
            {
                // Runs only when at least one title is non-empty. A null window title keeps the
                // current Title, but a null error title falls back to the generic ErrorText
                // resource, not the current heading. An empty string is not null and passes
                // through: windowTitle "" with errorTitle "X" sets the window title to "".
                SetTitles(windowTitle ?? Title, errorTitle ?? Assets.Resources.Resources.ErrorText);
            }

            TextBlock errorMessageText = this.FindControl<TextBlock>("ErrorMessageText");
            Button runAsAdministratorButton = this.FindControl<Button>("RunAsAdministratorButton");
            
            if (errorMessageText != null)
            {
                // Escaped line breaks in the message are turned into real line breaks before
                // display.
                errorMessageText.Text = UiTextFormatter.NormalizeEscapedLineBreaks(message);
            }
            
            if (runAsAdministratorButton != null)
            {
                // Hidden unless explicitly requested. Calling SetCustomError, directly or through
                // a Set...Error method, after ConfigureFolderAccessRepair hides that button again,
                // so call the repair setup last.
                runAsAdministratorButton.IsVisible = showRunAsAdministratorButton;
            }
            ApplyPrimaryEmphasis();
        }

        private void ApplyPrimaryEmphasis()
        {
            // Priority order for the primary style. For example, with Retry and Run as
            // Administrator hidden and the external action visible, ExternalActionButton gets
            // "launcher-primary" and the support and OK buttons lose it.
            string[] actions = { "RetryButton", "RunAsAdministratorButton", "ExternalActionButton", "OpenRecoveryFolderButton", "ContactSupportButton", "OkButton" };
            bool emphasized = false;
            foreach (string name in actions)
            {
                Button button = this.FindControl<Button>(name);
                if (button == null) continue;
                // Buttons missing from the XAML are skipped without using up the emphasis. Each
                // later button has the class removed, so exactly one visible button keeps it.
                if (!emphasized && button.IsVisible)
                {
                    emphasized = true;
                    if (!button.Classes.Contains("launcher-primary")) button.Classes.Add("launcher-primary");
                }
                else
                {
                    button.Classes.Remove("launcher-primary");
                }
            }
        }

        /// <summary>
        /// Sets the error message for download-related errors with predefined titles
        /// </summary>
        /// <param name="message">Error message to display</param>
        public void SetDownloadError(string message)
        {
            string displayMessage = message;
            // The localized hint is appended once, after a blank line, unless the message already
            // contains it (ordinal comparison). For example, "Disk full" becomes "Disk full", a
            // blank line, then the hint.
            string suffix = Assets.Resources.Resources.ResourceManager.GetString("PleaseTryAgainLaterOrContactSupport", Assets.Resources.Resources.Culture);

            if (!message.Contains(suffix, StringComparison.Ordinal))
            {
                displayMessage += "\n\n" + suffix;
            }

            // The same resource is used for both the window title and the content heading.
            SetCustomError(displayMessage,
                Assets.Resources.Resources.DownloadFailed,
                Assets.Resources.Resources.DownloadFailed);
        }

        /// <summary>
        /// Sets the error message for verification-related errors with predefined titles
        /// </summary>
        /// <param name="message">Error message to display</param>
        public void SetVerificationError(string message)
        {
            SetCustomError(message,
                Assets.Resources.Resources.VerificationFailed,
                Assets.Resources.Resources.VerificationFailed);
        }

        /// <summary>
        /// Sets the error message and configures the window to retry patch recovery.
        /// </summary>
        /// <param name="message">Error message to display</param>
        /// <param name="retryAction">Action to perform when the player chooses Try again</param>
        public void SetPatchRecoveryError(string message, Func<Task> retryAction)
        {
            // Passing a null recovery folder hides the preserved-files button, while Contact
            // Support stays visible. If the title resource is missing, both titles are empty, so
            // SetCustomError leaves the default titles in place.
            ConfigureActions(retryAction, "PatchRecoveryUserRetryFailed", null, showContactSupportButton: true);

            string title = Assets.Resources.Resources.ResourceManager.GetString(
                "PatchRecoveryFailedTitle",
                Assets.Resources.Resources.Culture) ?? string.Empty;

            SetCustomError(message, title, title);
        }

        public void SetAddonUpdateError(string message, Func<Task> retryAction, string recoveryFolderPath = null)
        {
            // Same pattern as patch recovery. The preserved-files button also appears when
            // recoveryFolderPath is not blank.
            ConfigureActions(retryAction, "AddonUpdateUserRetryFailed", recoveryFolderPath, showContactSupportButton: true);
            string title = Assets.Resources.Resources.ResourceManager.GetString("Addons_UpdateFailedTitle", Assets.Resources.Resources.Culture) ?? string.Empty;
            SetCustomError(message, title, title);
        }

        public void ConfigureFolderAccessRepair(string gameFolderPath)
        {
            // A whitespace-only path counts as no repair. In that case, or when the button is
            // absent, the method returns without changing the button's content or visibility.
            _folderAccessRepairPath = string.IsNullOrWhiteSpace(gameFolderPath) ? null : gameFolderPath;
            Button button = this.FindControl<Button>("RunAsAdministratorButton");
            if (button == null || _folderAccessRepairPath == null) return;
            button.Content = Assets.Resources.Resources.ResourceManager.GetString(
                    "RepairGameFolderAccessButton",
                    Assets.Resources.Resources.Culture)
                ?? "Fix game folder access";
            button.IsVisible = true;
            ApplyPrimaryEmphasis();
        }

        /// <summary>
        /// Stores the state read by the Retry and Open Recovery Folder handlers. Retry is visible
        /// only with a non-null action, the folder button only with a non-blank path, and OK is
        /// always made visible.
        /// </summary>
        public void ConfigureActions(Func<Task> retryAction, string retryErrorCategory, string recoveryFolderPath, bool showContactSupportButton = true)
        {
            _retryAction = retryAction;
            _retryErrorCategory = retryErrorCategory;
            _recoveryFolderPath = recoveryFolderPath;

            Button retryButton = this.FindControl<Button>("RetryButton");
            if (retryButton != null)
            {
                retryButton.IsVisible = retryAction != null;
            }

            Button openRecoveryFolderButton = this.FindControl<Button>("OpenRecoveryFolderButton");
            if (openRecoveryFolderButton != null)
            {
                openRecoveryFolderButton.IsVisible = !string.IsNullOrWhiteSpace(recoveryFolderPath);
            }

            Button contactSupportButton = this.FindControl<Button>("ContactSupportButton");
            if (contactSupportButton != null)
            {
                contactSupportButton.IsVisible = showContactSupportButton;
            }

            Button okButton = this.FindControl<Button>("OkButton");
            if (okButton != null)
            {
                okButton.IsVisible = true;
            }
            ApplyPrimaryEmphasis();
        }

        private void ApplyLocalizationDefaults()
        {
            Button contactSupportButton = this.FindControl<Button>("ContactSupportButton");
            if (contactSupportButton != null)
            {
                // Unlike the other buttons, there is no fallback here, so a missing resource
                // leaves the content null.
                contactSupportButton.Content = Assets.Resources.Resources.ResourceManager.GetString(
                    "ContactSupport",
                    Assets.Resources.Resources.Culture);
            }

            Button retryButton = this.FindControl<Button>("RetryButton");
            if (retryButton != null)
            {
                retryButton.Content = Assets.Resources.Resources.ResourceManager.GetString(
                        "PatchRecoveryTryAgain",
                        Assets.Resources.Resources.Culture)
                    ?? string.Empty;
            }

            Button okButton = this.FindControl<Button>("OkButton");
            if (okButton != null)
            {
                okButton.Content = Assets.Resources.Resources.OK;
            }

            Button runAsAdministratorButton = this.FindControl<Button>("RunAsAdministratorButton");
            if (runAsAdministratorButton != null)
            {
                runAsAdministratorButton.Content = Assets.Resources.Resources.ResourceManager.GetString(
                        "RunAsAdministratorButton",
                        Assets.Resources.Resources.Culture)
                    ?? string.Empty;
            }

            Button openRecoveryFolderButton = this.FindControl<Button>("OpenRecoveryFolderButton");
            if (openRecoveryFolderButton != null)
            {
                openRecoveryFolderButton.Content = Assets.Resources.Resources.ResourceManager.GetString(
                        "OpenPreservedFilesButton",
                        Assets.Resources.Resources.Culture)
                    ?? string.Empty;
            }

            // Default titles.
            SetTitles(
                Assets.Resources.Resources.UpdateError,
                Assets.Resources.Resources.ErrorText);
        }

        /// <summary>
        /// Sets a custom support URL for the Contact Support button
        /// </summary>
        /// <param name="url">URL to open when Contact Support is clicked</param>
        public void SetSupportUrl(string url)
        {
            // A null or empty URL is ignored and the previous URL is kept.
            if (!string.IsNullOrEmpty(url))
            {
                _supportUrl = url;
            }
        }

        /// <summary>
        /// The code is stored even if any of the four panel controls is missing. Copy and Contact
        /// Support still use it, but the panel stays hidden. A null reportDelivery means the report
        /// was queued; otherwise a "sending" status is shown and updated when the task finishes.
        /// </summary>
        public void ConfigureSupportCode(string supportCode, Task<bool> reportDelivery)
        {
            _supportCode = supportCode;

            Border panel = this.FindControl<Border>("SupportCodePanel");
            TextBlock label = this.FindControl<TextBlock>("SupportCodeLabelText");
            SelectableTextBlock code = this.FindControl<SelectableTextBlock>("SupportCodeText");
            Button copy = this.FindControl<Button>("CopySupportCodeButton");
            if (panel == null || label == null || code == null || copy == null) return;

            label.Text = GetString("SupportCodeLabel", "Code for support");
            code.Text = supportCode;
            copy.Content = GetString("SupportCodeCopy", "Copy");
            panel.IsVisible = true;
            SetReportStatus(reportDelivery == null
                ? GetString("SupportReportQueued", "The error report will be sent later. Give this code to support.")
                : GetString("SupportReportSending", "Sending the error report…"));

            // The task is not awaited, so this method returns immediately and the status is
            // updated later.
            if (reportDelivery != null) _ = ShowReportDeliveryAsync(reportDelivery);
        }

        private async Task ShowReportDeliveryAsync(Task<bool> reportDelivery)
        {
            bool sent;
            // A faulted or cancelled delivery counts as not sent and shows the queued message.
            // Because the await may resume off the UI thread, the status update is sent to the UI
            // thread through the Dispatcher.
            try { sent = await reportDelivery; } catch { sent = false; }
            await Dispatcher.UIThread.InvokeAsync(() => SetReportStatus(sent
                ? GetString("SupportReportSent", "Error report sent. Give this code to support.")
                : GetString("SupportReportQueued", "The error report will be sent later. Give this code to support.")));
        }

        private void SetReportStatus(string text)
        {
            TextBlock status = this.FindControl<TextBlock>("SupportReportStatusText");
            if (status != null) status.Text = text;
        }

        /// <summary>
        /// Returns the English fallback when the resource manager has no value for the key.
        /// </summary>
        private static string GetString(string key, string fallback) =>
            Assets.Resources.Resources.ResourceManager.GetString(key, Assets.Resources.Resources.Culture) ?? fallback;

        private async void CopySupportCode_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing without a code or a clipboard. The button label changes to "Copied"
            // only after a successful copy; a failure is only written to the console.
            if (string.IsNullOrEmpty(_supportCode) || TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard) return;
            try
            {
                await clipboard.SetTextAsync(_supportCode);
                if (sender is Button button) button.Content = GetString("SupportCodeCopied", "Copied");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Copying the support code failed: " + ex.Message);
            }
        }

        public void ConfigureExternalAction(string url, string buttonText)
        {
            Button button = this.FindControl<Button>("ExternalActionButton");
            if (button == null) return;

            // All three conditions must hold, including the URL check in ExternalLinkService.
            // Otherwise the stored URL is cleared and the button is hidden with empty content.
            bool hasValidAction = !string.IsNullOrWhiteSpace(url)
                && !string.IsNullOrWhiteSpace(buttonText)
                && ExternalLinkService.IsAllowedHttpUrl(url);
            _externalActionUrl = hasValidAction ? url : null;
            button.Content = hasValidAction ? buttonText : string.Empty;
            button.IsVisible = hasValidAction;
            ApplyPrimaryEmphasis();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ContactSupport_Click(object sender, RoutedEventArgs e)
        {
            string destination = _supportUrl;
            // The code is appended only when the URL has no '?' yet, so a URL that already has a
            // query string opens unchanged. The token from ToUrlToken is escaped with
            // Uri.EscapeDataString before it is appended.
            if (!string.IsNullOrEmpty(_supportCode) && !destination.Contains('?'))
            {
                destination += "?case=launcher&code=" +
                    Uri.EscapeDataString(PatchSupportCode.ToUrlToken(_supportCode));
            }
            // Opened through the same allowed-URL gate that the external action button uses.
            ExternalLinkService.TryOpenAllowedHttpUrl(destination);
        }

        private void ExternalAction_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_externalActionUrl))
                ExternalLinkService.TryOpenAllowedHttpUrl(_externalActionUrl);
        }

        private async void RetryButton_Click(object sender, RoutedEventArgs e)
        {
            // A second click after a retry has started finds the field cleared and returns here.
            if (_retryAction == null)
            {
                return;
            }

            if (sender is Button button)
            {
                button.IsEnabled = false;
            }

            // The action is copied to a local and the field cleared before the window closes and
            // the await begins. The dialog is then gone while the retry runs, and any repeated
            // invocation finds null.
            Func<Task> retryAction = _retryAction;
            _retryAction = null;
            Close();

            try
            {
                await retryAction();
            }
            catch (Exception exception)
            {
                // A failed retry is reported with the category stored by ConfigureActions and the
                // "user_retry" context tag.
                await UserFacingErrorService.Default.ShowNotificationAsync(new UserFacingErrorRequest(
                    _retryErrorCategory,
                    Assets.Resources.Resources.ErrorText,
                    Assets.Resources.Resources.ResourceManager.GetString(
                            "ErrorActionRetryFailedUserMessage",
                            Assets.Resources.Resources.Culture)
                        ?? string.Empty,
                    exception,
                    "user_retry"));
            }
        }

        private async void RunAsAdministrator_Click(object sender, RoutedEventArgs e)
        {
            // On other operating systems the button does nothing.
            if (!OperatingSystem.IsWindows())
            {
                return;
            }

            // Folder-access repair takes precedence over relaunching whenever a repair path was
            // configured.
            if (_folderAccessRepairPath != null)
            {
                await RepairFolderAccessAndRetryAsync(sender as Button, _folderAccessRepairPath);
                return;
            }

            // The single-instance mutex is released so the elevated instance can take it. If the
            // relaunch starts, this process exits with code 0; on any other result the mutex is
            // reacquired below.
            App.ReleaseSingleInstanceMutexForRelaunch();
            RunAsAdministratorService.RelaunchResult result = RunAsAdministratorService.TryRelaunchAsAdministratorOnce(
                Environment.GetCommandLineArgs().Skip(1).ToArray(),
                out Exception relaunchException);

            if (result == RunAsAdministratorService.RelaunchResult.Started)
            {
                Close();
                Environment.Exit(0);
                return;
            }

            App.ReacquireSingleInstanceMutexAfterRelaunchFailure();
            string manualTitle = Assets.Resources.Resources.ResourceManager.GetString(
                "RunAsAdministratorRelaunchFailedTitle",
                Assets.Resources.Resources.Culture) ?? string.Empty;
            // Cancelled selects the cancellation message, and every other result that is not
            // Started selects the general failure message.
            string manualMessage = Assets.Resources.Resources.ResourceManager.GetString(
                result == RunAsAdministratorService.RelaunchResult.Cancelled
                    ? "RunAsAdministratorRelaunchCancelledMessage"
                    : "RunAsAdministratorRelaunchFailedMessage",
                Assets.Resources.Resources.Culture) ?? string.Empty;
            // Without an exception a plain notification is shown. With one, the error service also
            // receives the exception and the result name as extra detail.
            if (relaunchException == null)
            {
                NotificationService.Show(manualTitle, manualMessage);
            }
            else
            {
                await UserFacingErrorService.Default.ShowNotificationAsync(
                    new UserFacingErrorRequest(
                        "ErrorDialogRunAsAdministratorRelaunchFailed",
                        manualTitle,
                        manualMessage,
                        relaunchException,
                        "run_as_administrator",
                        $"result={result}"));
            }
        }

        private async Task RepairFolderAccessAndRetryAsync(Button button, string gameFolderPath)
        {
            try
            {
                if (button != null) button.IsEnabled = false;
                // The grant result is used only to choose the failure message. Success is decided
                // by the write test that follows, so access that is still missing counts as
                // failure whatever the request returned.
                FolderAccessGrantResult repair = await InstallFolderAccessService.RequestAccessAsync(gameFolderPath);
                if (!new InstallPathService().CanCreateAndWriteToDirectory(gameFolderPath, out string accessError))
                {
                    if (button != null) button.IsEnabled = true;
                    NotificationService.Show(
                        Assets.Resources.Resources.ErrorText,
                        Assets.Resources.Resources.ResourceManager.GetString(
                            repair == FolderAccessGrantResult.Cancelled
                                ? "RepairGameFolderAccessCanceled"
                                : "RepairGameFolderAccessFailed",
                            Assets.Resources.Resources.Culture) ?? string.Empty);
                    return;
                }

                // When a retry is configured, this reuses RetryButton_Click, which clears the
                // action, closes the window and runs it. A new Button is passed when none was
                // given, so the handler's disable step acts on that control.
                if (_retryAction != null)
                    RetryButton_Click(button ?? new Button(), new RoutedEventArgs());
                else
                    Close();
            }
            catch (Exception exception)
            {
                // Any exception from the request or the write test is shown through
                // NotificationService.
                NotificationService.Show(Assets.Resources.Resources.ErrorText, exception);
            }
        }

        private async void OpenRecoveryFolder_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_recoveryFolderPath))
            {
                return;
            }

            try
            {
                // A folder that has vanished is turned into an exception so it is reported through
                // the same catch path as a failed launch. UseShellExecute opens the folder with
                // the operating system's default handler.
                if (!Directory.Exists(_recoveryFolderPath))
                {
                    throw new DirectoryNotFoundException("The preserved files folder no longer exists.");
                }

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = _recoveryFolderPath,
                    UseShellExecute = true
                });
            }
            catch (Exception exception)
            {
                await UserFacingErrorService.Default.ShowNotificationAsync(new UserFacingErrorRequest(
                    "ErrorDialogOpenRecoveryFolderFailed",
                    Assets.Resources.Resources.ErrorText,
                    Assets.Resources.Resources.ResourceManager.GetString(
                            "PreservedFilesOpenFailedUserMessage",
                            Assets.Resources.Resources.Culture)
                        ?? string.Empty,
                    exception,
                    "recovery_folder",
                    "folder=" + _recoveryFolderPath));
            }
        }

        /// <summary>
        /// Drag state: the pointer position inside the window when the left button went down, and
        /// whether that button is still held.
        /// </summary>
        private Avalonia.Point _startPosition;
        private bool _isPointerPressed;

        private void OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            var point = e.GetCurrentPoint(this);
            if (point.Properties.IsLeftButtonPressed)
            {
                _isPointerPressed = true;
                // The start position is relative to the window. Because the window follows the
                // pointer, each move's delta is only the new displacement. For example, pressed at
                // (10,10) and moved to (15,12) shifts the window by (5,2), leaving the pointer at
                // (10,10) again.
                _startPosition = e.GetPosition(this);
                e.Handled = true;
            }
        }

        private void OnPointerReleased(object sender, PointerReleasedEventArgs e)
        {
            // Any release ends the drag, whichever button it was.
            _isPointerPressed = false;
            e.Handled = true;
        }

        private void OnPointerMoved(object sender, PointerEventArgs e)
        {
            if (_isPointerPressed)
            {
                var currentPosition = e.GetPosition(this);
                var delta = currentPosition - _startPosition;
                // Fractional deltas are truncated toward zero when cast to int.
                Position = new PixelPoint(Position.X + (int)delta.X, Position.Y + (int)delta.Y);
                e.Handled = true;
            }
        }
    }
}
