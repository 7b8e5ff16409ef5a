/*
 * Auto-rotates a featured-news image carousel that exists in two layouts, a main and a narrow one,
 * each paired with a dot list, and keeps all four controls and the view model's SelectedIndex on
 * the same slide. A DispatcherTimer built in InitializeImageSlider ticks every ten seconds and
 * advances from the visible carousel's current slide through SetCarouselIndex, which wraps the
 * index, writes each control under a flag and then loads that slide's image. The timer runs only
 * while the view is attached and the launcher window is shown, as toggled by the attach, detach
 * and presence handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using System;
using Avalonia.Input;
using Avalonia.Threading;
using SoltaLor.Services;
using SoltaLor.ViewModels;

namespace SoltaLor.Views
{
    public partial class NewsView : UserControl
    {
        /// <summary>
        /// Accepts any integer, including -1 or the item count, and wraps it into range before
        /// applying it.
        /// </summary>
        private void SetCarouselIndex(int index)
        {
            var mainCarousel = this.FindControl<Carousel>("ImageSlider");
            var narrowCarousel = this.FindControl<Carousel>("ImageSliderNarrow");
            var dots = this.FindControl<ListBox>("ImageSliderDots");
            var narrowDots = this.FindControl<ListBox>("ImageSliderNarrowDots");
            if (DataContext is not NewsViewModel vm)
            {
                return;
            }

            // The count comes from the main carousel when it has items, else from the narrow one;
            // with neither populated it is zero and nothing changes.
            int count = mainCarousel?.ItemCount > 0
                ? mainCarousel.ItemCount
                : narrowCarousel?.ItemCount ?? 0;
            if (count == 0) return;

            // The double modulo keeps negatives in range: with count 5, index -1 gives ((-1 % 5) +
            // 5) % 5 = 4, and index 5 gives 0.
            int normalizedIndex = ((index % count) + count) % count;
            vm.SelectedIndex = normalizedIndex;
            // The flag is raised while the controls are written, and the finally block clears it
            // even if a setter throws.
            _isSynchronizingCarouselSelection = true;
            try
            {
                if (mainCarousel != null && mainCarousel.SelectedIndex != normalizedIndex)
                {
                    mainCarousel.SelectedIndex = normalizedIndex;
                }
                if (narrowCarousel != null && narrowCarousel.SelectedIndex != normalizedIndex)
                {
                    narrowCarousel.SelectedIndex = normalizedIndex;
                }
                // Dot lists are written only when they already hold enough items, since they may
                // fill later than the carousels.
                if (dots != null && dots.ItemCount > normalizedIndex && dots.SelectedIndex != normalizedIndex)
                {
                    dots.SelectedIndex = normalizedIndex;
                }
                if (narrowDots != null && narrowDots.ItemCount > normalizedIndex && narrowDots.SelectedIndex != normalizedIndex)
                {
                    narrowDots.SelectedIndex = normalizedIndex;
                }
            }
            finally
            {
                _isSynchronizingCarouselSelection = false;
            }
            LoadImageForCurrentSlide(normalizedIndex);
        }

        private void SynchronizeCarouselSelection()
        {
            // This is the callback that gets posted; the repeated guard makes a deferred call do
            // nothing once the list is empty.
            if (DataContext is not NewsViewModel vm || vm.FeaturedNewsList == null || vm.FeaturedNewsList.Count == 0)
            {
                return;
            }
            SynchronizeCarouselSelectionIfReady();
        }

        private void SynchronizeCarouselSelectionIfReady()
        {
            if (DataContext is not NewsViewModel vm || vm.FeaturedNewsList == null || vm.FeaturedNewsList.Count == 0)
            {
                return;
            }

            var mainCarousel = this.FindControl<Carousel>("ImageSlider");
            var narrowCarousel = this.FindControl<Carousel>("ImageSliderNarrow");
            if ((mainCarousel == null || mainCarousel.ItemCount == 0)
                && (narrowCarousel == null || narrowCarousel.ItemCount == 0))
            {
                // The postfix increment compares before counting up, so posts happen for counter
                // values 0 through MaxCarouselSelectionSyncAttempts - 1; after that, retries stop
                // until a populated pass resets the counter below.
                if (_carouselSelectionSyncAttempts++ < MaxCarouselSelectionSyncAttempts)
                {
                    Dispatcher.UIThread.Post(SynchronizeCarouselSelection, DispatcherPriority.ContextIdle);
                }
                return;
            }
            _carouselSelectionSyncAttempts = 0;

            var dots = this.FindControl<ListBox>("ImageSliderDots");
            var narrowDots = this.FindControl<ListBox>("ImageSliderNarrowDots");
            // A control counts as out of sync only if it holds enough items to show
            // vm.SelectedIndex; null or shorter controls are ignored, and SetCarouselIndex runs
            // only when at least one differs.
            bool needsSync =
                (mainCarousel?.ItemCount > vm.SelectedIndex
                 && mainCarousel.SelectedIndex != vm.SelectedIndex)
                || (narrowCarousel?.ItemCount > vm.SelectedIndex
                    && narrowCarousel.SelectedIndex != vm.SelectedIndex)
                || (dots?.ItemCount > vm.SelectedIndex
                    && dots.SelectedIndex != vm.SelectedIndex)
                || (narrowDots?.ItemCount > vm.SelectedIndex
                    && narrowDots.SelectedIndex != vm.SelectedIndex);
            if (needsSync)
            {
                SetCarouselIndex(vm.SelectedIndex);
            }
        }

        /// <summary>
        /// Falls back from the carousel's own selection to the view model's, then to 0, so an unset
        /// selection of -1 still gives a valid starting slide.
        /// </summary>
        private int GetCurrentCarouselIndex(Carousel carousel)
        {
            if (carousel.SelectedIndex >= 0 && carousel.SelectedIndex < carousel.ItemCount)
            {
                return carousel.SelectedIndex;
            }
            if (DataContext is NewsViewModel vm
                && vm.SelectedIndex >= 0
                && vm.SelectedIndex < carousel.ItemCount)
            {
                return vm.SelectedIndex;
            }
            return 0;
        }

        private void ResetTimer()
        {
            // Stop followed by Start restarts the interval countdown, so the next automatic
            // advance comes a full ten seconds later.
            if (_timer != null
                && _isAttachedToVisualTree
                && LauncherWindowPresence.IsShown)
            {
                _timer.Stop();
                _timer.Start();
            }
        }

        private void InitializeImageSlider()
        {
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _timer.Tick += TimerTick;
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // The timer is null until InitializeImageSlider runs, hence the null-conditional
            // start.
            _isAttachedToVisualTree = true;
            LauncherWindowPresence.Changed += OnLauncherWindowPresenceChanged;
            if (LauncherWindowPresence.IsShown)
            {
                _timer?.Start();
            }
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            _isAttachedToVisualTree = false;
            // The presence event is reached through the type, so it is unsubscribed here and a
            // detached view stops reacting to window shows and hides.
            LauncherWindowPresence.Changed -= OnLauncherWindowPresenceChanged;
            _timer?.Stop();
            base.OnDetachedFromVisualTree(e);
        }

        private void OnLauncherWindowPresenceChanged(bool isShown)
        {
            if (isShown)
            {
                ResetTimer();
            }
            else
            {
                _timer?.Stop();
            }
        }

        private void TimerTick(object? sender, EventArgs e)
        {
            var mainCarousel = this.FindControl<Carousel>("ImageSlider");
            var narrowCarousel = this.FindControl<Carousel>("ImageSliderNarrow");
            // The tick does nothing when neither carousel has items.
            if (((mainCarousel?.Items == null)
                 && (narrowCarousel?.Items == null))
                || (mainCarousel?.ItemCount == 0
                    && narrowCarousel?.ItemCount == 0))
            {
                return;
            }

            // The narrow carousel is used whenever the main one is not visible.
            var activeCarousel = mainCarousel?.IsVisible == true
                ? mainCarousel
                : narrowCarousel;
            if (activeCarousel == null || activeCarousel.ItemCount == 0)
            {
                return;
            }

            // Adding 1 to the last index wraps around in SetCarouselIndex; with 5 slides, slide 4
            // moves to 0.
            SetCarouselIndex(GetCurrentCarouselIndex(activeCarousel) + 1);
        }
        private void OpenLink(object? sender, RoutedEventArgs e)
        {
            // Only buttons whose data context is a news item with a non-empty link are passed on
            // to the link service.
            if (sender is Button button 
                && button.DataContext is NewsViewModel.NewsItem newsItem 
                && !string.IsNullOrEmpty(newsItem.Link))
            {
                ExternalLinkService.TryOpenAllowedHttpUrl(newsItem.Link);
            }
        }
        private void Grid_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (sender is Grid grid && DataContext is NewsViewModel viewModel)
            {
                // The grid's Tag is passed as the command parameter.
                viewModel.OpenLinkCommand.Execute(grid.Tag);
            }
        }
        private void ShadowDetailsSlider_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
        }
        /// <summary>
        /// Both helpers call VerifyAndHealTileWidths and differ only in the label string they pass.
        /// </summary>
        private void RemeasureTileWidths()
        {
            VerifyAndHealTileWidths("re-measure");
        }
        private void RetryTileWidths()
        {
            VerifyAndHealTileWidths("retry");
        }
    }
}
