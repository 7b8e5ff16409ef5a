/*
 * Scrolls a target ScrollViewer back to the top with a 500 ms animation when the inner button is
 * clicked, and reports through IsScrolled whether that viewer has moved down past 100 units.
 * Assigning TargetScrollViewer triggers OnTargetScrollViewerChanged, which attaches
 * OnScrollChanged to each non-null viewer so IsScrolled follows the viewer's offset.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Animation;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Styling;
using System.Reactive;

namespace SoltaLor.Controls;

public partial class ScrollToTopButton : UserControl
{
    public static readonly StyledProperty<ScrollViewer?> TargetScrollViewerProperty =
        AvaloniaProperty.Register<ScrollToTopButton, ScrollViewer?>(nameof(TargetScrollViewer));

    public static readonly StyledProperty<bool> IsScrolledProperty =
        AvaloniaProperty.Register<ScrollToTopButton, bool>(nameof(IsScrolled));

    public static readonly StyledProperty<string?> ToolTipTextProperty =
        AvaloniaProperty.Register<ScrollToTopButton, string?>(nameof(ToolTipText));

    public ScrollViewer? TargetScrollViewer
    {
        get => GetValue(TargetScrollViewerProperty);
        set => SetValue(TargetScrollViewerProperty, value);
    }

    public bool IsScrolled
    {
        get => GetValue(IsScrolledProperty);
        // Only OnScrollChanged assigns this, so outside code can read or bind to it but never set
        // it.
        private set => SetValue(IsScrolledProperty, value);
    }

    public string? ToolTipText
    {
        get => GetValue(ToolTipTextProperty);
        set => SetValue(ToolTipTextProperty, value);
    }

    public ScrollToTopButton()
    {
        InitializeComponent();
        // Set DataContext to self so bindings can reach its properties
        DataContext = this;
        // Set tooltip text using resource
        ToolTipText = Assets.Resources.Resources.ScrollToTopToolTip;
    }

    /// <summary>
    /// The XAML must be loaded before FindControl, and it must contain a Button named PART_Button,
    /// or the click wiring throws.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);

        // Setup click handler
        var button = this.FindControl<Button>("PART_Button");
        button!.Click += ScrollToTopButton_Click;

        // Monitor TargetScrollViewer property changes
        this.GetObservable(TargetScrollViewerProperty).Subscribe(OnTargetScrollViewerChanged);
    }

    private async void ScrollToTopButton_Click(object? sender, RoutedEventArgs e)
    {
        if (TargetScrollViewer != null)
        {
            // With no target assigned, a click does nothing.
            await AnimateScrollToTop(TargetScrollViewer, TimeSpan.FromMilliseconds(500));
        }
    }

    private async Task AnimateScrollToTop(ScrollViewer scrollViewer, TimeSpan duration)
    {
        // The animation starts from the current offset, so a viewer at 800 eases from 800 down to
        // 0, moving fastest at first.
        var start = scrollViewer.Offset.Y;
        var end = 0.0;

        var animation = new Animation
        {
            Duration = duration,
            Easing = new Avalonia.Animation.Easings.QuadraticEaseOut(),
            Children =
            {
                new KeyFrame
                {
                    // Cue 0 and 1 mark the start and end of the duration.
                    Cue = new Cue(0d),
                    Setters = { new Setter(ScrollViewer.OffsetProperty, new Vector(0, start)) }
                },
                new KeyFrame
                {
                    Cue = new Cue(1d),
                    Setters = { new Setter(ScrollViewer.OffsetProperty, new Vector(0, end)) }
                }
            }
        };

        await animation.RunAsync(scrollViewer);
    }

    private void OnTargetScrollViewerChanged(ScrollViewer? scrollViewer)
    {
        if (scrollViewer != null)
        {
            scrollViewer.ScrollChanged += OnScrollChanged;
        }
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is ScrollViewer scrollViewer)
        {
            // Offset 100 gives false and 101 gives true.
            IsScrolled = scrollViewer.Offset.Y > 100;
        }
    }
}
