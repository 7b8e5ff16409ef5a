/*
 * Lays out visible children in a grid whose column count follows the available width. It fits as
 * many columns of at least MinItemWidth as possible, up to MaxColumns, and shares the leftover
 * width equally so the tiles stretch. Measure and arrange take the column count and tile width
 * from the same helpers. Each row is as tall as its tallest child, and hidden children take no
 * cell.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace SoltaLor.Controls;

/// <summary>
/// 利用可能な横幅に応じて列数を決めるパネル。
/// ウィンドウ幅が変わっても、カードは約MinItemWidth幅を保ちつつ最大MaxColumnsまで自動で並ぶ。
/// </summary>
public class ResponsiveTilePanel : Panel
{
    public static readonly StyledProperty<double> MinItemWidthProperty =
        AvaloniaProperty.Register<ResponsiveTilePanel, double>(nameof(MinItemWidth), 260);

    public static readonly StyledProperty<double> ColumnSpacingProperty =
        AvaloniaProperty.Register<ResponsiveTilePanel, double>(nameof(ColumnSpacing), 12);

    public static readonly StyledProperty<double> RowSpacingProperty =
        AvaloniaProperty.Register<ResponsiveTilePanel, double>(nameof(RowSpacing), 12);

    public static readonly StyledProperty<int> MaxColumnsProperty =
        AvaloniaProperty.Register<ResponsiveTilePanel, int>(nameof(MaxColumns), 5);

    static ResponsiveTilePanel()
    {
        // A change to any of these triggers a new measure pass.
        AffectsMeasure<ResponsiveTilePanel>(MinItemWidthProperty, ColumnSpacingProperty,
            RowSpacingProperty, MaxColumnsProperty);
    }

    public double MinItemWidth
    {
        get => GetValue(MinItemWidthProperty);
        set => SetValue(MinItemWidthProperty, value);
    }

    public double ColumnSpacing
    {
        get => GetValue(ColumnSpacingProperty);
        set => SetValue(ColumnSpacingProperty, value);
    }

    public double RowSpacing
    {
        get => GetValue(RowSpacingProperty);
        set => SetValue(RowSpacingProperty, value);
    }

    public int MaxColumns
    {
        get => GetValue(MaxColumnsProperty);
        set => SetValue(MaxColumnsProperty, value);
    }

    /// <summary>指定幅に収まる列数を計算する。</summary>
    internal static int GetColumnCount(double availableWidth, double minItemWidth, double spacing, int maxColumns)
    {
        int capped = Math.Max(1, maxColumns);
        // A non-positive maxColumns still allows one column, and an unbounded width or a
        // non-positive tile width falls back to a single column.
        if (double.IsNaN(availableWidth) || double.IsInfinity(availableWidth) || minItemWidth <= 0)
        {
            return 1;
        }
        spacing = Math.Max(0, spacing);
        // Adding one spacing to the width accounts for n tiles needing only n-1 gaps. For example,
        // 800 wide with 260 tiles and 12 spacing gives floor(812/272)=2 columns, while 1100 wide
        // gives floor(1112/272)=4.
        int columns = (int)Math.Floor((availableWidth + spacing) / (minItemWidth + spacing));
        return Math.Clamp(columns, 1, capped);
    }

    private double GetItemWidth(double availableWidth, int columns)
    {
        if (double.IsNaN(availableWidth) || double.IsInfinity(availableWidth))
        {
            return MinItemWidth;
        }
        double spacing = Math.Max(0, ColumnSpacing);
        // Splits the width left after the gaps evenly, so 800 wide in 2 columns with 12 spacing
        // gives tiles 394 wide.
        return Math.Max(0, (availableWidth - spacing * (columns - 1)) / columns);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        int columns = GetColumnCount(availableSize.Width, MinItemWidth, ColumnSpacing, MaxColumns);
        double itemWidth = GetItemWidth(availableSize.Width, columns);
        // Children get the tile width but unlimited height, so their desired height decides how
        // tall each row is.
        var childConstraint = new Size(itemWidth, double.PositiveInfinity);

        double totalHeight = 0;
        double rowHeight = 0;
        int inRow = 0;
        int rows = 0;
        foreach (Control child in Children.OfType<Control>())
        {
            if (!child.IsVisible) continue;
            child.Measure(childConstraint);
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            if (++inRow == columns)
            {
                totalHeight += rowHeight;
                rows++;
                rowHeight = 0;
                inRow = 0;
            }
        }
        // Counts a final, partly filled row.
        if (inRow > 0)
        {
            totalHeight += rowHeight;
            rows++;
        }
        // Row spacing goes only between rows, never after the last one.
        if (rows > 1)
        {
            totalHeight += Math.Max(0, RowSpacing) * (rows - 1);
        }

        // With unbounded width, the panel reports only the width its tiles and gaps need, which is
        // MinItemWidth because columns is then 1. Otherwise it claims the full available width.
        double width = double.IsInfinity(availableSize.Width)
            ? itemWidth * columns + Math.Max(0, ColumnSpacing) * (columns - 1)
            : availableSize.Width;
        return new Size(width, totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Columns are recomputed from the final width, so the layout follows finalSize even when
        // it differs from the measured width.
        int columns = GetColumnCount(finalSize.Width, MinItemWidth, ColumnSpacing, MaxColumns);
        double itemWidth = GetItemWidth(finalSize.Width, columns);
        double columnSpacing = Math.Max(0, ColumnSpacing);
        double rowSpacing = Math.Max(0, RowSpacing);

        // This buffer is reused for every row, and only the first inRow entries are current.
        var row = new Control[columns];
        double y = 0;
        int inRow = 0;
        foreach (Control child in Children.OfType<Control>())
        {
            if (!child.IsVisible) continue;
            row[inRow++] = child;
            if (inRow == columns)
            {
                y = ArrangeRow(row, inRow, y, itemWidth, columnSpacing) + rowSpacing;
                inRow = 0;
            }
        }
        if (inRow > 0)
        {
            // The last partial row stays left-aligned, leaving its right-hand cells empty.
            ArrangeRow(row, inRow, y, itemWidth, columnSpacing);
        }
        return finalSize;
    }

    /// <summary>
    /// Gives every child in the row the tile width and the row's tallest desired height from the
    /// last measure, then returns the row's bottom edge.
    /// </summary>
    private static double ArrangeRow(Control[] row, int count, double y, double itemWidth, double columnSpacing)
    {
        double rowHeight = 0;
        for (int i = 0; i < count; i++)
        {
            rowHeight = Math.Max(rowHeight, row[i].DesiredSize.Height);
        }
        for (int i = 0; i < count; i++)
        {
            row[i].Arrange(new Rect(i * (itemWidth + columnSpacing), y, itemWidth, rowHeight));
        }
        return y + rowHeight;
    }
}
