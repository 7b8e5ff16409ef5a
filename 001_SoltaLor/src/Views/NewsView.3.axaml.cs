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
    /// Fields are assigned in InitializeComponent and registered in one NameScope, so ElementName
    /// bindings such as "ImageSlider" and "PatchInfoHost" resolve only after nameScope.Complete()
    /// runs at the end.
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
    /// Builds the view in code; the scroll viewer, content states and scroll-to-top button share
    /// rootGrid cells, later children drawing above earlier ones.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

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
        ambientImage.Bind(Image.SourceProperty, new Binding("SelectedItem.AmbientImage") { ElementName = "ImageSlider" });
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
        SideInfoPanel.Bind(Layoutable.HeightProperty, new Binding("Bounds.Height") { ElementName = "ImageSlider" });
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
        CarouselTitleText.Bind(EmojiText.SourceProperty, new Binding("SelectedItem.Title") { ElementName = "ImageSlider" });
        CarouselTitleText.Classes.Add("carousel-title-side");
        sideInfoGrid.Children.Add(CarouselTitleText);

        var dateText = new TextBlock();
        Grid.SetRow(dateText, 1);
        dateText.Bind(TextBlock.TextProperty, new Binding("SelectedItem.Date")
        {
            ElementName = "ImageSlider",
            Converter = dateFormatConverter
        });
        dateText.Classes.Add("carousel-date-side");
        sideInfoGrid.Children.Add(dateText);

        var subtitleText = new TextBlock();
        Grid.SetRow(subtitleText, 2);
        subtitleText.Bind(TextBlock.TextProperty, new Binding("SelectedItem.Subtitle") { ElementName = "ImageSlider" });
        subtitleText.Classes.Add("carousel-subtitle-side");
        subtitleText.Bind(Visual.IsVisibleProperty, new Binding("SelectedItem.IsDescVisible") { ElementName = "ImageSlider" });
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
            Converter = Converters.TextLineBudgetConverter.Instance,
            ConverterParameter = "22"
        });
        var patchInfoBinding = new MultiBinding
        {
            Converter = Application.Current?.FindResource("FeaturedCaptionFit") as IMultiValueConverter
        };
        patchInfoBinding.Bindings.Add(new Binding { ElementName = "ImageSlider", Path = "SelectedItem.PatchInfoPreview" });
        patchInfoBinding.Bindings.Add(new Binding { ElementName = "PatchInfoHost", Path = "Bounds.Width" });
        patchInfoBinding.Bindings.Add(new Binding { ElementName = "PatchInfoHost", Path = "Bounds.Height" });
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
        readMoreButton.Bind(Button.CommandParameterProperty, new Binding("SelectedItem.Link") { ElementName = "ImageSlider" });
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
        scrollToTopButton.Bind(ScrollToTopButton.TargetScrollViewerProperty, new Binding { ElementName = "MainScrollViewer" });
        rootGrid.Children.Add(scrollToTopButton);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}
