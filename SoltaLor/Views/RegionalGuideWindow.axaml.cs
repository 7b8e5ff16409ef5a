/*
 * Shows a guide window whose title and close label come from localized resources at construction,
 * while callers supply the body through SetMarkdown, which renders markdown into the content
 * panel. The window closes from its button and can be dragged by its title bar.
 */
using System.Globalization;
using SoltaLor.Assets.Resources;
using SoltaLor.Services;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace SoltaLor.Views;

public partial class RegionalGuideWindow : Window
{
    public RegionalGuideWindow()
    {
        InitializeComponent();
        WindowsSystemCornerService.SuppressSystemRoundedCorners(this);

        TitleText.Text = GetResource("RegionalGuideWindowTitle");
        CloseButton.Content = GetResource("RegionalGuideClose");
    }

    public void SetMarkdown(string markdown)
    {
        MarkdownGuideRenderer.RenderInto(GuideContentPanel, markdown);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a move drag; other buttons do nothing.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private static string GetResource(string key)
    {
        // The lookup tries the resource culture first, then the invariant culture, and finally
        // uses an empty string, so a missing key shows blank text rather than null.
        return Assets.Resources.Resources.ResourceManager.GetString(key, Assets.Resources.Resources.Culture) ??
               Assets.Resources.Resources.ResourceManager.GetString(key, CultureInfo.InvariantCulture) ??
               string.Empty;
    }
}
