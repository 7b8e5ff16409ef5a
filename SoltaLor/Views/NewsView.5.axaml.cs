/*
 * Expands a news preview when the pointer rests on the clickable grid while scrolling is slow, and
 * fades the adaptive grid whenever a container resize changes its column count. Scroll events
 * store a speed and a timestamp. The pointer-enter handler and a one-shot timer read both to
 * decide whether to set IsPreviewExpanded. The timer callback runs off the UI thread, so it hands
 * the control and view-model work to the dispatcher. Column counts come from the view model's
 * CalculateColumnCount, and the last count seen is cached here to spot changes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using System;
using System.Linq;

namespace SoltaLor.Views
{
    public partial class NewsView : UserControl
    {
        /// <summary>
        /// Scroll delta units per second, worked out in OnScrollStateChanged; 0 means idle or the
        /// start of a new scroll.
        /// </summary>
        private double scrollVelocity;
        private int lastColumnCount;
        /// <summary>
        /// Non-null only while a delayed expand is pending.
        /// </summary>
        private System.Threading.Timer deferredScrollTimer;
        /// <summary>
        /// MinValue makes the first time gap huge, so speed starts at 0.
        /// </summary>
        private DateTime lastScrollTime = DateTime.MinValue;
        private const double ExpandScrollThreshold = 200;

        public NewsView()
        {
            // Must run first, since both setup methods look up named controls.
            InitializeComponent();
            SetupExpandBehavior();
            SetupAdaptiveGrid();
        }

        private void SetupExpandBehavior()
        {
            var clickableGrid = this.FindControl<Avalonia.Controls.Grid>("ClickableGrid");
            if (clickableGrid == null) return;

            clickableGrid.PointerEntered += (sender, e) =>
            {
                // A speed older than 100 ms is stale, e.g. 150 ms after the last scroll it drops
                // to 0, so an earlier fast scroll does not block hovering.
                if ((DateTime.Now - lastScrollTime).TotalMilliseconds >= 100)
                    scrollVelocity = 0;
                // E.g. a delta of 120 over 50 ms gives 2400, which is above 200, so any pending
                // expand is cancelled.
                if (scrollVelocity <= ExpandScrollThreshold)
                    StartDeferredScrollTimer();
                else
                    CancelDeferredScrollTimer();
            };
            // Leaving only cancels a pending expand; it does not collapse an expanded preview.
            clickableGrid.PointerExited += (sender, e) => CancelDeferredScrollTimer();
        }

        private void SetupAdaptiveGrid()
        {
            // Path: first Border inside ContainerBorder, then its StackPanel child, then the first
            // UniformGrid in it.
            var containerBorder = this.FindControl<Avalonia.Controls.Grid>("ContainerBorder");
            var uniformGrid = containerBorder.Children.OfType<Avalonia.Controls.Border>().FirstOrDefault()
                ?.Child as Avalonia.Controls.StackPanel;
            var adaptiveGrid = uniformGrid?.Children.OfType<Avalonia.Controls.Primitives.UniformGrid>().FirstOrDefault();

            // If any step is missing, no resize handling is attached.
            if (adaptiveGrid == null) return;

            // Calculate initial column count
            lastColumnCount = (DataContext as ViewModels.NewsViewModel)?.ColumnCount ?? 5;

            // Only track size changes (will notify during enlarge/shrink animation)
            containerBorder.PropertyChanged += (sender, e) =>
            {
                // Other property changes are ignored.
                if (e.Property == Avalonia.Layout.Layoutable.BoundsProperty)
                {
                    var viewModel = DataContext as ViewModels.NewsViewModel;
                    if (viewModel == null) return;

                    // Captured before CalculateColumnCount updates viewModel.ColumnCount.
                    int oldColumnCount = lastColumnCount;

                    // During animation, bounds update continuously - recalculate columns
                    viewModel.CalculateColumnCount(containerBorder.Bounds.Width);

                    // Only animate if column count actually changed
                    if (viewModel.ColumnCount != oldColumnCount)
                    {
                        AnimateColumnTransition(adaptiveGrid, oldColumnCount);
                        // Stored so the next bounds change compares against the new count.
                        lastColumnCount = viewModel.ColumnCount;
                    }
                }
            };
        }

        private void AnimateColumnTransition(Avalonia.Controls.Primitives.UniformGrid grid, int oldColumnCount)
        {
            // Fade out, change layout, fade in
            var animation = new Avalonia.Animation.Animation
            {
                Duration = TimeSpan.FromMilliseconds(200),
                Easing = new Avalonia.Animation.Easings.CubicEaseOut(),
                Children =
                {
                    new Avalonia.Animation.KeyFrame
                    {
                        // Opacity goes 1 to 0 at 100 ms, then back to 1 at 200 ms.
                        Cue = new Avalonia.Animation.Cue(0.0),
                        Setters = { new Avalonia.Styling.Setter(Avalonia.Visual.OpacityProperty, 1.0) }
                    },
                    new Avalonia.Animation.KeyFrame
                    {
                        Cue = new Avalonia.Animation.Cue(0.5),
                        Setters = { new Avalonia.Styling.Setter(Avalonia.Visual.OpacityProperty, 0.0) }
                    },
                    new Avalonia.Animation.KeyFrame
                    {
                        Cue = new Avalonia.Animation.Cue(1.0),
                        Setters = { new Avalonia.Styling.Setter(Avalonia.Visual.OpacityProperty, 1.0) }
                    }
                }
            };

            // The returned task is not awaited, so the method returns at once.
            animation.RunAsync(grid);
        }

        private void StartDeferredScrollTimer()
        {
            // Keeps at most one pending expand.
            if (deferredScrollTimer != null) return;

            // Fires once after 100 ms, because the period is Infinite.
            deferredScrollTimer = new System.Threading.Timer(_ =>
            {
                // Checked again when the timer fires, so a scroll during the delay stops the
                // expand.
                if (scrollVelocity <= ExpandScrollThreshold)
                {
                    // Timer callbacks run on a pool thread, and controls and DataContext need the
                    // UI thread.
                    Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        var clickableGrid = this.FindControl<Avalonia.Controls.Grid>("ClickableGrid");
                        // The pointer must still be over the grid, so the hover must last at least
                        // 100 ms.
                        if (clickableGrid != null && clickableGrid.IsPointerOver && DataContext != null)
                        {
                            var viewModel = DataContext as ViewModels.NewsViewModel;
                            if (viewModel != null)
                            {
                                viewModel.IsPreviewExpanded = true;
                            }
                        }
                    });
                }
                // Clears itself so the next pointer enter can start a new timer.
                deferredScrollTimer?.Dispose();
                deferredScrollTimer = null;
            }, null, 100, System.Threading.Timeout.Infinite);
        }

        private void CancelDeferredScrollTimer()
        {
            deferredScrollTimer?.Dispose();
            deferredScrollTimer = null;
        }

        public void OnScrollStateChanged(object sender, ScrollStateChangedEventArgs e)
        {
            // Track scroll to control Expanded Previews
            var now = DateTime.Now;
            var timeDelta = (now - lastScrollTime).TotalMilliseconds;

            // E.g. a Y delta of 30 after 50 ms gives 30 / 0.05 = 600. A gap of 100 ms or more, or
            // no gap at all, counts as a fresh start with speed 0.
            if (timeDelta > 0 && timeDelta < 100)
            {
                scrollVelocity = Math.Abs(e.ScrollDelta.Y) / (timeDelta / 1000.0);
            }
            else
            {
                scrollVelocity = 0;
            }

            lastScrollTime = now;
        }
    }
}
