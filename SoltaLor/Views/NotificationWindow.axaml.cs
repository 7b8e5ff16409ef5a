/*
 * Shows a small notification window in the bottom-right corner of a screen's working area, raised
 * by a caller-supplied stack offset, which hides and closes itself on a timer. The constructor
 * wires up two timers and the pointer and Opened handlers. When the window opens, a 6 second
 * dismiss countdown starts. When the countdown ticks, opacity drops to 0, the window is flagged as
 * fading, and a 250 ms timer then closes it. Hovering cancels the countdown and any fade, and
 * leaving the window restarts the countdown. Callers can stack windows, restart their lifetime and
 * watch FadeStateChanged, which fires on every change of the fading flag.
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
        /// Vertical lift in DIPs above the bottom margin so that stacked notifications do not
        /// overlap. It is kept so that later repositioning applies it again.
        /// </summary>
        private double _stackOffsetDip;
        private bool _isFadingOut;
        private string _notificationTitle;
        private string _notificationMessage;

        /// <summary>
        /// Raised after each change of _isFadingOut, whether the change comes from StartFadeOut,
        /// the pointer entering, or RefreshLifetime.
        /// </summary>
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

        public NotificationWindow()
        {
            InitializeComponent();
            // The XAML binds NotificationTitle and NotificationMessage on this window.
            DataContext = this;

            // The dismiss timer waits the 6 second idle period. The fade-out timer gives the 250
            // ms between the opacity dropping and the actual Close.
            _dismissTimer = new DispatcherTimer { Interval = AutoDismissDelay };
            _dismissTimer.Tick += DismissTimer_Tick;
            _fadeOutTimer = new DispatcherTimer { Interval = FadeOutCloseDelay };
            _fadeOutTimer.Tick += FadeOutTimer_Tick;

            PointerEntered += NotificationWindow_PointerEntered;
            PointerExited += NotificationWindow_PointerExited;
            Opened += NotificationWindow_Opened;
        }

        /// <summary>
        /// Bounds.Height stays 0 until layout has run, so MinHeight is used instead. Otherwise
        /// positioning would treat the window as having no height and place it partly below the
        /// working area.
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
        /// Gives the window a fresh 6 second lifetime. A pending close is cancelled, opacity
        /// returns to 1, and FadeStateChanged fires only if a fade was actually cancelled.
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

            // The DIP size is turned into device pixels to match WorkingArea. For example, 300x100
            // DIP at scaling 1.5 gives 450x150 px, and the margin becomes 18 px. With Right=1920,
            // Bottom=1040 and a 112 DIP offset (168 px), x = 1920-450-18 = 1452 and y =
            // 1040-150-18-168 = 704.
            PixelSize windowSizePx = PixelSize.FromSize(
                new Size(Bounds.Width > 0 ? Bounds.Width : Width, EffectiveHeightDip),
                scaling);

            int marginPx = (int)Math.Round(EdgeMarginDip * scaling);
            int offsetPx = (int)Math.Round(_stackOffsetDip * scaling);

            int x = area.Right - windowSizePx.Width - marginPx;
            int y = area.Bottom - windowSizePx.Height - marginPx - offsetPx;

            // Keeps the window's top-left corner inside the working area when a large offset or a
            // wide window would push it off the top or left.
            x = Math.Max(area.X, x);
            y = Math.Max(area.Y, y);

            Position = new PixelPoint(x, y);
        }

        private Screen GetTargetScreen()
        {
            // The main window's screen is used only while that window is visible and not
            // minimized. Otherwise the primary screen is used, or failing that this window's
            // screen. If all of these are null, UpdatePosition does nothing.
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
            // Once a fade has begun, leaving the window does not restart the countdown, so the
            // close still happens.
            if (_isFadingOut)
            {
                return;
            }

            // Stop then Start makes the full 6 second interval run again.
            _dismissTimer.Stop();
            _dismissTimer.Start();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            _dismissTimer.Stop();
            _fadeOutTimer.Stop();
            Close();
        }

        private void StartFadeOut()
        {
            // The dismiss timer is stopped even on a repeated call. The guard prevents restarting
            // the close timer and raising FadeStateChanged twice.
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
            // The timer is stopped before Close so that a later tick cannot call Close again.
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
