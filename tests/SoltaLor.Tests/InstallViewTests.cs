using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using SoltaLor.Services;
using SoltaLor.ViewModels;
using SoltaLor.Views;
using Xunit;

namespace SoltaLor.Tests;

// The install screen needs GameInstallViewModel, which takes a MainViewModel; this file is left out
// of the test project until the MainViewModel files build. It runs on HeadlessTestApp
// (WindowsTests.cs).
public sealed class InstallViewTests
{
    [AvaloniaFact]
    public void InstallScreen_ShowsCardOrBannerByWidthAndStepsTips()
    {
        // The screen only reads the view model; an uninitialized MainViewModel keeps its
        // startup work out of this test.
        var mainViewModel = (MainViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MainViewModel));
        var viewModel = new GameInstallViewModel(mainViewModel, new GameInstallService(), GameInstallationState.NotInstalled);
        var view = new GameInstallView(viewModel);
        var window = new Window { Width = 1000, Height = 700, Content = view };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        Assert.True(view.FindControl<Border>("InstallShowcaseCard")!.IsVisible);
        Assert.False(view.FindControl<Border>("InstallShowcaseBanner")!.IsVisible);

        window.Width = 800;
        Dispatcher.UIThread.RunJobs();
        Assert.False(view.FindControl<Border>("InstallShowcaseCard")!.IsVisible);
        Assert.True(view.FindControl<Border>("InstallShowcaseBanner")!.IsVisible);

        string firstTip = viewModel.TipHeaderText;
        view.FindControl<Button>("NextTipButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.NotEqual(firstTip, viewModel.TipHeaderText);
        view.FindControl<Button>("PreviousTipButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(firstTip, viewModel.TipHeaderText);
        Assert.True(viewModel.TipIndicators[0].IsCurrent);
    }
}
