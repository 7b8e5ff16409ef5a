/*
 * Code-behind for a maintenance list view: the constructor gives the view its own
 * MaintenancesViewModel, clicking a post's button opens that post's link, and size changes pass
 * the view model a reduced width so it can recompute its column count.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SoltaLor.Services;
using SoltaLor.ViewModels;

namespace SoltaLor.Views;

public partial class MaintenancesView : UserControl
{
    public MaintenancesView()
    {
        InitializeComponent();
        // This is set after InitializeComponent, and OnSizeChanged forwards widths only while the
        // DataContext is still a MaintenancesViewModel.
        DataContext = new MaintenancesViewModel();
    }
    
    private void OpenMaintenancePost(object? sender, RoutedEventArgs e)
    {
        // The post is read from the clicked button's DataContext, so buttons bound to anything
        // else do nothing.
        if (sender is Button button && button.DataContext is SoltaLor.ViewModels.MaintenancePost post)
        {
            var link = post.Link;
            // Null or empty links never reach the link service.
            if (!string.IsNullOrEmpty(link))
            {
                ExternalLinkService.TryOpenAllowedHttpUrl(link);
            }
        }
    }
    
    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        
        // Обновляем количество колонок при изменении размера окна
        if (DataContext is MaintenancesViewModel viewModel)
        {
            // Увеличиваем отступ для скроллбара, чтобы элементы не уходили под него
            var margin = 60;
            // Вычитаем отступы из ширины для правильного расчета колонок
            var availableWidth = e.NewSize.Width - margin; 
            viewModel.UpdateColumnCount(availableWidth);
        }
    }

    private void ShadowDetailsSlider_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Slider.ValueProperty)
        {
        }
    }
}
