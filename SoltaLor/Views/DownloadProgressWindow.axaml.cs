/*
 * Shows the progress of a launcher or setup update and keeps its owner window disabled while it is
 * open. Callers report progress through UpdateProgress, which posts each update onto the UI
 * thread, and must call AllowClose before Close, because the Closing handler cancels any close
 * until then. The issues text comes from a localized template whose placeholder becomes a separate
 * run. Hit-testing on the text layout turns that run into a link that highlights on hover and
 * passes _manualDownloadUrl to ExternalLinkService when clicked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using System.ComponentModel;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using SoltaLor.Services;

namespace SoltaLor.Views
{
    public partial class DownloadProgressWindow : Window
    {
        /// <summary>
        /// Set to true in OnClosed, so callers can tell whether the window has already gone.
        /// </summary>
        public bool IsClosed { get => _isClosed; private set => _isClosed = value; }
        private bool _canClose = false;
        private bool _isClosed = false;
        private string? _manualDownloadUrl;
        private Run? _downloadLinkRun;
        /// <summary>
        /// Character offset of the link run within the whole text, equal to the length of the text
        /// before the placeholder.
        /// </summary>
        private int _downloadLinkStart;
        /// <summary>
        /// Last hover state applied, so repeated pointer moves over the same area do not rebuild
        /// the cursor and brush.
        /// </summary>
        private bool _downloadLinkHovered;

        public DownloadProgressWindow()
        {
            InitializeComponent();
            SetWindowProperties();
            // SetIsBeta and ConfigureForSetupUpdate replace these texts for their channels.
            Title = Assets.Resources.Resources.UpdatingLauncher;
            WindowTitleText.Text = Title;
            HeaderTextBlock.Text = Title;
            SetupDownloadInfoText();
            // Closing is refused until AllowClose, so Alt+F4 cannot end an update half-way.
            Closing += OnWindowClosing;
            PointerPressed += Window_PointerPressed;
        }

        /// <summary>
        /// Passing false changes nothing and keeps the texts set by the constructor. The beta
        /// header uses a different resource key from the beta title.
        /// </summary>
        public void SetIsBeta(bool isBeta)
        {
            // Update UI elements based on beta status
            if (isBeta)
            {
                Title = Assets.Resources.Resources.ResourceManager.GetString("DownloadProgressWindowTitleBeta", Assets.Resources.Resources.Culture);
                WindowTitleText.Text = Title;
                HeaderTextBlock.Text = Assets.Resources.Resources.ResourceManager.GetString("UpdatingLauncherBeta", Assets.Resources.Resources.Culture);
                // Hide issues text for beta releases
                IssuesTextBlock.IsVisible = false; 
            }
        }

        public void ConfigureForSetupUpdate()
        {
            // Falls back to the generic updating text when the setup-specific key has no entry for
            // the current culture.
            var title = Assets.Resources.Resources.ResourceManager
                .GetString("SetupUpdateWindowTitle", Assets.Resources.Resources.Culture)
                ?? Assets.Resources.Resources.UpdatingLauncher;
            Title = title;
            WindowTitleText.Text = title;
            HeaderTextBlock.Text = title;
            // Only this call sets the link target; until it runs, _manualDownloadUrl stays null,
            // and that is what a link click passes on.
            _manualDownloadUrl = "https://launcher.example/download";
        }

        // Download info with styled link (accent colour, hover, pointer, click)
        private void SetupDownloadInfoText()
        {
            string fullText = Assets.Resources.Resources.DownloadInfoText;
            string linkText = Assets.Resources.Resources.DownloadLink;
            const string placeholder = "{DOWNLOAD_LINK}";
            int placeholderIndex = fullText.IndexOf(placeholder, StringComparison.Ordinal);

            IssuesTextBlock.Inlines?.Clear();
            _downloadLinkRun = null;

            // Without the placeholder or link text, the result is one plain run and
            // _downloadLinkRun stays null, so no hover or click handlers are attached.
            if (placeholderIndex < 0 || string.IsNullOrEmpty(linkText))
            {
                IssuesTextBlock.Inlines?.Add(new Run(fullText.Replace(placeholder, linkText ?? string.Empty)));
                return;
            }

            // Example: with "See {DOWNLOAD_LINK} for help", before is "See " and after is " for
            // help", so the link starts at character 4.
            string before = fullText[..placeholderIndex];
            string after = fullText[(placeholderIndex + placeholder.Length)..];

            _downloadLinkStart = before.Length;
            _downloadLinkRun = new Run(linkText!);
            // The muted brush is set before the run is added, so the link is coloured from its
            // first render.
            ApplyDownloadLinkBrush(hovered: false);

            IssuesTextBlock.Inlines?.Add(new Run(before));
            IssuesTextBlock.Inlines?.Add(_downloadLinkRun);
            IssuesTextBlock.Inlines?.Add(new Run(after));

            IssuesTextBlock.PointerMoved += IssuesTextBlock_PointerMoved;
            IssuesTextBlock.PointerExited += (_, _) => SetDownloadLinkHovered(false);
            IssuesTextBlock.PointerPressed += IssuesTextBlock_PointerPressed;
        }

        private void IssuesTextBlock_PointerMoved(object? sender, PointerEventArgs e)
        {
            SetDownloadLinkHovered(IsOverDownloadLink(e));
        }

        private void IssuesTextBlock_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only a left press that lands on the link's characters counts; other presses fall
            // through to the window handler.
            if (!e.GetCurrentPoint(IssuesTextBlock).Properties.IsLeftButtonPressed || !IsOverDownloadLink(e))
            {
                return;
            }

            // Marking the press handled keeps the bubbling event from reaching
            // Window_PointerPressed, so clicking the link does not start a window drag.
            e.Handled = true;
            OnLinkClicked(this, new RoutedEventArgs());
        }

        private bool IsOverDownloadLink(PointerEventArgs e)
        {
            // Without a link run, nothing can be hovered or clicked.
            if (_downloadLinkRun?.Text is not { Length: > 0 } linkText)
            {
                return false;
            }

            try
            {
                // The pointer position is shifted by the padding so it is in text-layout
                // coordinates before hit-testing.
                var pos = e.GetPosition(IssuesTextBlock) - new Point(IssuesTextBlock.Padding.Left, IssuesTextBlock.Padding.Top);
                var hit = IssuesTextBlock.TextLayout.HitTestPoint(pos);
                var index = hit.CharacterHit.FirstCharacterIndex;
                // Since the runs are laid out in order, the link occupies indices
                // [_downloadLinkStart, _downloadLinkStart + length). For example, with a start of
                // 4 and the link "here", indices 4 to 7 count, and index 8 does not.
                return hit.IsInside
                    && index >= _downloadLinkStart
                    && index < _downloadLinkStart + linkText.Length;
            }
            catch (Exception)
            {
                // Any failure during hit-testing is treated as not over the link.
                return false;
            }
        }

        private void SetDownloadLinkHovered(bool hovered)
        {
            if (_downloadLinkHovered == hovered)
            {
                return;
            }

            _downloadLinkHovered = hovered;
            IssuesTextBlock.Cursor = hovered ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
            ApplyDownloadLinkBrush(hovered);
        }

        private void ApplyDownloadLinkBrush(bool hovered)
        {
            if (_downloadLinkRun is null)
            {
                return;
            }

            var resourceKey = hovered ? "LauncherAccentBrush" : "LauncherAccentMutedBrush";
            // Looks in the window's resource scope first and then the application's, both for the
            // current theme variant. A value that is not a brush leaves the foreground unchanged.
            if (this.TryFindResource(resourceKey, ActualThemeVariant, out var brushObj)
                || (Application.Current?.TryGetResource(resourceKey, ActualThemeVariant, out brushObj) ?? false))
            {
                if (brushObj is IBrush brush)
                {
                    _downloadLinkRun.Foreground = brush;
                }
            }
        }

        private void SetWindowProperties()
        {
            // Set window properties that you want defined in code
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            CanResize = false;
            ShowInTaskbar = true;
        }

        /// <summary>
        /// A left press anywhere on the window, except a handled link press, starts a move drag.
        /// </summary>
        private void Window_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Check if left mouse button is pressed
            var pointer = e.GetCurrentPoint(this);
            if (pointer.Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }

        private void MinimizeButton_Click(object? sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            // When closing is allowed, Close passes through OnWindowClosing. Otherwise, the whole
            // process ends with exit code 0.
            if (_canClose)
            {
                Close();
            }
            else
            {
                // fallback
                Environment.Exit(0);
            }
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            // The owner is disabled through the dispatcher, so input to it is blocked while this
            // window is open.
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (Owner is Window owner)
                {
                    owner.IsEnabled = false;
                }
            });
        }

        protected override void OnClosed(EventArgs e)
        {
            // The flag is set before the base call, so anything reacting to Closed already sees
            // IsClosed as true.
            _isClosed = true;
            base.OnClosed(e);
            // Re-enables the owner and brings it back to the front after the update window goes.
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (Owner is Window owner)
                {
                    owner.IsEnabled = true;
                    owner.Activate();
                }
            });
        }

        private void OnWindowClosing(object? sender, CancelEventArgs e)
        {
            // Cancel the close if _canClose is false
            e.Cancel = !_canClose;
        }

        public void UpdateProgress(double value, string statusText, long bytesPerSecond = 0, long totalBytesDownloaded = 0, long? totalBytes = null)
        {
            // Update UI component to show current progress
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                DownloadProgressBar.Value = value;
                StatusText.Text = statusText;

                // Sizes and speed are shown only when downloaded bytes fall in the range (0,
                // totalBytes]. For example, 0 downloaded or a missing total hides both texts.
                bool hasKnownSize = totalBytes.HasValue
                    && totalBytes.Value > 0
                    && totalBytesDownloaded > 0
                    && totalBytesDownloaded <= totalBytes.Value;

                if (hasKnownSize && totalBytes.HasValue)
                {
                    SpeedText.Text = FormatBytes(bytesPerSecond) + "/s";
                    ProgressText.Text = FormatBytes(totalBytesDownloaded) + " / " + FormatBytes(totalBytes.Value);
                    SpeedText.IsVisible = true;
                    ProgressText.IsVisible = true;
                }
                else
                {
                    SpeedText.IsVisible = false;
                    ProgressText.IsVisible = false;
                }
            });
        }

        private string FormatBytes(long bytes)
        {
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            decimal size = bytes;

            // Math.Round on decimal rounds halves to even. So 512 bytes stays "512.0 B", while 600
            // gives Math.Round(0.586) = 1 and becomes "0.6 KB". For 1536, the value goes to 1.5
            // with i = 1 and ends as "1.5 KB".
            while (Math.Round(size / 1024) >= 1)
            {
                size /= 1024;
                i++;
            }
            // n1 gives one decimal with the current culture's group separator.
            return string.Format("{0:n1} {1}", size, suffix[i]);
        }

        // Public method to allow closing of window
        public void AllowClose()
        {
            // Once this is set, OnWindowClosing stops cancelling and CloseButton_Click calls Close
            // instead of exiting the process.
            _canClose = true;
        }

        private void OnLinkClicked(object? sender, RoutedEventArgs e)
        {
            ExternalLinkService.TryOpenAllowedHttpUrl(_manualDownloadUrl);
        }
    }
}
