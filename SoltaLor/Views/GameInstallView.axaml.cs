/*
 * Runs the install screen's code-behind: it opens a folder picker for the install path, switches
 * between a wide showcase card and a slim banner as the viewport width changes, and rotates
 * artwork and tips. Artwork changes on a 14-second timer or when the user steps tips manually.
 * Each change loads a bitmap into whichever of two layers (primary or secondary) is hidden, then
 * swaps their opacities. The timer runs only while the view is in the visual tree, the launcher
 * window is shown, and the view model allows rotation. Attach and detach handlers start or stop
 * the timer and add or remove event subscriptions as the view enters and leaves the tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Metadata;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Platform;
using Avalonia.Threading;
using SoltaLor.Services;
using SoltaLor.ViewModels;
using Avalonia.Interactivity;
using System;
using Avalonia.Controls.ApplicationLifetimes;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace SoltaLor.Views;

public partial class GameInstallView : UserControl
{
    /// <summary>
    /// Viewport width, in device-independent units, at or above which the showcase card replaces
    /// the banner. For example, 900 shows the card and 800 shows the banner.
    /// </summary>
    private const double ShowcaseCardVisibilityThreshold = 850;
    /// <summary>
    /// Every entry is loaded by index, and each carries the vertical alignment used when its image
    /// fills the banner brush.
    /// </summary>
    private static readonly InstallArtAsset[] InstallArtAssets =
    [
        new("avares://SoltaLor/Assets/InstallArt/install-art-01.png", AlignmentY.Bottom),
        new("avares://SoltaLor/Assets/InstallArt/install-art-02.png", AlignmentY.Center),
        new("avares://SoltaLor/Assets/InstallArt/install-art-03.png", AlignmentY.Center),
        new("avares://SoltaLor/Assets/InstallArt/install-art-04.png", AlignmentY.Bottom),
        new("avares://SoltaLor/Assets/InstallArt/install-art-05.png", AlignmentY.Center),
        new("avares://SoltaLor/Assets/InstallArt/install-art-06.png", AlignmentY.Center),
        new("avares://SoltaLor/Assets/InstallArt/install-art-07.png", AlignmentY.Bottom),
        new("avares://SoltaLor/Assets/InstallArt/install-art-08.png", AlignmentY.Center),
        new("avares://SoltaLor/Assets/InstallArt/install-art-09.png", AlignmentY.Bottom),
        new("avares://SoltaLor/Assets/InstallArt/install-art-10.png", AlignmentY.Center),
        new("avares://SoltaLor/Assets/InstallArt/install-art-11.png", AlignmentY.Bottom),
        new("avares://SoltaLor/Assets/InstallArt/install-art-12.png", AlignmentY.Bottom),
        new("avares://SoltaLor/Assets/InstallArt/install-art-13.png", AlignmentY.Center),
        new("avares://SoltaLor/Assets/InstallArt/install-art-14.png", AlignmentY.Bottom),
        new("avares://SoltaLor/Assets/InstallArt/install-art-15.png", AlignmentY.Top),
        new("avares://SoltaLor/Assets/InstallArt/install-art-16.png", AlignmentY.Center)
    ];
    private readonly Random _installArtRandom = new();
    private readonly DispatcherTimer _installArtTimer;
    /// <summary>
    /// The view model whose PropertyChanged this view listens to; it is kept so the handler can be
    /// removed before switching to another model or to null.
    /// </summary>
    private GameInstallViewModel? _subscribedViewModel;
    private bool _isAttachedToVisualTree;
    /// <summary>
    /// Set while a deferred layout refresh is waiting on the dispatcher, so bursts of size events
    /// post only one refresh.
    /// </summary>
    private bool _responsiveLayoutRefreshQueued;
    /// <summary>
    /// Starts at -1, which matches no index, so the first random pick in ShowNextInstallArt is
    /// accepted as soon as it is drawn.
    /// </summary>
    private int _currentInstallArtIndex = -1;
    /// <summary>
    /// Each layer owns its bitmap; a bitmap is disposed only when that same layer is given a new
    /// one.
    /// </summary>
    private Bitmap? _primaryLayerBitmap;
    private Bitmap? _secondaryLayerBitmap;
    /// <summary>
    /// Tells which layer is showing now; the next change goes to the other layer.
    /// </summary>
    private bool _isPrimaryImageActive = true;

    public GameInstallView()
    {
        InitializeComponent();
        // The dot indicator's panel and item template come from resources named in the markup, so
        // they are assigned after InitializeComponent.
        InstallTipIndicators.ItemsPanel = InstallTipDotsPanelTemplate;
        InstallTipIndicators.ItemTemplate = InstallTipDotTemplate;

        InstallScrollViewer.SizeChanged += OnInstallScrollViewerSizeChanged;
        InstallScrollViewer.ScrollChanged += OnInstallScrollViewerScrollChanged;
        AttachedToVisualTree += OnAttachedToVisualTree;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
        // A DataContext change while detached only records the model; AttachViewModel subscribes
        // only once the view is attached.
        DataContextChanged += (_, _) => AttachViewModel(DataContext as GameInstallViewModel);

        // Created stopped; UpdateInstallArtTimer alone decides when it runs.
        _installArtTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(14)
        };
        // A timer tick changes the artwork and also advances the tip, because advanceTip defaults
        // to true.
        _installArtTimer.Tick += (_, _) => ShowNextInstallArt();
    }

    public GameInstallView(GameInstallViewModel viewModel) : this()
    {
        // Assigning DataContext raises DataContextChanged, which passes the model to
        // AttachViewModel.
        DataContext = viewModel;
    }

    private void PreviousTipButton_Click(object? sender, RoutedEventArgs e)
    {
        StepTipManually(forward: false);
    }

    private void NextTipButton_Click(object? sender, RoutedEventArgs e)
    {
        StepTipManually(forward: true);
    }

    private void StepTipManually(bool forward)
    {
        // The artwork changes without the automatic tip advance, so the step below moves the tip
        // once in the chosen direction.
        ShowNextInstallArt(advanceTip: false);

        if (DataContext is GameInstallViewModel viewModel)
        {
            if (forward)
            {
                viewModel.AdvanceTip();
            }
            else
            {
                viewModel.ShowPreviousTip();
            }
        }

        // Stop and Start reset the countdown, so the next automatic change waits a full 14 seconds
        // after a manual step.
        if (_installArtTimer.IsEnabled)
        {
            _installArtTimer.Stop();
            _installArtTimer.Start();
        }
    }

    private async void BrowseButton_Click(object? sender, RoutedEventArgs e)
    {
        // ConfigureAwait(true) keeps the continuation on the UI context, which the view-model
        // calls need.
        await ChooseInstallFolderAsync().ConfigureAwait(true);
    }

    private async Task ChooseInstallFolderAsync()
    {
        // Without a view model, or when the root is not a Window (the source of the storage
        // provider), the click does nothing.
        if (DataContext is not GameInstallViewModel viewModel ||
            VisualRoot is not Window window)
        {
            return;
        }

        try
        {
            IStorageFolder? suggestedStart = null;
            // The start folder is only a hint: a blank path or an unresolved folder leaves
            // SuggestedStartLocation null.
            var suggestedStartPath = viewModel.GetBrowseStartPath();
            if (!string.IsNullOrWhiteSpace(suggestedStartPath))
            {
                suggestedStart = await window.StorageProvider.TryGetFolderFromPathAsync(suggestedStartPath).ConfigureAwait(true);
            }

            var options = new FolderPickerOpenOptions
            {
                Title = SoltaLor.Assets.Resources.Resources.ResourceManager.GetString("GameInstallBrowseTitle", SoltaLor.Assets.Resources.Resources.Culture) ?? "Select installation folder",
                AllowMultiple = false,
                SuggestedStartLocation = suggestedStart
            };

            var result = await window.StorageProvider.OpenFolderPickerAsync(options).ConfigureAwait(true);
            // An empty result means the user cancelled, so the target path stays unchanged.
            if (result.Count > 0)
            {
                var selectedPath = result[0].TryGetLocalPath();
                // The folder may have no local file-system path; that case goes to the same
                // failure handler as thrown exceptions, wrapped in an InvalidOperationException
                // that names the folder.
                if (string.IsNullOrWhiteSpace(selectedPath))
                {
                    await viewModel.HandleInstallFolderSelectionFailureAsync(
                        new InvalidOperationException($"The selected storage folder '{result[0].Name}' did not expose a local file-system path.")).ConfigureAwait(true);
                    return;
                }

                viewModel.SetManualTargetPath(selectedPath);
            }
        }
        catch (Exception ex)
        {
            await viewModel.HandleInstallFolderSelectionFailureAsync(ex).ConfigureAwait(true);
        }
    }

    private void OnInstallScrollViewerSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        QueueResponsiveLayoutRefresh();
    }

    private void OnInstallScrollViewerScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Description: Refreshes the responsive layout when the ScrollViewer's Viewport changes.
        //
        // Parameters:
        // - sender (object?): The control dispatching the event.
        // - e (ScrollChangedEventArgs): Event data containing the new offset and viewport delta metrics.
        //
        // Returns: void
        // Throws: None
        if (e.ViewportDelta != default)
        {
            RefreshResponsiveLayoutFromViewport();
        }
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        _isAttachedToVisualTree = true;
        // Subscribes to a static event when attached and unsubscribes when detached, so the event
        // never keeps a detached view alive.
        LauncherWindowPresence.Changed += OnLauncherWindowPresenceChanged;
        // _isAttachedToVisualTree is set before this call, so the model now gets subscribed.
        AttachViewModel(DataContext as GameInstallViewModel);
        ShowRandomInstallArt();
        // Applies the layout at once with whatever viewport is known, then queues a second pass to
        // catch the measured size.
        RefreshResponsiveLayoutFromViewport();
        QueueResponsiveLayoutRefresh();
        UpdateInstallArtTimer();
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        _isAttachedToVisualTree = false;
        LauncherWindowPresence.Changed -= OnLauncherWindowPresenceChanged;
        // Passing null removes the PropertyChanged handler, and the timer is then stopped on the
        // next line.
        AttachViewModel(null);
        _installArtTimer.Stop();
    }

    private void OnLauncherWindowPresenceChanged(bool isShown)
    {
        UpdateInstallArtTimer();
    }

    private void QueueResponsiveLayoutRefresh()
    {
        // Description: Coalesces overlapping size notifications under Dispatcher.UIThread.Post.
        //
        // Parameters:
        // - None
        //
        // Returns: void
        // Throws: None
        if (_responsiveLayoutRefreshQueued)
        {
            return;
        }

        _responsiveLayoutRefreshQueued = true;
        // The refresh runs later, at Loaded priority, instead of inside the size event. The flag
        // is cleared first so that size changes during the refresh can queue another pass.
        Dispatcher.UIThread.Post(() =>
        {
            _responsiveLayoutRefreshQueued = false;
            RefreshResponsiveLayoutFromViewport();
        }, DispatcherPriority.Loaded);
    }

    private void RefreshResponsiveLayoutFromViewport()
    {
        // Description: Resolves current ScrollViewer.Viewport metrics for layout calculations.
        //
        // Parameters:
        // - None
        //
        // Returns: void
        // Throws: None
        //
        // Notes:
        // - Guards against invalid dimensions during early layout pass invocations.
        if (!_isAttachedToVisualTree)
        {
            return;
        }

        var viewport = InstallScrollViewer.Viewport;
        // Early passes may report zero or non-finite sizes; applying them would hide the card or
        // force a MinHeight of zero.
        if (!IsUsableViewportDimension(viewport.Width) || !IsUsableViewportDimension(viewport.Height))
        {
            return;
        }

        ApplyResponsiveLayout(viewport.Width, viewport.Height);
    }

    private static bool IsUsableViewportDimension(double value)
    {
        // Rejects 0, negative values, NaN and both infinities; for example, a height of 0 during
        // the first layout pass skips the refresh.
        return value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);
    }

    private void AttachViewModel(GameInstallViewModel? viewModel)
    {
        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.PropertyChanged -= OnInstallViewModelPropertyChanged;
        }

        _subscribedViewModel = viewModel;

        // Outside the visual tree, the model is recorded but not listened to.
        if (_subscribedViewModel is not null && _isAttachedToVisualTree)
        {
            _subscribedViewModel.PropertyChanged += OnInstallViewModelPropertyChanged;
        }

        UpdateInstallArtTimer();
    }

    private void OnInstallViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(GameInstallViewModel.ShouldRotatePromotionalContent))
        {
            UpdateInstallArtTimer();
        }
    }

    private void UpdateInstallArtTimer()
    {
        if (_isAttachedToVisualTree &&
            LauncherWindowPresence.IsShown &&
            (_subscribedViewModel?.ShouldRotatePromotionalContent ?? true))
        {
            _installArtTimer.Start();
            return;
        }

        _installArtTimer.Stop();
    }

    private void ApplyResponsiveLayout(double availableWidth, double availableHeight)
    {
        // Description: Swaps between showcase card and slim banner bar based on ScrollViewer Viewport width.
        //
        // Parameters:
        // - availableWidth (double): The horizontal space currently available to the column content.
        // - availableHeight (double): The vertical space currently available to the column content.
        //
        // Returns: void
        // Throws: None
        var showShowcaseCard = availableWidth >= ShowcaseCardVisibilityThreshold;
        // Each control is looked up by name and may be absent, so every change below is guarded by
        // a null check.
        var showcaseCard = this.FindControl<Border>("InstallShowcaseCard");
        var showcaseBanner = this.FindControl<Border>("InstallShowcaseBanner");
        var layoutGrid = this.FindControl<Grid>("InstallLayoutGrid");
        var installScrollContent = this.FindControl<Grid>("InstallScrollContent");

        if (installScrollContent is not null && availableHeight > 0)
        {
            // Makes the scroll content at least as tall as the visible area, so short content
            // still fills the view.
            installScrollContent.MinHeight = availableHeight;
        }

        if (showcaseCard is not null)
        {
            showcaseCard.IsVisible = showShowcaseCard;
        }

        if (showcaseBanner is not null)
        {
            showcaseBanner.IsVisible = !showShowcaseCard;
        }

        // Column 1 holds the showcase card: 250 wide when the card shows, and collapsed to 0 when
        // the banner shows instead.
        if (layoutGrid?.ColumnDefinitions.Count > 1)
        {
            layoutGrid.ColumnDefinitions[1].Width = showShowcaseCard
                ? new GridLength(250)
                : new GridLength(0);
        }
    }

    private void ShowRandomInstallArt()
    {
        // With one asset or none the index is 0; SetInitialInstallArt then ignores 0 when there
        // are no assets.
        var index = InstallArtAssets.Length <= 1
            ? 0
            : _installArtRandom.Next(InstallArtAssets.Length);

        SetInitialInstallArt(index);
    }

    private void ShowNextInstallArt(bool advanceTip = true)
    {
        if (InstallArtAssets.Length == 0)
        {
            return;
        }

        var nextIndex = _currentInstallArtIndex;
        if (InstallArtAssets.Length == 1)
        {
            nextIndex = 0;
        }
        else
        {
            // Redraws until the result differs from the current index. With 16 assets, each draw
            // repeats the current index with probability 1/16.
            while (nextIndex == _currentInstallArtIndex)
            {
                nextIndex = _installArtRandom.Next(InstallArtAssets.Length);
            }
        }

        // With a single asset, nextIndex equals the current index, so this call changes nothing,
        // although the tip still advances below.
        CrossfadeToInstallArt(nextIndex);

        if (advanceTip && DataContext is GameInstallViewModel viewModel)
        {
            viewModel.AdvanceTip();
        }
    }

    private static Bitmap LoadInstallArt(int index)
    {
        // No bounds check here; both callers validate the index first. The using declaration
        // disposes the asset stream when the method returns.
        using var assetStream = AssetLoader.Open(new Uri(InstallArtAssets[index].Uri));
        return new Bitmap(assetStream);
    }

    private void ApplyArtToLayer(bool primaryLayer, Bitmap bitmap, AlignmentY bannerFocus)
    {
        // The large image and the banner border form one layer, so both get the same bitmap. The
        // banner brush fills its area and keeps the asset's vertical focus in view.
        var imageName = primaryLayer ? "InstallArtImagePrimary" : "InstallArtImageSecondary";
        var image = this.FindControl<Image>(imageName);
        if (image is not null)
        {
            image.Source = bitmap;
        }

        var bannerLayerName = primaryLayer ? "BannerArtLayerPrimary" : "BannerArtLayerSecondary";
        var bannerLayer = this.FindControl<Border>(bannerLayerName);
        if (bannerLayer is not null)
        {
            bannerLayer.Background = new ImageBrush(bitmap)
            {
                Stretch = Stretch.UniformToFill,
                AlignmentX = AlignmentX.Center,
                AlignmentY = bannerFocus
            };
        }
    }

    /// <summary>
    /// Applies the same opacity to the image and the banner border of one layer, keeping the two in
    /// step.
    /// </summary>
    private void SetLayerOpacity(bool primaryLayer, double opacity)
    {
        var imageName = primaryLayer ? "InstallArtImagePrimary" : "InstallArtImageSecondary";
        var image = this.FindControl<Image>(imageName);
        if (image is not null)
        {
            image.Opacity = opacity;
        }

        var bannerLayerName = primaryLayer ? "BannerArtLayerPrimary" : "BannerArtLayerSecondary";
        var bannerLayer = this.FindControl<Border>(bannerLayerName);
        if (bannerLayer is not null)
        {
            bannerLayer.Opacity = opacity;
        }
    }

    private void SetInitialInstallArt(int index)
    {
        if (index < 0 || index >= InstallArtAssets.Length)
        {
            return;
        }

        // Only the primary layer is loaded and marked active here; the secondary bitmap and both
        // opacities stay as they were.
        _primaryLayerBitmap?.Dispose();
        _primaryLayerBitmap = LoadInstallArt(index);

        ApplyArtToLayer(primaryLayer: true, _primaryLayerBitmap, InstallArtAssets[index].BannerFocus);

        _currentInstallArtIndex = index;
        _isPrimaryImageActive = true;
    }

    private void CrossfadeToInstallArt(int index)
    {
        // Out-of-range indices and the art already shown are ignored, so no bitmap is loaded for
        // them.
        if (index < 0 || index >= InstallArtAssets.Length || index == _currentInstallArtIndex)
        {
            return;
        }

        // The new art goes to the hidden layer. For example, if primary is active, the secondary
        // bitmap is replaced, then secondary gets opacity 1 and primary gets 0.
        var targetIsPrimary = !_isPrimaryImageActive;
        var loadedBitmap = LoadInstallArt(index);

        // Swap the bitmap only on the incoming layer.
        if (targetIsPrimary)
        {
            // The bitmap disposed here belongs to the layer that is currently hidden, not to the
            // layer on screen.
            _primaryLayerBitmap?.Dispose();
            _primaryLayerBitmap = loadedBitmap;
        }
        else
        {
            _secondaryLayerBitmap?.Dispose();
            _secondaryLayerBitmap = loadedBitmap;
        }

        // The incoming layer becomes visible; the outgoing layer is hidden.
        ApplyArtToLayer(primaryLayer: targetIsPrimary, loadedBitmap, InstallArtAssets[index].BannerFocus);
        SetLayerOpacity(primaryLayer: targetIsPrimary, opacity: 1d);
        SetLayerOpacity(primaryLayer: !targetIsPrimary, opacity: 0d);

        _isPrimaryImageActive = targetIsPrimary;
        _currentInstallArtIndex = index;
    }

    /// <summary>
    /// Pairs an asset URI with the vertical alignment that ApplyArtToLayer uses for the banner
    /// brush.
    /// </summary>
    private readonly record struct InstallArtAsset(string Uri, AlignmentY BannerFocus);
}
