using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace SoltaLor.Controls;

/// <summary>
/// With UseContentStep on, one mouse-wheel notch scrolls a ScrollViewer by a fixed content step
/// instead of the platform's small line step.
/// </summary>
public static class ContentWheelScroll
{
    private const double ContentStep = 120;

    public static readonly AttachedProperty<bool> UseContentStepProperty =
        AvaloniaProperty.RegisterAttached<ScrollViewer, bool>("UseContentStep", typeof(ContentWheelScroll));

    static ContentWheelScroll()
    {
        UseContentStepProperty.Changed.AddClassHandler<ScrollViewer>((scrollViewer, e) =>
        {
            // Detaching first means the handler is never attached twice when the property is set
            // again, and setting it back to false leaves it detached.
            scrollViewer.RemoveHandler(InputElement.PointerWheelChangedEvent, OnPointerWheelChanged);
            if (e.NewValue is true)
            {
                // Tunnel routing runs this before the bubbling wheel handling, so marking the
                // event handled below replaces the default step.
                scrollViewer.AddHandler(InputElement.PointerWheelChangedEvent, OnPointerWheelChanged, RoutingStrategies.Tunnel);
            }
        });
    }

    public static bool GetUseContentStep(ScrollViewer scrollViewer) => scrollViewer.GetValue(UseContentStepProperty);

    public static void SetUseContentStep(ScrollViewer scrollViewer, bool value) => scrollViewer.SetValue(UseContentStepProperty, value);

    private static void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        // Horizontal wheels and modified scrolls keep the default handling.
        if (sender is not ScrollViewer scrollViewer || e.Delta.Y == 0 || e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        // Content shorter than the viewport gives maxY 0, so the offset stays at the top.
        double maxY = Math.Max(0, scrollViewer.Extent.Height - scrollViewer.Viewport.Height);
        // Example: one notch down (Delta.Y -1) from offset 300 gives 420, clamped to 0..maxY.
        double y = Math.Clamp(scrollViewer.Offset.Y - e.Delta.Y * ContentStep, 0, maxY);
        scrollViewer.Offset = scrollViewer.Offset.WithY(y);
        e.Handled = true;
    }
}
