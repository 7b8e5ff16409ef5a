/*
 * Splits a banner's width between a side panel and artwork whose height is nine sixteenths of its
 * width. Compute fixes the panel width first, then gives the artwork the leftover width, narrowed
 * so its height stays within a limit taken from the view height.
 */
using System;

namespace SoltaLor.Views;

internal static class NewsBannerLayout
{
    internal const double ArtworkAspect = 9.0 / 16.0;
    internal const double MinPanelWidth = 280;
    internal const double MaxPanelWidth = 400;
    internal const double MaxPanelShare = 0.38;
    internal const double HeightShare = 0.65;
    internal const double MinArtworkHeightLimit = 340;
    internal const double MaxArtworkHeightLimit = 800;
    internal const double DefaultArtworkHeightLimit = 600;

    internal static double ArtworkHeightLimit(double viewHeight)
    {
        // NaN, zero, negative and infinite heights all fall back to 600.
        if (!(viewHeight > 0) || double.IsInfinity(viewHeight))
            return DefaultArtworkHeightLimit;

        return Math.Clamp(viewHeight * HeightShare, MinArtworkHeightLimit, MaxArtworkHeightLimit);
    }

    internal static double PanelWidthFor(double bannerWidth, double preferredPanelWidth)
    {
        // The cap is 38% of the banner width, kept between 280 and 400, so it never drops below
        // the Clamp minimum.
        var maxPanelWidth = Math.Max(MinPanelWidth, Math.Min(MaxPanelWidth, bannerWidth * MaxPanelShare));
        var requestedWidth = double.IsNaN(preferredPanelWidth) ? MinPanelWidth : preferredPanelWidth;
        return Math.Clamp(requestedWidth, MinPanelWidth, maxPanelWidth);
    }

    internal static Result Compute(double bannerWidth, double viewHeight, double preferredPanelWidth)
    {
        var panelWidth = PanelWidthFor(bannerWidth, preferredPanelWidth);
        // Example: banner 1000, view 1000, NaN preference gives panel 280, available 720,
        // height-limited width 650 / 0.5625 ≈ 1155.6, so the artwork is 720 by 405.
        var availableWidth = Math.Max(0, bannerWidth - panelWidth);
        var heightLimitedWidth = ArtworkHeightLimit(viewHeight) / ArtworkAspect;
        var artworkWidth = Math.Min(availableWidth, heightLimitedWidth);

        return new Result(panelWidth, artworkWidth, artworkWidth * ArtworkAspect);
    }

    internal readonly record struct Result(double PanelWidth, double ArtworkWidth, double ArtworkHeight)
    {
        public double StageWidth => ArtworkWidth + PanelWidth;
    }
}
