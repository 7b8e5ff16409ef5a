/*
 * Builds the whole news page in code. It has a featured-news carousel in two layouts: a wide one
 * with a side info panel and a narrow one with the text overlaid on each slide. Below that sit a
 * grid of news cards, then error and loading states, all bound to the view model through
 * DataContext. InitializeComponent registers named elements in one NameScope so that ElementName
 * bindings such as ImageSlider's SelectedItem resolve, and it completes that scope last. Both
 * carousels and both dot lists take SelectedIndex one way from the view model and report user
 * changes through their SelectionChanged and pointer handlers. The item templates build every
 * banner and card per NewsItem, and each card uses its own template name scope to fit its text.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Messaging;
using Projektanker.Icons.Avalonia;
using System;
using System.IO;
using SoltaLor.ViewModels;
using Avalonia.Media;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using SoltaLor.Controls;
using LoadingIndicators.Avalonia;

namespace SoltaLor.Views;

public partial class NewsView : UserControl
{
    /// <summary>
    /// Each field is also registered under its own name in the NameScope built by
    /// InitializeComponent, so it can be reached directly and through ElementName bindings alike.
    /// </summary>
    private ScrollViewer MainScrollViewer;
    private Grid CarouselHost;
    private Border CarouselAmbient;
    private Grid WideCarouselLayout;
    private Carousel ImageSlider;
    private Border ImageSliderDotsPreview;
    private ListBox ImageSliderDots;
    private Border SideInfoPanel;
    private TextBlock CarouselTitleText;
    private Panel PatchInfoHost;
    private Button readMoreButton;
    private Grid NarrowCarouselLayout;
    private Carousel ImageSliderNarrow;
    private Border ImageSliderNarrowDotsPreview;
    private ListBox ImageSliderNarrowDots;
    private StackPanel NewsPostsSection;
    private ItemsControl NewsListControl;

    /// <summary>
    /// The steps run in a set order. Converters go into Resources before any template can look them
    /// up. Elements are registered as they are created, and the scope is attached to the view and
    /// completed only at the end, so the weak-reference ElementName bindings can find every name.
    /// The background is fully transparent rather than unset, so the whole view takes pointer
    /// input. The wide layout starts hidden and the narrow one visible. The side panel copies
    /// ImageSlider's height so it lines up with the banner.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        // Bindings made in code find named elements only through a NameScope of their own.
        var nameScopeReference = new WeakReference<INameScope>(nameScope);

        Background = new ImmutableSolidColorBrush(0x00FFFFFFu);

        var inverseBoolConverter = new Converters.InverseBoolConverter();
        var subtractConverter = new Converters.SubtractConverter();
        var dateFormatConverter = new Converters.DateFormatConverter();
        Resources.Add("InverseBoolConverter", inverseBoolConverter);
        Resources.Add("AspectRatioConverter", new Converters.AspectRatioConverter());
        Resources.Add("BannerAspectRatioConverter", new Converters.BannerAspectRatioConverter());
        Resources.Add("ScrollOffsetToVisibilityConverter", new Converters.ScrollOffsetToVisibilityConverter());
        Resources.Add("GridLengthConverter", new Converters.GridLengthConverter());
        Resources.Add("ColumnRatioConverter", new Converters.ColumnRatioConverter());
        Resources.Add("SubtractConverter", subtractConverter);
        Resources.Add("SubtractHeightConverter", new Converters.SubtractHeightConverter());
        Resources.Add("DateFormatConverter", dateFormatConverter);

        var patchInfoStyle = new Style(x => x.OfType<TextBlock>().Class("carousel-patch-info-side"));
        patchInfoStyle.Setters.Add(new Setter(Layoutable.MaxWidthProperty, new Binding("Bounds.Width")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Border),
                Tree = TreeType.Logical
            },
            Converter = subtractConverter,
            ConverterParameter = "48"
        }));
        Styles.Add(patchInfoStyle);

        var iconStyle = new Style(x => x.OfType<Icon>());
        iconStyle.Setters.Add(new Setter(TemplatedControl.FontSizeProperty, 16d));
        Styles.Add(iconStyle);

        Transitions CreatePreviewTransitions() => new Transitions
        {
            new DoubleTransition
            {
                Property = TranslateTransform.XProperty,
                Duration = TimeSpan.FromMilliseconds(180),
                Easing = new CubicEaseOut()
            },
            new DoubleTransition
            {
                Property = TranslateTransform.YProperty,
                Duration = TimeSpan.FromMilliseconds(140),
                Easing = new CubicEaseOut()
            }
        };

        Carousel CreateCarousel(string name, IDataTemplate template)
        {
            var carousel = new Carousel
            {
                Name = name,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                PageTransition = new CrossFade(TimeSpan.FromMilliseconds(250)),
                ItemTemplate = template
            };
            nameScope.Register(name, carousel);
            carousel.Bind(ItemsControl.ItemsSourceProperty, new Binding("FeaturedNewsList"));
            carousel.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedIndex") { Mode = BindingMode.OneWay });
            carousel.SelectionChanged += Carousel_SelectionChanged;
            carousel.PointerEntered += ImageSlider_PointerEntered;
            carousel.PointerExited += ImageSlider_PointerExited;
            return carousel;
        }

        Border CreateDotPreview(string name, double bottomMargin)
        {
            var thumbnail = new Image
            {
                Stretch = Stretch.UniformToFill,
                Width = 174,
                Height = 98
            };
            thumbnail.Bind(Image.SourceProperty, new Binding("DisplayImage"));
            RenderOptions.SetBitmapInterpolationMode(thumbnail, BitmapInterpolationMode.HighQuality);

            var thumbnailBorder = new Border { Child = thumbnail };
            thumbnailBorder.Classes.Add("carousel-dot-preview-thumb");

            var previewTitle = new TextBlock();
            previewTitle.Bind(EmojiText.SourceProperty, new Binding("Title"));
            previewTitle.Classes.Add("carousel-dot-preview-title");

            var previewPanel = new StackPanel { Spacing = 7 };
            previewPanel.Children.Add(thumbnailBorder);
            previewPanel.Children.Add(previewTitle);

            var preview = new Border
            {
                Name = name,
                // ShowDotPreview centres the preview from its Width: 174 of thumbnail plus padding.
                Width = 190,
                Padding = new Thickness(8),
                // Hidden until a dot is hovered (ShowDotPreview / HideDotPreview).
                Opacity = 0,
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, bottomMargin),
                ZIndex = 3,
                RenderTransform = new TranslateTransform(0, 6) { Transitions = CreatePreviewTransitions() },
                Child = previewPanel
            };
            nameScope.Register(name, preview);
            preview.Classes.Add("carousel-dot-preview");
            return preview;
        }

        ListBox CreateDots(string name, HorizontalAlignment alignment, ITemplate<Panel> itemsPanel, IDataTemplate template)
        {
            var dots = new ListBox
            {
                Name = name,
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = alignment,
                ZIndex = 2,
                ItemsPanel = itemsPanel,
                ItemTemplate = template
            };
            nameScope.Register(name, dots);
            dots.Classes.Add("carousel-dots");
            dots.Bind(ItemsControl.ItemsSourceProperty, new Binding("FeaturedNewsList"));
            dots.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedIndex") { Mode = BindingMode.OneWay });
            dots.SelectionChanged += CarouselDots_SelectionChanged;
            dots.PointerEntered += CarouselDots_PointerEntered;
            dots.PointerMoved += CarouselDots_PointerMoved;
            dots.PointerExited += CarouselDots_PointerExited;
            return dots;
        }

        Button CreateNavButton(HorizontalAlignment alignment, string icon, EventHandler<RoutedEventArgs> handler)
        {
            var button = new Button
            {
                HorizontalAlignment = alignment,
                VerticalAlignment = VerticalAlignment.Center,
                Content = new Icon { Value = icon }
            };
            button.Classes.Add("nav-button");
            button.Click += handler;
            return button;
        }

        var rootGrid = new Grid();
        Content = rootGrid;

        MainScrollViewer = new ScrollViewer
        {
            Name = "MainScrollViewer",
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        nameScope.Register("MainScrollViewer", MainScrollViewer);
        ContentWheelScroll.SetUseContentStep(MainScrollViewer, true);
        rootGrid.Children.Add(MainScrollViewer);

        var contentGrid = new Grid();
        MainScrollViewer.Content = contentGrid;

        var newsDock = new DockPanel { LastChildFill = true };
        newsDock.Bind(Visual.IsVisibleProperty, new Binding("IsLoading") { Converter = inverseBoolConverter });
        newsDock.Bind(InputElement.IsEnabledProperty, new Binding("IsError") { Converter = inverseBoolConverter });
        contentGrid.Children.Add(newsDock);

        // Featured news carousel
        CarouselHost = new Grid { Name = "CarouselHost" };
        nameScope.Register("CarouselHost", CarouselHost);
        DockPanel.SetDock(CarouselHost, Dock.Top);
        CarouselHost.Classes.Add("carousel-host");
        CarouselHost.Bind(Visual.IsVisibleProperty, new Binding("HasFeaturedNews"));
        newsDock.Children.Add(CarouselHost);

        CarouselAmbient = new Border
        {
            Name = "CarouselAmbient",
            IsVisible = false,
            IsHitTestVisible = false,
            ClipToBounds = true
        };
        nameScope.Register("CarouselAmbient", CarouselAmbient);
        CarouselAmbient.Bind(Border.BackgroundProperty, CarouselAmbient.GetResourceObservable("LauncherNewsInfoOverlayBrush"));
        CarouselHost.Children.Add(CarouselAmbient);

        var ambientPanel = new Panel();
        CarouselAmbient.Child = ambientPanel;

        var ambientImage = new Image { Stretch = Stretch.UniformToFill };
        ambientImage.Bind(Image.SourceProperty, new Binding("SelectedItem.AmbientImage") { ElementName = "ImageSlider", NameScope = nameScopeReference });
        RenderOptions.SetBitmapInterpolationMode(ambientImage, BitmapInterpolationMode.HighQuality);
        ambientPanel.Children.Add(ambientImage);
        ambientPanel.Children.Add(new Border { Background = new ImmutableSolidColorBrush(0xB30F0A07u) });

        // Wide layout: carousel with side info panel
        WideCarouselLayout = new Grid
        {
            Name = "WideCarouselLayout",
            IsVisible = false,
            ColumnDefinitions = new ColumnDefinitions("2.35*,*")
        };
        nameScope.Register("WideCarouselLayout", WideCarouselLayout);
        CarouselHost.Children.Add(WideCarouselLayout);

        var wideSliderGrid = new Grid();
        Grid.SetColumn(wideSliderGrid, 0);
        WideCarouselLayout.Children.Add(wideSliderGrid);

        ImageSlider = CreateCarousel("ImageSlider", CreateSlideTemplate());
        wideSliderGrid.Children.Add(ImageSlider);

        ImageSliderDotsPreview = CreateDotPreview("ImageSliderDotsPreview", 42);
        wideSliderGrid.Children.Add(ImageSliderDotsPreview);

        ImageSliderDots = CreateDots("ImageSliderDots", HorizontalAlignment.Center, CreateDotsPanelTemplate(), CreateDotTemplate());
        wideSliderGrid.Children.Add(ImageSliderDots);

        wideSliderGrid.Children.Add(CreateNavButton(HorizontalAlignment.Left, "fa-solid fa-chevron-left", PreviousSlide));
        wideSliderGrid.Children.Add(CreateNavButton(HorizontalAlignment.Right, "fa-solid fa-chevron-right", NextSlide));

        SideInfoPanel = new Border
        {
            Name = "SideInfoPanel",
            VerticalAlignment = VerticalAlignment.Top,
            MinHeight = 250
        };
        nameScope.Register("SideInfoPanel", SideInfoPanel);
        Grid.SetColumn(SideInfoPanel, 1);
        SideInfoPanel.Classes.Add("side-info-panel");
        SideInfoPanel.Bind(Layoutable.HeightProperty, new Binding("Bounds.Height") { ElementName = "ImageSlider", NameScope = nameScopeReference });
        WideCarouselLayout.Children.Add(SideInfoPanel);

        var sideInfoGrid = new Grid
        {
            Margin = new Thickness(24, TileMarginTotal, 24, TileMarginTotal),
            ClipToBounds = true,
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto")
        };
        SideInfoPanel.Child = sideInfoGrid;

        CarouselTitleText = new TextBlock { Name = "CarouselTitleText" };
        nameScope.Register("CarouselTitleText", CarouselTitleText);
        Grid.SetRow(CarouselTitleText, 0);
        CarouselTitleText.Bind(EmojiText.SourceProperty, new Binding("SelectedItem.Title") { ElementName = "ImageSlider", NameScope = nameScopeReference });
        CarouselTitleText.Classes.Add("carousel-title-side");
        sideInfoGrid.Children.Add(CarouselTitleText);

        var dateText = new TextBlock();
        Grid.SetRow(dateText, 1);
        dateText.Bind(TextBlock.TextProperty, new Binding("SelectedItem.Date")
        {
            ElementName = "ImageSlider",
            NameScope = nameScopeReference,
            Converter = dateFormatConverter
        });
        dateText.Classes.Add("carousel-date-side");
        sideInfoGrid.Children.Add(dateText);

        var subtitleText = new TextBlock();
        Grid.SetRow(subtitleText, 2);
        subtitleText.Bind(TextBlock.TextProperty, new Binding("SelectedItem.Subtitle") { ElementName = "ImageSlider", NameScope = nameScopeReference });
        subtitleText.Classes.Add("carousel-subtitle-side");
        subtitleText.Bind(Visual.IsVisibleProperty, new Binding("SelectedItem.IsDescVisible") { ElementName = "ImageSlider", NameScope = nameScopeReference });
        sideInfoGrid.Children.Add(subtitleText);

        PatchInfoHost = new Panel
        {
            Name = "PatchInfoHost",
            Margin = new Thickness(0, 0, 0, 16)
        };
        nameScope.Register("PatchInfoHost", PatchInfoHost);
        Grid.SetRow(PatchInfoHost, 3);
        sideInfoGrid.Children.Add(PatchInfoHost);

        var patchInfoText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Top,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        patchInfoText.Classes.Add("carousel-patch-info-side");
        patchInfoText.Bind(TextBlock.MaxLinesProperty, new Binding("Bounds.Height")
        {
            ElementName = "PatchInfoHost",
            NameScope = nameScopeReference,
            Converter = Converters.TextLineBudgetConverter.Instance,
            ConverterParameter = "22"
        });
        var patchInfoBinding = new MultiBinding
        {
            Converter = Application.Current?.FindResource("FeaturedCaptionFit") as IMultiValueConverter
        };
        patchInfoBinding.Bindings.Add(new Binding { ElementName = "ImageSlider", NameScope = nameScopeReference, Path = "SelectedItem.PatchInfoPreview" });
        patchInfoBinding.Bindings.Add(new Binding { ElementName = "PatchInfoHost", NameScope = nameScopeReference, Path = "Bounds.Width" });
        patchInfoBinding.Bindings.Add(new Binding { ElementName = "PatchInfoHost", NameScope = nameScopeReference, Path = "Bounds.Height" });
        patchInfoText.Bind(TextBlock.TextProperty, patchInfoBinding);
        PatchInfoHost.Children.Add(patchInfoText);

        readMoreButton = new Button
        {
            Name = "readMoreButton",
            Cursor = new Cursor(StandardCursorType.Hand),
            Margin = new Thickness(0, TileMarginTotal, 0, 0)
        };
        nameScope.Register("readMoreButton", readMoreButton);
        Grid.SetRow(readMoreButton, 4);
        readMoreButton.Classes.Add("read-more");
        readMoreButton.Bind(ContentControl.ContentProperty, new Binding("ReadMoreButton"));
        readMoreButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenLinkCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        readMoreButton.Bind(Button.CommandParameterProperty, new Binding("SelectedItem.Link") { ElementName = "ImageSlider", NameScope = nameScopeReference });
        sideInfoGrid.Children.Add(readMoreButton);

        // Narrow layout: carousel only
        NarrowCarouselLayout = new Grid
        {
            Name = "NarrowCarouselLayout",
            IsVisible = true,
            ColumnDefinitions = new ColumnDefinitions("*")
        };
        nameScope.Register("NarrowCarouselLayout", NarrowCarouselLayout);
        CarouselHost.Children.Add(NarrowCarouselLayout);

        var narrowSliderGrid = new Grid();
        Grid.SetColumn(narrowSliderGrid, 0);
        NarrowCarouselLayout.Children.Add(narrowSliderGrid);

        ImageSliderNarrow = CreateCarousel("ImageSliderNarrow", CreateNarrowSlideTemplate());
        narrowSliderGrid.Children.Add(ImageSliderNarrow);

        ImageSliderNarrowDotsPreview = CreateDotPreview("ImageSliderNarrowDotsPreview", 55);
        narrowSliderGrid.Children.Add(ImageSliderNarrowDotsPreview);

        ImageSliderNarrowDots = CreateDots("ImageSliderNarrowDots", HorizontalAlignment.Right, CreateNarrowDotsPanelTemplate(), CreateNarrowDotTemplate());
        ImageSliderNarrowDots.Margin = new Thickness(0, 0, TileMarginTotal, 25);
        narrowSliderGrid.Children.Add(ImageSliderNarrowDots);

        narrowSliderGrid.Children.Add(CreateNavButton(HorizontalAlignment.Left, "fa-solid fa-chevron-left", PreviousSlide));
        narrowSliderGrid.Children.Add(CreateNavButton(HorizontalAlignment.Right, "fa-solid fa-chevron-right", NextSlide));

        var bottomEdge = new Border { ZIndex = 3 };
        bottomEdge.Classes.Add("carousel-bottom-edge");
        CarouselHost.Children.Add(bottomEdge);

        // News posts
        NewsPostsSection = new StackPanel { Name = "NewsPostsSection" };
        nameScope.Register("NewsPostsSection", NewsPostsSection);
        DockPanel.SetDock(NewsPostsSection, Dock.Top);
        NewsPostsSection.Bind(Visual.IsVisibleProperty, new Binding("IsError") { Converter = inverseBoolConverter });
        newsDock.Children.Add(NewsPostsSection);

        var sectionHeader = new StackPanel();
        sectionHeader.Classes.Add("section-header");
        NewsPostsSection.Children.Add(sectionHeader);

        var greetingText = new TextBlock();
        greetingText.Bind(TextBlock.TextProperty, new Binding("Greeting"));
        greetingText.Classes.Add("section-title");
        sectionHeader.Children.Add(greetingText);

        var underline = new Border();
        underline.Classes.Add("section-underline");
        sectionHeader.Children.Add(underline);

        NewsListControl = new ItemsControl
        {
            Name = "NewsListControl",
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(10, 0, 10, 0),
            ItemsPanel = CreateNewsPanelTemplate(),
            ItemTemplate = CreateNewsItemTemplate()
        };
        nameScope.Register("NewsListControl", NewsListControl);
        NewsListControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("NewsList"));
        NewsPostsSection.Children.Add(NewsListControl);

        // Error state
        var errorView = new ErrorView();
        errorView.Bind(Visual.IsVisibleProperty, new Binding("IsError"));
        contentGrid.Children.Add(errorView);

        // Loading state
        var loadingGrid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        loadingGrid.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));
        contentGrid.Children.Add(loadingGrid);

        var loadingPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        loadingGrid.Children.Add(loadingPanel);

        var loadingIndicator = new LoadingIndicator
        {
            Mode = LoadingIndicatorMode.Wave,
            Width = 100,
            Height = 100,
            SpeedRatio = 1
        };
        loadingIndicator.Classes.Add("launcher-content-loader");
        loadingIndicator.Bind(LoadingIndicator.IsActiveProperty, new Binding("IsLoading"));
        loadingPanel.Children.Add(loadingIndicator);

        var loadingText = new TextBlock
        {
            FontSize = 14,
            Margin = new Thickness(0, -15, 0, 0),
            TextAlignment = TextAlignment.Center
        };
        loadingText.Bind(TextBlock.TextProperty, new Binding("LoadingText"));
        loadingText.Bind(TextBlock.ForegroundProperty, loadingText.GetResourceObservable("LauncherTextSecondaryBrush"));
        loadingPanel.Children.Add(loadingText);

        var scrollToTopButton = new ScrollToTopButton
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(TileMarginTotal)
        };
        scrollToTopButton.Bind(ScrollToTopButton.TargetScrollViewerProperty, new Binding { ElementName = "MainScrollViewer", NameScope = nameScopeReference });
        rootGrid.Children.Add(scrollToTopButton);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// The wide slide shows only the artwork, because the title, date, subtitle and read-more
    /// button live in the side panel and follow ImageSlider.SelectedItem.
    /// </summary>
    private IDataTemplate CreateSlideTemplate()
    {
        return new FuncDataTemplate<NewsViewModel.NewsItem>((item, scope) => BuildBannerItem(scope));
    }

    /// <summary>
    /// The narrow banner stacks the post's title, date, subtitle and read-more button below the
    /// artwork, since there is no side panel to hold them.
    /// </summary>
    private IDataTemplate CreateNarrowSlideTemplate()
    {
        return new FuncDataTemplate<NewsViewModel.NewsItem>((item, scope) =>
        {
            var clickableGrid = BuildBannerItem(scope);
            // BuildBannerItem puts its image in the default row 0, so adding two Auto rows leaves
            // the artwork on top and the overlay in row 1 beneath it.
            clickableGrid.RowDefinitions = new RowDefinitions("Auto,Auto");

            var overlay = new Border { Padding = new Thickness(TileMarginTotal) };
            Grid.SetRow(overlay, 1);
            overlay.Classes.Add("carousel-overlay");
            clickableGrid.Children.Add(overlay);

            var overlayPanel = new StackPanel { Spacing = 6 };
            overlay.Child = overlayPanel;

            var title = new TextBlock();
            title.Bind(EmojiText.SourceProperty, new Binding("Title"));
            title.Classes.Add("carousel-title");
            overlayPanel.Children.Add(title);

            var date = new TextBlock();
            // The converter comes from this view's Resources, which InitializeComponent fills
            // before either carousel is created, so the lookup happens only when a slide is built.
            date.Bind(TextBlock.TextProperty, new Binding("Date") { Converter = (IValueConverter)Resources["DateFormatConverter"]! });
            date.Classes.Add("carousel-date");
            overlayPanel.Children.Add(date);

            var subtitle = new TextBlock();
            subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            subtitle.Classes.Add("carousel-subtitle");
            subtitle.Bind(Visual.IsVisibleProperty, new Binding("IsDescVisible"));
            overlayPanel.Children.Add(subtitle);

            var readMore = new Button
            {
                Cursor = new Cursor(StandardCursorType.Hand),
                Margin = new Thickness(0, 10, 0, 0)
            };
            readMore.Classes.Add("read-more");
            readMore.Classes.Add("compact-read-more");
            // The template's DataContext is the NewsItem, so the label and command are taken from
            // the enclosing UserControl's view model, while the parameter is the item's own Link.
            readMore.Bind(ContentControl.ContentProperty, new Binding("DataContext.ReadMoreButton")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            readMore.Bind(Button.CommandProperty, new Binding("DataContext.OpenLinkCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            readMore.Bind(Button.CommandParameterProperty, new Binding("Link"));
            overlayPanel.Children.Add(readMore);

            return clickableGrid;
        });
    }

    /// <summary>
    /// One banner: the post's artwork at the carousel's width and 16:9 height, clickable through
    /// Grid_PointerReleased with the post's link in Tag.
    /// </summary>
    private Grid BuildBannerItem(INameScope scope)
    {
        // Several banners may be built, but each registers ClickableGrid in the scope its template
        // passed in, so the names do not clash; a null scope simply skips registration.
        var clickableGrid = new Grid
        {
            Name = "ClickableGrid",
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ClipToBounds = true,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        scope?.Register("ClickableGrid", clickableGrid);
        // Tag carries the post's link so that the pointer-release handler can read it from the
        // sender.
        clickableGrid.Bind(Control.TagProperty, new Binding("Link"));
        clickableGrid.PointerReleased += Grid_PointerReleased;

        var image = new CrispImage
        {
            Stretch = Stretch.UniformToFill,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        image.Bind(CrispImage.OriginalSourceProperty, new Binding("DisplayImage"));
        // Width follows the carousel's own width, so with UniformToFill each slide's artwork fills
        // the full slide width and is cropped rather than letterboxed.
        image.Bind(WidthProperty, new Binding("Bounds.Width")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Carousel) }
        });
        // Height comes from the same carousel width through BannerAspectRatioConverter with
        // parameter .5625, which is 9/16.
        image.Bind(HeightProperty, new Binding("Bounds.Width")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Carousel) },
            Converter = (IValueConverter)Resources["BannerAspectRatioConverter"]!,
            ConverterParameter = ".5625"
        });

        clickableGrid.Children.Add(image);
        return clickableGrid;
    }

    /// <summary>
    /// The wide and narrow dot rows each get a new horizontal StackPanel per use, since a panel
    /// template must not share one panel instance.
    /// </summary>
    private ITemplate<Panel> CreateDotsPanelTemplate()
    {
        return new FuncTemplate<Panel>(() => new StackPanel { Orientation = Orientation.Horizontal });
    }

    private ITemplate<Panel> CreateNarrowDotsPanelTemplate()
    {
        return new FuncTemplate<Panel>(() => new StackPanel { Orientation = Orientation.Horizontal });
    }

    /// <summary>
    /// Each dot is an empty 16 by 16 panel that draws nothing itself, so its look must come from
    /// styles on the carousel-dots list items.
    /// </summary>
    private IDataTemplate CreateDotTemplate()
    {
        return new FuncDataTemplate<NewsViewModel.NewsItem>((item, scope) => new Panel { Width = 16d, Height = 16d });
    }

    private IDataTemplate CreateNarrowDotTemplate()
    {
        return new FuncDataTemplate<NewsViewModel.NewsItem>((item, scope) => new Panel { Width = 16d, Height = 16d });
    }

    private ITemplate<Panel> CreateNewsPanelTemplate()
    {
        // Columns follows the view model's ColumnCount through the ancestor UserControl, because
        // the panel's own DataContext is not guaranteed to be the view model.
        return new FuncTemplate<Panel>(() =>
        {
            var grid = new UniformGrid
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0)
            };
            grid.Bind(UniformGrid.ColumnsProperty, new Binding("DataContext.ColumnCount")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            return grid;
        });
    }

    private IDataTemplate CreateNewsItemTemplate()
    {
        // The template's name scope is per card, so CardContent, CardTitle and CardSubtitle
        // resolve to this card's elements only. The weak reference lets the bindings reach that
        // scope without holding it alive.
        return new FuncDataTemplate<NewsViewModel.NewsItem>((item, nameScope) =>
        {
            var nameScopeReference = new WeakReference<INameScope>(nameScope);

            var root = new Border();
            // Card width comes from the view model's ItemWidth, and the margin adds 10 on each
            // side, so each cell is ItemWidth plus 20 wide.
            root.Bind(Layoutable.WidthProperty, new Binding("DataContext.ItemWidth")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            root.Margin = new Thickness(10.0, 10.0, 10.0, 10.0);

            var button = new Button();
            root.Child = button;
            button.Classes.Add("news-item");
            // The handler is added for both Direct and Bubble routing. Tag on the button holds the
            // post's link for OpenLink to read.
            button.AddHandler(Button.ClickEvent, OpenLink, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            button.Bind(Control.TagProperty, new Binding("Link"));
            button.HorizontalAlignment = HorizontalAlignment.Stretch;

            var card = new Border();
            button.Content = card;
            card.Classes.Add("post-card");

            var cardGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
            card.Child = cardGrid;

            var imageContainer = new Border();
            cardGrid.Children.Add(imageContainer);
            Grid.SetRow(imageContainer, 0);
            imageContainer.Classes.Add("post-image-container");

            var imageGrid = new Grid();
            imageContainer.Child = imageGrid;

            var image = new CrispImage();
            imageGrid.Children.Add(image);
            RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
            image.Bind(CrispImage.OriginalSourceProperty, new Binding("DisplayImage"));
            // The nearest visual Border ancestor is imageContainer, because imageGrid is a Grid,
            // so the image takes the container's width.
            image.Bind(Layoutable.WidthProperty, new Binding("Bounds.Width")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Border), Tree = TreeType.Visual }
            });
            // The image's height is derived from that same width through AspectRatioConverter with
            // parameter .5625, which is 9/16.
            image.Bind(Layoutable.HeightProperty, new Binding("Bounds.Width")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Border), Tree = TreeType.Visual },
                Converter = Converters.AspectRatioConverter.Instance,
                ConverterParameter = ".5625"
            });

            var gradient = new Border();
            imageGrid.Children.Add(gradient);
            gradient.Classes.Add("post-image-gradient");

            var content = new StackPanel { Name = "CardContent" };
            cardGrid.Children.Add(content);
            Grid.SetRow(content, 1);
            content.Classes.Add("post-card-content");
            nameScope.Register("CardContent", content);

            // Turns the measured heights of title and subtitle into a line count stored in this
            // panel's Tag.
            var bodyLines = new MultiBinding
            {
                Converter = Application.Current?.FindResource("CardBodyLines") as IMultiValueConverter
            };
            // Both heights are read by name within this card's scope, so the computed line count
            // depends only on this card's title and subtitle.
            bodyLines.Bindings.Add(new Binding("Bounds.Height") { ElementName = "CardTitle", NameScope = nameScopeReference });
            bodyLines.Bindings.Add(new Binding("Bounds.Height") { ElementName = "CardSubtitle", NameScope = nameScopeReference });
            content.Bind(Control.TagProperty, bodyLines);

            var title = new TextBlock { Name = "CardTitle" };
            content.Children.Add(title);
            nameScope.Register("CardTitle", title);
            title.Bind(EmojiText.SourceProperty, new Binding("Title"));
            title.Classes.Add("news-title");

            var date = new TextBlock();
            content.Children.Add(date);
            date.Bind(TextBlock.TextProperty, new Binding("Date") { Converter = (IValueConverter)Resources["DateFormatConverter"]! });
            date.Classes.Add("news-date");

            var subtitle = new TextBlock { Name = "CardSubtitle" };
            content.Children.Add(subtitle);
            nameScope.Register("CardSubtitle", subtitle);
            subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            subtitle.Classes.Add("news-subtitle");
            subtitle.Bind(Visual.IsVisibleProperty, new Binding("IsDescVisible"));

            var patchInfo = new TextBlock();
            content.Children.Add(patchInfo);
            patchInfo.Classes.Add("news-patch-info");
            // The patch info's line limit is read from CardContent.Tag, which is filled by the
            // CardBodyLines converter. The patch text is not an input to that converter, so its
            // own size cannot feed back into the count.
            patchInfo.Bind(TextBlock.MaxLinesProperty, new Binding("Tag") { ElementName = "CardContent", NameScope = nameScopeReference });

            var caption = new MultiBinding
            {
                Converter = Application.Current?.FindResource("CardCaptionFit") as IMultiValueConverter
            };
            // The caption converter receives the raw patch text, the content width and the line
            // budget in that order, and its result becomes the displayed text.
            caption.Bindings.Add(new Binding("PatchInfoCardText"));
            caption.Bindings.Add(new Binding("Bounds.Width") { ElementName = "CardContent", NameScope = nameScopeReference });
            caption.Bindings.Add(new Binding("Tag") { ElementName = "CardContent", NameScope = nameScopeReference });
            patchInfo.Bind(TextBlock.TextProperty, caption);

            return root;
        });
    }
}
