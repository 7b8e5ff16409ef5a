/*
 * Code-behind for a maintenance list view: the constructor creates its MaintenancesViewModel, a
 * post button click opens the bound post's link, and each size change while that view model is the
 * DataContext sends a reduced width for column recalculation.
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
        // This is assigned after InitializeComponent, and OnSizeChanged only acts while the
        // DataContext stays a MaintenancesViewModel.
        DataContext = new MaintenancesViewModel();
    }
    
    private void OpenMaintenancePost(object? sender, RoutedEventArgs e)
    {
        // The post comes from the clicked button's DataContext, so the handler does nothing unless
        // a MaintenancePost is bound there.
        if (sender is Button button && button.DataContext is SoltaLor.ViewModels.MaintenancePost post)
        {
            var link = post.Link;
            // Null or empty links are skipped before the open call.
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
