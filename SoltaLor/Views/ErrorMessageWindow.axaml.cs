/*
 * Shows an error dialog whose texts come from localized resources at construction, while callers
 * set the message itself afterwards through SetErrorMessage. The constructor loads the markup
 * before localizing, so the named controls exist when looked up. Pointer handlers share the press
 * flag and grab point to let the user drag the window from anywhere on it. OK and close both close
 * the dialog, and the support button asks ExternalLinkService to open a fixed web address.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using SoltaLor.Services;
using SoltaLor.Assets;

namespace SoltaLor.Views;

public partial class ErrorMessageWindow : Window
{
    /// <summary>
    /// Pointer position, relative to the window, where the left-button drag began; it stays the
    /// reference for every later move.
    /// </summary>
    private Point _startPosition;
    /// <summary>
    /// True between a left-button press and the next release; only then do pointer moves shift the
    /// window.
    /// </summary>
    private bool _isPointerPressed = false;

    public ErrorMessageWindow()
    {
        InitializeComponent();
        WindowsSystemCornerService.SuppressSystemRoundedCorners(this);
        ApplyLocalizationDefaults();

        // The final true makes these handlers run even when a child control already marked the
        // event handled, so dragging also works over child controls.
        AddHandler(PointerPressedEvent, OnPointerPressed, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        AddHandler(PointerReleasedEvent, OnPointerReleased, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        AddHandler(PointerMovedEvent, OnPointerMoved, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, true);
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// If the named text block is absent, the message is dropped without error.
    /// </summary>
    public void SetErrorMessage(string message)
    {
        var textBlock = this.FindControl<TextBlock>("ErrorMessageText");
        if (textBlock != null)
        {
            textBlock.Text = message;
        }
    }

    private void ApplyLocalizationDefaults()
    {
        Title = Assets.Resources.Resources.ErrorText;

        // These text blocks are required and throw when missing, whereas the two buttons below are
        // only set when found.
        this.FindControl<TextBlock>("AnErrorOccurredText")!.Text = Assets.Resources.Resources.ResourceManager.GetString("ErrorMessageWindowAnErrorOccurred", Assets.Resources.Resources.Culture);
        this.FindControl<TextBlock>("ErrorLogSavedText")!.Text = Assets.Resources.Resources.ResourceManager.GetString("ErrorMessageWindowErrorLogSaved", Assets.Resources.Resources.Culture);
        this.FindControl<TextBlock>("PleaseSendLogPrefixText")!.Text = Assets.Resources.Resources.ResourceManager.GetString("ErrorMessageWindowPleaseSendLogPrefix", Assets.Resources.Resources.Culture);

        var supportButton = this.FindControl<Button>("SupportTeamLinkButton");
        if (supportButton != null)
        {
            supportButton.Content = Assets.Resources.Resources.ResourceManager.GetString("ErrorMessageWindowSupportTeamLinkText", Assets.Resources.Resources.Culture);
        }

        this.FindControl<TextBlock>("ForAssistanceSuffixText")!.Text = Assets.Resources.Resources.ResourceManager.GetString("ErrorMessageWindowForAssistanceSuffix", Assets.Resources.Resources.Culture);

        var okButton = this.FindControl<Button>("OkButton");
        if (okButton != null)
        {
            okButton.Content = Assets.Resources.Resources.OK;
        }
    }

    private void OkButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Close();
    }

    private void CloseButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Close the error dialog
        Close();
    }

    private void Support_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ExternalLinkService.TryOpenAllowedHttpUrl("https://support-portal.example/support");
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var properties = e.GetCurrentPoint(this).Properties;
        // Only left presses start a drag; other buttons leave the state unchanged.
        if (properties.IsLeftButtonPressed)
        {
            _isPointerPressed = true;
            _startPosition = e.GetPosition(this);
            e.Handled = true;
        }
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Any release ends the drag, whichever button it was.
        _isPointerPressed = false;
        e.Handled = true;
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_isPointerPressed)
        {
            var currentPosition = e.GetPosition(this);
            // Because the window follows the pointer, the pointer stays near the grab point
            // relative to the window, so delta is the movement since the last step; e.g. grab at
            // (10,10), pointer at (15,12) moves the window by (5,2).
            var delta = currentPosition - _startPosition;
            // The int cast truncates fractions, so a 0.7 pixel step moves nothing.
            Position = new PixelPoint(Position.X + (int)delta.X, Position.Y + (int)delta.Y);
            e.Handled = true;
        }
    }
}
