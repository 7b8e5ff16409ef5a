using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace SoltaLor.Controls;

/// <summary>
/// The sheen laid over game-styled headers and buttons: a soft light band along the top edge that
/// fades out downwards. Decoration only, it takes no pointer input.
/// </summary>
public class GameHeaderTexture : Control
{
    private static readonly IBrush SheenBrush = new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(Color.FromArgb(0x30, 0xFF, 0xE8, 0xC0), 0),
            new GradientStop(Color.FromArgb(0x0C, 0xFF, 0xE8, 0xC0), 0.45),
            new GradientStop(Color.FromArgb(0x00, 0xFF, 0xE8, 0xC0), 1)
        }
    }.ToImmutable();

    public GameHeaderTexture()
    {
        IsHitTestVisible = false;
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            return;
        }

        context.FillRectangle(SheenBrush, new Rect(Bounds.Size));
    }
}
