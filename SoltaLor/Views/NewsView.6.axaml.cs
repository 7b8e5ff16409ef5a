/*
 * Builds one news card for the news list: a fixed-width outer border holding a button, which wraps
 * a card with an image area above a text column. The outer width follows the enclosing
 * UserControl's DataContext, and a click goes to the root object's OpenLink handler. The image
 * height is derived from the width of an ancestor Border. Three text elements are registered in
 * the name scope so that element-name bindings can read their sizes. Those sizes feed
 * static-resource converters that set the patch-info line's line limit and its fitted caption
 * text.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SoltaLor.Controls;
using SoltaLor.Converters;

namespace SoltaLor.Views
{
    public partial class NewsView : UserControl
    {
        private partial class XamlClosure_15
        {
            /// <summary>
            /// Every call builds a new tree and registers its names in the name scope taken from
            /// the context built from the service provider.
            /// </summary>
            public static object Build_17(IServiceProvider serviceProvider)
            {
                var context = CreateContext(serviceProvider);
                INameScope nameScope = context.AvaloniaNameScope;
                // Element-name bindings hold this weak reference, so they do not keep the name
                // scope alive.
                var nameScopeReference = new WeakReference<INameScope>(nameScope);

                var root = new Border();
                // The binding walks up the logical tree to the nearest UserControl and reads
                // ItemWidth from that control's DataContext, so every card shares one width.
                root.Bind(Layoutable.WidthProperty, new Binding("DataContext.ItemWidth")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                });
                root.Margin = new Thickness(10.0, 10.0, 10.0, 10.0);

                var button = new Button();
                root.Child = button;
                button.Classes.Add("news-item");
                // Direct and Bubble both invoke OpenLink, which comes from the root object of the
                // context.
                button.AddHandler(Button.ClickEvent, context.RootObject.OpenLink, RoutingStrategies.Direct | RoutingStrategies.Bubble);
                // Tag holds the item's Link, the only per-item value placed on the button.
                button.Bind(Control.TagProperty, new Binding("Link"));
                button.HorizontalAlignment = HorizontalAlignment.Stretch;

                var card = new Border();
                button.Content = card;
                card.Classes.Add("post-card");

                var cardGrid = new Grid();
                card.Child = cardGrid;
                // Both rows size to their content, so the card's height is the image height plus
                // the text column's height.
                cardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.0, GridUnitType.Auto) });
                cardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0.0, GridUnitType.Auto) });

                var imageContainer = new Border();
                cardGrid.Children.Add(imageContainer);
                Grid.SetRow(imageContainer, 0);
                imageContainer.Classes.Add("post-image-container");

                var imageGrid = new Grid();
                imageContainer.Child = imageGrid;

                var image = new CrispImage();
                imageGrid.Children.Add(image);
                RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
                image.Bind(CrispImage.OriginalSourceProperty, new Binding("DisplayImage"));
                // The image takes the width of its nearest visual-tree Border ancestor.
                image.Bind(Layoutable.WidthProperty, new Binding("Bounds.Width")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(Border),
                        Tree = TreeType.Visual
                    }
                });
                // Height reads the same ancestor width, passed through AspectRatioConverter with
                // the string parameter ".5625".
                image.Bind(Layoutable.HeightProperty, new Binding("Bounds.Width")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(Border),
                        Tree = TreeType.Visual
                    },
                    Converter = AspectRatioConverter.Instance,
                    ConverterParameter = ".5625"
                });

                // The gradient is added after the image in the same grid cell, so it is drawn over
                // the image.
                var gradient = new Border();
                imageGrid.Children.Add(gradient);
                gradient.Classes.Add("post-image-gradient");

                var content = new StackPanel();
                cardGrid.Children.Add(content);
                Grid.SetRow(content, 1);
                content.Classes.Add("post-card-content");
                content.Name = "CardContent";
                // Registering the name lets the "#CardContent" path and the ElementName bindings
                // below find this panel.
                nameScope.Register("CardContent", content);

                // CardBodyLines receives the rendered heights of the title and subtitle, and its
                // result is stored in the panel's Tag.
                var bodyLines = new MultiBinding
                {
                    Converter = (IMultiValueConverter)new StaticResourceExtension("CardBodyLines").ProvideValue(context)
                };
                // The binding refers to CardTitle before that name is registered, so the element
                // is looked up by name when the binding resolves.
                bodyLines.Bindings.Add(new Binding("Bounds.Height") { ElementName = "CardTitle", NameScope = nameScopeReference });
                bodyLines.Bindings.Add(new Binding("Bounds.Height") { ElementName = "CardSubtitle", NameScope = nameScopeReference });
                content.Bind(Control.TagProperty, bodyLines);

                var title = new TextBlock();
                content.Children.Add(title);
                title.Name = "CardTitle";
                nameScope.Register("CardTitle", title);
                title.Bind(EmojiText.SourceProperty, new Binding("Title"));
                title.Classes.Add("news-title");

                var date = new TextBlock();
                content.Children.Add(date);
                date.Bind(TextBlock.TextProperty, new Binding("Date")
                {
                    Converter = (IValueConverter)new StaticResourceExtension("DateFormatConverter").ProvideValue(context)
                });
                date.Classes.Add("news-date");

                var subtitle = new TextBlock();
                content.Children.Add(subtitle);
                subtitle.Name = "CardSubtitle";
                nameScope.Register("CardSubtitle", subtitle);
                subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
                subtitle.Classes.Add("news-subtitle");
                // When IsDescVisible is false, the subtitle is hidden.
                subtitle.Bind(Visual.IsVisibleProperty, new Binding("IsDescVisible"));

                var patchInfo = new TextBlock();
                content.Children.Add(patchInfo);
                patchInfo.Classes.Add("news-patch-info");
                // MaxLines comes from the value that CardBodyLines placed in CardContent.Tag.
                patchInfo.Bind(TextBlock.MaxLinesProperty, new Binding("#CardContent.Tag") { NameScope = nameScopeReference });

                // CardCaptionFit gets the raw PatchInfoCardText, the panel's width and the same
                // Tag value, and returns the text that is shown.
                var caption = new MultiBinding
                {
                    Converter = (IMultiValueConverter)new StaticResourceExtension("CardCaptionFit").ProvideValue(context)
                };
                caption.Bindings.Add(new Binding("PatchInfoCardText"));
                caption.Bindings.Add(new Binding("Bounds.Width") { ElementName = "CardContent", NameScope = nameScopeReference });
                caption.Bindings.Add(new Binding("Tag") { ElementName = "CardContent", NameScope = nameScopeReference });
                patchInfo.Bind(TextBlock.TextProperty, caption);

                return root;
            }
        }
    }
}
