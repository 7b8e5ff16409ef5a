/*
 * Builds the play button's visual tree in code as a control template, so every button that applies
 * it gets its own freshly built set of layers. The layers sit in one grid cell, back to front: a
 * decorative background, a download progress bar, a launch spinner and the caption with download
 * details. Most parts follow flags and text under the "PlayButton." path of the inherited data
 * context, so the template holds no state of its own. Four parts are registered by name so they
 * can be looked up through the template's name scope. CreateOpacityTransitions gives each fading
 * element its own 150 ms opacity animation.
 */
using System;
using SoltaLor.Services;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.Messaging;
using SoltaLor.ViewModels;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia;
using SoltaLor.Controls;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using LoadingIndicators.Avalonia;

namespace SoltaLor.Views;

public partial class MainView : Window, ILauncherDialogOwnerState
{
    /// <summary>
    /// Built once per process, but FuncControlTemplate calls BuildPlayButtonTemplate each time a
    /// control applies the template, so no controls are shared between buttons.
    /// </summary>
    internal static readonly FuncControlTemplate PlayButtonTemplate = new FuncControlTemplate(BuildPlayButtonTemplate);

    /// <summary>
    /// Returns the root border. Parts are named through nameScope rather than only through Name,
    /// because template lookups by name search that scope.
    /// </summary>
    private static Control BuildPlayButtonTemplate(TemplatedControl templatedParent, INameScope nameScope)
    {
        // FindResource walks up from the templated button through its ancestors and the
        // application resources. If the key is missing or is not a converter, this is null and the
        // two opacity bindings below run without a converter.
        var boolToOpacityConverter = templatedParent.FindResource("BoolToOpacityConverter") as IValueConverter;

        var border = new Border();
        // TemplateBinding carries the button's own Background and BorderBrush onto the border, so
        // styles set on the button reach the drawn surface.
        border.Bind(Border.BackgroundProperty, (IBinding)new TemplateBinding(TemplatedControl.BackgroundProperty));
        border.Bind(Border.BorderBrushProperty, (IBinding)new TemplateBinding(TemplatedControl.BorderBrushProperty));
        // Template priority lets styles or local values on these parts override the defaults set
        // here.
        border.SetValue(Border.BorderThicknessProperty, new Thickness(0), BindingPriority.Template);
        // CornerRadius takes top-left, top-right, bottom-right, bottom-left, so only the left-hand
        // corners are rounded by 8.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8, 0, 0, 8), BindingPriority.Template);
        // Keeps the layers below from drawing outside the border's bounds.
        border.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);

        // Every child of this grid shares one cell, so later children are drawn over earlier ones
        // in the order they are added.
        var rootGrid = new Grid();
        border.Child = rootGrid;

        // Decorative background shown while the button presents "play"
        var presentationGrid = new Grid();
        rootGrid.Children.Add(presentationGrid);
        // Shown only while IsPlayPresentation is true. Not hit-testable, so pointer input passes
        // through to the button.
        presentationGrid.Bind(Visual.IsVisibleProperty, new Binding("PlayButton.IsPlayPresentation"));
        presentationGrid.SetValue(InputElement.IsHitTestVisibleProperty, false, BindingPriority.Template);

        var texture = new DecorativeImage();
        presentationGrid.Children.Add(texture);
        RenderOptions.SetBitmapInterpolationMode(texture, BitmapInterpolationMode.HighQuality);
        // Loads a new bitmap from the application's embedded assets each time the template is
        // applied. AssetLoader.Open throws if the asset cannot be found.
        texture.SetValue(Image.SourceProperty, new Bitmap(AssetLoader.Open(new Uri("avares://SoltaLor/Assets/button-texture.png"))), BindingPriority.Template);
        texture.SetValue(Image.StretchProperty, Stretch.UniformToFill, BindingPriority.Template);
        // At 0.12 opacity with colour-burn blending, the texture only darkens the background
        // faintly.
        texture.SetValue(Visual.OpacityProperty, 0.12, BindingPriority.Template);
        texture.SetValue(Image.BlendModeProperty, BitmapBlendingMode.ColorBurn, BindingPriority.Template);

        // Added after the texture, so it is drawn over it at 0.7 opacity.
        var headerTexture = new GameHeaderTexture();
        presentationGrid.Children.Add(headerTexture);
        headerTexture.SetValue(Visual.OpacityProperty, 0.7, BindingPriority.Template);

        // Download progress
        var progressBar = new ProgressBar();
        rootGrid.Children.Add(progressBar);
        progressBar.Name = "MyProgressBar";
        // Registered under the same string as Name so lookups by "MyProgressBar" succeed.
        nameScope.Register("MyProgressBar", progressBar);
        progressBar.SetValue(TemplatedControl.CornerRadiusProperty, new CornerRadius(8, 0, 0, 8), BindingPriority.Template);
        // Adds the "launcherWindowShown" style class while IsLauncherWindowShown is true. This
        // path has no "PlayButton." prefix, so it is read from the root of the data context.
        progressBar.BindClass("launcherWindowShown", new Binding("IsLauncherWindowShown"), null);
        // With Maximum fixed at 100 and the default Minimum of 0, Progress works as a percentage:
        // 42.5 fills 42.5% of the width.
        progressBar.Bind(RangeBase.ValueProperty, new Binding("PlayButton.Progress"));
        progressBar.SetValue(RangeBase.MaximumProperty, 100.0, BindingPriority.Template);
        // Visible only while ShowDeterminateProgress is true. Otherwise the bar takes no space and
        // draws nothing.
        progressBar.Bind(Visual.IsVisibleProperty, new Binding("PlayButton.ShowDeterminateProgress"));
        progressBar.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch, BindingPriority.Template);
        progressBar.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
        // Alpha byte 0x00 makes the track fully transparent, so only the filled part, painted with
        // Foreground, shows over the background.
        progressBar.SetValue(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
        // A dynamic resource keeps the fill colour in step when the resource is replaced at
        // runtime, for example on a theme change.
        progressBar.Bind(TemplatedControl.ForegroundProperty, (IBinding)new DynamicResourceExtension("LauncherProgressBrush"));
        progressBar.SetValue(TemplatedControl.BorderThicknessProperty, new Thickness(0), BindingPriority.Template);

        // Spinner shown while the game is launching
        var launchIndicator = new LoadingIndicator();
        rootGrid.Children.Add(launchIndicator);
        launchIndicator.Name = "PlayButtonLaunchIndicator";
        nameScope.Register("PlayButtonLaunchIndicator", launchIndicator);
        // One flag drives three properties. IsActive runs or stops the animation, IsVisible
        // removes the spinner from layout, and Opacity goes through the converter and the
        // transition.
        launchIndicator.Bind(LoadingIndicator.IsActiveProperty, new Binding("PlayButton.ShowLaunchActivityIndicator"));
        launchIndicator.Bind(Visual.IsVisibleProperty, new Binding("PlayButton.ShowLaunchActivityIndicator"));
        launchIndicator.Bind(Visual.OpacityProperty, new Binding("PlayButton.ShowLaunchActivityIndicator") { Converter = boolToOpacityConverter });
        launchIndicator.SetValue(InputElement.IsHitTestVisibleProperty, false, BindingPriority.Template);
        launchIndicator.SetValue(LoadingIndicator.ModeProperty, LoadingIndicatorMode.Arc, BindingPriority.Template);
        launchIndicator.SetValue(Layoutable.WidthProperty, 56.0, BindingPriority.Template);
        launchIndicator.SetValue(Layoutable.HeightProperty, 56.0, BindingPriority.Template);
        launchIndicator.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
        launchIndicator.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        // Matches the spinner colour to the button's Foreground.
        launchIndicator.Bind(TemplatedControl.ForegroundProperty, (IBinding)new TemplateBinding(TemplatedControl.ForegroundProperty));
        launchIndicator.SetValue(LoadingIndicator.SpeedRatioProperty, 1.0, BindingPriority.Template);
        // Each element gets its own Transitions collection from a separate call.
        launchIndicator.SetValue(Animatable.TransitionsProperty, CreateOpacityTransitions(), BindingPriority.Template);

        // Caption and download information
        var contentGrid = new Grid();
        rootGrid.Children.Add(contentGrid);
        // The 10-unit margin insets the caption and download row on all sides.
        contentGrid.SetValue(Layoutable.MarginProperty, new Thickness(10), BindingPriority.Template);
        var contentStarRow = new RowDefinition();
        // The star row takes whatever height the auto row below leaves over, and the caption fills
        // it.
        contentStarRow.SetValue(RowDefinition.HeightProperty, new GridLength(1, GridUnitType.Star), BindingPriority.Template);
        contentGrid.RowDefinitions.Add(contentStarRow);
        var contentAutoRow = new RowDefinition();
        // The auto row sizes to the download details. When those are hidden it measures as zero.
        contentAutoRow.SetValue(RowDefinition.HeightProperty, new GridLength(0, GridUnitType.Auto), BindingPriority.Template);
        contentGrid.RowDefinitions.Add(contentAutoRow);

        var captionGrid = new Grid();
        contentGrid.Children.Add(captionGrid);
        captionGrid.SetValue(Grid.RowProperty, 0, BindingPriority.Template);
        captionGrid.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
        captionGrid.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch, BindingPriority.Template);
        // Puts 4 units between the activity spinner and the caption when both are present.
        captionGrid.SetValue(Grid.ColumnSpacingProperty, 4.0, BindingPriority.Template);
        var captionAutoColumn = new ColumnDefinition();
        captionAutoColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(0, GridUnitType.Auto), BindingPriority.Template);
        captionGrid.ColumnDefinitions.Add(captionAutoColumn);
        var captionStarColumn = new ColumnDefinition();
        captionStarColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star), BindingPriority.Template);
        captionGrid.ColumnDefinitions.Add(captionStarColumn);

        // Sits in the auto column. When ShowActivityIndicator is false it is invisible and
        // measures zero, so the caption gets the freed width.
        var activityIndicator = new LoadingIndicator();
        captionGrid.Children.Add(activityIndicator);
        activityIndicator.Name = "PlayButtonActivityIndicator";
        nameScope.Register("PlayButtonActivityIndicator", activityIndicator);
        activityIndicator.SetValue(Grid.ColumnProperty, 0, BindingPriority.Template);
        activityIndicator.Bind(LoadingIndicator.IsActiveProperty, new Binding("PlayButton.ShowActivityIndicator"));
        activityIndicator.Bind(Visual.IsVisibleProperty, new Binding("PlayButton.ShowActivityIndicator"));
        activityIndicator.SetValue(LoadingIndicator.ModeProperty, LoadingIndicatorMode.Arc, BindingPriority.Template);
        activityIndicator.SetValue(Layoutable.WidthProperty, 60.0, BindingPriority.Template);
        activityIndicator.SetValue(Layoutable.HeightProperty, 60.0, BindingPriority.Template);
        activityIndicator.Bind(TemplatedControl.ForegroundProperty, (IBinding)new DynamicResourceExtension("LauncherTextBrush"));
        activityIndicator.SetValue(LoadingIndicator.SpeedRatioProperty, 1.0, BindingPriority.Template);

        // Uniform with DownOnly shrinks the caption to fit but never enlarges it. For example, a
        // caption 300 wide in 150 of space scales to 0.5, while one 100 wide stays at full size.
        var captionViewbox = new Viewbox();
        captionGrid.Children.Add(captionViewbox);
        captionViewbox.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
        captionViewbox.SetValue(Viewbox.StretchProperty, Stretch.Uniform, BindingPriority.Template);
        captionViewbox.SetValue(Viewbox.StretchDirectionProperty, StretchDirection.DownOnly, BindingPriority.Template);
        captionViewbox.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
        captionViewbox.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch, BindingPriority.Template);

        var captionPanel = new StackPanel();
        captionViewbox.Child = captionPanel;
        captionPanel.SetValue(StackPanel.SpacingProperty, 0.0, BindingPriority.Template);

        var buttonText = new TextBlock();
        captionPanel.Children.Add(buttonText);
        buttonText.Name = "PlayButtonText";
        nameScope.Register("PlayButtonText", buttonText);
        buttonText.Bind(TextBlock.TextProperty, new Binding("PlayButton.ButtonText"));
        // "!" negates the flag, so the text fades out while the launch spinner fades in, and the
        // reverse. Both fades use the same 150 ms transition.
        buttonText.Bind(Visual.OpacityProperty, new Binding("!PlayButton.ShowLaunchActivityIndicator") { Converter = boolToOpacityConverter });
        // MaxWidth 230 with wrapping breaks long captions onto more lines before the Viewbox
        // scales the whole stack down.
        buttonText.SetValue(Layoutable.MaxWidthProperty, 230.0, BindingPriority.Template);
        buttonText.SetValue(TextBlock.PaddingProperty, new Thickness(0, 2, 0, 2), BindingPriority.Template);
        buttonText.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap, BindingPriority.Template);
        buttonText.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center, BindingPriority.Template);
        buttonText.SetValue(Animatable.TransitionsProperty, CreateOpacityTransitions(), BindingPriority.Template);

        var maintenanceCaption = new TextBlock();
        captionPanel.Children.Add(maintenanceCaption);
        maintenanceCaption.Name = "PlayButtonMaintenanceCaption";
        nameScope.Register("PlayButtonMaintenanceCaption", maintenanceCaption);
        maintenanceCaption.Bind(TextBlock.TextProperty, new Binding("PlayButton.MaintenanceOverrideCaption"));
        // Stacked under the main text and shown only while IsMaintenanceOverride is true.
        maintenanceCaption.Bind(Visual.IsVisibleProperty, new Binding("PlayButton.IsMaintenanceOverride"));
        maintenanceCaption.SetValue(TextBlock.FontSizeProperty, 13.0, BindingPriority.Template);
        maintenanceCaption.SetValue(TextBlock.FontWeightProperty, FontWeight.SemiBold, BindingPriority.Template);
        maintenanceCaption.SetValue(Visual.OpacityProperty, 0.85, BindingPriority.Template);
        maintenanceCaption.SetValue(Layoutable.MaxWidthProperty, 230.0, BindingPriority.Template);
        maintenanceCaption.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap, BindingPriority.Template);
        maintenanceCaption.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center, BindingPriority.Template);

        var downloadInfoGrid = new Grid();
        contentGrid.Children.Add(downloadInfoGrid);
        downloadInfoGrid.SetValue(Grid.RowProperty, 1, BindingPriority.Template);
        // When hidden, this grid, including its 10-unit top margin, measures as zero, so the auto
        // row collapses.
        downloadInfoGrid.Bind(Visual.IsVisibleProperty, new Binding("PlayButton.ShowDownloadInfo"));
        downloadInfoGrid.SetValue(Layoutable.MarginProperty, new Thickness(0, 10, 0, 0), BindingPriority.Template);
        var downloadAutoColumn = new ColumnDefinition();
        downloadAutoColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(0, GridUnitType.Auto), BindingPriority.Template);
        downloadInfoGrid.ColumnDefinitions.Add(downloadAutoColumn);
        var downloadStarColumn = new ColumnDefinition();
        downloadStarColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star), BindingPriority.Template);
        downloadInfoGrid.ColumnDefinitions.Add(downloadStarColumn);

        // Download speed is left-aligned in the auto column.
        var downloadSpeed = new TextBlock();
        downloadInfoGrid.Children.Add(downloadSpeed);
        downloadSpeed.SetValue(Grid.ColumnProperty, 0, BindingPriority.Template);
        downloadSpeed.Bind(TextBlock.TextProperty, new Binding("PlayButton.FormattedDownloadSpeed"));
        downloadSpeed.SetValue(TextBlock.FontSizeProperty, 12.0, BindingPriority.Template);
        downloadSpeed.Bind(TextBlock.ForegroundProperty, (IBinding)new DynamicResourceExtension("LauncherTextBrush"));
        downloadSpeed.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left, BindingPriority.Template);
        downloadSpeed.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

        // Downloaded and total sizes are right-aligned in the star column and read as downloaded,
        // " / ", total.
        var sizePanel = new StackPanel();
        downloadInfoGrid.Children.Add(sizePanel);
        sizePanel.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
        sizePanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        sizePanel.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right, BindingPriority.Template);
        sizePanel.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

        var bytesDownloaded = new TextBlock();
        sizePanel.Children.Add(bytesDownloaded);
        bytesDownloaded.Bind(TextBlock.TextProperty, new Binding("PlayButton.FormattedBytesDownloaded"));
        bytesDownloaded.SetValue(TextBlock.FontSizeProperty, 12.0, BindingPriority.Template);
        bytesDownloaded.Bind(TextBlock.ForegroundProperty, (IBinding)new DynamicResourceExtension("LauncherTextBrush"));

        var sizeSeparator = new TextBlock();
        sizePanel.Children.Add(sizeSeparator);
        sizeSeparator.SetValue(TextBlock.TextProperty, " / ", BindingPriority.Template);
        sizeSeparator.SetValue(TextBlock.FontSizeProperty, 12.0, BindingPriority.Template);
        sizeSeparator.Bind(TextBlock.ForegroundProperty, (IBinding)new DynamicResourceExtension("LauncherTextBrush"));

        var totalBytes = new TextBlock();
        sizePanel.Children.Add(totalBytes);
        totalBytes.Bind(TextBlock.TextProperty, new Binding("PlayButton.FormattedTotalBytes"));
        totalBytes.SetValue(TextBlock.FontSizeProperty, 12.0, BindingPriority.Template);
        totalBytes.Bind(TextBlock.ForegroundProperty, (IBinding)new DynamicResourceExtension("LauncherTextBrush"));

        // The border is the template's root and becomes the button's visual child.
        return border;
    }

    /// <summary>
    /// Returns a new collection holding one opacity DoubleTransition of 150 ms with cubic ease-out,
    /// so a fade from 0 to 1 moves quickly at first and slows near the end.
    /// </summary>
    private static Transitions CreateOpacityTransitions()
    {
        return new Transitions
        {
            new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(150),
                Easing = new CubicEaseOut()
            }
        };
    }
}
