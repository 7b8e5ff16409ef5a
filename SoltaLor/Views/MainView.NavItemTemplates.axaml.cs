/*
 * Builds, in code, the visual trees for the launcher's navigation list and its play progress bar:
 * an items panel, an items presenter, a per-item template and a progress template. The panel and
 * presenter builders take the shape of template functions, and the presenter takes its panel from
 * the ItemsPanel of the ItemsControl it is templated into. The item template binds every displayed
 * value to the item's data context (Name, IconValue, IsSelected and so on) and routes pointer
 * presses to OnMenuItemTapped, which is why it is an instance method. The progress template
 * registers a named indicator in the supplied name scope so the control owning the template can
 * look it up.
 */
using SoltaLor.Services;
using SoltaLor.ViewModels;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using System;
using IconElement = Projektanker.Icons.Avalonia.Icon;

namespace SoltaLor.Views;

public partial class MainView : Window, ILauncherDialogOwnerState
{
    private static Panel BuildNavItemsPanel()
    {
        var panel = new StackPanel();
        // Template priority ranks below local values, so a value set directly on the panel later
        // still takes effect over these defaults.
        panel.SetValue(Layoutable.MarginProperty, new Thickness(0), BindingPriority.Template);
        panel.SetValue(StackPanel.SpacingProperty, 0d, BindingPriority.Template);
        panel.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top, BindingPriority.Template);
        return panel;
    }

    private static Control BuildNavItemsPresenter(TemplatedControl parent, INameScope scope)
    {
        var presenter = new ItemsPresenter();
        presenter.SetValue(Layoutable.MarginProperty, new Thickness(0), BindingPriority.Template);
        // The presenter has no panel of its own; the template binding makes it use whatever
        // ItemsPanel the templated ItemsControl currently holds.
        presenter.Bind(ItemsPresenter.ItemsPanelProperty, (IBinding)new TemplateBinding(ItemsControl.ItemsPanelProperty));
        return presenter;
    }

    /// <summary>
    /// Every displayed value comes from a binding against the data context, so the tree is built
    /// the same way for each item.
    /// </summary>
    private Control BuildNavItemTemplate(object? item, INameScope scope)
    {
        var grid = new Grid();
        // A zero-width first column and a star column: the entry fills the star column while the
        // marker spans both, so the 2-pixel marker overlays the entry's left edge without taking
        // layout width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0, GridUnitType.Pixel) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var entry = new Border();
        grid.Children.Add(entry);
        Grid.SetColumn(entry, 1);
        entry.Cursor = new Cursor(StandardCursorType.Hand);
        entry.Bind(Visual.OpacityProperty, new Binding("AvailabilityOpacity"));
        entry.Bind(ToolTip.TipProperty, new Binding("AvailabilityToolTip"));
        // Registering for Bubble as well as Direct means presses on the icon or label inside the
        // entry also reach OnMenuItemTapped as they bubble up.
        entry.AddHandler(InputElement.PointerPressedEvent,
            new EventHandler<PointerPressedEventArgs>(OnMenuItemTapped),
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        entry.Classes.Add("launcherNavEntry");
        // The launcherNavSelected class is added while IsSelected is true and removed when it is
        // false, letting styles target the selected entry.
        entry.BindClass("launcherNavSelected", new Binding("IsSelected"), null);
        entry.ClipToBounds = true;

        var content = new StackPanel();
        entry.Child = content;
        content.Orientation = Orientation.Horizontal;
        // A transparent brush, unlike no background, is hit-testable, so presses in the gaps
        // between icon and label still land on the entry.
        content.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);

        var icon = new IconElement();
        content.Children.Add(icon);
        icon.Bind(IconElement.ValueProperty, new Binding("IconValue"));
        icon.Classes.Add("launcherNavIcon");
        icon.Width = 20;
        icon.FontSize = 14;
        icon.Margin = new Thickness(12, 7, 8, 7);
        // Any render transform applied to the icon eases in over 200 ms instead of jumping.
        icon.Transitions = new Transitions
        {
            new TransformOperationsTransition
            {
                Property = Visual.RenderTransformProperty,
                Duration = TimeSpan.FromMilliseconds(200)
            }
        };

        var label = new TextBlock();
        content.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new Binding("Name"));
        label.Padding = new Thickness(5);
        label.Classes.Add("launcherNavLabel");
        // Margin changes on the label animate over 200 ms.
        label.Transitions = new Transitions
        {
            new ThicknessTransition
            {
                Property = Layoutable.MarginProperty,
                Duration = TimeSpan.FromMilliseconds(200)
            }
        };

        var updateIcon = new IconElement();
        content.Children.Add(updateIcon);
        updateIcon.Bind(IconElement.ValueProperty, new Binding("UpdateIconValue"));
        updateIcon.Foreground = new ImmutableSolidColorBrush(0xFFFFA500u);
        updateIcon.FontSize = 6;
        updateIcon.Margin = new Thickness(2, 0, 0, 0);
        // IsNotNull turns any non-null UpdateIconValue into true, so the update icon is shown only
        // while that value exists.
        updateIcon.Bind(Visual.IsVisibleProperty, new Binding("UpdateIconValue") { Converter = ObjectConverters.IsNotNull });

        var marker = new Border();
        grid.Children.Add(marker);
        Grid.SetColumn(marker, 0);
        Grid.SetColumnSpan(marker, 2);
        marker.HorizontalAlignment = HorizontalAlignment.Left;
        marker.Width = 2;
        marker.CornerRadius = new CornerRadius(1);
        marker.Margin = new Thickness(0, 6, 0, 6);
        // Presses pass through the marker to the entry, whose handler selects the item.
        marker.IsHitTestVisible = false;
        marker.Bind(Border.BackgroundProperty, new DynamicResourceExtension("LauncherAccentBrush"));
        marker.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        // ZIndex 1 keeps the marker drawn above the entry it overlaps.
        marker.ZIndex = 1;
        marker.Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(200)
            }
        };

        return grid;
    }

    /// <summary>
    /// The track paints the templated control's Background and clips its children, while the
    /// indicator inside paints the Foreground with the same corner radius.
    /// </summary>
    private static Control BuildPlayProgressTemplate(TemplatedControl parent, INameScope scope)
    {
        var track = new Border();
        track.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);
        track.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        track.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

        var indicator = new Border();
        track.Child = indicator;
        indicator.Name = "PART_Indicator";
        // Registering the name in the template's scope is what lets the owning control find
        // PART_Indicator after the template is applied.
        scope.Register("PART_Indicator", indicator);
        // Left alignment makes a narrower indicator grow from the track's left edge.
        indicator.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left, BindingPriority.Template);
        indicator.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch, BindingPriority.Template);
        indicator.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);
        indicator.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
        indicator.Bind(Border.BoxShadowProperty, new DynamicResourceExtension("LauncherProgressGlow"));
        indicator.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

        var sheen = new Border();
        indicator.Child = sheen;
        sheen.Classes.Add("playProgressSheen");
        sheen.SetValue(Layoutable.WidthProperty, 90d, BindingPriority.Template);
        sheen.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left, BindingPriority.Template);
        sheen.SetValue(InputElement.IsHitTestVisibleProperty, false, BindingPriority.Template);
        sheen.Bind(Border.BackgroundProperty, new DynamicResourceExtension("LauncherProgressSheenBrush"));
        var sheenOffset = new TranslateTransform();
        // With width 90 and X at -90, the sheen's right edge sits at x = 0, so the indicator's
        // clipping hides it until something moves it to the right.
        sheenOffset.SetValue(TranslateTransform.XProperty, -90d, BindingPriority.Template);
        sheen.SetValue(Visual.RenderTransformProperty, sheenOffset, BindingPriority.Template);

        return track;
    }
}
