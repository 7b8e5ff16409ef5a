/*
 * Shows an error view whose message and retry labels are filled from the app's string resources,
 * using the culture those resources are set to.
 */
using Avalonia.Controls;
using AppResources = SoltaLor.Assets.Resources.Resources;

namespace SoltaLor.Views;

public partial class ErrorView : UserControl
{
    public ErrorView()
    {
        InitializeComponent();
        // Runs after InitializeComponent, because the named text controls only exist once the
        // markup has loaded.
        ApplyLocalizationDefaults();
    }

    private void ApplyLocalizationDefaults()
    {
        var currentCulture = AppResources.Culture;

        GenericErrorMessageText.Text = AppResources.ResourceManager.GetString("GenericErrorMessage", currentCulture);
        RetryText.Text = AppResources.ResourceManager.GetString("Retry", currentCulture);
    }
}
