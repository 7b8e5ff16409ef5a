/*
 * Builds, entirely in code, the visual tree for one addon tile in the addons view, along with the
 * panels and item templates for its tag and category badges. Most bindings have no source, so they
 * read from the item each tile is bound to, such as Name, ImageBitmap, CanUpdate and IsProcessing.
 * A local helper instead climbs to the enclosing UserControl to read shared captions from that
 * view's DataContext. Visibility is driven by paired bindings on the item's flags, so that only
 * the controls matching its current download and update state appear. Clicks on the name, the
 * author and the changelog button go to handlers attached while the tile is built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using LoadingIndicators.Avalonia;
using Projektanker.Icons.Avalonia;
using SoltaLor.Services;
using SoltaLor.ViewModels;

namespace SoltaLor.Views;

public partial class AddonsView : UserControl
{
    /// <summary>
    /// Each call creates a completely new control tree, and its named locals are created here and
    /// placed later, so no control instance is shared between two tiles. The returned tree has no
    /// DataContext of its own and takes one from whatever hosts it.
    /// </summary>
    private Control BuildAddonTile()
    {
        // FindResource searches upward from this view for the key, and the `as` cast gives null if
        // nothing is found or the resource is not an IValueConverter. A binding with a null
        // Converter passes the raw bool through, which would flip every "inverse" visibility and
        // enablement binding below.
        var inverseBoolConverter = this.FindResource("InverseBoolConverter") as IValueConverter;

        // FindAncestor with AncestorType UserControl stops at the nearest UserControl above the
        // tile, and the path then reads through that control's DataContext. This is needed because
        // a plain Binding here resolves against the tile's own item, which is not where captions
        // like AuthorText or InstalledText are read from.
        Binding ViewBinding(string path) => new Binding(path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        };

        // The two bindings on ImageBitmap set both the source and the visibility, so the image is
        // hidden while the bitmap is null. The clip rectangle matches the 64×64 size and the
        // 5-pixel radius used by the loading overlay, so both layers show the same rounded shape.
        var iconImage = new Image
        {
            [!Image.SourceProperty] = new Binding("ImageBitmap"),
            Width = 64,
            Height = 64,
            [!IsVisibleProperty] = new Binding("ImageBitmap") { Converter = ObjectConverters.IsNotNull },
            Clip = new RectangleGeometry { Rect = new Rect(0, 0, 64, 64), RadiusX = 5, RadiusY = 5 }
        };
        // Sets the attached render option on this image only, so bitmaps whose pixel size is not
        // 64×64 are resampled with high-quality interpolation when drawn at the fixed tile size.
        RenderOptions.SetBitmapInterpolationMode(iconImage, BitmapInterpolationMode.HighQuality);

        // The tooltip is bound to the same Name as the text, so the full name stays readable if
        // the title is cut short. The hand cursor marks the title as clickable.
        var nameText = new TextBlock
        {
            Classes = { "addon-title", "addon-tile-title" },
            [!TextBlock.TextProperty] = new Binding("Name"),
            [!ToolTip.TipProperty] = new Binding("Name"),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // Each tile's title gets its own subscription to the view's handler. The handler receives
        // the TextBlock as sender, and the TextBlock carries the tile's item as its DataContext.
        nameText.PointerPressed += OnAddonNamePointerPressed;

        var authorName = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("AuthorName"),
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Classes = { "addon-author" }
        };
        // BindClass adds the style class while the bound value is true and removes it when the
        // value becomes false. The "gm" and "team" classes can therefore both be present at once
        // if both author flags are true.
        authorName.BindClass("gm", new Binding("AuthorIsGameMaster"), null);
        authorName.BindClass("team", new Binding("AuthorIsTeamMember"), null);

        // A Border wraps the author row so the whole row, not just the text, shows the hand cursor
        // and receives the click. Its tooltip is the view-level AuthorText, not an item property.
        var authorLink = new Border
        {
            Classes = { "author-link" },
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Left,
            [!ToolTip.TipProperty] = ViewBinding("DataContext.AuthorText"),
            Child = new DockPanel
            {
                Children =
                {
                    new Icon
                    {
                        // Docking order matters here: the left user icon is placed first, then
                        // each Dock.Right icon is laid against the remaining right edge, so the
                        // shield ends up outermost and the users icon sits to its left.
                        // authorName, added last, fills whatever width is left, because DockPanel
                        // fills with its last child by default.
                        [DockPanel.DockProperty] = Dock.Left,
                        Value = "fa-solid fa-user",
                        FontSize = 12,
                        Margin = new Thickness(0, 0, 5, 0),
                        [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("LauncherTextMutedBrush")
                    },
                    new Icon
                    {
                        [DockPanel.DockProperty] = Dock.Right,
                        Value = "fa-solid fa-shield-halved",
                        [!IsVisibleProperty] = new Binding("AuthorIsGameMaster"),
                        Foreground = new ImmutableSolidColorBrush(0xFFFF8000),
                        FontSize = 11,
                        Margin = new Thickness(5, 0, 0, 0),
                        [ToolTip.TipProperty] = "GM"
                    },
                    new Icon
                    {
                        [DockPanel.DockProperty] = Dock.Right,
                        Value = "fa-solid fa-users",
                        [!IsVisibleProperty] = new Binding("AuthorIsTeamMember"),
                        Foreground = new ImmutableSolidColorBrush(0xFF73C7D5),
                        FontSize = 11,
                        Margin = new Thickness(5, 0, 0, 0),
                        [ToolTip.TipProperty] = "Fabrikam Realm Team"
                    },
                    authorName
                }
            }
        };
        // The handler is attached to the Border, so presses anywhere on the child icons or the
        // name also reach it by bubbling.
        authorLink.PointerPressed += OnAuthorClicked;

        // No Command is bound, so pressing the button runs only the Click handler. The bound
        // ChangelogUrl is available to that handler through CommandParameter. The button is shown
        // only while CanUpdate is false.
        var changelogButton = new Button
        {
            [!Button.CommandParameterProperty] = new Binding("ChangelogUrl"),
            Classes = { "action-button", "addons-secondary" },
            [!IsVisibleProperty] = new Binding("CanUpdate") { Converter = inverseBoolConverter },
            [ToolTip.TipProperty] = new TextBlock { [!TextBlock.TextProperty] = new Binding("ChangelogText") },
            Content = new Icon { Value = "fa-solid fa-list", FontSize = 15 }
        };
        // The subscription is made per tile, like the name and author handlers above.
        changelogButton.Click += OnChangelogClicked;

        // The outer Grid has no row or column definitions, so the progress bar and the content
        // grid share one cell. The progress bar is declared first, so it is drawn underneath the
        // content.
        return new Border
        {
            Classes = { "addon-tile" },
            Child = new Border
            {
                Classes = { "addon-tile-body" },
                Child = new Grid
                {
                    Children =
                    {
                        new ProgressBar
                        {
                            // Indeterminate mode needs no progress value. The bar simply animates
                            // for as long as the item's IsProcessing is true.
                            Classes = { "addon-card-progress" },
                            IsIndeterminate = true,
                            [!IsVisibleProperty] = new Binding("IsProcessing")
                        },
                        new Grid
                        {
                            Margin = new Thickness(16, 16, 16, 14),
                            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto,Auto"),
                            Children =
                            {
                                new Grid
                                {
                                    // Rows 0, 1, 2, 4 and 5 hold the header, summary, badges, meta
                                    // line and footer. Row 3 is a star row with nothing in it, so
                                    // extra height gathers there and the meta line and footer stay
                                    // at the bottom of tiles with short summaries.
                                    [Grid.RowProperty] = 0,
                                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                                    Children =
                                    {
                                        new Border
                                        {
                                            // The image and the dark overlay share the same 64×64
                                            // cell, and their visibilities use IsNotNull and
                                            // IsNull on the same ImageBitmap, so exactly one of
                                            // them shows. The spinner remains for as long as
                                            // ImageBitmap stays null.
                                            Classes = { "addon-tile-icon" },
                                            Child = new Grid
                                            {
                                                Width = 64,
                                                Height = 64,
                                                Children =
                                                {
                                                    iconImage,
                                                    new Border
                                                    {
                                                        Background = new ImmutableSolidColorBrush(0xD918100B),
                                                        CornerRadius = new CornerRadius(5),
                                                        [!IsVisibleProperty] = new Binding("ImageBitmap") { Converter = ObjectConverters.IsNull },
                                                        Child = new LoadingIndicator
                                                        {
                                                            Classes = { "launcher-content-loader" },
                                                            IsActive = true,
                                                            Mode = LoadingIndicatorMode.Ring,
                                                            Width = 24,
                                                            Height = 24,
                                                            SpeedRatio = 0.8,
                                                            HorizontalAlignment = HorizontalAlignment.Center,
                                                            VerticalAlignment = VerticalAlignment.Center
                                                        }
                                                    }
                                                }
                                            }
                                        },
                                        new StackPanel
                                        {
                                            [Grid.ColumnProperty] = 1,
                                            Margin = new Thickness(12, 0, 0, 0),
                                            Spacing = 6,
                                            VerticalAlignment = VerticalAlignment.Center,
                                            Children =
                                            {
                                                nameText,
                                                authorLink
                                            }
                                        }
                                    }
                                },
                                new TextBlock
                                {
                                    [Grid.RowProperty] = 1,
                                    Classes = { "addon-summary", "addon-tile-summary" },
                                    [!TextBlock.TextProperty] = new Binding("Summary")
                                },
                                new WrapPanel
                                {
                                    [Grid.RowProperty] = 2,
                                    Orientation = Orientation.Horizontal,
                                    Margin = new Thickness(0, 10, 0, 0),
                                    Children =
                                    {
                                        new Border
                                        {
                                            // The badge is shown or hidden by the item's
                                            // IsRecommended flag, but its tooltip and label come
                                            // from the view through ViewBinding, so every tile
                                            // shows the same wording.
                                            Classes = { "addon-badge", "addon-recommended" },
                                            [!IsVisibleProperty] = new Binding("IsRecommended"),
                                            [!ToolTip.TipProperty] = ViewBinding("DataContext.RecommendedTooltipText"),
                                            Child = new StackPanel
                                            {
                                                Orientation = Orientation.Horizontal,
                                                VerticalAlignment = VerticalAlignment.Center,
                                                Children =
                                                {
                                                    new Icon
                                                    {
                                                        // DynamicResourceExtension keeps the star's colour
                                                        // linked to the resource, so a later change to
                                                        // LauncherAccentBrush updates it without rebuilding
                                                        // the tile.
                                                        Value = "fa-solid fa-star",
                                                        [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("LauncherAccentBrush"),
                                                        FontSize = 11,
                                                        Margin = new Thickness(0, 0, 5, 0)
                                                    },
                                                    new TextBlock
                                                    {
                                                        [!TextBlock.TextProperty] = ViewBinding("DataContext.RecommendedText"),
                                                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LauncherAccentBrush"),
                                                        FontSize = 11,
                                                        FontWeight = FontWeight.SemiBold,
                                                        VerticalAlignment = VerticalAlignment.Center
                                                    }
                                                }
                                            }
                                        },
                                        new ItemsControl
                                        {
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("Tags"),
                                            ItemsPanel = new FuncTemplate<Panel?>(CreateTagsPanel),
                                            ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateTagItem())
                                        },
                                        new ItemsControl
                                        {
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("Categories"),
                                            ItemsPanel = new FuncTemplate<Panel?>(CreateCategoriesPanel),
                                            ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateCategoryItem())
                                        }
                                    }
                                },
                                new WrapPanel
                                {
                                    [Grid.RowProperty] = 4,
                                    Classes = { "addon-meta" },
                                    Orientation = Orientation.Horizontal,
                                    Margin = new Thickness(0, 8, 0, 0),
                                    Children =
                                    {
                                        new StackPanel
                                        {
                                            // StringFormat "{0:d}" renders LatestReleaseDate with
                                            // the culture's short date pattern. The panel's
                                            // tooltip is the view-level LatestReleaseText.
                                            Orientation = Orientation.Horizontal,
                                            [!ToolTip.TipProperty] = ViewBinding("DataContext.LatestReleaseText"),
                                            Margin = new Thickness(0, 0, 12, 4),
                                            Children =
                                            {
                                                new Icon
                                                {
                                                    // The 5-pixel right margin on this icon separates it
                                                    // from its value, and the other meta entries use the
                                                    // same spacing.
                                                    Value = "fa-solid fa-calendar-check",
                                                    Margin = new Thickness(0, 0, 5, 0)
                                                },
                                                new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = new Binding("LatestReleaseDate") { StringFormat = "{0:d}" },
                                                    VerticalAlignment = VerticalAlignment.Center
                                                }
                                            }
                                        },
                                        new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Background = TransparentBackground,
                                            [!ToolTip.TipProperty] = ViewBinding("DataContext.FileSizeText"),
                                            Margin = new Thickness(0, 0, 12, 4),
                                            Children =
                                            {
                                                new Icon
                                                {
                                                    // FileSize is bound with no StringFormat, so it
                                                    // shows exactly as the item's value converts to
                                                    // text.
                                                    Value = "fa-solid fa-database",
                                                    Margin = new Thickness(0, 0, 5, 0)
                                                },
                                                new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = new Binding("FileSize"),
                                                    VerticalAlignment = VerticalAlignment.Center
                                                }
                                            }
                                        },
                                        new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Background = TransparentBackground,
                                            [!ToolTip.TipProperty] = ViewBinding("DataContext.TotalDownloadsText"),
                                            Margin = new Thickness(0, 0, 12, 4),
                                            Children =
                                            {
                                                new Icon
                                                {
                                                    // "{0:n0}" adds group separators and drops decimals:
                                                    // a DownloadCount of 1234567 shows as 1,234,567
                                                    // under an English culture.
                                                    Value = "fa-solid fa-cloud-arrow-down",
                                                    Margin = new Thickness(0, 0, 5, 0)
                                                },
                                                new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = new Binding("DownloadCount") { StringFormat = "{0:n0}" },
                                                    VerticalAlignment = VerticalAlignment.Center
                                                }
                                            }
                                        }
                                    }
                                },
                                new Border
                                {
                                    [Grid.RowProperty] = 5,
                                    Classes = { "addon-tile-footer" },
                                    Child = new Grid
                                    {
                                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                                        Children =
                                        {
                                            new Button
                                            {
                                                // The download button, the update button and the
                                                // installed state all sit in column 0 and are chosen
                                                // by flags. For example, with IsDownloaded false and
                                                // CanUpdate false only the download button shows.
                                                // With IsDownloaded true and CanUpdate true only the
                                                // update button shows. With IsDownloaded true and
                                                // CanUpdate false only the installed state shows.
                                                // Both buttons are disabled while IsProcessing is
                                                // true.
                                                Classes = { "addons-primary", "addon-tile-primary" },
                                                [!Button.CommandProperty] = new Binding("DownloadCommand"),
                                                [!IsVisibleProperty] = new Binding("IsDownloaded") { Converter = inverseBoolConverter },
                                                [!IsEnabledProperty] = new Binding("IsProcessing") { Converter = inverseBoolConverter },
                                                Content = new DockPanel
                                                {
                                                    Children =
                                                    {
                                                        new Icon
                                                        {
                                                            // The icon is docked left and the text, as the last
                                                            // child, takes the remaining width, trimming with an
                                                            // ellipsis when the column is narrow.
                                                            [DockPanel.DockProperty] = Dock.Left,
                                                            Value = "fa-solid fa-download",
                                                            FontSize = 14,
                                                            Margin = new Thickness(0, 0, 8, 0)
                                                        },
                                                        new TextBlock
                                                        {
                                                            [!TextBlock.TextProperty] = new Binding("DownloadText"),
                                                            TextTrimming = TextTrimming.CharacterEllipsis,
                                                            VerticalAlignment = VerticalAlignment.Center
                                                        }
                                                    }
                                                }
                                            },
                                            new Button
                                            {
                                                Classes = { "addons-primary", "addon-tile-primary" },
                                                [!Button.CommandProperty] = new Binding("UpdateCommand"),
                                                [!IsVisibleProperty] = new Binding("CanUpdate"),
                                                [!IsEnabledProperty] = new Binding("IsProcessing") { Converter = inverseBoolConverter },
                                                Content = new DockPanel
                                                {
                                                    Children =
                                                    {
                                                        new Icon
                                                        {
                                                            // This is laid out the same way as the download
                                                            // button, but runs UpdateCommand and shows
                                                            // UpdateText.
                                                            [DockPanel.DockProperty] = Dock.Left,
                                                            Value = "fa-solid fa-sync",
                                                            FontSize = 14,
                                                            Margin = new Thickness(0, 0, 8, 0)
                                                        },
                                                        new TextBlock
                                                        {
                                                            [!TextBlock.TextProperty] = new Binding("UpdateText"),
                                                            TextTrimming = TextTrimming.CharacterEllipsis,
                                                            VerticalAlignment = VerticalAlignment.Center
                                                        }
                                                    }
                                                }
                                            },
                                            new DockPanel
                                            {
                                                Classes = { "addon-tile-state" },
                                                [!IsVisibleProperty] = new MultiBinding
                                                {
                                                    Converter = BoolConverters.And,
                                                    Bindings =
                                                    {
                                                        new Binding("IsDownloaded"),
                                                        new Binding("CanUpdate") { Converter = inverseBoolConverter }
                                                    }
                                                },
                                                Children =
                                                {
                                                    new Icon
                                                    {
                                                        // The MultiBinding with BoolConverters.And makes the
                                                        // panel visible only when IsDownloaded is true and
                                                        // the inverted CanUpdate is also true. If either
                                                        // input is not a bool, And does not return true.
                                                        [DockPanel.DockProperty] = Dock.Left,
                                                        Value = "fa-solid fa-check-circle",
                                                        Foreground = new ImmutableSolidColorBrush(0xFFAFC08A),
                                                        Margin = new Thickness(0, 0, 7, 0)
                                                    },
                                                    new TextBlock
                                                    {
                                                        [!TextBlock.TextProperty] = ViewBinding("DataContext.InstalledText"),
                                                        TextTrimming = TextTrimming.CharacterEllipsis,
                                                        VerticalAlignment = VerticalAlignment.Center
                                                    }
                                                }
                                            },
                                            new StackPanel
                                            {
                                                [Grid.ColumnProperty] = 1,
                                                Orientation = Orientation.Horizontal,
                                                Spacing = 6,
                                                Margin = new Thickness(8, 0, 0, 0),
                                                Children =
                                                {
                                                    new Button
                                                    {
                                                        // Remove is shown only for downloaded addons and,
                                                        // like the primary buttons, is disabled during
                                                        // processing. Column 1 is Auto-sized, so this button
                                                        // group keeps its natural width and the primary
                                                        // control in column 0 takes the rest.
                                                        [!Button.CommandProperty] = new Binding("RemoveCommand"),
                                                        Classes = { "action-button", "addons-danger" },
                                                        [!IsVisibleProperty] = new Binding("IsDownloaded"),
                                                        [!IsEnabledProperty] = new Binding("IsProcessing") { Converter = inverseBoolConverter },
                                                        [ToolTip.TipProperty] = new TextBlock { [!TextBlock.TextProperty] = new Binding("DeleteText") },
                                                        Content = new Icon { Value = "fa-solid fa-trash", FontSize = 15 }
                                                    },
                                                    changelogButton
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Used as the ItemsPanel factory for the tags list. The template calls it for each
    /// ItemsControl that needs a panel, and a new WrapPanel is returned every time, so no two lists
    /// share a panel.
    /// </summary>
    private static Panel? CreateTagsPanel()
    {
        // Horizontal wrapping lets a long tag list flow onto further lines instead of widening the
        // tile.
        return new WrapPanel { Orientation = Orientation.Horizontal };
    }

    /// <summary>
    /// Builds one issue badge: a border coloured from the tag's ColorHex, holding a warning icon
    /// and the tag name, with the description as a wrapping tooltip.
    /// </summary>
    private Control CreateTagItem()
    {
        // The brush converter is looked up each time a badge is built. If it cannot be found, the
        // cast yields null and the ColorHex string goes to Background without conversion. This
        // method uses this.FindResource, so unlike the category builder it cannot be static.
        return new Border
        {
            Classes = { "addon-badge", "addon-issue" },
            [!Border.BackgroundProperty] = new Binding("ColorHex") { Converter = this.FindResource("StringToBrushConverter") as IValueConverter },
            [ToolTip.TipProperty] = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Description"),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 300
            },
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new Icon
                    {
                        // The icon and the name use the same text brush, so they stay readable on
                        // top of whatever background ColorHex produces.
                        Value = "fa-solid fa-exclamation-triangle",
                        [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("LauncherTextBrush"),
                        FontSize = 11,
                        Margin = new Thickness(0, 0, 5, 0)
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("TagName"),
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LauncherTextBrush"),
                        FontSize = 11,
                        FontWeight = FontWeight.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            }
        };
    }

    /// <summary>
    /// This works the same way as the tags panel factory but serves the categories list, returning
    /// a new horizontal WrapPanel for each call.
    /// </summary>
    private static Panel? CreateCategoriesPanel()
    {
        // Wrapping keeps a long category list within the tile's width, as it does for the tags.
        return new WrapPanel { Orientation = Orientation.Horizontal };
    }

    /// <summary>
    /// Builds one category badge: the category's icon and name in the secondary text colour.
    /// </summary>
    private static Control CreateCategoryItem()
    {
        // The item template ignores its arguments, and this builder needs no resources, so it can
        // be static. Its Icon and Name bindings resolve against the category item that the
        // ItemsControl assigns as DataContext.
        return new Border
        {
            Classes = { "addon-badge", "addon-category" },
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                Children =
                {
                    new Icon
                    {
                        // Icon.ValueProperty is bound instead of set, so each category supplies
                        // its own icon name. The fixed 13-pixel width gives every icon the same
                        // footprint, so the names beside them line up even when the glyphs differ
                        // in width.
                        [!Icon.ValueProperty] = new Binding("Icon"),
                        FontSize = 11,
                        Width = 13,
                        [!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("LauncherTextSecondaryBrush")
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Name"),
                        FontSize = 11,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("LauncherTextSecondaryBrush")
                    }
                }
            }
        };
    }
}
