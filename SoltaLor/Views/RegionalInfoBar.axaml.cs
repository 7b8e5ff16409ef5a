/*
 * Code-behind for a user control that opens a regional guide window when its view model raises
 * GuideRequested. When DataContext changes, the handler moves from the old view model to the new
 * one. The guide shows markdown loaded from the view model and takes the owner window's icon.
 */
using System;
using Avalonia.Controls;
using SoltaLor.Services;
using SoltaLor.ViewModels;

namespace SoltaLor.Views;

public partial class RegionalInfoBar : UserControl
{
    private RegionalInfoBarViewModel? _viewModel;

    public RegionalInfoBar()
    {
        InitializeComponent();

        DataContextChanged += (_, _) =>
            AttachViewModel(DataContext as RegionalInfoBarViewModel);
    }

    private void AttachViewModel(RegionalInfoBarViewModel? viewModel)
    {
        // Unsubscribing first stops a replaced view model from still opening guides or keeping
        // this control referenced.
        if (_viewModel != null)
        {
            _viewModel.GuideRequested -= OnGuideRequested;
        }

        _viewModel = viewModel;

        if (_viewModel != null)
        {
            _viewModel.GuideRequested += OnGuideRequested;
        }
    }

    private void OnGuideRequested(object? sender, EventArgs e)
    {
        if (_viewModel == null)
        {
            return;
        }

        var guide = new RegionalGuideWindow();
        guide.SetMarkdown(_viewModel.LoadGuideMarkdown());

        if (TopLevel.GetTopLevel(this) is Window owner)
            guide.Icon = owner.Icon;

        LauncherDialogPresenter.Show(guide, TopLevel.GetTopLevel(this) as Window, "RegionalGuideDialogPresentationError");
    }
}
