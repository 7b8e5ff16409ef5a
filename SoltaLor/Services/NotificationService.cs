using System;
using System.Collections.Generic;
using Avalonia.Threading;
using SoltaLor.Views;

namespace SoltaLor.Services;

/// <summary>
/// Shows toast notifications at the bottom right of the screen, stacked upwards. The same title
/// and message while its toast is still open only restarts that toast's lifetime.
/// </summary>
public static class NotificationService
{
    private const double StackSpacingDip = 8;

    /// <summary>
    /// Oldest first; touched only on the UI thread.
    /// </summary>
    internal static readonly List<NotificationWindow> OpenWindows = new();

    public static void Show(string title, string message)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            ShowCore(title, message);
        }
        else
        {
            Dispatcher.UIThread.Post(() => ShowCore(title, message));
        }
    }

    public static void Show(string title, Exception exception)
    {
        Show(title, exception.Message);
    }

    private static void ShowCore(string title, string message)
    {
        try
        {
            foreach (var open in OpenWindows)
            {
                if (open.NotificationTitle == title && open.NotificationMessage == message)
                {
                    open.RefreshLifetime();
                    Relayout();
                    return;
                }
            }

            var window = new NotificationWindow
            {
                NotificationTitle = title,
                NotificationMessage = message
            };
            OpenWindows.Add(window);
            window.FadeStateChanged += (_, _) => Relayout();
            window.SizeChanged += (_, _) => Relayout();
            window.Closed += (_, _) =>
            {
                OpenWindows.Remove(window);
                Relayout();
            };

            window.Show();
            Relayout();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NotificationService] Could not show '{title}': {ex.Message}");
        }
    }

    private static void Relayout()
    {
        // A toast that is fading out keeps its place but no longer holds space, so the ones above
        // it move down while it disappears.
        double offset = 0;
        foreach (var window in OpenWindows)
        {
            window.PositionAtBottomRight(offset);
            if (!window.IsFadingOut)
            {
                offset += window.EffectiveHeightDip + StackSpacingDip;
            }
        }
    }
}
