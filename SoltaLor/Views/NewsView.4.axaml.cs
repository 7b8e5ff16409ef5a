/*
 * Builds the UI pieces for the news view's banner carousel in code: converter resources, a
 * per-item banner template, a horizontal items panel and a fixed-size spacer.
 * AddConverterResources stores converter instances in this control's resources. BuildBannerItem
 * later looks one of them up by key. It must therefore run first, or the banner height binding
 * gets no converter. Each banner is an image inside a clipping grid, sized from the enclosing
 * Carousel's width.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using SoltaLor.Controls;
using SoltaLor.Converters;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace SoltaLor.Views
{
    public partial class NewsView : UserControl
    {
        /// <summary>
        /// Puts converter instances into this control's own resource dictionary under string keys,
        /// where bindings and FindResource can look them up. Setting a key again replaces the
        /// earlier instance.
        /// </summary>
        private void AddConverterResources()
        {
            Resources["InverseBoolConverter"] = new InverseBoolConverter();
            Resources["AspectRatioConverter"] = new AspectRatioConverter();
            // A second AspectRatioConverter, separate from the one above, with MaxHeight set to
            // 10000. It is kept under its own key for the banner height.
            Resources["BannerAspectRatioConverter"] = new AspectRatioConverter { MaxHeight = 10000d };
            Resources["ScrollOffsetToVisibilityConverter"] = new ScrollOffsetToVisibilityConverter();
            Resources["GridLengthConverter"] = new SoltaLor.Converters.GridLengthConverter();
            Resources["ColumnRatioConverter"] = new ColumnRatioConverter();
            Resources["SubtractConverter"] = new SubtractConverter();
            Resources["SubtractHeightConverter"] = new SubtractHeightConverter();
            Resources["DateFormatConverter"] = new DateFormatConverter();
        }

        private IDataTemplate CreateBannerTemplate()
        {
            // The item argument is unused; the built control reads DisplayImage through its
            // inherited data context.
            return new FuncDataTemplate<object>((item, scope) => BuildBannerItem(scope));
        }

        private Control BuildBannerItem(INameScope scope)
        {
            var clickableGrid = new Grid
            {
                Name = "ClickableGrid",
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ClipToBounds = true
            };
            // Registering the grid lets lookups in the template's scope find it by name. The call
            // is skipped when no scope is given.
            scope?.Register("ClickableGrid", clickableGrid);

            var image = new CrispImage
            {
                Stretch = Stretch.UniformToFill,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // HighQuality interpolation is set on this image so its bitmap is smoothed when
            // scaled.
            RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);

            image.Bind(CrispImage.OriginalSourceProperty, new Binding("DisplayImage"));
            image.Bind(WidthProperty, new Binding("Bounds.Width")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Carousel) }
            });
            // Height follows the same Carousel width, passed through the banner converter with
            // ".5625" as a string parameter. If AddConverterResources has not run, the as-cast
            // yields null and the width is bound unconverted.
            image.Bind(HeightProperty, new Binding("Bounds.Width")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Carousel) },
                Converter = this.FindResource("BannerAspectRatioConverter") as IValueConverter,
                ConverterParameter = ".5625"
            });

            clickableGrid.Children.Add(image);
            return clickableGrid;
        }

        private ITemplate<Panel> CreateHorizontalItemsPanel()
        {
            return new FuncTemplate<Panel>(() => new StackPanel { Orientation = Orientation.Horizontal });
        }

        private ITemplate<Control> CreateSpacerTemplate()
        {
            // Each call creates a new empty Panel of 16 by 16.
            return new FuncTemplate<Control>(() => new Panel { Width = 16d, Height = 16d });
        }
    }
}
