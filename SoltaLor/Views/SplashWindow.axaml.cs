/*
 * Shows a localized loading splash window and records whether a close has been requested.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using SoltaLor.Assets.Resources;

namespace SoltaLor.Views;

public partial class SplashWindow : Window
{
    public string LoadingText => SoltaLor.Assets.Resources.Resources.Loading;
    public bool IsClosed { get; private set; }

    public SplashWindow()
    {
        InitializeComponent();
        // Binds the window to itself so markup can read LoadingText.
        DataContext = this;
        Title = SoltaLor.Assets.Resources.Resources.Loading;
        IsClosed = false;
    }

    public new async Task Close()
    {
        // Set before dispatching, so IsClosed turns true even before the window actually closes.
        IsClosed = true;

        // Closing runs on the UI thread, so callers on any thread can await it.
        await Dispatcher.UIThread.InvokeAsync(() => base.Close());
    }
}
