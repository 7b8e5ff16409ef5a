/*
 * Code-behind whose two click handlers forward to the AddonsViewModel in DataContext, doing
 * nothing when DataContext is null or another type.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace SoltaLor.Views;

#pragma warning disable CS0612
#pragma warning disable CS0618
public partial class AddonsView : UserControl
{
    public AddonsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Async void because it is an event handler, so the retry is awaited on the UI thread without
    /// blocking it.
    /// </summary>
    private async void OnRetry_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModels.AddonsViewModel vm)
        {
            await vm.RetryLoadAsync();
        }
    }

    private void ClearFilter_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModels.AddonsViewModel vm)
        {
            vm.FilterString = string.Empty;
        }
    }
}
