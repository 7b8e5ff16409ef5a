using Avalonia.Headless.XUnit;
using SoltaLor.ViewModels;
using SoltaLor.Views;
using Xunit;

namespace SoltaLor.Tests;

public class TrayTests : IClassFixture<WebServicesFixture>
{
    // Hidden to the tray (as an --autostart start does), then brought up by a "show" request.
    [AvaloniaFact]
    public void Minimize_to_tray_hides_the_window_and_show_brings_it_back()
    {
        var window = new MainView(initializeRuntimeServices: false) { DataContext = new MainViewModel() };
        window.Show();

        window.MinimizeToTray(showNotification: false);
        Assert.False(window.IsVisible);

        window.ShowWindow();
        Assert.True(window.IsVisible);
    }
}
