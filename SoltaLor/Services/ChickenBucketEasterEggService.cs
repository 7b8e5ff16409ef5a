using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SoltaLor.Services;

/// <summary>
/// Easter egg service that shows an animation of falling chicken buckets when "GROX" is typed.
/// </summary>
public class ChickenBucketEasterEggService
{
    private Queue<Key> _lastKeysPressed;
    /// <summary>
    /// Matches the length of the four-key sequence; older keys are dropped.
    /// </summary>
    private const int KeyQueueSize = 4;
    private List<Image> _chickenBuckets;
    private const int MaxChickenBuckets = 50;
    private DispatcherTimer? _animationTimer;
    private bool _isChickenRaining = false;
    private Window? _targetWindow;
    private Panel? _targetPanel;
    private Random _random;
    private Bitmap? _chickenBucketBitmap;

    private const string ImagePath = "avares://SoltaLor/Assets/chicken-bucket.png";

    /// <summary>
    /// Initializes a new instance of the ChickenBucketEasterEggService class.
    /// </summary>
    /// <param name="window">The window to attach the key event handler to.</param>
    /// <param name="mainPanel">The panel to add the falling chicken buckets to. If null, will try to find a suitable panel.</param>
    public ChickenBucketEasterEggService(Window window, Panel? mainPanel = null)
    {
        _lastKeysPressed = new Queue<Key>();
        _chickenBuckets = new List<Image>();
        _random = new Random();

        if (window == null)
        {
            throw new ArgumentNullException(nameof(window), "Window cannot be null");
        }

        _targetWindow = window;
        // A panel the caller passes in wins over the visual tree search.
        _targetPanel = mainPanel ?? FindMainPanel(window);

        // Initialize chicken bucket bitmap upfront
        try
        {
            // A load failure leaves the bitmap null; CreateChickenBucket tries the load again on
            // each tick and skips that bucket while it keeps failing.
            _chickenBucketBitmap = LoadChickenBucketImage();
        }
        catch (Exception)
        {
        }

        // Initialize animation timer
        _animationTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16) // ~60 FPS
        };
        _animationTimer.Tick += AnimateChickenBuckets;

        // The window must be focusable to receive KeyDown.
        _targetWindow.Focusable = true;
        _targetWindow.KeyDown += OnKeyDown;
    }

    /// <summary>
    /// Loads the chicken bucket bitmap image.
    /// </summary>
    /// <returns>The loaded bitmap image.</returns>
    private Bitmap? LoadChickenBucketImage()
    {
        try
        {
            var assetUri = new Uri(ImagePath);
            using var stream = Avalonia.Platform.AssetLoader.Open(assetUri, null);
            return new Bitmap(stream);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Finds a suitable panel for adding chicken buckets.
    /// </summary>
    /// <param name="window">The window to search in.</param>
    /// <returns>A panel to use for adding chicken buckets.</returns>
    private Panel FindMainPanel(Window window)
    {
        // Try to find a panel that covers the entire window
        var panel = window.GetVisualDescendants()
            .OfType<Panel>()
            .FirstOrDefault();

        // If no suitable panel is found, use or create a new panel
        if (panel == null)
        {
            panel = new Panel();

            // If the window doesn't have a content, set it
            if (window.Content is Panel mainPanel)
            {
                panel = mainPanel;
            }
            else if (window.Content == null)
            {
                // Installs the new panel only when the window has no content; with other content
                // the returned panel is never attached, so buckets added to it do not show.
                window.Content = panel;
            }
        }

        return panel;
    }

    /// <summary>
    /// Disposes the service and detaches event handlers.
    /// </summary>
    public void Dispose()
    {
        if (_targetWindow != null)
        {
            _targetWindow.KeyDown -= OnKeyDown;
            _targetWindow = null;
        }

        // Clean up the animation timer
        if (_animationTimer != null)
        {
            _animationTimer.Stop();
            _animationTimer = null;
        }

        // Clean up chicken buckets
        ClearChickenBuckets();
        // ClearChickenBuckets already empties the list; this line has no further effect.
        _chickenBuckets.Clear();

        // Clear the bitmap reference
        _chickenBucketBitmap = null;
    }

    /// <summary>
    /// Handles the key down event to track typing.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Add the new key to the queue
        _lastKeysPressed.Enqueue(e.Key);

        // Keep only the last N keys
        if (_lastKeysPressed.Count > KeyQueueSize)
        {
            // Example: typing A, G, R, O, X leaves G, R, O, X in the queue, which triggers the
            // rain.
            _lastKeysPressed.Dequeue();
        }

        // Check if the last 4 keys are "GROX"
        CheckForEasterEgg();
    }

    /// <summary>
    /// Checks if the Easter egg sequence has been typed.
    /// </summary>
    private void CheckForEasterEgg()
    {
        var keysArray = _lastKeysPressed.ToArray();
        if (keysArray.Length < 4)
        {
            return;
        }

        // Check for the sequence "GROX"
        if (keysArray[^4] == Key.G &&
            keysArray[^3] == Key.R &&
            keysArray[^2] == Key.O &&
            keysArray[^1] == Key.X)
        {
            // Start chicken bucket rain
            StartChickenRain();

            // Clear the list of keys pressed to avoid duplicate triggers
            _lastKeysPressed.Clear();
        }
    }

    /// <summary>
    /// Starts the chicken bucket rain animation.
    /// </summary>
    private void StartChickenRain()
    {
        // A trigger during a running rain is ignored, so a second stop timer is never started.
        if (_isChickenRaining)
        {
            return;
        }

        _isChickenRaining = true;

        // Clear old chicken buckets
        ClearChickenBuckets();

        // Start animation
        _animationTimer?.Start();

        // Stop after 10 seconds
        var stopTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(10)
        };
        stopTimer.Tick += (s, e) =>
        {
            StopChickenRain();
            // The timer fires once, then stops itself.
            stopTimer.Stop();
        };
        stopTimer.Start();
    }

    /// <summary>
    /// Quickly clears all chicken buckets from the screen.
    /// </summary>
    private void ClearChickenBuckets()
    {
        var chickensToRemove = new List<Image>(_chickenBuckets);
        foreach (var chicken in chickensToRemove)
        {
            if (_targetPanel?.Children.Contains(chicken) == true)
            {
                _targetPanel.Children.Remove(chicken);
            }
        }

        _chickenBuckets.Clear();
    }

    /// <summary>
    /// Stops the chicken bucket rain animation with a fade-out effect.
    /// </summary>
    private void StopChickenRain()
    {
        _animationTimer?.Stop();
        _isChickenRaining = false;

        // Fade out chicken buckets
        double delay = 0;
        var chickensToFade = new List<Image>(_chickenBuckets);
        foreach (var chicken in chickensToFade)
        {
            var fadeAnim = new Animation
            {
                Duration = TimeSpan.FromSeconds(0.5),
                FillMode = FillMode.Forward
            };

            fadeAnim.Children.Add(new KeyFrame
            {
                Cue = new Cue(0.0),
                Setters = { new Setter { Property = Visual.OpacityProperty, Value = chicken.Opacity } }
            });

            fadeAnim.Children.Add(new KeyFrame
            {
                Cue = new Cue(1.0),
                Setters = { new Setter { Property = Visual.OpacityProperty, Value = 0.0 } }
            });

            delay += 0.05;
            // Task.Delay continues off the UI thread, so the fade and the panel changes are posted
            // back to the dispatcher.
            Task.Delay(TimeSpan.FromSeconds(delay)).ContinueWith(_ =>
            {
                Dispatcher.UIThread.Post(async () =>
                {
                    try
                    {
                        await fadeAnim.RunAsync(chicken);

                        if (_targetPanel?.Children.Contains(chicken) == true)
                        {
                            _targetPanel.Children.Remove(chicken);
                        }

                        _chickenBuckets.Remove(chicken);
                    }
                    catch (Exception)
                    {
                        if (_targetPanel?.Children.Contains(chicken) == true)
                        {
                            _targetPanel.Children.Remove(chicken);
                        }
                        _chickenBuckets.Remove(chicken);
                    }
                });
            });
        }
    }

    /// <summary>
    /// Animates the falling chicken buckets.
    /// </summary>
    private void AnimateChickenBuckets(object? sender, EventArgs e)
    {
        if (_targetPanel == null)
        {
            return;
        }

        // Occasionally create new chicken buckets
        if (_chickenBuckets.Count < MaxChickenBuckets && _random.NextDouble() < 0.2)
        {
            CreateChickenBucket();
        }

        // Animate existing chicken buckets
        var chickensToAnimate = new List<Image>(_chickenBuckets);
        foreach (var chicken in chickensToAnimate)
        {
            if (chicken.Tag is ChickenBucketInfo info)
            {
                info.PositionY += info.Speed;

                chicken.Margin = new Thickness(info.PositionX, info.PositionY, 0, 0);
                chicken.RenderTransform = new RotateTransform(info.Rotation);
                info.Rotation += info.RotationSpeed;

                // Removed once its top edge passes the panel's height, so the bucket leaves the
                // screen before it goes.
                if (info.PositionY > _targetPanel.Bounds.Height)
                {
                    _targetPanel.Children.Remove(chicken);
                    _chickenBuckets.Remove(chicken);
                }
            }
        }
    }

    /// <summary>
    /// Creates a new falling chicken bucket.
    /// </summary>
    private void CreateChickenBucket()
    {
        try
        {
            if (_chickenBucketBitmap == null)
            {
                _chickenBucketBitmap = LoadChickenBucketImage();

                if (_chickenBucketBitmap == null)
                {
                    return;
                }
            }

            // Create image control
            var chicken = new Image
            {
                Source = _chickenBucketBitmap,
                Width = 30 + _random.NextDouble() * 20,
                Height = 30 + _random.NextDouble() * 20,
                Opacity = 0.8 + _random.NextDouble() * 0.2,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                ZIndex = 9999
            };

            // Set image rendering quality
            RenderOptions.SetBitmapInterpolationMode(chicken, BitmapInterpolationMode.HighQuality);

            // Null is ruled out here only because AnimateChickenBuckets returns early without a
            // panel; a panel with no size yet puts every bucket at x 0.
            var posX = _random.NextDouble() * _targetPanel!.Bounds.Width;

            // Create bucket info
            var chickenInfo = new ChickenBucketInfo
            {
                PositionX = posX,
                PositionY = -50,
                Speed = 2 + _random.NextDouble() * 5,
                Rotation = _random.NextDouble() * 360,
                RotationSpeed = -5 + _random.NextDouble() * 10
            };

            chicken.Tag = chickenInfo;

            chicken.Margin = new Thickness(chickenInfo.PositionX, chickenInfo.PositionY, 0, 0);

            // Add to panel and list
            _targetPanel.Children.Add(chicken);
            _chickenBuckets.Add(chicken);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Stores information for a chicken bucket.
    /// </summary>
    private class ChickenBucketInfo
    {
        public double PositionX { get; set; }
        public double PositionY { get; set; }
        public double Speed { get; set; }
        public double Rotation { get; set; }
        public double RotationSpeed { get; set; }
    }

}
