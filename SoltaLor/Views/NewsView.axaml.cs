using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SoltaLor.ViewModels;
using Avalonia.Animation;

namespace SoltaLor.Views
{
    public partial class NewsView : UserControl
    {
        // View margins: 30px left + 50px right = 80px total
        private const double NewsListOuterMargin = 80;
        // Tile outer margin: 10px left + 10px right = 20px total (NewsTileTemplate)
        private const double TileMarginTotal = 20;
        private const int MaxTileHealAttempts = 3;
        private const int MaxCarouselSelectionSyncAttempts = 5;

        private Avalonia.Threading.DispatcherTimer _timer = null!;
        private double _lastAppliedViewWidth = double.NaN;
        private bool _isAttachedToVisualTree;
        private bool _isSynchronizingCarouselSelection;
        private int _tileHealAttempts;
        private int _carouselSelectionSyncAttempts;
        private bool _initialLoadStarted;
        private const double CarouselWideThreshold = 850;
        // Dead band around the threshold for switching between the wide (45/55 side
        // panel) and narrow (full-width square banner) layouts, so window resizes
        // crossing the threshold can't toggle the layout back and forth.
        private const double CarouselLayoutDeadBand = 12;
        private bool? _isWideCarouselLayout;
        private const int PreferredTitleLines = 2;
        // 40 (SideInfoPanel padding) + 9 (TitleContainer padding) of text inset.
        private const double PanelTextInset = 49;
        private const double TitleFitSlack = 8;
        private const double TitleFitStep = 4;
        private Avalonia.Controls.ListBox? _dotPreviewOwner;

        public NewsView()
        {
            InitializeComponent();
            var viewModel = new NewsViewModel();
            DataContext = viewModel;

            Loaded += NewsView_Loaded;
            viewModel.LoadingCompleted += ViewModel_LoadingCompleted;

            LayoutUpdated += NewsView_LayoutUpdated;

            // Inicializa o slider
            InitializeImageSlider();
        }
        private void NewsView_LayoutUpdated(object sender, EventArgs e)
        {
            var viewWidth = Bounds.Width;
            if (double.IsNaN(viewWidth) || viewWidth <= 0)
            {
                return;
            }

            ApplyCarouselLayout(viewWidth);

            // Widths within half a pixel of the last applied one count as unchanged. This keeps
            // the column update from running on every layout pass, since this handler fires after
            // each one.
            if (Math.Abs(viewWidth - _lastAppliedViewWidth) < 0.5)
            {
                SynchronizeCarouselSelectionIfReady();
                return;
            }

            Console.WriteLine($"[NEWS_COLUMNS] View width changed {_lastAppliedViewWidth} -> {viewWidth} [{DateTime.Now:HH:mm:ss.fff}]");
            _lastAppliedViewWidth = viewWidth;

            // Update columns immediately for responsiveness
            UpdatePostColumns(viewWidth);
            SynchronizeCarouselSelectionIfReady();
        }

        private void ApplyCarouselLayout(double width)
        {
            // With a layout already chosen, the threshold shifts by the dead band toward the
            // current mode: wide stays wide down to 838 and narrow stays narrow up to 862. The
            // first call uses the bare 850.
            var wide = _isWideCarouselLayout.HasValue
                ? (_isWideCarouselLayout.Value ? width >= CarouselWideThreshold - CarouselLayoutDeadBand : width >= CarouselWideThreshold + CarouselLayoutDeadBand)
                : width >= CarouselWideThreshold;
            // The visibility and geometry are reapplied even when the mode is unchanged, because
            // the banner geometry depends on the current width and height, not just on the mode.
            if (_isWideCarouselLayout == wide)
            {
                WideCarouselLayout.IsVisible = wide;
                NarrowCarouselLayout.IsVisible = !wide;
                ApplyBannerGeometry(width, wide);
                return;
            }

            _isWideCarouselLayout = wide;
            WideCarouselLayout.IsVisible = wide;
            NarrowCarouselLayout.IsVisible = !wide;
            ApplyBannerGeometry(width, wide);

            Console.WriteLine($"[NEWS_COLUMNS] Carousel layout -> {(wide ? "wide" : "narrow")} at width {width:F1} [{DateTime.Now:HH:mm:ss.fff}]");
        }

        private void ApplyBannerGeometry(double viewWidth, bool wide)
        {
            // Every assignment below invalidates measure/arrange, so skip
            // no-op assignments: this method is called from LayoutUpdated.
            static void SetIfChanged(ColumnDefinition column, GridLength width)
            {
                // A column whose width is already correct is left alone, because assigning it
                // would start another layout pass and fire LayoutUpdated again.
                if (column.Width != width)
                {
                    column.Width = width;
                }
            }

            if (!wide)
            {
                // Narrow layout stacks content below the banner, so the banner height
                // reverts to its natural aspect-ratio height.
                CarouselHost.ClearValue(Layoutable.HeightProperty);
                WideCarouselLayout.ClearValue(Layoutable.MaxWidthProperty);
                CarouselAmbient.IsVisible = false;
                return;
            }

            var layout = NewsBannerLayout.Compute(viewWidth, Bounds.Height, GetPreferredPanelWidth());

            var columns = WideCarouselLayout.ColumnDefinitions;
            SetIfChanged(columns[0], new GridLength(1, GridUnitType.Star));
            SetIfChanged(columns[1], new GridLength(layout.PanelWidth));

            // Fixed height keeps the artwork at its computed height.
            if (double.IsNaN(CarouselHost.Height) || Math.Abs(CarouselHost.Height - layout.ArtworkHeight) >= 0.25)
            {
                CarouselHost.Height = layout.ArtworkHeight;
            }

            // Center the composition (banner + panel) horizontally; the ambient ends at the banner's edge.
            if (Math.Abs(WideCarouselLayout.MaxWidth - layout.StageWidth) >= 0.25)
            {
                WideCarouselLayout.MaxWidth = layout.StageWidth;
            }
            // The ambient backdrop is shown only when the view is at least 1px wider than the
            // stage, so there is a visible gutter for it to fill.
            CarouselAmbient.IsVisible = viewWidth - layout.StageWidth >= 1;
        }

        // Widest panel width (within the computed min/max bounds) at which every featured
        // title still fits in PreferredTitleLines lines. Measured with EmojiText segments
        // so the mixed-FontFamily trap can't make it overestimate the line height.
        private double _preferredPanelWidth = double.NaN;
        private object? _preferredPanelWidthFor;

        private double GetPreferredPanelWidth()
        {
            if (DataContext is not NewsViewModel viewModel || viewModel.FeaturedNewsList is not { Count: > 0 } featuredNews)
            {
                return double.NaN;
            }

            // The cache is keyed by the list instance, not its contents. Replacing
            // FeaturedNewsList with a new list forces a new measurement, but changes made inside
            // the same list do not.
            if (ReferenceEquals(_preferredPanelWidthFor, featuredNews))
            {
                return _preferredPanelWidth;
            }

            // Before the first layout the measurement is unreliable (scaling is not
            // initialized yet), so it is deferred instead of being cached empty.
            if (CarouselTitleText.GetVisualRoot() is null)
            {
                return double.NaN;
            }

            _preferredPanelWidth = MeasurePreferredPanelWidth(featuredNews.Select(item => item.Title));
            _preferredPanelWidthFor = featuredNews;
            return _preferredPanelWidth;
        }

        private double MeasurePreferredPanelWidth(IEnumerable<string> titles)
        {
            var source = CarouselTitleText;
            var probe = new TextBlock
            {
                FontFamily = source.FontFamily,
                FontSize = source.FontSize,
                FontWeight = source.FontWeight,
                FontStyle = source.FontStyle,
                LineHeight = source.LineHeight,
                TextWrapping = TextWrapping.Wrap
            };

            // The slot holds exactly PreferredTitleLines lines plus 1px of rounding tolerance.
            // When LineHeight is unset, it is estimated at 1.4 times the font size. For example, a
            // 20px font gives 20 * 1.4 * 2 + 1 = 57.
            var twoLineSlot = ((double.IsNaN(source.LineHeight) ? source.FontSize * 1.4 : source.LineHeight) * PreferredTitleLines) + 1;
            // The result never drops below the 280 floor, and one title can raise it for all of
            // them.
            var widest = 280d;

            foreach (var title in titles)
            {
                if (string.IsNullOrWhiteSpace(title))
                {
                    continue;
                }

                Controls.EmojiText.SetSource(probe, title);
                // This scans panel widths from 280 to 400 in steps of 4 and stops at the first
                // width that fits. If a title never fits in two lines at 400, it leaves the result
                // unchanged.
                for (var width = 280d; width <= 400d; width += TitleFitStep)
                {
                    // The probe is measured at the text width, not the panel width. For example, a
                    // 300px panel leaves 300 - 49 - 8 = 243px of text width.
                    probe.Measure(new Avalonia.Size(width - PanelTextInset - TitleFitSlack, double.PositiveInfinity));
                    if (probe.DesiredSize.Height <= twoLineSlot)
                    {
                        widest = Math.Max(widest, width);
                        break;
                    }
                }
            }

            return widest;
        }

        private void ImageSlider_PointerEntered(object sender, PointerEventArgs e)
        {
            MainScrollViewer.VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden;
        }

        private void ImageSlider_PointerExited(object sender, PointerEventArgs e)
        {
            MainScrollViewer.VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
        }

        private void ViewModel_LoadingCompleted(object? sender, EventArgs e)
        {
            Console.WriteLine($"[NEWS_COLUMNS] ViewModel_LoadingCompleted fired. NewsListControl.Bounds={NewsListControl.Bounds} [{DateTime.Now:HH:mm:ss.fff}]");
            ResetTimer();
            ScheduleCarouselLayoutRefresh();
            _carouselSelectionSyncAttempts = 0;
            Avalonia.Threading.Dispatcher.UIThread.Post(SynchronizeCarouselSelection, Avalonia.Threading.DispatcherPriority.ContextIdle);

            // Heal news tiles whose width was never applied during the initial layout pass.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => VerifyAndHealTileWidths("post-load"), Avalonia.Threading.DispatcherPriority.Background);
        }

        // After layout has settled, checks whether the tile row is actually as wide as the
        // current column count expects, and heals tiles that were measured against a stale
        // width by re-measuring from the list root.
        private void VerifyAndHealTileWidths(string reason)
        {
            if (DataContext is not NewsViewModel viewModel || viewModel.NewsList is not { Count: > 0 })
            {
                return;
            }

            var expectedTileWidth = viewModel.ItemWidth;
            var itemCount = NewsListControl.ItemCount;
            var healed = 0;
            var pending = 0;

            for (var i = 0; i < itemCount; i++)
            {
                var container = NewsListControl.ContainerFromIndex(i);
                // A container is either a ContentPresenter wrapping the tile Border or the Border
                // itself. Anything else is counted as pending rather than healed.
                var tile = (container as ContentPresenter)?.Child as Border ?? container as Border;
                if (tile is null)
                {
                    pending++;
                    continue;
                }

                // A tile with no explicit Width, or one more than 1px off, gets the view model's
                // ItemWidth.
                if (double.IsNaN(tile.Width) || Math.Abs(tile.Width - expectedTileWidth) > 1)
                {
                    Console.WriteLine($"[NEWS_COLUMNS] Tile {i} width mismatch: Width={tile.Width}, Bounds.Width={tile.Bounds.Width:F1}, expected={expectedTileWidth:F1}");
                    tile.Width = expectedTileWidth;
                    healed++;
                }
            }

            var panelWidth = NewsListControl.ItemsPanelRoot?.Bounds.Width ?? double.NaN;
            // Each tile takes its width plus its 20px margin. For example, 3 columns of 300px
            // tiles expect a row of 3 * (300 + 20) = 960.
            var expectedRowWidth = viewModel.ColumnCount * (expectedTileWidth + TileMarginTotal);
            Console.WriteLine($"[NEWS_COLUMNS] Tile width check ({reason}): expected={expectedTileWidth:F1}, items={itemCount}, healed={healed}, pending={pending}, " +
                              $"panelWidth={panelWidth:F1}, expectedRowWidth={expectedRowWidth:F1}, listWidth={NewsListControl.Bounds.Width:F1}, " +
                              $"sectionWidth={NewsPostsSection.Bounds.Width:F1}, viewportWidth={MainScrollViewer.Viewport.Width:F1}, " +
                              $"viewWidth={Bounds.Width:F1} [{DateTime.Now:HH:mm:ss.fff}]");

            if (healed > 0)
            {
                viewModel.RefreshLayoutBindings();
            }

            // An unmeasured (NaN) or zero-width panel is not treated as too narrow. Only a real
            // width more than 1px short of the expected row triggers a re-measure.
            var rowTooNarrow = !double.IsNaN(panelWidth) && panelWidth > 0 && panelWidth < expectedRowWidth - 1;
            var needsFullRemeasure = healed > 0 || rowTooNarrow;

            // Forced re-measures are capped at MaxTileHealAttempts. The counter is never reset
            // here, so at most three happen over the life of the view.
            if (needsFullRemeasure && _tileHealAttempts < MaxTileHealAttempts)
            {
                _tileHealAttempts++;
                Console.WriteLine($"[NEWS_COLUMNS] Forcing full re-measure of news list (attempt {_tileHealAttempts}/{MaxTileHealAttempts}) [{DateTime.Now:HH:mm:ss.fff}]");
                InvalidateMeasureRecursive(NewsListControl);
                Avalonia.Threading.Dispatcher.UIThread.Post(() => VerifyAndHealTileWidths("re-measure"), Avalonia.Threading.DispatcherPriority.ContextIdle);
            }
            else if (pending > 0 && reason == "post-load")
            {
                // Containers may not exist yet; check again shortly.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => VerifyAndHealTileWidths("retry"), Avalonia.Threading.DispatcherPriority.ContextIdle);
            }
        }

        /// <summary>
        /// The whole subtree is invalidated, not just the list. Tiles measured against a stale
        /// width would otherwise keep their cached size.
        /// </summary>
        private static void InvalidateMeasureRecursive(Avalonia.Visual visual)
        {
            if (visual is Avalonia.Layout.Layoutable layoutable)
            {
                layoutable.InvalidateMeasure();
            }

            foreach (var child in visual.GetVisualChildren())
            {
                InvalidateMeasureRecursive(child);
            }
        }

        // Fires on every (re)load of the control, not just the initial one.
        private void NewsView_Loaded(object? sender, RoutedEventArgs e)
        {
            Console.WriteLine($"[NEWS_COLUMNS] NewsView_Loaded fired. Bounds={Bounds} NewsListControl.Bounds={NewsListControl.Bounds} [{DateTime.Now:HH:mm:ss.fff}]");
            ScheduleCarouselLayoutRefresh();

            // Load lazily once, on the first load.
            if (!_initialLoadStarted && DataContext is NewsViewModel viewModel)
            {
                _initialLoadStarted = true;
                viewModel.LoadNews();
            }
        }

        private void ScheduleCarouselLayoutRefresh()
        {
            // The refresh is posted twice, at Loaded and Background priority. The later run picks
            // up bounds that were not resolved when the first one ran.
            Dispatcher.UIThread.Post(RefreshCarouselLayout, Avalonia.Threading.DispatcherPriority.Loaded);
            Dispatcher.UIThread.Post(RefreshCarouselLayout, Avalonia.Threading.DispatcherPriority.Background);
        }

        private void RefreshCarouselLayout()
        {
            UpdatePostColumnsFromCurrentBounds();
            InvalidateMeasure();
            InvalidateArrange();

            var carousel = this.FindControl<Avalonia.Controls.Carousel>("ImageSlider");
            var carouselNarrow = this.FindControl<Avalonia.Controls.Carousel>("ImageSliderNarrow");
            var sidePanel = this.FindControl<Avalonia.Controls.Border>("SideInfoPanel");
            carousel?.InvalidateMeasure();
            carousel?.InvalidateArrange();
            carouselNarrow?.InvalidateMeasure();
            carouselNarrow?.InvalidateArrange();
            sidePanel?.InvalidateMeasure();
            sidePanel?.InvalidateArrange();
        }

        private void UpdatePostColumnsFromCurrentBounds()
        {
            // A NaN width fails the > 0 test, so ApplyCarouselLayout never receives NaN from this
            // path.
            if (Bounds.Width > 0)
            {
                // Re-apply the layout mode for the current width, in case an earlier
                // LayoutUpdated pass ran before Bounds were resolved.
                if (!double.IsNaN(Bounds.Width))
                {
                    ApplyCarouselLayout(Bounds.Width);
                }
            }

            // This call runs even for a zero width, and UpdatePostColumns then skips it.
            UpdatePostColumns(Bounds.Width);
        }

        private void UpdatePostColumns(double width)
        {
            if (DataContext is not NewsViewModel viewModel)
            {
                Console.WriteLine($"[NEWS_COLUMNS] UpdatePostColumns({width}) skipped - DataContext is not NewsViewModel [{DateTime.Now:HH:mm:ss.fff}]");
                return;
            }

            if (width <= 0)
            {
                Console.WriteLine($"[NEWS_COLUMNS] UpdatePostColumns({width}) skipped - width <= 0 [{DateTime.Now:HH:mm:ss.fff}]");
                return;
            }

            // Subtract margins to get the actual available space for tiles
            var availableWidth = Math.Max(0, width - NewsListOuterMargin);

            Console.WriteLine($"[NEWS_COLUMNS] UpdatePostColumns: sectionWidth={width} -> availableWidth={availableWidth} [{DateTime.Now:HH:mm:ss.fff}]");

            viewModel.UpdateColumnCount(availableWidth);
        }

        private void LoadImageForCurrentSlide(int index)
        {
            if (DataContext is NewsViewModel vm)
            {
                vm.LoadImageForCurrentFeaturedItemCommand.Execute(index);
            }
        }

        // Botões de navegação manual
        private void NextSlide(object sender, RoutedEventArgs e)
        {
            var carousel = this.FindControl<Avalonia.Controls.Carousel>("ImageSlider");
            var carouselNarrow = this.FindControl<Avalonia.Controls.Carousel>("ImageSliderNarrow");
            // Whichever carousel is visible sets the current index. When the wide one is hidden or
            // absent, the narrow one is used.
            var activeCarousel = carousel?.IsVisible == true ? carousel : carouselNarrow;
            if (activeCarousel is null || activeCarousel.ItemCount == 0) return;

            var idx = GetCurrentCarouselIndex(activeCarousel);
            // The index can go one past either end here. Wrapping or clamping is left to
            // SetCarouselIndex.
            SetCarouselIndex(idx + 1);
            ResetTimer();
        }

        private void PreviousSlide(object sender, RoutedEventArgs e)
        {
            var carousel = this.FindControl<Avalonia.Controls.Carousel>("ImageSlider");
            var carouselNarrow = this.FindControl<Avalonia.Controls.Carousel>("ImageSliderNarrow");
            var activeCarousel = carousel?.IsVisible == true ? carousel : carouselNarrow;
            if (activeCarousel is null || activeCarousel.ItemCount == 0) return;

            var idx = GetCurrentCarouselIndex(activeCarousel);
            SetCarouselIndex(idx - 1);
            ResetTimer();
        }

        private void Carousel_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Changes made while selection is being synchronized, or ones that already match the
            // view model, are ignored. Otherwise programmatic syncing would echo back as user
            // navigation and reset the timer.
            if (_isSynchronizingCarouselSelection
                || sender is not Avalonia.Controls.Carousel carousel
                || carousel.SelectedIndex < 0
                || carousel.ItemCount == 0
                || DataContext is not NewsViewModel vm
                || carousel.SelectedIndex == vm.SelectedIndex)
            {
                return;
            }

            SetCarouselIndex(carousel.SelectedIndex);
            ResetTimer();
        }

        // Handler para clique nos indicadores
        private void CarouselDots_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Selection is already synchronized from the carousels. The dots are only
            // visual, so do not turn focus/selection restoration into a second click.
            if (sender is not Avalonia.Controls.ListBox dots
                || dots.SelectedIndex < 0
                || DataContext is not NewsViewModel vm
                || dots.SelectedIndex == vm.SelectedIndex)
            {
                return;
            }

            SetCarouselIndex(dots.SelectedIndex);
            ResetTimer();
        }

        // Hovering a dot shows that post's preview above it while the timer is
        // paused. Each dots row (one per carousel layout) has its own preview.
        private void CarouselDots_PointerEntered(object? sender, PointerEventArgs e)
        {
            // The timer may be unset when the pointer enters, hence the null-conditional call.
            _timer?.Stop();
        }

        private void CarouselDots_PointerMoved(object? sender, PointerEventArgs e)
        {
            if (sender is not Avalonia.Controls.ListBox dots)
            {
                return;
            }

            // The lookup walks up from the element under the pointer to its ListBoxItem. Gaps
            // between dots have no item, so they hide the preview.
            var hovered = (e.Source as Avalonia.Visual)?.FindAncestorOfType<ListBoxItem>(true);
            if (hovered?.DataContext is not NewsViewModel.NewsItem item)
            {
                HideDotPreview(dots);
                return;
            }

            ShowDotPreview(dots, hovered, item);
        }

        private void CarouselDots_PointerExited(object? sender, PointerEventArgs e)
        {
            if (sender is Avalonia.Controls.ListBox dots)
            {
                HideDotPreview(dots);
            }

            ResetTimer();
        }

        // Resolves a dots row to its preview border and transform; null for any
        // listbox that isn't one of the two rows.
        private (Border Border, Avalonia.Media.TranslateTransform Transform)? ResolveDotPreview(Avalonia.Controls.ListBox dots)
        {
            var border = dots == ImageSliderDots ? ImageSliderDotsPreview
                       : dots == ImageSliderNarrowDots ? ImageSliderNarrowDotsPreview
                       : null;
            // A border without a TranslateTransform resolves to null, so callers never move a
            // preview that cannot be positioned.
            return border?.RenderTransform is Avalonia.Media.TranslateTransform transform ? (border, transform) : null;
        }

        // Shows (or retargets) the preview above the hovered dot. One long-lived
        // border is shared per row and only its content, position, and
        // visibility change.
        private void ShowDotPreview(Avalonia.Controls.ListBox dots, ListBoxItem hovered, NewsViewModel.NewsItem item)
        {
            // When the row cannot be resolved, the default tuple has a null border and the method
            // returns early.
            var (border, transform) = ResolveDotPreview(dots) ?? default;
            if (border is null || border.Parent is not Avalonia.Visual host)
            {
                return;
            }

            // Moving to another dot retargets the same border; its transitions
            // then tween between posts instead of jumping.
            var firstShow = !ReferenceEquals(_dotPreviewOwner, dots);
            _dotPreviewOwner = dots;

            border.DataContext = item;

            // Center over the hovered dot, clamped so the preview stays within the
            // row host's horizontal bounds.
            var center = hovered.TranslatePoint(
                new Avalonia.Point(hovered.Bounds.Width / 2, 0), host);
            if (center is { } p)
            {
                var halfWidth = border.Width / 2;
                var halfHost = host.Bounds.Width / 2;
                // The offset is measured from the host's center and clamped with a 10px inset. For
                // example, a 600px host and a 200px preview allow ±(300 - 100 - 10) = ±190. If the
                // preview is wider than the host, it stays centered.
                var maxOffset = Math.Max(0, halfHost - halfWidth - 10);
                var targetX = Math.Clamp(p.X - halfHost, -maxOffset, maxOffset);
                if (firstShow)
                {
                    // First appearance: jump under the pointer, then let the
                    // opacity transition fade it in in place.
                    var transitions = transform.Transitions;
                    // The transitions are detached for one assignment so that X snaps into place
                    // instead of tweening from the last position, then they are restored.
                    transform.Transitions = null;
                    transform.X = targetX;
                    transform.Transitions = transitions;
                }
                else
                {
                    transform.X = targetX;
                }
            }

            // Showing resets Y to 0, and hiding sets it back to 6. With the transitions, the
            // preview rises into place as it appears.
            transform.Y = 0;

            // Fades the preview in; the Transform Y/X transitions in AXAML supply
            // the slide either way.
            border.Opacity = 1;
        }

        // Hides the row's preview and releases ownership if this row held it.
        private void HideDotPreview(Avalonia.Controls.ListBox dots)
        {
            var (border, transform) = ResolveDotPreview(dots) ?? default;
            if (border is null)
            {
                return;
            }

            if (ReferenceEquals(_dotPreviewOwner, dots))
            {
                _dotPreviewOwner = null;
            }

            // The border is only faded out and shifted down, never removed, so the next hover can
            // reuse it.
            border.Opacity = 0;
            transform.Y = 6;
        }
    }
}
