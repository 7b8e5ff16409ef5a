/*
 * Opens the main window headlessly with a fresh MainViewModel and checks that the sidebar menu
 * texts and the play button caption are rendered.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using SoltaLor.ViewModels;
using SoltaLor.Views;
using Xunit;
using AppResources = SoltaLor.Assets.Resources.Resources;

namespace SoltaLor.Tests;

// Rename to MainViewTests.cs once MainView and MainViewModel are in the build.
// The web services stand-in answers the start-up's requests on loopback.
[Collection("NetworkService")]
public class MainViewTests
{
    [AvaloniaFact]
    public void Main_window_shows_the_sidebar_menu_and_the_play_button()
    {
        var viewModel = new MainViewModel();
        // Passing initializeRuntimeServices: false keeps that part of the window's start-up out of
        // the test.
        var window = new MainView(initializeRuntimeServices: false) { DataContext = viewModel };
        window.Show();

        // Collects the text of every TextBlock in the visual tree after Show. The menu entries are
        // compared with the resource strings, so the check holds under whatever UI culture is
        // active.
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(AppResources.News, texts);
        Assert.Contains(AppResources.Maintenances, texts);
        Assert.Contains(AppResources.Addons, texts);
        Assert.Contains(AppResources.LegalDocumentation, texts);
        var playText = window.FindControl<Button>("SidebarPlayButton")!
            .GetVisualDescendants().OfType<TextBlock>().First(t => t.Name == "PlayButtonText");
        // The caption comes from the view model's PlayButton, so this checks the binding rather
        // than a fixed text.
        Assert.Equal(viewModel.PlayButton.ButtonText, playText.Text);
    }
}
