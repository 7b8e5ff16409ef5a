/*
 * Builds one entry of the launcher's side navigation in code instead of XAML, as a template the
 * caller invokes with its own name scope. Everything is bound by path to the item's DataContext,
 * so selection, availability, update badges and submenu state all follow that object's properties.
 * The header row handles clicks through the view's OnMenuItemTapped, and the toggle writes
 * IsSubItemsVisible back two-way. That flag in turn drives a style class on the submenu container,
 * which animates its height and opacity. Sub-items are produced by the view's own
 * BuildNavItemTemplate, so both menu levels share the view's builders.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using SoltaLor.Services;
using IconControl = Projektanker.Icons.Avalonia.Icon;

namespace SoltaLor.Views;

public partial class MainView : Window, ILauncherDialogOwnerState
{
    private partial class NavigationMenuTemplates
    {
        /// <summary>
        /// Строит пункт боковой навигации: разделитель, строку раздела
        /// (иконка, название, значки обновлений, тоггл подменю, маркер выбора)
        /// и раскрывающийся список подпунктов.
        /// </summary>
        public static Control BuildMainMenuItem(MainView view, INameScope nameScope)
        {
            // Vertical stack holding, in order, the separator line, the header row and the
            // collapsible submenu; it is the only control returned.
            var root = new StackPanel();

            var separator = new Border
            {
                Height = 1,
                Margin = new Thickness(4, 5, 4, 5),
                VerticalAlignment = VerticalAlignment.Top
            };
            // Binding through a resource observable instead of a fixed brush lets the line pick up
            // a new brush when the resource changes, for example on a theme switch.
            separator.Bind(Border.BackgroundProperty, separator.GetResourceObservable("LauncherBorderSoftBrush"));
            root.Children.Add(separator);

            // The first column is zero pixels wide and holds nothing on its own; it only serves as
            // the left edge that the selection marker spans from.
            var header = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(0, GridUnitType.Pixel),
                    new ColumnDefinition(1, GridUnitType.Star)
                }
            };
            root.Children.Add(header);

            var entry = new Border
            {
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            Grid.SetColumn(entry, 1);
            // These paths resolve against the DataContext the items host assigns, so the entry
            // dims and explains itself when the section is unavailable.
            entry.Bind(Visual.OpacityProperty, new Binding("AvailabilityOpacity"));
            entry.Bind(ToolTip.TipProperty, new Binding("AvailabilityToolTip"));
            // Clicks are caught on the whole entry border rather than on the label, so anywhere in
            // the row counts as selecting the section.
            entry.AddHandler(InputElement.PointerPressedEvent, view.OnMenuItemTapped);
            entry.Classes.Add("launcherNavEntry");
            entry.Classes.Add("launcherNavSection");
            // The null anchor argument is accepted here; the class simply follows IsSelected so
            // styles keyed on launcherNavSelected can restyle the entry.
            entry.BindClass("launcherNavSelected", new Binding("IsSelected"), null!);
            header.Children.Add(entry);

            // A transparent rather than absent background keeps the empty parts of the row
            // hit-testable in Avalonia. The star column absorbs spare width and pushes the toggle
            // to the right edge.
            var row = new Grid
            {
                Background = new ImmutableSolidColorBrush(Colors.Transparent),
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(1, GridUnitType.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            entry.Child = row;

            // The render-transform transition has no effect until a style or binding changes the
            // transform; it makes such changes animate over 200 ms.
            var icon = new IconControl
            {
                Width = 20,
                FontSize = 16,
                Margin = new Thickness(12, 6, 8, 6),
                Transitions = new Transitions
                {
                    new TransformOperationsTransition
                    {
                        Property = Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(200)
                    }
                }
            };
            Grid.SetColumn(icon, 0);
            icon.Bind(IconControl.ValueProperty, new Binding("IconValue"));
            icon.Classes.Add("launcherNavIcon");
            row.Children.Add(icon);

            // The margin transition likewise animates margin changes applied by styles on the
            // launcherNavLabel class.
            var label = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                Padding = new Thickness(5, 6, 5, 6),
                Transitions = new Transitions
                {
                    new ThicknessTransition
                    {
                        Property = Layoutable.MarginProperty,
                        Duration = TimeSpan.FromMilliseconds(200)
                    }
                }
            };
            Grid.SetColumn(label, 1);
            label.Bind(TextBlock.TextProperty, new Binding("Name"));
            label.Classes.Add("launcherNavLabel");
            row.Children.Add(label);

            var updateIcon = new IconControl
            {
                Foreground = new ImmutableSolidColorBrush(Colors.Orange),
                FontSize = 6,
                Margin = new Thickness(3, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Both the small update icon and the numeric badge sit in column 2; their own
            // visibility bindings decide which, if either, shows.
            Grid.SetColumn(updateIcon, 2);
            updateIcon.Bind(IconControl.ValueProperty, new Binding("UpdateIconValue"));
            // The same UpdateIconValue path sets the glyph and, through IsNotNull, hides the icon
            // entirely when the value is null.
            updateIcon.Bind(Visual.IsVisibleProperty, new Binding("UpdateIconValue") { Converter = ObjectConverters.IsNotNull });
            row.Children.Add(updateIcon);

            // A corner radius larger than half of the 20x20 size rounds the badge into a circle.
            var updateBadge = new Border
            {
                Background = new ImmutableSolidColorBrush(Colors.Red),
                CornerRadius = new CornerRadius(50),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(5, 0, 0, 0),
                Width = 20,
                Height = 20
            };
            Grid.SetColumn(updateBadge, 2);
            updateBadge.Bind(Visual.IsVisibleProperty, new Binding("IsUpdateCountVisible"));

            var updateCount = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(Color.FromRgb(0xF2, 0xF2, 0xF2)),
                FontWeight = FontWeight.Bold,
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 1)
            };
            updateCount.Bind(TextBlock.TextProperty, new Binding("UpdateCount"));
            // Wrapping the count in a Grid lets its centre alignment take effect inside the
            // fixed-size badge.
            updateBadge.Child = new Grid { Children = { updateCount } };
            row.Children.Add(updateBadge);

            var toggle = new ToggleButton
            {
                Width = 30,
                Height = 30,
                Margin = new Thickness(5, 0, 4, 0),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            Grid.SetColumn(toggle, 5);
            toggle.Classes.Add("launcherNavToggle");
            // TwoWay makes pressing the toggle write the new state back to IsSubItemsVisible,
            // which then opens or closes the submenu below.
            toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSubItemsVisible") { Mode = BindingMode.TwoWay });
            toggle.Bind(Visual.IsVisibleProperty, new Binding("HasSubItems"));

            // The centre origin makes the bound ToggleIconTransform rotate the arrow in place,
            // eased over 200 ms.
            var toggleIconHost = new Border
            {
                Background = new ImmutableSolidColorBrush(Colors.Transparent),
                RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                Transitions = new Transitions
                {
                    new TransformOperationsTransition
                    {
                        Property = Visual.RenderTransformProperty,
                        Duration = TimeSpan.FromMilliseconds(200),
                        Easing = new CubicEaseInOut()
                    }
                }
            };
            toggleIconHost.Bind(Visual.RenderTransformProperty, new Binding("ToggleIconTransform"));

            var toggleIcon = new IconControl
            {
                Value = "fa-solid fa-angle-down",
                FontSize = 10
            };
            toggleIcon.Bind(TemplatedControl.ForegroundProperty, toggleIcon.GetResourceObservable("LauncherTextMutedBrush"));
            toggleIconHost.Child = toggleIcon;
            toggle.Content = toggleIconHost;
            row.Children.Add(toggle);

            // The marker is not hit-testable, so clicks pass through to the entry; ZIndex 1 draws
            // it above the entry it overlaps.
            var selectionMarker = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 2,
                CornerRadius = new CornerRadius(1),
                Margin = new Thickness(0, 6, 0, 6),
                IsHitTestVisible = false,
                ZIndex = 1,
                Transitions = new Transitions
                {
                    new DoubleTransition
                    {
                        Property = Visual.OpacityProperty,
                        Duration = TimeSpan.FromMilliseconds(200)
                    }
                }
            };
            Grid.SetColumn(selectionMarker, 0);
            // Spanning the zero-width column and the entry column anchors the 2-pixel bar at the
            // far left of the header.
            Grid.SetColumnSpan(selectionMarker, 2);
            selectionMarker.Bind(Border.BackgroundProperty, selectionMarker.GetResourceObservable("LauncherAccentBrush"));
            selectionMarker.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
            header.Children.Add(selectionMarker);

            var subMenuContainer = new Border
            {
                Name = "SubMenuContainer",
                ClipToBounds = true,
                VerticalAlignment = VerticalAlignment.Top
            };
            // Registering the name in the caller-supplied scope lets the view look the container
            // up later by name.
            nameScope.Register("SubMenuContainer", subMenuContainer);
            // While collapsed the container must not take pointer input, so hit testing follows
            // the same flag as the open state.
            subMenuContainer.Bind(InputElement.IsHitTestVisibleProperty, new Binding("IsSubItemsVisible"));
            subMenuContainer.BindClass("launcherNavSubMenuOpen", new Binding("IsSubItemsVisible"), null!);

            // The base style pins height and opacity at zero and supplies transitions, so a closed
            // submenu occupies no space. ClipToBounds hides sub-items while the height animates.
            subMenuContainer.Styles.Add(new Style(x => x.OfType<Border>().Name("SubMenuContainer"))
            {
                Setters =
                {
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new DoubleTransition
                        {
                            Property = Layoutable.HeightProperty,
                            Duration = TimeSpan.FromMilliseconds(200),
                            Easing = new CubicEaseInOut()
                        },
                        new DoubleTransition
                        {
                            Property = Visual.OpacityProperty,
                            Duration = TimeSpan.FromMilliseconds(200),
                            Easing = new CubicEaseInOut()
                        }
                    }),
                    new Setter(Layoutable.HeightProperty, 0d),
                    new Setter(Visual.OpacityProperty, 0d)
                }
            });

            // When open, height comes from SubItemsHeight, a concrete number, so the height
            // transition has two numeric endpoints to animate between; for example from 0 to a
            // bound 96 over 200 ms with cubic easing.
            subMenuContainer.Styles.Add(new Style(x => x.OfType<Border>().Name("SubMenuContainer").Class("launcherNavSubMenuOpen"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, new Binding("SubItemsHeight")),
                    new Setter(Visual.OpacityProperty, 1d)
                }
            });

            // Panel, presenter and item template come from the same builders used elsewhere in the
            // view; each sub-item is built by BuildNavItemTemplate with a null first argument.
            var subItems = new ItemsControl
            {
                Name = "SubItems",
                VerticalAlignment = VerticalAlignment.Top,
                ItemsPanel = new FuncTemplate<Panel?>(BuildNavItemsPanel),
                Template = new FuncControlTemplate<ItemsControl>(BuildNavItemsPresenter),
                ItemTemplate = new FuncDataTemplate<object>((_, scope) => view.BuildNavItemTemplate(null, scope))
            };
            subItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("SubItems"));
            // Registered under its name so the view can reach the sub-item list through this
            // scope.
            nameScope.Register("SubItems", subItems);
            subMenuContainer.Child = subItems;
            root.Children.Add(subMenuContainer);

            return root;
        }
    }
}
