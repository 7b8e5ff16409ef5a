/*
 * Keeps shorter settings columns in view while their scroll viewer scrolls, logs graphic layout
 * sizes on resize, parses backup archive names and deletes a downloaded settings archive. The two
 * scroll handlers look up their column panels by name and pass them to ApplyStickyColumns.
 * ApplyStickyColumns measures each panel with GetActualContentHeight and pushes shorter panels
 * down by raising their top margin. Each panel's first-seen margin is cached in
 * _stickyColumnBaseMargins, so every pass starts from that base instead of stacking shifts.
 * CleanupSettingsArchive clears _settingsArchivePath and _settingsDownloadUrl, which it shares
 * with the rest of the class, when it finishes.
 */
using Avalonia;
using Avalonia.Controls;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SoltaLor.Views;

public partial class SettingsView : UserControl
{
    // Cleanup settings archive after import
    private async Task CleanupSettingsArchive()
    {
        // With no archive path set nothing runs, including the finally block that clears both
        // fields.
        if (!string.IsNullOrEmpty(_settingsArchivePath))
        {
            try
            {
                // Wait a bit to ensure no files are in use
                await Task.Delay(100);
                
                if (File.Exists(_settingsArchivePath))
                {
                    File.Delete(_settingsArchivePath);
                    Console.WriteLine($"Cleaned up settings archive: {_settingsArchivePath}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error cleaning up settings archive: {ex.Message}");
                // Try again after a longer delay
                try
                {
                    // A second attempt follows a longer pause; if it fails too, the error is only
                    // logged and the method does not throw.
                    await Task.Delay(500);
                    if (File.Exists(_settingsArchivePath))
                    {
                        File.Delete(_settingsArchivePath);
                        Console.WriteLine($"Cleaned up settings archive on retry: {_settingsArchivePath}");
                    }
                }
                catch (Exception retryEx)
                {
                    Console.WriteLine($"Error cleaning up settings archive on retry: {retryEx.Message}");
                }
            }
            finally
            {
                // Both fields are cleared whether the delete succeeded, failed twice, or found no
                // file.
                _settingsArchivePath = null;
                _settingsDownloadUrl = null;
            }
        }
    }
    private string? ExtractUniqueIdFromFilename(string filename)
    {
        // Expected format: SettingsBackup_YYYYMMDD_HHMMSS_UNIQUEID.zip
        // We want to extract the UNIQUEID part
        var match = System.Text.RegularExpressions.Regex.Match(filename, @"SettingsBackup_\d{8}_\d{6}_([a-f0-9]{8})\.zip$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // The pattern is anchored only at the end and ignores case, so a name such as
        // "SettingsBackup_11111111_222222_ab12cd34.zip" yields "ab12cd34", even with a folder path
        // in front of it.
        if (match.Success)
        {
            return match.Groups[1].Value;
        }
        return null;
    }
    
    // Helper method to get actual content height from a StackPanel
    private double GetActualContentHeight(StackPanel? panel)
    {
        // A null panel or one without children measures as 0.
        if (panel == null || panel.Children.Count == 0)
            return 0;
        
        double totalHeight = 0;
        int visibleChildCount = 0;
        
        // Sum up heights of all visible children
        foreach (var child in panel.Children)
        {
            if (child is Control control && control.IsVisible)
            {
                // Height comes from the last layout pass plus vertical margins; hidden children
                // add neither height nor spacing.
                totalHeight += control.Bounds.Height + control.Margin.Top + control.Margin.Bottom;
                visibleChildCount++;
            }
        }
        
        // Add spacing between children (only if there are multiple children)
        if (visibleChildCount > 1)
        {
            // For example, three visible children 100 high with spacing 8 give 300 + 16 = 316.
            totalHeight += panel.Spacing * (visibleChildCount - 1);
        }
        
        return totalHeight;
    }

    private Thickness GetStickyColumnBaseMargin(StackPanel panel)
    {
        // Only the first call records the panel's margin, so margins later shifted by
        // ApplyStickyColumns are never taken as the base.
        if (!_stickyColumnBaseMargins.TryGetValue(panel, out var baseMargin))
        {
            baseMargin = panel.Margin;
            _stickyColumnBaseMargins[panel] = baseMargin;
        }

        return baseMargin;
    }

    private void ApplyStickyColumns(ScrollViewer scrollViewer, params StackPanel[] columns)
    {
        var scrollOffset = scrollViewer.Offset.Y;
        var viewportHeight = scrollViewer.Viewport.Height;

        var measuredColumns = columns
            .Select(panel => (Panel: panel, BaseMargin: GetStickyColumnBaseMargin(panel), ContentHeight: GetActualContentHeight(panel)))
            .ToArray();

        foreach (var column in measuredColumns)
        {
            // Every column is reset to its base margin before any check, so no stale shift remains
            // if the early return below fires.
            column.Panel.Margin = column.BaseMargin;
        }

        // Max and Min throw on an empty array; the callers here pass two or three panels.
        var maxContentHeight = measuredColumns.Max(column => column.ContentHeight);
        var minContentHeight = measuredColumns.Min(column => column.ContentHeight);

        // When all columns are empty, or their heights differ by 10 or less, they stay at their
        // base margins.
        if (maxContentHeight <= 0 || Math.Abs(maxContentHeight - minContentHeight) <= 10)
            return;

        foreach (var column in measuredColumns)
        {
            if (column.ContentHeight >= maxContentHeight)
                continue;

            var columnBottomFromViewportTop = column.BaseMargin.Top + column.ContentHeight + column.BaseMargin.Bottom;
            // This is the scroll offset at which the column's bottom meets the viewport bottom,
            // clamped to 0 for columns shorter than the viewport.
            var maxAllowedOffset = Math.Max(0, columnBottomFromViewportTop - viewportHeight);

            if (scrollOffset <= maxAllowedOffset)
                continue;

            // The shift is how far scrolling has gone past that point, capped at the height gap to
            // the tallest column. For example, with zero margins, height 400, viewport 300 and
            // tallest 1000, the threshold is 100, and at offset 250 the shift is min(150, 600) =
            // 150.
            var maxOffsetDown = Math.Min(scrollOffset - maxAllowedOffset, maxContentHeight - column.ContentHeight);
            column.Panel.Margin = new Thickness(
                column.BaseMargin.Left,
                column.BaseMargin.Top + maxOffsetDown,
                column.BaseMargin.Right,
                column.BaseMargin.Bottom);
        }
    }


    // Sticky columns on vertical scroll
    private void VideoScrollViewer_ScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        var graphicLeftColumn = this.FindControl<StackPanel>("GraphicLeftColumn");
        var graphicRightColumn = this.FindControl<StackPanel>("GraphicRightColumn");
        var graphicShadowsColumn = this.FindControl<StackPanel>("GraphicShadowsColumn");
        
        // If any control is missing, the handler logs it and skips the update.
        if (graphicLeftColumn == null || graphicRightColumn == null || graphicShadowsColumn == null || VideoScrollViewer == null)
        {
            Console.WriteLine("[Sticky] Columns or ScrollViewer is null");
            return;
        }

        ApplyStickyColumns(VideoScrollViewer, graphicLeftColumn, graphicRightColumn, graphicShadowsColumn);
    }

    private void VideoHorizontalScrollViewer_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer)
        {
            Console.WriteLine("[GraphicLayout] SizeChanged sender is not ScrollViewer.");
            return;
        }

        var headersGrid = this.FindControl<Grid>("GraphicHeadersGrid");
        var contentGrid = this.FindControl<Grid>("GraphicContentGrid");

        // A width of -1 marks a grid that was not found.
        var headersWidth = headersGrid?.Bounds.Width ?? -1;
        var contentWidth = contentGrid?.Bounds.Width ?? -1;
        var colWidths = string.Empty;

        var headersColumns = headersGrid?.ColumnDefinitions;
        // Column widths are logged only when the headers grid has at least three column
        // definitions.
        if (headersColumns != null && headersColumns.Count >= 3)
        {
            colWidths =
                $" | ColWidths: [{headersColumns[0].ActualWidth:F0}, {headersColumns[1].ActualWidth:F0}, {headersColumns[2].ActualWidth:F0}]";
        }

        Console.WriteLine(
            $"[GraphicLayout] Viewer Width={scrollViewer.Bounds.Width:F0}, Extent={scrollViewer.Extent.Width:F0}, HeadersWidth={headersWidth:F0}, ContentWidth={contentWidth:F0}{colWidths}");
    }


    // Sticky columns on vertical scroll
    private void AudioScrollViewer_ScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        var audioLeftColumn = this.FindControl<StackPanel>("AudioLeftColumn");
        var audioRightColumn = this.FindControl<StackPanel>("AudioRightColumn");
        
        // Unlike the video handler, this one returns without logging.
        if (audioLeftColumn == null || audioRightColumn == null || AudioScrollViewer == null)
            return;

        ApplyStickyColumns(AudioScrollViewer, audioLeftColumn, audioRightColumn);
    }

}
