/*
 * Builds a single placeholder image, created on first use and shared by every caller. It is a 640
 * by 360 dark diagonal gradient, with the app logo drawn faintly over it when that asset loads.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace SoltaLor.Services;

internal static class ContentImagePlaceholder
{
    /// <summary>
    /// Lazy defers the drawing until Image is first read. In its default mode it builds the image
    /// only once, even if several threads touch it at the same time.
    /// </summary>
    private static readonly Lazy<IImage> Shared = new(Create);

    internal static IImage Image => Shared.Value;

    private static IImage Create()
    {
        var drawing = new DrawingGroup();

        drawing.Children.Add(new GeometryDrawing
        {
            Brush = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#22190F"), 0),
                    new GradientStop(Color.Parse("#0D0A07"), 1),
                },
            },
            Geometry = new RectangleGeometry(new Rect(0, 0, 640, 360)),
        });

        try
        {
            using var stream = AssetLoader.Open(new Uri("avares://SoltaLor/Assets/arcadia_logo.png"));
            var logo = new Bitmap(stream);
            drawing.Children.Add(new DrawingGroup
            {
                Opacity = 0.35,
                Children =
                {
                    new ImageDrawing
                    {
                        // The logo is 300 units wide, and its height keeps the bitmap's aspect
                        // ratio. A 600 by 300 logo, for example, gets a 150-unit height placed at
                        // (170, 140).
                        ImageSource = logo,
                        Rect = new Rect(170, 140, 300, 300 * logo.Size.Height / logo.Size.Width),
                    },
                },
            });
        }
        catch (Exception)
        {
            // logo missing: the dark gradient alone is the placeholder
        }

        // The logo bitmap is not disposed here because the returned drawing still draws from it.
        return new DrawingImage(drawing);
    }
}
