/*
 * Shows a modal, borderless message dialog and reports which button closed it. Each static Show
 * method builds a new instance, fills in the title, message and buttons, and creates one
 * completion source. It also hooks Closed so that closing the window completes that source with
 * the result the button handlers last stored. The click handlers only record the outcome in
 * _result and _dialogResult and then call Close, so the Closed handler turns those fields into the
 * awaited value. If LauncherDialogPresenter.ShowAsync reports failure, each method returns its
 * negative default without awaiting the completion source.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using SoltaLor.Services;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using SoltaLor.Assets.Resources;

namespace SoltaLor.Views
{
    public partial class LocalizedMessageBox : Window
    {
        /// <summary>
        /// Only the completion source that matches the Show method used is created on an instance,
        /// and the other two stay null.
        /// </summary>
        private TaskCompletionSource<bool>? _tcs;
        private TaskCompletionSource<(bool result, bool optionChecked)>? _optionTcs;
        private TaskCompletionSource<DialogResult>? _dialogResultTcs;
        /// <summary>
        /// Read by the bool-returning variants; each Show method resets it to false, so a window
        /// closed without Yes or OK reports false.
        /// </summary>
        private bool _result;
        /// <summary>
        /// Read only by ShowPrimarySecondaryAsync; Closed is the enum's default value and is also
        /// set explicitly before showing.
        /// </summary>
        private DialogResult _dialogResult;

        public enum DialogResult
        {
            /// <summary>
            /// Reported when the window closes by any path other than the primary or secondary
            /// button.
            /// </summary>
            Closed,
            Primary,
            Secondary
        }

        public LocalizedMessageBox()
        {
            InitializeComponent();
            WindowsSystemCornerService.SuppressSystemRoundedCorners(this);
        }

        public static async Task<bool> ShowOkAsync(Window owner, string title, string message)
        {
            var dlg = new LocalizedMessageBox();
            dlg.Title = string.Empty;
            dlg.Icon = owner.Icon;
            dlg.TitleText.Text = UiTextFormatter.NormalizeEscapedLineBreaks(title);
            dlg.MessageText.Text = UiTextFormatter.NormalizeEscapedLineBreaks(message);
            dlg.PrimaryButton.Content = Assets.Resources.Resources.OK;
            dlg.SecondaryButton.IsVisible = false;
            // RunContinuationsAsynchronously keeps the awaiting caller's continuation from running
            // inline inside the Closed event handler that sets the result.
            dlg._tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            dlg._result = false;
            dlg.Closed += (_, _) =>
            {
                // The IsCompleted check with TrySetResult means a repeated Closed raise cannot
                // overwrite or throw on an already completed result.
                if (!dlg._tcs.Task.IsCompleted)
                {
                    dlg._tcs.TrySetResult(dlg._result);
                }
            };
            // On a false return the completion source is not awaited, and the method returns false
            // directly.
            if (!await LauncherDialogPresenter.ShowAsync(dlg, owner, "LocalizedMessageBoxPresentationError"))
            {
                return false;
            }
            // Example: clicking OK sets _result to true and calls Close, Closed completes _tcs
            // with true, and this returns true; the close button leaves false.
            return await dlg._tcs.Task;
        }

        /// <summary>
        /// Same flow as ShowOkAsync with both buttons visible: Yes yields true, while No or the
        /// close button yield false.
        /// </summary>
        public static async Task<bool> ShowYesNoAsync(Window owner, string title, string message)
        {
            var dlg = new LocalizedMessageBox();
            dlg.Title = string.Empty;
            dlg.Icon = owner.Icon;
            dlg.TitleText.Text = UiTextFormatter.NormalizeEscapedLineBreaks(title);
            dlg.MessageText.Text = UiTextFormatter.NormalizeEscapedLineBreaks(message);
            dlg.PrimaryButton.Content = Assets.Resources.Resources.LauncherYes;
            dlg.SecondaryButton.Content = Assets.Resources.Resources.LauncherNo;
            dlg.SecondaryButton.IsVisible = true;
            dlg._tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            dlg._result = false;
            dlg.Closed += (_, _) =>
            {
                if (!dlg._tcs.Task.IsCompleted)
                {
                    dlg._tcs.TrySetResult(dlg._result);
                }
            };
            if (!await LauncherDialogPresenter.ShowAsync(dlg, owner, "LocalizedMessageBoxPresentationError"))
            {
                return false;
            }
            return await dlg._tcs.Task;
        }

        public static async Task<(bool result, bool optionChecked)> ShowYesNoWithOptionAsync(
            Window owner,
            string title,
            string message,
            string optionText,
            bool optionDefault = false)
        {
            var dlg = new LocalizedMessageBox();
            dlg.Title = string.Empty;
            dlg.Icon = owner.Icon;
            dlg.TitleText.Text = UiTextFormatter.NormalizeEscapedLineBreaks(title);
            dlg.MessageText.Text = UiTextFormatter.NormalizeEscapedLineBreaks(message);
            dlg.OptionCheckBox.Content = UiTextFormatter.NormalizeEscapedLineBreaks(optionText);
            dlg.OptionCheckBox.IsChecked = optionDefault;
            // A null, empty or whitespace optionText hides the checkbox, but its IsChecked is
            // still reported, which then equals optionDefault.
            dlg.OptionCheckBox.IsVisible = !string.IsNullOrWhiteSpace(optionText);
            dlg.PrimaryButton.Content = Assets.Resources.Resources.LauncherYes;
            dlg.SecondaryButton.Content = Assets.Resources.Resources.LauncherNo;
            dlg.SecondaryButton.IsVisible = true;
            dlg._optionTcs = new TaskCompletionSource<(bool, bool)>(TaskCreationOptions.RunContinuationsAsynchronously);
            dlg._result = false;
            dlg.Closed += (_, _) =>
            {
                if (!dlg._optionTcs.Task.IsCompleted)
                {
                    // IsChecked is nullable, and an indeterminate (null) state is reported as
                    // unchecked.
                    dlg._optionTcs.TrySetResult((dlg._result, dlg.OptionCheckBox.IsChecked ?? false));
                }
            };
            if (!await LauncherDialogPresenter.ShowAsync(dlg, owner, "LocalizedMessageBoxPresentationError"))
            {
                // Even when presentation fails, the current checkbox state is returned alongside
                // false.
                return (false, dlg.OptionCheckBox.IsChecked ?? false);
            }
            return await dlg._optionTcs.Task;
        }

        public static async Task<DialogResult> ShowPrimarySecondaryAsync(
            Window owner,
            string title,
            string message,
            string primaryButtonText,
            string secondaryButtonText)
        {
            var dlg = new LocalizedMessageBox();
            dlg.Title = string.Empty;
            dlg.Icon = owner.Icon;
            dlg.TitleText.Text = UiTextFormatter.NormalizeEscapedLineBreaks(title);
            dlg.MessageText.Text = UiTextFormatter.NormalizeEscapedLineBreaks(message);
            // Button texts are used as given and, unlike the title and message, are not passed
            // through NormalizeEscapedLineBreaks.
            dlg.PrimaryButton.Content = primaryButtonText;
            dlg.SecondaryButton.Content = secondaryButtonText;
            dlg.SecondaryButton.IsVisible = true;
            dlg._dialogResultTcs = new TaskCompletionSource<DialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            dlg._dialogResult = DialogResult.Closed;
            dlg.Closed += (_, _) =>
            {
                if (!dlg._dialogResultTcs.Task.IsCompleted)
                {
                    dlg._dialogResultTcs.TrySetResult(dlg._dialogResult);
                }
            };
            if (!await LauncherDialogPresenter.ShowAsync(dlg, owner, "LocalizedMessageBoxPresentationError"))
            {
                return DialogResult.Closed;
            }
            return await dlg._dialogResultTcs.Task;
        }

        /// <summary>
        /// Sets both result fields so one handler serves every Show variant; Close raises Closed,
        /// which completes whichever completion source exists.
        /// </summary>
        private void PrimaryButton_Click(object? sender, RoutedEventArgs e)
        {
            _result = true;
            _dialogResult = DialogResult.Primary;
            Close();
        }

        private void SecondaryButton_Click(object? sender, RoutedEventArgs e)
        {
            _result = false;
            _dialogResult = DialogResult.Secondary;
            Close();
        }

        /// <summary>
        /// Gives the same outcome as closing the window any other way: false, or
        /// DialogResult.Closed.
        /// </summary>
        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            _result = false;
            _dialogResult = DialogResult.Closed;
            Close();
        }

        private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only a left-button press starts a window drag, so other buttons pressed on the title
            // bar do not move the window.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }
    }
}
