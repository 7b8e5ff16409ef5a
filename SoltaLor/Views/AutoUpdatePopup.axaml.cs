/*
 * Shows a localized prompt about enabling automatic updates and reports the choice through one
 * event: true for enable, false for skip. The constructor loads the markup, sets the texts from
 * resource strings, then wires the buttons.
 */
using System;
using Avalonia.Controls;
using LocalizedResources = SoltaLor.Assets.Resources.Resources;

namespace SoltaLor.Views
{
    public partial class AutoUpdatePopup : UserControl
    {
        /// <summary>
        /// Raised on each click and never unsubscribed, so repeated clicks raise it repeatedly.
        /// </summary>
        public event EventHandler<bool>? DecisionMade;

        public AutoUpdatePopup()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it looks up named controls; a missing control
            // throws here, unlike the null-checked lookups below.
            ApplyLocalizationDefaults();

            var enableButton = this.FindControl<Button>("BtnEnable");
            var skipButton = this.FindControl<Button>("BtnSkip");

            if (enableButton != null)
                enableButton.Click += (_, _) => DecisionMade?.Invoke(this, true);
            if (skipButton != null)
                skipButton.Click += (_, _) => DecisionMade?.Invoke(this, false);
        }

        private void ApplyLocalizationDefaults()
        {
            this.FindControl<TextBlock>("TitleText")!.Text = LocalizedResources.ResourceManager.GetString("AutoUpdatePopupTitle", LocalizedResources.Culture);
            this.FindControl<TextBlock>("MessageText")!.Text = LocalizedResources.ResourceManager.GetString("AutoUpdatePopupMessage", LocalizedResources.Culture);
            this.FindControl<Button>("BtnSkip")!.Content = LocalizedResources.ResourceManager.GetString("AutoUpdatePopupSkip", LocalizedResources.Culture);
            this.FindControl<Button>("BtnEnable")!.Content = LocalizedResources.ResourceManager.GetString("AutoUpdatePopupEnable", LocalizedResources.Culture);
        }
    }
}
