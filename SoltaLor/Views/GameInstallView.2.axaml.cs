/*
 * Builds the whole install screen in code: a left card with the target folder, shortcut options, a
 * status panel that switches between idle and progress, and action buttons; a right card with
 * artwork and tip navigation; and a hidden banner below that shows the same tips in a horizontal
 * form. Nearly every displayed value is a binding resolved by property name against the inherited
 * DataContext. Named elements go into a NameScope that is attached and completed only after the
 * full tree exists, so name lookups work once construction finishes. The constructor builds the
 * layout first and then keeps one PropertyChanged subscription on whichever InstallViewModel is
 * the current DataContext.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using SoltaLor.Controls;
using SoltaLor.ViewModels;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Projektanker.Icons.Avalonia;
using System;
using System.Runtime.InteropServices;

namespace SoltaLor.Views;

public partial class GameInstallView : UserControl
{
    /// <summary>
    /// Holds the view model the control is currently subscribed to, so the DataContext handler can
    /// detach from it before attaching to a new one. It is null whenever the DataContext is not an
    /// InstallViewModel.
    /// </summary>
    private InstallViewModel viewModel;

    /// <summary>
    /// Builds the tree before hooking DataContextChanged. Any DataContext assigned later, including
    /// the first one, goes through the handler, and that handler is what attaches
    /// ViewModel_PropertyChanged.
    /// </summary>
    public GameInstallView()
    {
        InitializeLayout();
        DataContextChanged += InstallView_DataContextChanged;
    }

    /// <summary>
    /// Moves the PropertyChanged subscription from the old view model to the new one. Because it
    /// detaches first, assigning the same instance twice still leaves a single subscription.
    /// Switching to a context of another type, or to null, leaves nothing attached, so the old
    /// instance sends no more notifications here.
    /// </summary>
    private void InstallView_DataContextChanged(object? sender, EventArgs e)
    {
        if (viewModel is not null)
            viewModel.PropertyChanged -= ViewModel_PropertyChanged;

        // The as-cast gives null for any other DataContext type instead of throwing, so an
        // unrelated or missing context just means no subscription.
        viewModel = DataContext as InstallViewModel;

        // The handler subscribes only after the field is updated, so the stored instance is always
        // the one the next context change will detach from.
        if (viewModel is not null)
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
    }

    /// <summary>
    /// Creates every element, wires the three click handlers, assigns Content and finally publishes
    /// the name scope. Elements passed through Named can be found later by their Name. Unnamed
    /// elements can be reached only by walking the tree.
    /// </summary>
    private void InitializeLayout()
    {
        // Collects names while the tree is built. It is attached to this control only at the end
        // of the method, so none of these names resolve until construction has finished.
        var nameScope = new NameScope();

        // Registers an element under its Name and returns the same element, so registration can
        // sit inline inside object initializers. The initializer runs before the call, so Name
        // must be set inside it; the null-forgiving Name! means an element without a Name would
        // reach Register with null. Since arguments are evaluated first, nested named children are
        // registered before their parents. Each name must be unique within this scope.
        T Named<T>(T element) where T : StyledElement
        {
            nameScope.Register(element.Name!, element);
            return element;
        }

        // Class names assigned in this method only take effect through style selectors, such as
        // those brought in by this include. The first Uri is the base for resolving Source, which
        // is already absolute here.
        Styles.Add(new StyleInclude(new Uri("avares://SoltaLor/Views/GameInstallView.axaml"))
        {
            Source = new Uri("avares://SoltaLor/Styles/GameInstallStyles.axaml")
        });

        // Sits in the second row, Auto column of the path grid, next to whichever path display is
        // visible. Its visibility follows CanChangeTargetPath. The same ChooseAnotherFolderText
        // binding feeds both the tooltip and the automation name, so this icon-only button still
        // has a spoken label.
        var targetPathActionButton = Named(new Button
        {
            Name = "TargetPathActionButton",
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 1,
            Classes = { "install-path-action" },
            [!Visual.IsVisibleProperty] = new Binding("CanChangeTargetPath"),
            [!AutomationProperties.NameProperty] = new Binding("ChooseAnotherFolderText"),
            [!ToolTip.TipProperty] = new Binding("ChooseAnotherFolderText"),
            Content = new Icon { Value = "fa-solid fa-folder-open", FontSize = 16 }
        });
        // Handled through a click event rather than a command binding, so BrowseButton_Click runs
        // on every click and there is no CanExecute gating. While CanChangeTargetPath is false the
        // button is hidden and cannot be clicked.
        targetPathActionButton.Click += BrowseButton_Click;

        // An icon plus a wrapping file name, placed further down inside the metrics stack below
        // the size and speed tiles. MinHeight 16 keeps the row at least about one line tall, so a
        // short or empty name does not make the layout jump.
        var currentFileRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8,
            Margin = new Thickness(10, 0, 10, 0),
            MinHeight = 16,
            Classes = { "install-fade" },
            Children =
            {
                new Icon { Classes = { "install-stat-icon" }, Value = "fa-solid fa-file" },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 1,
                    Classes = { "install-metric" },
                    [!TextBlock.TextProperty] = new Binding("CurrentFile"),
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        };
        // The leading ! negates HasCurrentFile, so the hidden class is present exactly when there
        // is no current file. Visibility here is a style class, unlike the IsVisible bindings
        // elsewhere, so what hiding looks like is decided by the styles matching hidden and
        // install-fade.
        currentFileRow.BindClass("hidden", new Binding("!HasCurrentFile"), null);

        // Built from two runs joined by a literal space: a bold label from EtaLabelText and the
        // plain value from EtaValueText, so label and value wrap as one paragraph. The bare string
        // in the initializer is added to Inlines as a plain text run.
        var downloadEtaText = Named(new TextBlock
        {
            Name = "DownloadEtaText",
            Classes = { "install-metric", "install-fade" },
            MinHeight = 16,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextWrapping = TextWrapping.Wrap,
            Inlines =
            {
                new Run { [!Run.TextProperty] = new Binding("EtaLabelText"), FontWeight = FontWeight.Bold },
                " ",
                new Run { [!Run.TextProperty] = new Binding("EtaValueText") }
            }
        });
        // Same negated-class pattern: hidden is applied while HasEtaText is false.
        downloadEtaText.BindClass("hidden", new Binding("!HasEtaText"), null);

        // An italic note bound to EtaPausedNoteText. It sits directly under the ETA line in the
        // same stack, which has spacing 2.
        var downloadEtaStatusText = Named(new TextBlock
        {
            Name = "DownloadEtaStatusText",
            Classes = { "install-metric", "install-fade" },
            [!TextBlock.TextProperty] = new Binding("EtaPausedNoteText"),
            FontStyle = FontStyle.Italic,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextWrapping = TextWrapping.Wrap
        });
        // Hidden through the class while HasEtaStatusText is false. The ETA line and this note are
        // toggled independently, so both, either or neither may be shown.
        downloadEtaStatusText.BindClass("hidden", new Binding("!HasEtaStatusText"), null);

        // Two images stacked in one cell of the showcase grid. The primary starts fully opaque and
        // the secondary fully transparent, so only the primary is seen until their opacities
        // change. Neither gets a Source here. UniformToFill keeps the aspect ratio and crops
        // whatever overflows the cell.
        var installArtImagePrimary = Named(new Image
        {
            Name = "InstallArtImagePrimary",
            Classes = { "installArt" },
            Stretch = Stretch.UniformToFill,
            Opacity = 1
        });
        // High-quality interpolation smooths the resampling that UniformToFill applies when the
        // bitmap size differs from the card.
        RenderOptions.SetBitmapInterpolationMode(installArtImagePrimary, BitmapInterpolationMode.HighQuality);

        var installArtImageSecondary = Named(new Image
        {
            Name = "InstallArtImageSecondary",
            Classes = { "installArt" },
            Stretch = Stretch.UniformToFill,
            Opacity = 0
        });
        // Set on the secondary too, so both layers scale the same way whichever one is on top.
        RenderOptions.SetBitmapInterpolationMode(installArtImageSecondary, BitmapInterpolationMode.HighQuality);

        // Left column of the tip navigation grid, with the next button in the right column and the
        // indicators between them. Paging is driven by the PreviousTipButton_Click and
        // NextTipButton_Click handlers, not by commands.
        var previousTipButton = Named(new Button
        {
            Name = "PreviousTipButton",
            [Grid.ColumnProperty] = 0,
            Classes = { "install-tip-arrow" },
            Content = new Icon { Value = "fa-solid fa-chevron-left", FontSize = 12 }
        });
        previousTipButton.Click += PreviousTipButton_Click;

        var nextTipButton = Named(new Button
        {
            Name = "NextTipButton",
            [Grid.ColumnProperty] = 2,
            Classes = { "install-tip-arrow" },
            Content = new Icon { Value = "fa-solid fa-chevron-right", FontSize = 12 }
        });
        nextTipButton.Click += NextTipButton_Click;

        // Shows one visual per entry in TipIndicators, laid out in the panel returned by
        // CreateTipIndicatorsPanel. The item template ignores both of its arguments, so every
        // entry gets the same CreateTipIndicator visual; the item still becomes the DataContext of
        // its container. IsHitTestVisible false lets pointer input pass through, so the indicators
        // are display only.
        var tipIndicators = new ItemsControl
        {
            [Grid.ColumnProperty] = 1,
            [!ItemsControl.ItemsSourceProperty] = new Binding("TipIndicators"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            ItemsPanel = new FuncTemplate<Panel?>(CreateTipIndicatorsPanel),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateTipIndicator())
        };

        // Left column of the first layout row. MinHeight 508 sets a floor for that Auto row. The
        // showcase card shares the row and also stretches, so both cards come out the same height:
        // 508 or the taller content height. For example, if this card measures 560, the row and
        // both cards become 560. The shadow string layers two drop shadows (offset x, offset y,
        // blur, spread, color); the tighter one is darker, and all three cards use the same pair.
        var installCard = Named(new Border
        {
            Name = "InstallCard",
            [Grid.RowProperty] = 0,
            [Grid.ColumnProperty] = 0,
            Classes = { "install-card" },
            MinHeight = 508,
            BoxShadow = BoxShadows.Parse("0 4 8 0 #40000000, 0 10 28 0 #30000000"),
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                Children =
                {
                    new Border
                    {
                        // Row 0 of the card's Auto,* grid holds the title at its natural height.
                        // The named content grid below takes all remaining height.
                        [Grid.RowProperty] = 0,
                        Classes = { "install-inset-top" },
                        Child = new ContentControl
                        {
                            Classes = { "install-header" },
                            Content = new TextBlock
                            {
                                Classes = { "install-title" },
                                [!TextBlock.TextProperty] = new Binding("TitleText")
                            }
                        }
                    },
                    Named(new Grid
                    {
                        Name = "InstallCardContent",
                        [Grid.RowProperty] = 1,
                        RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
                        RowSpacing = 16,
                        Margin = new Thickness(24, 20, 24, 22),
                        Children =
                        {
                            new Grid
                            {
                                // Path section. Row 1 holds the editable TextBox and the locked
                                // Border in the same cell, each shown by its own flag
                                // (CanEditTargetPath, IsTargetPathReadOnly), so which one appears
                                // depends entirely on those two values. The TextBox writes back
                                // through a TwoWay TargetPath binding. The locked display is not
                                // focusable, forces left-to-right flow so the path reads in order,
                                // trims through SafePathSegmentTrimming, and offers the full path
                                // as wrapped tooltip and automation help text.
                                [Grid.RowProperty] = 0,
                                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                ColumnSpacing = 10,
                                RowDefinitions = new RowDefinitions("Auto,Auto"),
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The label spans both columns so the Auto button column
                                        // does not narrow it.
                                        [Grid.RowProperty] = 0,
                                        [Grid.ColumnSpanProperty] = 2,
                                        Classes = { "install-label" },
                                        [!TextBlock.TextProperty] = new Binding("TargetPathLabel")
                                    },
                                    Named(new TextBox
                                    {
                                        Name = "EditableTargetPathTextBox",
                                        [Grid.RowProperty] = 1,
                                        [Grid.ColumnProperty] = 0,
                                        [!TextBox.TextProperty] = new Binding("TargetPath") { Mode = BindingMode.TwoWay },
                                        [!Visual.IsVisibleProperty] = new Binding("CanEditTargetPath"),
                                        Watermark = "Chronicles of Arcadia"
                                    }),
                                    Named(new Border
                                    {
                                        Name = "LockedTargetPathBorder",
                                        [Grid.RowProperty] = 1,
                                        [Grid.ColumnProperty] = 0,
                                        Classes = { "install-locked-path" },
                                        [!Visual.IsVisibleProperty] = new Binding("IsTargetPathReadOnly"),
                                        Focusable = false,
                                        Cursor = new Cursor(StandardCursorType.Arrow),
                                        [!AutomationProperties.HelpTextProperty] = new Binding("TargetPath"),
                                        [ToolTip.TipProperty] = new TextBlock
                                        {
                                            [!TextBlock.TextProperty] = new Binding("TargetPath"),
                                            TextWrapping = TextWrapping.Wrap,
                                            FlowDirection = FlowDirection.LeftToRight,
                                            MaxWidth = 520
                                        },
                                        Child = Named(new TextBlock
                                        {
                                            Name = "LockedTargetPathText",
                                            [!TextBlock.TextProperty] = new Binding("TargetPath"),
                                            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LauncherTextSecondaryBrush"),
                                            FontSize = 14,
                                            VerticalAlignment = VerticalAlignment.Center,
                                            FlowDirection = FlowDirection.LeftToRight,
                                            TextTrimming = SafePathSegmentTrimming.Instance
                                        })
                                    }),
                                    targetPathActionButton
                                }
                            },
                            new StackPanel
                            {
                                [Grid.RowProperty] = 1,
                                Spacing = 8,
                                Children =
                                {
                                    new Grid
                                    {
                                        // Two equal columns give both shortcut checkboxes the same
                                        // width. Each writes back to the view model through a
                                        // TwoWay binding, and both share CanEditShortcutOptions,
                                        // so they lock and unlock together. Below them, the
                                        // log-path hint trims with an ellipsis and shows the full
                                        // text in a tooltip wrapped at 360.
                                        ColumnDefinitions = new ColumnDefinitions("*,*"),
                                        ColumnSpacing = 16,
                                        Children =
                                        {
                                            new CheckBox
                                            {
                                                [Grid.ColumnProperty] = 0,
                                                [!ContentControl.ContentProperty] = new Binding("DesktopShortcutLabel"),
                                                [!ToggleButton.IsCheckedProperty] = new Binding("CreateDesktopShortcut") { Mode = BindingMode.TwoWay },
                                                [!InputElement.IsEnabledProperty] = new Binding("CanEditShortcutOptions")
                                            },
                                            new CheckBox
                                            {
                                                [Grid.ColumnProperty] = 1,
                                                [!ContentControl.ContentProperty] = new Binding("StartMenuShortcutLabel"),
                                                [!ToggleButton.IsCheckedProperty] = new Binding("CreateStartMenuShortcut") { Mode = BindingMode.TwoWay },
                                                [!InputElement.IsEnabledProperty] = new Binding("CanEditShortcutOptions")
                                            }
                                        }
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "install-hint" },
                                        [!TextBlock.TextProperty] = new Binding("LocalLogPathHint"),
                                        [!Visual.IsVisibleProperty] = new Binding("IsLocalLogPathHintVisible"),
                                        TextTrimming = TextTrimming.CharacterEllipsis,
                                        [ToolTip.TipProperty] = new TextBlock
                                        {
                                            [!TextBlock.TextProperty] = new Binding("LocalLogPathHint"),
                                            TextWrapping = TextWrapping.Wrap,
                                            MaxWidth = 360
                                        }
                                    }
                                }
                            },
                            Named(new Border
                            {
                                Name = "InstallStatusPanel",
                                [Grid.RowProperty] = 2,
                                Classes = { "install-progress-panel" },
                                Padding = new Thickness(18, 16, 18, 16),
                                Child = new Grid
                                {
                                    Children =
                                    {
                                        Named(new StackPanel
                                        {
                                            Name = "InstallStatusIdleContent",
                                            [!Visual.IsVisibleProperty] = new Binding("!IsProgressSectionVisible"),
                                            HorizontalAlignment = HorizontalAlignment.Stretch,
                                            VerticalAlignment = VerticalAlignment.Center,
                                            Spacing = 12,
                                            Children =
                                            {
                                                new Icon
                                                {
                                                    // The idle stack and the progress grid share one
                                                    // cell of the status panel. Their IsVisible bindings
                                                    // are IsProgressSectionVisible and its negation, so
                                                    // exactly one of them shows for any boolean value.
                                                    // This icon, bound to IdleStateIcon, leads the idle
                                                    // stack.
                                                    Classes = { "install-idle-icon" },
                                                    [!Icon.ValueProperty] = new Binding("IdleStateIcon")
                                                },
                                                new Grid
                                                {
                                                    ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
                                                    ColumnSpacing = 14,
                                                    [!Visual.IsVisibleProperty] = new Binding("HasIdleStateHeadline"),
                                                    Children =
                                                    {
                                                        new Border
                                                        {
                                                            // The *,Auto,* columns centre the headline and give
                                                            // each rule line an equal share of the leftover
                                                            // width. For example, at 400 wide with a 200-wide
                                                            // headline, 400 − 200 − 2×14 spacing = 172, so each
                                                            // rule gets 86. MaxWidth 300 caps how much the
                                                            // headline can take.
                                                            [Grid.ColumnProperty] = 0,
                                                            Classes = { "install-rule", "install-rule-left" }
                                                        },
                                                        new TextBlock
                                                        {
                                                            [Grid.ColumnProperty] = 1,
                                                            Classes = { "install-idle-headline" },
                                                            [!TextBlock.TextProperty] = new Binding("IdleStateHeadline"),
                                                            MaxWidth = 300
                                                        },
                                                        new Border
                                                        {
                                                            [Grid.ColumnProperty] = 2,
                                                            Classes = { "install-rule", "install-rule-right" }
                                                        }
                                                    }
                                                },
                                                new TextBlock
                                                {
                                                    Classes = { "install-status" },
                                                    [!TextBlock.TextProperty] = new Binding("IdleStateMessage"),
                                                    TextAlignment = TextAlignment.Center,
                                                    HorizontalAlignment = HorizontalAlignment.Center,
                                                    MaxWidth = 400
                                                }
                                            }
                                        }),
                                        Named(new Grid
                                        {
                                            Name = "InstallProgressContent",
                                            [!Visual.IsVisibleProperty] = new Binding("IsProgressSectionVisible"),
                                            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,*,Auto"),
                                            Children =
                                            {
                                                new Grid
                                                {
                                                    // The progress grid's rows are headline, bar, star
                                                    // spacer, stats with error, star spacer and ETA. The
                                                    // two star rows split spare height equally, keeping
                                                    // the stats block centred between the bar and the
                                                    // ETA; with 60 spare pixels each spacer takes 30.
                                                    [Grid.RowProperty] = 0,
                                                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                                    ColumnSpacing = 12,
                                                    Children =
                                                    {
                                                        new TextBlock
                                                        {
                                                            // The headline fills the * column and the percentage
                                                            // takes its natural width on the right. The
                                                            // percentage, the bar, the stats and the ETA all
                                                            // hide when IsProgressMetricsVisible is false,
                                                            // leaving the headline alone. The bar runs from 0 to
                                                            // 100, so ProgressValue is read as a percentage:
                                                            // 42.5 fills 42.5% of the track, and RangeBase
                                                            // coerces values outside that range to the nearest
                                                            // end.
                                                            Classes = { "install-progress-status" },
                                                            [!TextBlock.TextProperty] = new Binding("ProgressHeadline"),
                                                            VerticalAlignment = VerticalAlignment.Center
                                                        },
                                                        new TextBlock
                                                        {
                                                            [Grid.ColumnProperty] = 1,
                                                            Classes = { "install-progress-percent" },
                                                            [!TextBlock.TextProperty] = new Binding("ProgressText"),
                                                            [!Visual.IsVisibleProperty] = new Binding("IsProgressMetricsVisible")
                                                        }
                                                    }
                                                },
                                                new ProgressBar
                                                {
                                                    [Grid.RowProperty] = 1,
                                                    [!Visual.IsVisibleProperty] = new Binding("IsProgressMetricsVisible"),
                                                    Minimum = 0,
                                                    Maximum = 100,
                                                    [!RangeBase.ValueProperty] = new Binding("ProgressValue"),
                                                    Margin = new Thickness(0, 12, 0, 0)
                                                },
                                                new StackPanel
                                                {
                                                    [Grid.RowProperty] = 3,
                                                    Spacing = 8,
                                                    Children =
                                                    {
                                                        new StackPanel
                                                        {
                                                            // The size and speed tiles and the current-file row
                                                            // hide together with IsProgressMetricsVisible. The
                                                            // error text is a sibling outside this stack and
                                                            // depends only on HasError, so an error can appear
                                                            // even while the metrics are hidden.
                                                            Spacing = 8,
                                                            [!Visual.IsVisibleProperty] = new Binding("IsProgressMetricsVisible"),
                                                            Children =
                                                            {
                                                                new Grid
                                                                {
                                                                    // Equal *,* columns give the size and speed tiles
                                                                    // the same width. For example, the 500 card minus
                                                                    // 24+24 of content margin and 18+18 of panel padding
                                                                    // leaves 416, ignoring anything the styles add;
                                                                    // minus 8 spacing, each tile gets 204.
                                                                    ColumnDefinitions = new ColumnDefinitions("*,*"),
                                                                    ColumnSpacing = 8,
                                                                    Children =
                                                                    {
                                                                        new Border
                                                                        {
                                                                            // Each tile puts its icon in the Auto column and its
                                                                            // value in the * column. The first tile shows
                                                                            // ProgressDetailsText, the second SpeedDisplayText.
                                                                            [Grid.ColumnProperty] = 0,
                                                                            Classes = { "install-stat" },
                                                                            Child = new Grid
                                                                            {
                                                                                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                                                                                ColumnSpacing = 8,
                                                                                Children =
                                                                                {
                                                                                    new Icon { Classes = { "install-stat-icon" }, Value = "fa-solid fa-hard-drive" },
                                                                                    new TextBlock
                                                                                    {
                                                                                        [Grid.ColumnProperty] = 1,
                                                                                        Classes = { "install-stat-value" },
                                                                                        [!TextBlock.TextProperty] = new Binding("ProgressDetailsText")
                                                                                    }
                                                                                }
                                                                            }
                                                                        },
                                                                        new Border
                                                                        {
                                                                            [Grid.ColumnProperty] = 1,
                                                                            Classes = { "install-stat" },
                                                                            Child = new Grid
                                                                            {
                                                                                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                                                                                ColumnSpacing = 8,
                                                                                Children =
                                                                                {
                                                                                    new Icon { Classes = { "install-stat-icon" }, Value = "fa-solid fa-gauge-high" },
                                                                                    new TextBlock
                                                                                    {
                                                                                        [Grid.ColumnProperty] = 1,
                                                                                        Classes = { "install-stat-value" },
                                                                                        [!TextBlock.TextProperty] = new Binding("SpeedDisplayText")
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                },
                                                                currentFileRow
                                                            }
                                                        },
                                                        new TextBlock
                                                        {
                                                            Classes = { "install-error" },
                                                            [!TextBlock.TextProperty] = new Binding("ErrorMessage"),
                                                            [!Visual.IsVisibleProperty] = new Binding("HasError")
                                                        }
                                                    }
                                                },
                                                new StackPanel
                                                {
                                                    [Grid.RowProperty] = 5,
                                                    Spacing = 2,
                                                    [!Visual.IsVisibleProperty] = new Binding("IsProgressMetricsVisible"),
                                                    Children =
                                                    {
                                                        downloadEtaText,
                                                        downloadEtaStatusText
                                                    }
                                                }
                                            }
                                        })
                                    }
                                }
                            }),
                            new Border
                            {
                                [Grid.RowProperty] = 3,
                                Classes = { "install-action-footer" },
                                VerticalAlignment = VerticalAlignment.Bottom,
                                Child = new StackPanel
                                {
                                    Spacing = 10,
                                    Children =
                                    {
                                        new Button
                                        {
                                            // Each of the four footer buttons has its own
                                            // visibility flag (ShowCancelInstallAction, CanRetry,
                                            // CanStartInstall, ShowReinstallAction), so this
                                            // layout does not stop several from showing at once;
                                            // they stack in this order. With commands bound, each
                                            // button is also enabled or disabled by its command's
                                            // CanExecute. The * status row above takes the spare
                                            // height, which keeps the footer at the bottom of the
                                            // card.
                                            [!ContentControl.ContentProperty] = new Binding("CancelButtonText"),
                                            [!Button.CommandProperty] = new Binding("CancelInstallCommand"),
                                            [!Visual.IsVisibleProperty] = new Binding("ShowCancelInstallAction"),
                                            Classes = { "install-action" }
                                        },
                                        new Button
                                        {
                                            [!ContentControl.ContentProperty] = new Binding("RetryButtonText"),
                                            [!Button.CommandProperty] = new Binding("RetryInstallCommand"),
                                            [!Visual.IsVisibleProperty] = new Binding("CanRetry"),
                                            Classes = { "install-action", "install-primary" }
                                        },
                                        new Button
                                        {
                                            [!ContentControl.ContentProperty] = new Binding("StartButtonText"),
                                            [!Button.CommandProperty] = new Binding("StartInstallCommand"),
                                            [!Visual.IsVisibleProperty] = new Binding("CanStartInstall"),
                                            Classes = { "install-action", "install-primary" }
                                        },
                                        new Button
                                        {
                                            [!ContentControl.ContentProperty] = new Binding("ReinstallButtonText"),
                                            [!Button.CommandProperty] = new Binding("ReinstallCommand"),
                                            [!Visual.IsVisibleProperty] = new Binding("ShowReinstallAction"),
                                            Classes = { "install-action" }
                                        }
                                    }
                                }
                            }
                        }
                    })
                }
            }
        });

        // Right column, 250 wide, of the first row. The inset's brush value has 0xFF as its top
        // byte, which is the alpha, so it is fully opaque and shows behind the art wherever no
        // image covers it. Children of the inner grid draw in order: the two art images, the
        // vignette and floor overlays, the caption, then the tip navigation on top.
        var installShowcaseCard = Named(new Border
        {
            Name = "InstallShowcaseCard",
            [Grid.RowProperty] = 0,
            [Grid.ColumnProperty] = 1,
            Classes = { "install-card" },
            BoxShadow = BoxShadows.Parse("0 4 8 0 #40000000, 0 10 28 0 #30000000"),
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = new Border
            {
                Classes = { "install-inset" },
                Background = new ImmutableSolidColorBrush(0xFF120D09u),
                Child = new Grid
                {
                    Children =
                    {
                        installArtImagePrimary,
                        installArtImageSecondary,
                        new Border { Classes = { "install-art-vignette" } },
                        new Border { Classes = { "install-art-floor" } },
                        new Border
                        {
                            Classes = { "install-art-caption" },
                            Child = new StackPanel
                            {
                                Spacing = 8,
                                Children =
                                {
                                    new Grid
                                    {
                                        // The icon and header text are centred as a pair, and
                                        // MaxWidth 180 keeps the header inside the 250 card. The
                                        // caption binds the same Tip properties as the banner, so
                                        // both show the same tip text from the shared DataContext.
                                        ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
                                        ColumnSpacing = 8,
                                        HorizontalAlignment = HorizontalAlignment.Center,
                                        Children =
                                        {
                                            new Icon
                                            {
                                                Classes = { "install-tip-icon" },
                                                [!Icon.ValueProperty] = new Binding("TipIconValue")
                                            },
                                            new TextBlock
                                            {
                                                [Grid.ColumnProperty] = 1,
                                                Classes = { "install-tip-header" },
                                                [!TextBlock.TextProperty] = new Binding("TipHeaderText"),
                                                MaxWidth = 180
                                            }
                                        }
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "install-art-caption-text" },
                                        [!TextBlock.TextProperty] = new Binding("TipMessage")
                                    },
                                    new Button
                                    {
                                        [!ContentControl.ContentProperty] = new Binding("TipActionText"),
                                        [!Button.CommandProperty] = new Binding("TipActionCommand"),
                                        [!Visual.IsVisibleProperty] = new Binding("HasTipAction"),
                                        Classes = { "install-tip-action" },
                                        HorizontalAlignment = HorizontalAlignment.Center,
                                        Margin = new Thickness(0, 2, 0, 0)
                                    }
                                }
                            }
                        },
                        Named(new Grid
                        {
                            Name = "InstallTipNavigation",
                            Classes = { "install-tip-nav" },
                            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                            Children =
                            {
                                previousTipButton,
                                tipIndicators,
                                nextTipButton
                            }
                        })
                    }
                }
            }
        });

        // Second layout row, under the install card. IsVisible is false and nothing binds it, so
        // it stays hidden unless it is changed through its registered name. It repeats the tip
        // content horizontally: a 150-wide art strip on the left and the text, header and action
        // button beside it.
        var installShowcaseBanner = Named(new Border
        {
            Name = "InstallShowcaseBanner",
            [Grid.RowProperty] = 1,
            [Grid.ColumnProperty] = 0,
            Classes = { "install-card" },
            Margin = new Thickness(0, 20, 0, 0),
            MinHeight = 148,
            BoxShadow = BoxShadows.Parse("0 4 8 0 #40000000, 0 10 28 0 #30000000"),
            IsVisible = false,
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("150,*"),
                Children =
                {
                    new Border
                    {
                        // The art strip draws only a right border (thickness 0,0,1,0) with the
                        // dynamic LauncherBorderSoftBrush, which follows resource changes at
                        // runtime. Its two layers are Borders rather than Images and start at
                        // opacity 1 and 0 like the showcase images. Nothing in this method gives
                        // them a background or a child.
                        [Grid.ColumnProperty] = 0,
                        Classes = { "install-inset-left" },
                        Background = new ImmutableSolidColorBrush(0xFF120D09u),
                        [!Border.BorderBrushProperty] = new DynamicResourceExtension("LauncherBorderSoftBrush"),
                        BorderThickness = new Thickness(0, 0, 1, 0),
                        Child = new Grid
                        {
                            Children =
                            {
                                Named(new Border
                                {
                                    Name = "BannerArtLayerPrimary",
                                    Classes = { "installArt" },
                                    Opacity = 1
                                }),
                                Named(new Border
                                {
                                    Name = "BannerArtLayerSecondary",
                                    Classes = { "installArt" },
                                    Opacity = 0
                                })
                            }
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Margin = new Thickness(14, 12, 18, 12),
                        Spacing = 7,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new Grid
                            {
                                // Unlike the showcase header, this one has no MaxWidth; its *
                                // column lets it use the remaining width of the text area.
                                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                                ColumnSpacing = 7,
                                Children =
                                {
                                    new Icon
                                    {
                                        Classes = { "install-tip-icon" },
                                        [!Icon.ValueProperty] = new Binding("TipIconValue")
                                    },
                                    new TextBlock
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        Classes = { "install-tip-header" },
                                        [!TextBlock.TextProperty] = new Binding("TipHeaderText")
                                    }
                                }
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("TipMessage"),
                                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LauncherTextSecondaryBrush"),
                                FontSize = 13,
                                TextWrapping = TextWrapping.Wrap
                            },
                            new Button
                            {
                                [!ContentControl.ContentProperty] = new Binding("TipActionText"),
                                [!Button.CommandProperty] = new Binding("TipActionCommand"),
                                [!Visual.IsVisibleProperty] = new Binding("HasTipAction"),
                                Classes = { "install-tip-action" },
                                HorizontalAlignment = HorizontalAlignment.Left
                            }
                        }
                    }
                }
            }
        });

        // Assigning Content attaches the whole tree. The background value has alpha 0x30, which is
        // 48 of 255 or about 19%, so it is only a faint tint. Vertical scrolling appears only when
        // needed. Horizontal scrolling is disabled, so the fixed 500 + 24 + 250 = 774 columns plus
        // 64 of margin, 838 in all, are clipped rather than scrolled when the viewport is
        // narrower.
        Content = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = new ImmutableSolidColorBrush(0x3018100Bu),
            Children =
            {
                Named(new ScrollViewer
                {
                    Name = "InstallScrollViewer",
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = Named(new Grid
                    {
                        Name = "InstallScrollContent",
                        Children =
                        {
                            Named(new Grid
                            {
                                Name = "InstallLayoutGrid",
                                RowDefinitions = new RowDefinitions("Auto,Auto"),
                                Margin = new Thickness(32, 24, 32, 24),
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                                ColumnSpacing = 24,
                                ColumnDefinitions = new ColumnDefinitions("500,250"),
                                Children =
                                {
                                    installCard,
                                    installShowcaseCard,
                                    installShowcaseBanner
                                }
                            })
                        }
                    })
                })
            }
        };

        // Attaching the scope makes the registered names resolvable from this control, for example
        // through FindControl. Complete then closes the scope and no further names can be
        // registered, so every Named call has to come before this point.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}
