/*
 * Code-behind for the language settings screen. The view model is built in the constructor and
 * initialized once the control has loaded. Pressing apply saves the settings through the view
 * model, then shows a success or error notification based on the returned result. Changing the
 * dropdown or the toggle hides the saved-message panel.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SoltaLor.Assets.Resources;
using AppResources = SoltaLor.Assets.Resources.Resources;
using SoltaLor.Services;
using SoltaLor.ViewModels;

namespace SoltaLor.Views;

public partial class LanguageView : UserControl
{
    // Fields
    private MainViewModel _mainViewModel;
    private object _previousView;

    // Constructors
    public LanguageView(MainViewModel mainViewModel, object previousView)
        : this()
    {
        _mainViewModel = mainViewModel;
        _previousView = previousView;
        // The event handlers read the view model back from DataContext, so they do nothing when
        // the parameterless constructor is used alone.
        DataContext = new LanguageViewModel(mainViewModel, previousView);
        Loaded += LanguageView_Loaded;
    }

    /// <summary>
    /// The other constructor chains here, so the markup's controls exist before DataContext and the
    /// Loaded handler are set.
    /// </summary>
    public LanguageView() => InitializeComponent();

    // Notification helper
    private void ShowNotification(string title, string message)
    {
        NotificationService.Show(title, message);
    }

    // Event handlers
    private async void LanguageView_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is LanguageViewModel viewModel)
        {
            await viewModel.InitializeAsync();
        }
    }

    private async void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not LanguageViewModel viewModel)
        {
            return;
        }

        // Hidden before the save, so an earlier confirmation is not left showing while this one
        // runs.
        SavedMessagePanel.IsVisible = false;

        LanguageSaveResult result = await viewModel.SaveLanguageSettingsAsync();

        if (result.Succeeded)
        {
            ShowNotification(
                AppResources.GameLanguage,
                AppResources.ResourceManager.GetString("LanguageSettingsChangedMessage", AppResources.Culture));
            return;
        }

        // A failed save whose ShouldShowError is false ends silently, with no notification.
        if (result.ShouldShowError)
        {
            ShowNotification(
                AppResources.ErrorText,
                AppResources.ResourceManager.GetString("LanguageSettingsSaveFailedUserMessage", AppResources.Culture)
                ?? string.Empty);
        }
    }

    private void GameLanguageDropdown_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Any new choice makes an earlier confirmation out of date, so it is hidden.
        SavedMessagePanel.IsVisible = false;
    }

    private void SameLauncherLanguageToggle_Changed(object sender, RoutedEventArgs e)
    {
        SavedMessagePanel.IsVisible = false;
    }

    private void ShadowDetailsSlider_PropertyChanged(object sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
    }
}
