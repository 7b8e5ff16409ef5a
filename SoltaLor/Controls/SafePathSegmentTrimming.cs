/*
 * Trims text with a path-segment ellipsis first and falls back to a character ellipsis when that
 * result throws or comes out wider than the available width. Both strategies are built from the
 * same create info and wrapped in one Properties object, which chooses between them on each
 * Collapse call.
 */
using System;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;

namespace SoltaLor.Controls;

/// <summary>
/// 表示領域に実際に収まるパス省略表示だけを使う。
/// パス省略の結果が表示幅に収まらない場合や省略処理が失敗した場合は、
/// 文字単位の省略表示へ切り替える。
/// </summary>
public sealed class SafePathSegmentTrimming : TextTrimming
{
    /// <summary>
    /// This instance is shared, and each call builds fresh collapsing properties.
    /// </summary>
    public static SafePathSegmentTrimming Instance { get; } = new();

    public override TextCollapsingProperties CreateCollapsingProperties(TextCollapsingCreateInfo createInfo)
    {
        return new Properties(
            PathSegmentEllipsis.CreateCollapsingProperties(createInfo),
            CharacterEllipsis.CreateCollapsingProperties(createInfo));
    }

    private sealed class Properties : TextCollapsingProperties
    {
        private readonly TextCollapsingProperties _path;
        private readonly TextCollapsingProperties _fallback;

        public Properties(TextCollapsingProperties path, TextCollapsingProperties fallback)
        {
            _path = path;
            _fallback = fallback;
        }

        /// <summary>
        /// Width, symbol and flow direction are all reported from the path strategy.
        /// </summary>
        public override double Width => _path.Width;
        public override TextRun Symbol => _path.Symbol;
        public override FlowDirection FlowDirection => _path.FlowDirection;

        public override TextRun[] Collapse(TextLine textLine)
        {
            TextRun[] result;
            try
            {
                result = _path.Collapse(textLine);
            }
            catch (ArgumentException)
            {
                return _fallback.Collapse(textLine);
            }
            catch (InvalidOperationException)
            {
                return _fallback.Collapse(textLine);
            }

            if (result == null)
            {
                // A null result is returned unchanged, without trying the fallback.
                return result;
            }

            // Half a unit of slack absorbs rounding before the path result counts as too wide.
            if (MeasureWidth(result) > Width + 0.5)
            {
                return _fallback.Collapse(textLine);
            }

            return result;
        }

        private static double MeasureWidth(TextRun[] runs)
        {
            double width = 0;
            foreach (TextRun run in runs)
            {
                // Only drawable runs carry a size, so any other run adds no width.
                if (run is DrawableTextRun drawable)
                {
                    width += drawable.Size.Width;
                }
            }
            return width;
        }
    }
}
