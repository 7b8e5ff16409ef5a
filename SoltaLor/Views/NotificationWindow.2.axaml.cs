/*
 * Shows a small notification window in the bottom-right corner of a screen's working area, raised
 * by a stack offset, which hides and closes itself on a timer. When the window opens it goes fully
 * opaque and its dismiss countdown starts. When the countdown ticks, the window drops to opacity
 * 0, marks itself as fading and starts a short close timer. Hovering cancels the countdown and any
 * fade, and leaving the window restarts the countdown. Every change of the fading flag raises
 * FadeStateChanged.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using System;

namespace SoltaLor.Views
{
    public partial class NotificationWindow : Window
    {
        private const double EdgeMarginDip = 12;

        private readonly DispatcherTimer _dismissTimer;
        private readonly DispatcherTimer _fadeOutTimer;

        private static readonly TimeSpan AutoDismissDelay = TimeSpan.FromSeconds(6);
        private static readonly TimeSpan FadeOutCloseDelay = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Extra lift in DIPs above the bottom margin, so several notifications can stack. It is
        /// kept so that UpdatePosition can apply it again.
        /// </summary>
        private double _stackOffsetDip;
        private bool _isFadingOut;
        private string _notificationTitle;
        private string _notificationMessage;

        internal event EventHandler FadeStateChanged;

        public static readonly DirectProperty<NotificationWindow, string> NotificationTitleProperty =
            AvaloniaProperty.RegisterDirect<NotificationWindow, string>(
                nameof(NotificationTitle),
                o => o.NotificationTitle,
                (o, v) => o.NotificationTitle = v);

        public static readonly DirectProperty<NotificationWindow, string> NotificationMessageProperty =
            AvaloniaProperty.RegisterDirect<NotificationWindow, string>(
                nameof(NotificationMessage),
                o => o.NotificationMessage,
                (o, v) => o.NotificationMessage = v);

        internal bool IsFadingOut => _isFadingOut;

        /// <summary>
        /// Before the first layout pass Bounds.Height is 0, so MinHeight is used instead. Without
        /// this fallback the window would be placed as if it had zero height and would run below
        /// the bottom edge.
        /// </summary>
        internal double EffectiveHeightDip => Bounds.Height > 0 ? Bounds.Height : MinHeight;

        public string NotificationTitle
        {
            get => _notificationTitle;
            set => SetAndRaise(NotificationTitleProperty, ref _notificationTitle, value);
        }

        public string NotificationMessage
        {
            get => _notificationMessage;
            set => SetAndRaise(NotificationMessageProperty, ref _notificationMessage, value);
        }

        internal void PositionAtBottomRight(double stackOffsetDip)
        {
            _stackOffsetDip = stackOffsetDip;
            UpdatePosition();
        }

        /// <summary>
        /// Restarts the countdown and cancels a fade in progress. The close timer is stopped and
        /// opacity goes back to 1. FadeStateChanged fires only if the window was fading.
        /// </summary>
        internal void RefreshLifetime()
        {
            _fadeOutTimer.Stop();
            _dismissTimer.Stop();

            if (_isFadingOut)
            {
                _isFadingOut = false;
                FadeStateChanged?.Invoke(this, EventArgs.Empty);
            }

            Opacity = 1;
            _dismissTimer.Start();
        }

        private void UpdatePosition()
        {
            Screen screen = GetTargetScreen();
            if (screen is null)
            {
                return;
            }

            PixelRect area = screen.WorkingArea;
            double scaling = screen.Scaling;

            // Converts the DIP size to device pixels so the maths matches WorkingArea. For
            // example, a window of 300x100 DIP at scaling 1.5 gives 450x150 px, and the 12 DIP
            // margin gives 18 px. With Right=1920, Bottom=1040 and an offset of 112 DIP (168 px),
            // this gives x=1452 and y=704.
            PixelSize windowSizePx = PixelSize.FromSize(
                new Size(Bounds.Width > 0 ? Bounds.Width : Width, EffectiveHeightDip),
                scaling);

            int marginPx = (int)Math.Round(EdgeMarginDip * scaling);
            int offsetPx = (int)Math.Round(_stackOffsetDip * scaling);

            int x = area.Right - windowSizePx.Width - marginPx;
            int y = area.Bottom - windowSizePx.Height - marginPx - offsetPx;

            // Clamping keeps the top-left corner inside the working area when a wide window or a
            // large stack offset would push it past the left or top edge.
            x = Math.Max(area.X, x);
            y = Math.Max(area.Y, y);

            Position = new PixelPoint(x, y);
        }

        private Screen GetTargetScreen()
        {
            // Uses the screen of the main window only while that window is visible and not
            // minimized. Otherwise it falls back to the primary screen, and then to this window's
            // own screen. A null result makes UpdatePosition leave the position unchanged.
            if (Application.Current?.ApplicationLifetime
                is IClassicDesktopStyleApplicationLifetime lifetime
                && lifetime.MainWindow is { IsVisible: true } mainWindow
                && mainWindow.WindowState != WindowState.Minimized)
            {
                Screen screen = Screens.ScreenFromWindow(mainWindow);
                if (screen is not null)
                {
                    return screen;
                }
            }

            return Screens.Primary ?? Screens.ScreenFromWindow(this);
        }

        private void NotificationWindow_PointerEntered(object sender, PointerEventArgs e)
        {
            _dismissTimer.Stop();

            if (_isFadingOut)
            {
                _isFadingOut = false;
                _fadeOutTimer.Stop();
                Opacity = 1;
                FadeStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void NotificationWindow_PointerExited(object sender, PointerEventArgs e)
        {
            if (_isFadingOut)
            {
                return;
            }

            // Stop followed by Start restarts the full interval instead of resuming the old one.
            _dismissTimer.Stop();
            _dismissTimer.Start();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            _dismissTimer.Stop();
            _fadeOutTimer.Stop();
            Close();
        }

        /// <summary>
        /// The dismiss timer is stopped in every case. The guard keeps a repeated call from
        /// restarting the close timer or raising FadeStateChanged a second time.
        /// </summary>
        private void StartFadeOut()
        {
            _dismissTimer.Stop();

            if (_isFadingOut)
            {
                return;
            }

            _isFadingOut = true;
            Opacity = 0;
            _fadeOutTimer.Start();
            FadeStateChanged?.Invoke(this, EventArgs.Empty);
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void DismissTimer_Tick(object sender, EventArgs e)
        {
            StartFadeOut();
        }

        private void FadeOutTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped before Close so it cannot tick again on a closing window.
            _fadeOutTimer.Stop();
            Close();
        }

        private void NotificationWindow_Opened(object sender, EventArgs e)
        {
            Opacity = 1;
            _dismissTimer.Start();
        }
    }
}
