/*
 * Static factory methods each build one piece of the add-on view's visual tree when asked. Build_9
 * and Build_11 return horizontal wrap panels. Build_10 and Build_12 return badge borders whose
 * parts bind by property name to the current data context. Build_13 returns a DataTemplate whose
 * content is built later through a pointer to Build_14. Every method takes the service provider so
 * that resource and binding extensions resolve against the caller's context. The reflection
 * bindings are resolved at runtime against whatever object is the data context, so a misspelled
 * property name fails silently.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Projektanker.Icons.Avalonia;
using System;

namespace SoltaLor.Views
{
    public partial class AddonsView : UserControl
    {
        private partial class XamlClosure_8
        {
            public static object Build_9(IServiceProvider serviceProvider)
            {
                WrapPanel wrapPanel = new WrapPanel();
                // Template priority ranks below a local value, so a value set directly on the
                // panel still overrides this horizontal default.
                wrapPanel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, Avalonia.Data.BindingPriority.Template);
                return wrapPanel;
            }

            public static object Build_10(IServiceProvider serviceProvider)
            {
                Border border = new Border();
                border.Classes.Add("addon-badge");
                border.Classes.Add("addon-issue");
                // The badge color comes from the item's ColorHex string, passed through the
                // StringToBrushConverter resource. That resource is looked up once, statically,
                // while the badge is built.
                border.Bind(Border.BackgroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension("ColorHex")
                {
                    Converter = (Avalonia.Data.Converters.IValueConverter)new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("StringToBrushConverter").ProvideValue(serviceProvider)
                }.ProvideValue(serviceProvider));
                TextBlock textBlock = new TextBlock();
                // The TextBlock itself serves as the tooltip, so hovering anywhere on the badge
                // shows the item's Description.
                ToolTip.SetTip(border, textBlock);
                textBlock.Bind(TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension("Description").ProvideValue(serviceProvider));
                textBlock.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
                // Wrapping plus a 300-unit cap keeps a long description from becoming one very
                // wide tooltip line.
                textBlock.MaxWidth = 300.0;
                StackPanel stackPanel = new StackPanel();
                border.Child = stackPanel;
                stackPanel.Orientation = Orientation.Horizontal;
                // Vertical centering lines up the warning glyph and the tag text inside the badge.
                stackPanel.VerticalAlignment = VerticalAlignment.Center;
                StackPanel stackPanel3 = stackPanel;
                Icon icon = new Icon();
                icon.Value = "fa-solid fa-exclamation-triangle";
                // A dynamic resource lets the glyph color follow theme changes at runtime, unlike
                // the static converter lookup above.
                icon.Bind(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("LauncherTextBrush").ProvideValue(serviceProvider));
                icon.FontSize = 11.0;
                icon.Margin = new Avalonia.Thickness(0.0, 0.0, 5.0, 0.0);
                stackPanel3.Children.Add(icon);
                TextBlock textBlock2 = new TextBlock();
                // The visible label is the item's TagName, and the tooltip carries the longer
                // Description.
                textBlock2.Bind(TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension("TagName").ProvideValue(serviceProvider));
                textBlock2.Bind(TextBlock.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("LauncherTextBrush").ProvideValue(serviceProvider));
                textBlock2.FontSize = 11.0;
                textBlock2.FontWeight = Avalonia.Media.FontWeight.SemiBold;
                textBlock2.VerticalAlignment = VerticalAlignment.Center;
                stackPanel3.Children.Add(textBlock2);
                return border;
            }

            public static object Build_11(IServiceProvider serviceProvider)
            {
                WrapPanel wrapPanel = new WrapPanel();
                // Same setup as Build_9; the same template-priority rule applies.
                wrapPanel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, Avalonia.Data.BindingPriority.Template);
                return wrapPanel;
            }

            public static object Build_12(IServiceProvider serviceProvider)
            {
                Border border = new Border();
                border.Classes.Add("addon-badge");
                // This category badge differs from Build_10 in that it has no background binding,
                // tooltip or fixed warning icon.
                border.Classes.Add("addon-category");
                StackPanel stackPanel = new StackPanel();
                border.Child = stackPanel;
                stackPanel.Orientation = Orientation.Horizontal;
                stackPanel.Spacing = 5.0;
                StackPanel stackPanel3 = stackPanel;
                Icon icon = new Icon();
                // The glyph is read from the item's Icon property instead of being fixed.
                icon.Bind(Icon.ValueProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension("Icon").ProvideValue(serviceProvider));
                icon.FontSize = 11.0;
                // A fixed width of 13 keeps the following names aligned even when different glyphs
                // have different natural widths.
                icon.Width = 13.0;
                icon.Bind(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("LauncherTextSecondaryBrush").ProvideValue(serviceProvider));
                stackPanel3.Children.Add(icon);
                TextBlock textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension("Name").ProvideValue(serviceProvider));
                textBlock.FontSize = 11.0;
                textBlock.Bind(TextBlock.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("LauncherTextSecondaryBrush").ProvideValue(serviceProvider));
                stackPanel3.Children.Add(textBlock);
                return border;
            }

            public static unsafe object Build_13(IServiceProvider serviceProvider)
            {
                Avalonia.Markup.Xaml.Templates.DataTemplate result = new Avalonia.Markup.Xaml.Templates.DataTemplate();
                // No content is built here. The runtime helper stores a factory that calls
                // Build_14 with this service provider whenever the template's content is
                // requested.
                result.Content = (object)Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Avalonia.Controls.Control>((nint)(delegate*<IServiceProvider, object>)(&Build_14), serviceProvider);
                return result;
            }
        }
    }
}
