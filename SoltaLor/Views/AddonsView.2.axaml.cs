/*
 * Code-behind that drives an AddonsViewModel from UI events: it toggles the category and author
 * popups so that opening one closes the other, clears the search text, and scrolls popup lists by
 * hand on the mouse wheel. Each view-model handler does nothing unless DataContext is an
 * AddonsViewModel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using SoltaLor.ViewModels;

namespace SoltaLor.Views;

public partial class AddonsView : UserControl
{
    public AddonsView()
    {
        InitializeComponent();
    }

    private void OnCategoriesButtonClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is AddonsViewModel viewModel)
        {
            // Flip this popup and close the other, so at most one is open after the click.
            viewModel.IsCategoriesPopupOpen = !viewModel.IsCategoriesPopupOpen;
            viewModel.IsAuthorsPopupOpen = false;
        }
    }

    private void OnAuthorsButtonClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is AddonsViewModel viewModel)
        {
            viewModel.IsAuthorsPopupOpen = !viewModel.IsAuthorsPopupOpen;
            viewModel.IsCategoriesPopupOpen = false;
        }
    }

    private void OnClearSearchClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is AddonsViewModel viewModel)
        {
            viewModel.SearchText = string.Empty;
        }
    }

    private void OnPopupScrollViewerPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer)
        {
            return;
        }

        string? name = scrollViewer.Name;
        bool canScroll = name == "CategoriesScrollViewer"
            ? scrollViewer.Extent.Height > scrollViewer.Viewport.Height + 1
            : scrollViewer.Extent.Height > scrollViewer.Viewport.Height + 1;

        // Content no more than one pixel taller than the viewport counts as not scrollable, and
        // the event is still consumed so the wheel does not reach parent controls.
        if (!canScroll)
        {
            e.Handled = true;
            return;
        }

        // Each wheel unit moves 40 pixels and a positive Delta.Y scrolls up, so offset 100 with
        // delta 1 gives 60, which is then clamped to between 0 and the extent minus the viewport
        // height.
        double nextOffset = scrollViewer.Offset.Y - (e.Delta.Y * 40);
        double maxOffset = Math.Max(0, scrollViewer.Extent.Height - scrollViewer.Viewport.Height);
        scrollViewer.Offset = new Avalonia.Vector(scrollViewer.Offset.X, Math.Clamp(nextOffset, 0, maxOffset));
        e.Handled = true;
    }
}
