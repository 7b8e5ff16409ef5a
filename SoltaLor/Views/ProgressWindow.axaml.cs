/*
 * Shows progress of a file update through its view model and can pause the update to ask the user
 * how a file should be replaced. ShowReplaceFileOptionsAsync creates a TaskCompletionSource and
 * reveals the options. One of the two button handlers completes that source and hides the options
 * again. Closing is blocked by the _allowClose flag, both from the title-bar button and from any
 * other close request, and only the public Close sets that flag. Progress and indeterminate
 * updates pass straight to the view model, and a left-button press on the window starts a move
 * drag.
 */
using Avalonia.Controls;
using Avalonia.Input;
using SoltaLor.ViewModels;
using SoltaLor.Services;
using System;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace SoltaLor.Views
{
    public partial class ProgressWindow : Window
    {
        /// <summary>
        /// Stays false until the public Close runs, so CloseWindow and the Closing handler both
        /// refuse to close the window before then.
        /// </summary>
        private bool _allowClose = false;
        /// <summary>
        /// Holds the pending answer for ShowReplaceFileOptionsAsync and is replaced by a new source
        /// on each call.
        /// </summary>
        private TaskCompletionSource<ReplaceFileOption>? _replaceOptionTcs;

        public SoltaLor.ViewModels.ProgressWindowViewModel ViewModel { get; }

        /// <summary>
        /// Set only by the public Close, so callers can check whether the window was closed that
        /// way.
        /// </summary>
        public bool IsClosed { get; private set; }

        public enum ReplaceFileOption
        {
            CloseGameAndReplace,
            ReplaceOnNextLaunch
        }

        public ProgressWindow()
        {
            InitializeComponent();
            ViewModel = new ProgressWindowViewModel();
            DataContext = ViewModel;
            ApplyLocalizationDefaults();
            Closing += ProgressWindow_Closing;
            PointerPressed += Window_PointerPressed;
        }

        /// <summary>
        /// Fills the title, buttons and footer texts from the resource table for the current
        /// culture. Each control is looked up by name and skipped if it is not found.
        /// </summary>
        private void ApplyLocalizationDefaults()
        {
            Title = Assets.Resources.Resources.ResourceManager.GetString("TextureFileUpdateTitle", Assets.Resources.Resources.Culture);

            var windowTitleText = this.FindControl<TextBlock>("WindowTitleText");
            if (windowTitleText is not null)
            {
                windowTitleText.Text = Title;
            }

            if (this.FindControl<Button>("CloseGameAndUpdateButton") is { } closeGameAndUpdateButton)
            {
                closeGameAndUpdateButton.Content = Assets.Resources.Resources.ResourceManager.GetString("CloseGameAndUpdate", Assets.Resources.Resources.Culture);
            }

            if (this.FindControl<Button>("UpdateOnNextLaunchButton") is { } updateOnNextLaunchButton)
            {
                updateOnNextLaunchButton.Content = Assets.Resources.Resources.ResourceManager.GetString("UpdateOnNextLaunch", Assets.Resources.Resources.Culture);
            }

            if (this.FindControl<TextBlock>("BottomTextPart1") is { } bottomTextPart1)
                bottomTextPart1.Text = Assets.Resources.Resources.ResourceManager.GetString("ProgressWindowBottomPart1", Assets.Resources.Resources.Culture);
            if (this.FindControl<TextBlock>("BottomLinkText") is { } bottomLinkText)
                bottomLinkText.Text = Assets.Resources.Resources.ResourceManager.GetString("ProgressWindowBottomLinkText", Assets.Resources.Resources.Culture);
            if (this.FindControl<TextBlock>("BottomTextPart2") is { } bottomTextPart2)
                bottomTextPart2.Text = Assets.Resources.Resources.ResourceManager.GetString("ProgressWindowBottomPart2", Assets.Resources.Resources.Culture);
        }

        /// <summary>
        /// The task ends only when one of the two option buttons is clicked. The flag is set
        /// through the UI dispatcher so that callers on other threads can use this method.
        /// </summary>
        public async Task<ReplaceFileOption> ShowReplaceFileOptionsAsync()
        {
            _replaceOptionTcs = new TaskCompletionSource<ReplaceFileOption>();

            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                ViewModel.ShowReplaceOptions = true;
            });

            return await _replaceOptionTcs.Task;
        }

        private void CloseGameAndReplace_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // The null-conditional call means a click with no pending request only hides the
            // options.
            _replaceOptionTcs?.SetResult(ReplaceFileOption.CloseGameAndReplace);
            ViewModel.ShowReplaceOptions = false;
        }

        private void ReplaceOnNextLaunch_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            _replaceOptionTcs?.SetResult(ReplaceFileOption.ReplaceOnNextLaunch);
            ViewModel.ShowReplaceOptions = false;
        }

        private void MinimizeButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            MinimizeWindow();
        }

        private void CloseButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            CloseWindow();
        }

        private void MinimizeWindow()
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseWindow()
        {
            // While _allowClose is false, the button does nothing.
            if (_allowClose)
            {
                base.Close();
            }
        }

        private void Window_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }

        private void ProgressWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancels every close request, including ones from the system, until the public Close
            // has set _allowClose.
            e.Cancel = !_allowClose;
        }

        public async Task UpdateProgressAsync(double percentage, string? status = null, long bytesDownloaded = 0, long? totalBytes = null, long bytesPerSecond = 0)
        {
            await ViewModel.UpdateProgressAsync(percentage, status, bytesDownloaded, totalBytes, bytesPerSecond);
        }

        private void OnLinkClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Reads the link from the view model. A null or empty value opens nothing, and any
            // other value is passed to ExternalLinkService.
            var url = (DataContext as ProgressWindowViewModel)?.LinkUrl;
            if (!string.IsNullOrEmpty(url))
            {
                ExternalLinkService.TryOpenAllowedHttpUrl(url);
            }
        }

        public async Task SetIndeterminateAsync(string status)
        {
            await ViewModel.SetIndeterminateAsync(status);
        }

        /// <summary>
        /// Hides Window.Close with new, so only calls made through a ProgressWindow reference set
        /// the flags. The flags are set before base.Close so that the Closing handler lets this
        /// call through.
        /// </summary>
        public new void Close()
        {
            _allowClose = true;
            IsClosed = true;
            base.Close();
        }
    }
}
