/*
 * Draws a fading trail of line segments that travels around the inside of a rounded rectangle
 * filling the control. Phase places the trail's head as a fraction of the perimeter, so animating
 * it from 0 to 1 moves the trail one full lap, and other values wrap around. Each render walks the
 * outline clockwise through straight edges and quarter arcs, using pens from a static table shared
 * by all instances.
 */
using System;
using Avalonia;
using Avalonia.Media;

namespace SoltaLor.Controls;

/// <summary>角丸の縁を流れる光の軌跡を描く。</summary>
public sealed class PromoEdgeHighlight : Avalonia.Controls.Control
{
    public static readonly StyledProperty<double> PhaseProperty =
        AvaloniaProperty.Register<PromoEdgeHighlight, double>(nameof(Phase));

    public static readonly StyledProperty<double> EdgeCornerRadiusProperty =
        AvaloniaProperty.Register<PromoEdgeHighlight, double>(nameof(EdgeCornerRadius), 6);

    /// <summary>軌跡を分割する線分の数。大きいほど滑らかな円弧で描くが、描画コストも上がる。</summary>
    private const int Segments = 96;
    /// <summary>縁線の太さ。</summary>
    private const double StrokeWidth = 1.2;
    private static readonly Pen[] TrailPens = CreateTrailPens();

    static PromoEdgeHighlight()
    {
        // Changing either property invalidates the visual, so the next frame redraws the trail.
        AffectsRender<PromoEdgeHighlight>(PhaseProperty, EdgeCornerRadiusProperty);
    }

    public double Phase
    {
        get => GetValue(PhaseProperty);
        set => SetValue(PhaseProperty, value);
    }

    public double EdgeCornerRadius
    {
        get => GetValue(EdgeCornerRadiusProperty);
        set => SetValue(EdgeCornerRadiusProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        // 線の中心が縁に乗るよう少しだけ内側に寄せて描く
        double w = Bounds.Width - StrokeWidth;
        double h = Bounds.Height - StrokeWidth;
        if (w <= 0 || h <= 0) return;

        // The radius shrinks by half the stroke to match the inset outline. Example: 200x40 bounds
        // with radius 6 give w=198.8, h=38.8, r=5.4, straight runs of 188 and 28, quarter arcs of
        // about 8.48, a perimeter of about 465.9 and a trail about 83.9 long.
        double r = Math.Min(EdgeCornerRadius - 0.6, Math.Min(w, h) / 2);
        double straightX = w - 2 * r;
        double straightY = h - 2 * r;
        double quarter = Math.PI * r / 2;
        double perimeter = 2 * (straightX + straightY) + 4 * quarter;
        double trailLength = Math.Min(90, perimeter * 0.18);
        double head = Phase * perimeter;

        // 上辺 → 右上コーナー → 右辺 → 右下 → 下辺 → 左下 → 左辺 → 左上 の順に辿る
        double[] lengths = { straightX, quarter, straightY, quarter, straightX, quarter, straightY, quarter };

        Point At(double distance)
        {
            // The double modulo maps negative distances, such as a tail behind zero, into the
            // range from 0 up to the perimeter.
            distance = ((distance % perimeter) + perimeter) % perimeter;
            int segment = 0;
            while (segment < 7 && distance > lengths[segment]) distance -= lengths[segment++];
            // Stopping at index 7 keeps any rounding leftover on the last arc, and a is the angle
            // swept into the current arc.
            double a = distance / r;
            Point p = segment switch
            {
                0 => new Point(r + distance, 0),
                1 => new Point(w - r + r * Math.Sin(a), r - r * Math.Cos(a)),
                2 => new Point(w, r + distance),
                3 => new Point(w - r + r * Math.Cos(a), h - r + r * Math.Sin(a)),
                4 => new Point(w - r - distance, h),
                5 => new Point(r - r * Math.Sin(a), h - r + r * Math.Cos(a)),
                6 => new Point(0, h - r - distance),
                _ => new Point(r - r * Math.Cos(a), r - r * Math.Sin(a)),
            };
            // Adds half the stroke width back, so the line's centre lies on the inset outline.
            return new Point(p.X + 0.6, p.Y + 0.6);
        }

        // 末尾から頭(head)までのtrailLengthをSegments本の線分で辿る。頭に近いほど濃い
        Point previous = At(head - trailLength);
        for (int i = 0; i < Segments; i++)
        {
            Point next = At(head - trailLength + trailLength * (i + 1) / Segments);
            context.DrawLine(TrailPens[i], previous, next);
            previous = next;
        }
    }

    /// <summary>iが大きい(頭に近い)ほど濃い。</summary>
    private static Pen[] CreateTrailPens()
    {
        var pens = new Pen[Segments];
        for (int i = 0; i < Segments; i++)
        {
            // Alpha is 180 times ((i+1)/96) to the power 1.6, so the head pen reaches 180 and the
            // pens near the tail round down to almost nothing.
            byte alpha = (byte)(180 * Math.Pow((i + 1.0) / Segments, 1.6));
            pens[i] = new Pen(new SolidColorBrush(Color.FromArgb(alpha, 0xF0, 0xD2, 0x70)),
                StrokeWidth);
        }
        return pens;
    }
}
