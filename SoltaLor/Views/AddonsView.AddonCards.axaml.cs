/*
 * Builds in code the visual tree for one addon card, which shows a thumbnail, the name, a summary,
 * meta details, badges and action buttons. Paths in plain `Binding`s resolve against the card's
 * own DataContext, the addon item. `CreateAncestorBinding` instead reads label and tooltip text
 * from the DataContext of the nearest enclosing `UserControl`. `BuildAddonCard` is the entry
 * point; it calls the section builders, which in turn use the small static factories at the end.
 * Pointer and click events are routed to handlers on this view, and `CreateInverseBinding` needs
 * the view's `InverseBoolConverter` resource to be findable when it runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using LoadingIndicators.Avalonia;
using Projektanker.Icons.Avalonia;

namespace SoltaLor.Views;

public partial class AddonsView : UserControl
{
    /// <summary>
    /// Alpha is zero, so the brush draws nothing, but unlike a null background it makes the whole
    /// Border area hit-testable, for example for tooltips over the gaps between children.
    /// </summary>
    private static readonly IBrush TransparentBackground = new ImmutableSolidColorBrush(0x00FFFFFFu);

    /// <summary>
    /// The accent, progress bar and content grid are all placed in the single cell of `cardGrid`,
    /// so they overlap, and later children draw over earlier ones. The content grid splits into a
    /// star column for the info section and an Auto column for the actions.
    /// </summary>
    private Control BuildAddonCard()
    {
        var card = new Border();
        card.Classes.Add("addon-card");

        var cardGrid = new Grid();
        card.Child = cardGrid;

        var accent = new Border();
        accent.Classes.Add("addon-card-accent");
        cardGrid.Children.Add(accent);

        var progress = new ProgressBar { IsIndeterminate = true };
        progress.Classes.Add("addon-card-progress");
        // The indeterminate bar is only visible while the addon item reports `IsProcessing`, so it
        // animates over the card during a download, update or removal.
        progress.Bind(Visual.IsVisibleProperty, new Binding("IsProcessing"));
        cardGrid.Children.Add(progress);

        var contentGrid = new Grid
        {
            Margin = new Thickness(16, 14, 16, 14),
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        cardGrid.Children.Add(contentGrid);

        contentGrid.Children.Add(BuildInfoSection());
        contentGrid.Children.Add(BuildActionsSection());

        return card;
    }

    private Control BuildInfoSection()
    {
        var infoGrid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ColumnDefinitions = new ColumnDefinitions("70,*")
        };
        // Column 0 refers to the parent `contentGrid`. Inside `infoGrid`, the "70,*" columns give
        // the thumbnail a fixed 70-pixel column and the details the remaining width.
        Grid.SetColumn(infoGrid, 0);

        infoGrid.Children.Add(BuildThumbnail());

        var details = new StackPanel
        {
            Margin = new Thickness(10, 0, 0, 0),
            Spacing = 5,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Grid.SetColumn(details, 1);
        infoGrid.Children.Add(details);

        var nameText = new TextBlock
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        // Only the title text reacts to clicks. The summary and other details have no pointer
        // handler.
        nameText.PointerPressed += OnAddonNamePointerPressed;
        nameText.Classes.Add("addon-title");
        details.Children.Add(nameText);

        var summaryText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        summaryText.Bind(TextBlock.TextProperty, new Binding("Summary"));
        summaryText.Classes.Add("addon-summary");
        details.Children.Add(summaryText);

        details.Children.Add(BuildMetaPanel());
        details.Children.Add(BuildBadgesPanel());

        return infoGrid;
    }

    /// <summary>
    /// The image and the placeholder share one 70x70 grid cell, and their visibility is bound to
    /// `ImageBitmap` with opposite converters. As a result, the loading ring shows while the bitmap
    /// is null and is replaced by the picture once it is set.
    /// </summary>
    private Control BuildThumbnail()
    {
        var thumbnail = new Border
        {
            Background = TransparentBackground,
            CornerRadius = new CornerRadius(5),
            Width = 70,
            Height = 70
        };
        Grid.SetColumn(thumbnail, 0);

        var thumbnailGrid = new Grid { Width = 70, Height = 70 };
        thumbnail.Child = thumbnailGrid;

        var image = new Image
        {
            Width = 70,
            Height = 70,
            Clip = new RectangleGeometry
            {
                Rect = new Rect(0, 0, 70, 70),
                RadiusX = 5,
                RadiusY = 5
            }
        };
        image.Bind(Image.SourceProperty, new Binding("ImageBitmap"));
        // High-quality interpolation smooths the scaling of larger source bitmaps down to the
        // 70x70 box.
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        image.Bind(Visual.IsVisibleProperty, new Binding("ImageBitmap") { Converter = ObjectConverters.IsNotNull });
        thumbnailGrid.Children.Add(image);

        var placeholder = new Border
        {
            Background = new ImmutableSolidColorBrush(0xD918100Bu),
            CornerRadius = new CornerRadius(5)
        };
        placeholder.Bind(Visual.IsVisibleProperty, new Binding("ImageBitmap") { Converter = ObjectConverters.IsNull });
        thumbnailGrid.Children.Add(placeholder);

        var placeholderGrid = new Grid();
        placeholder.Child = placeholderGrid;

        var loader = new LoadingIndicator
        {
            IsActive = true,
            Mode = LoadingIndicatorMode.Ring,
            Width = 26,
            Height = 26,
            SpeedRatio = 0.8,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        loader.Classes.Add("launcher-content-loader");
        placeholderGrid.Children.Add(loader);

        return thumbnail;
    }

    private Control BuildMetaPanel()
    {
        var meta = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 3, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        meta.Classes.Add("addon-meta");

        var author = new Border
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            Margin = new Thickness(0, 0, 10, 5)
        };
        author.Classes.Add("author-link");
        author.PointerPressed += OnAuthorClicked;
        // The tooltip is a localized label taken from the hosting view's DataContext, not from the
        // addon item, which supplies only the author name.
        author.Bind(ToolTip.TipProperty, CreateAncestorBinding("DataContext.AuthorText"));
        meta.Children.Add(author);

        var authorPanel = new StackPanel { Orientation = Orientation.Horizontal };
        author.Child = authorPanel;

        authorPanel.Children.Add(CreateIcon("fa-solid fa-user"));

        var authorText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        authorText.Bind(TextBlock.TextProperty, new Binding("AuthorName"));
        authorText.Classes.Add("addon-author");
        // `BindClass` toggles the "gm" and "team" style classes from the two flags independently,
        // so an author who is both gets both classes.
        authorText.BindClass("gm", new Binding("AuthorIsGameMaster"), null);
        authorText.BindClass("team", new Binding("AuthorIsTeamMember"), null);
        authorPanel.Children.Add(authorText);

        var gameMasterIcon = new Icon
        {
            Value = "fa-solid fa-shield-halved",
            Foreground = new ImmutableSolidColorBrush(0xFFFF8000u),
            FontSize = 11,
            Margin = new Thickness(5, 0, 0, 0)
        };
        // Each role icon follows its own flag, so zero, one or both icons may appear after the
        // name.
        gameMasterIcon.Bind(Visual.IsVisibleProperty, new Binding("AuthorIsGameMaster"));
        ToolTip.SetTip(gameMasterIcon, "GM");
        authorPanel.Children.Add(gameMasterIcon);

        var teamIcon = new Icon
        {
            Value = "fa-solid fa-users",
            Foreground = new ImmutableSolidColorBrush(0xFF73C7D5u),
            FontSize = 11,
            Margin = new Thickness(5, 0, 0, 0)
        };
        teamIcon.Bind(Visual.IsVisibleProperty, new Binding("AuthorIsTeamMember"));
        ToolTip.SetTip(teamIcon, "Chronicles of Pelvatra Team");
        authorPanel.Children.Add(teamIcon);

        var release = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 10, 5)
        };
        release.Bind(ToolTip.TipProperty, CreateAncestorBinding("DataContext.LatestReleaseText"));
        release.Children.Add(CreateIcon("fa-solid fa-calendar-check"));
        // "{0:d}" uses the current culture's short date pattern, so the same date may render as
        // 3/14/2024 or 14.03.2024 depending on the culture.
        release.Children.Add(CreateMetaText(new Binding("LatestReleaseDate") { StringFormat = "{0:d}" }));
        meta.Children.Add(release);

        // No StringFormat is applied, so `FileSize` appears exactly as the item's value converts
        // to text.
        meta.Children.Add(CreateMetaItem("DataContext.FileSizeText", "fa-solid fa-database", new Binding("FileSize")));
        // "{0:n0}" adds group separators and drops decimals; for example, 1234567 becomes
        // "1,234,567" under an English culture.
        meta.Children.Add(CreateMetaItem("DataContext.TotalDownloadsText", "fa-solid fa-cloud-arrow-down", new Binding("DownloadCount") { StringFormat = "{0:n0}" }));

        return meta;
    }

    private Control BuildBadgesPanel()
    {
        var badges = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 2, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };

        var recommended = new Border();
        recommended.Classes.Add("addon-badge");
        recommended.Classes.Add("addon-recommended");
        recommended.Bind(Visual.IsVisibleProperty, new Binding("IsRecommended"));
        recommended.Bind(ToolTip.TipProperty, CreateAncestorBinding("DataContext.RecommendedTooltipText"));
        badges.Children.Add(recommended);

        var recommendedPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        recommended.Child = recommendedPanel;

        var starIcon = new Icon
        {
            Value = "fa-solid fa-star",
            FontSize = 11,
            Margin = new Thickness(0, 0, 5, 0)
        };
        // `GetResourceObservable` keeps the brush in step with the `LauncherAccentBrush` resource,
        // so it updates if that resource is replaced, instead of being read once.
        starIcon.Bind(Icon.ForegroundProperty, starIcon.GetResourceObservable("LauncherAccentBrush"));
        recommendedPanel.Children.Add(starIcon);

        var recommendedText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        recommendedText.Bind(TextBlock.TextProperty, CreateAncestorBinding("DataContext.RecommendedText"));
        recommendedText.Bind(TextBlock.ForegroundProperty, recommendedText.GetResourceObservable("LauncherAccentBrush"));
        recommendedPanel.Children.Add(recommendedText);

        // The item template ignores the data object and parameters it is given. The created
        // control depends on inheriting the tag item as its DataContext from the item container.
        var tags = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreateTagsPanel),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateTagItem())
        };
        tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tags"));
        badges.Children.Add(tags);

        // Categories work like the tags but use their own panel and item factories.
        var categories = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreateCategoriesPanel),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateCategoryItem())
        };
        categories.Bind(ItemsControl.ItemsSourceProperty, new Binding("Categories"));
        badges.Children.Add(categories);

        return badges;
    }

    /// <summary>
    /// The button visibility rules divide the states as follows. A missing addon shows Download and
    /// Changelog. An installed addon with an update shows Update and Delete. An installed addon
    /// without an update shows Delete and Changelog.
    /// </summary>
    private Control BuildActionsSection()
    {
        var actions = new StackPanel
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 5,
            Margin = new Thickness(10, 0, 0, 0)
        };
        Grid.SetColumn(actions, 1);

        var buttons = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        actions.Children.Add(buttons);

        var downloadButton = CreateActionButton("addons-primary", "DownloadText", "fa-solid fa-download");
        downloadButton.Bind(Button.CommandProperty, new Binding("DownloadCommand"));
        downloadButton.Bind(Visual.IsVisibleProperty, CreateInverseBinding("IsDownloaded"));
        // The three command buttons are disabled while `IsProcessing` is true, so a second
        // operation cannot start on the same addon. The changelog button has no such binding.
        downloadButton.Bind(InputElement.IsEnabledProperty, CreateInverseBinding("IsProcessing"));
        downloadButton.Margin = new Thickness(0, 0, 5, 0);
        buttons.Children.Add(downloadButton);

        var updateButton = CreateActionButton("addons-primary", "UpdateText", "fa-solid fa-sync");
        updateButton.Bind(Button.CommandProperty, new Binding("UpdateCommand"));
        updateButton.Bind(Visual.IsVisibleProperty, new Binding("CanUpdate"));
        updateButton.Bind(InputElement.IsEnabledProperty, CreateInverseBinding("IsProcessing"));
        updateButton.Margin = new Thickness(0, 0, 5, 0);
        buttons.Children.Add(updateButton);

        var removeButton = CreateActionButton("addons-danger", "DeleteText", "fa-solid fa-trash");
        removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        removeButton.Bind(Visual.IsVisibleProperty, new Binding("IsDownloaded"));
        removeButton.Bind(InputElement.IsEnabledProperty, CreateInverseBinding("IsProcessing"));
        removeButton.Margin = new Thickness(0, 0, 5, 0);
        buttons.Children.Add(removeButton);

        var changelogButton = CreateActionButton("addons-secondary", "ChangelogText", "fa-solid fa-list");
        changelogButton.Click += OnChangelogClicked;
        // No Command is bound, so `CommandParameter` only carries `ChangelogUrl` on the button for
        // code that reads it, while the click itself goes to `OnChangelogClicked`.
        changelogButton.Bind(Button.CommandParameterProperty, new Binding("ChangelogUrl"));
        changelogButton.Bind(Visual.IsVisibleProperty, CreateInverseBinding("CanUpdate"));
        buttons.Children.Add(changelogButton);

        return actions;
    }

    /// <summary>
    /// Builds an icon-only button with the shared "action-button" class plus the given variant
    /// class. The tooltip is a `TextBlock` whose text is bound to `tipPath` with a plain binding,
    /// unlike the meta items, which use an ancestor binding.
    /// </summary>
    private static Button CreateActionButton(string styleClass, string tipPath, string iconValue)
    {
        var button = new Button
        {
            Content = new Icon { Value = iconValue, FontSize = 16 }
        };
        button.Classes.Add("action-button");
        button.Classes.Add(styleClass);

        var tip = new TextBlock();
        tip.Bind(TextBlock.TextProperty, new Binding(tipPath));
        ToolTip.SetTip(button, tip);

        return button;
    }

    /// <summary>
    /// Combines an ancestor-bound tooltip with an icon and a value text. The transparent background
    /// lets the tooltip trigger anywhere in the margin-padded box, not just over the glyphs.
    /// </summary>
    private static Control CreateMetaItem(string tipPath, string iconValue, Binding valueBinding)
    {
        var item = new Border
        {
            Background = TransparentBackground,
            Margin = new Thickness(0, 0, 10, 5)
        };
        item.Bind(ToolTip.TipProperty, CreateAncestorBinding(tipPath));

        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(CreateIcon(iconValue));
        panel.Children.Add(CreateMetaText(valueBinding));
        item.Child = panel;

        return item;
    }

    private static TextBlock CreateMetaText(Binding valueBinding)
    {
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        text.Bind(TextBlock.TextProperty, valueBinding);
        return text;
    }

    /// <summary>
    /// The right margin of 5 separates every meta icon from the text that follows it.
    /// </summary>
    private static Icon CreateIcon(string value)
    {
        return new Icon
        {
            Value = value,
            Margin = new Thickness(0, 0, 5, 0)
        };
    }

    /// <summary>
    /// Walks up the visual tree to the first ancestor of type `UserControl`. If the card ever sits
    /// inside a nearer `UserControl`, the path resolves against that control's DataContext instead
    /// of this view's.
    /// </summary>
    private static Binding CreateAncestorBinding(string path)
    {
        return new Binding(path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };
    }

    /// <summary>
    /// This is an instance method because `FindResource` searches from this view outward through
    /// its resources. If the key is missing or is not an `IValueConverter`, `Converter` is null and
    /// the raw, uninverted value is bound.
    /// </summary>
    private Binding CreateInverseBinding(string path)
    {
        return new Binding(path)
        {
            Converter = this.FindResource("InverseBoolConverter") as IValueConverter
        };
    }
}
