/*
 * Builds, in code, the controls for two kinds of filter entries: category entries and author
 * entries. Each builder returns a fresh CheckBox whose content, text and state are bound by
 * property name to whatever data context the control receives. The item object must therefore
 * expose IsSelected and Name, plus Icon for categories or IsGameMaster and IsTeamMember for
 * authors.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using SoltaLor.ViewModels;
using Projektanker.Icons.Avalonia;

namespace SoltaLor.Views;

public partial class AddonsView : UserControl
{
    private static Control BuildCategoryItem()
    {
        var checkBox = new CheckBox();
        // IsChecked binds two-way by default, so ticking the box writes the new state back to
        // IsSelected.
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        // The checkbox content is a layout panel rather than text, so the accessible name is bound
        // to Name explicitly.
        checkBox.Bind(AutomationProperties.NameProperty, new Binding("Name"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        checkBox.Content = grid;

        var icon = new Icon
        {
            Width = 16,
            FontSize = 13,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Bind(Icon.ValueProperty, new Binding("Icon"));
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var name = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);

        return checkBox;
    }

    private static Control BuildAuthorItem()
    {
        var checkBox = new CheckBox();
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        checkBox.Bind(AutomationProperties.NameProperty, new Binding("Name"));

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        checkBox.Content = panel;

        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Classes.Add("addon-author");
        // These classes are switched on while their flag is true, letting styles aimed at
        // addon-author text recolor game masters and team members.
        name.BindClass("gm", new Binding("IsGameMaster"), null);
        name.BindClass("team", new Binding("IsTeamMember"), null);
        panel.Children.Add(name);

        var gameMasterIcon = new Icon
        {
            Value = "fa-solid fa-shield-halved",
            Foreground = new ImmutableSolidColorBrush(0xFFFF8000),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Each badge shows only while its flag is true; an author with both flags shows both
        // badges, shield first.
        gameMasterIcon.Bind(Visual.IsVisibleProperty, new Binding("IsGameMaster"));
        ToolTip.SetTip(gameMasterIcon, "GM");
        panel.Children.Add(gameMasterIcon);

        var teamIcon = new Icon
        {
            Value = "fa-solid fa-users",
            Foreground = new ImmutableSolidColorBrush(0xFF73C7D5),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        teamIcon.Bind(Visual.IsVisibleProperty, new Binding("IsTeamMember"));
        ToolTip.SetTip(teamIcon, "Chronicles of Arcadia Team");
        panel.Children.Add(teamIcon);

        return checkBox;
    }
}
