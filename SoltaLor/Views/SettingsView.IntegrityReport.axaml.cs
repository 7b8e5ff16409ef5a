/*
 * Returns the integrity-report controls to their idle state, so only the generate button shows,
 * progress reads zero and any resend countdown is stopped.
 */
using System;

using Avalonia.Controls;

using Resources = SoltaLor.Assets.Resources.Resources;

namespace SoltaLor.Views;

public partial class SettingsView : UserControl
{
    private static readonly TimeSpan DamagedBackupPreselectionWindow = TimeSpan.FromDays(14);
    /// <summary>
    /// The cancel button is re-enabled as well as hidden, so a later run starts with it usable.
    /// </summary>
    private void ResetReportGenerationUI()
    {
        GenerationTimeNotificationText.IsVisible = false;

        GenerateReportButton.IsVisible = true;
        ProgressReportGeneration.IsVisible = false;
        ProgressText.IsVisible = false;
        CancelButton.IsVisible = false;
        CancelButton.IsEnabled = true;

        ProgressReportGeneration.Value = 0;
        // The progress label is filled from the ProgressPercent resource with 0, matching the
        // bar's Value.
        ProgressText.Text = string.Format(SoltaLor.Assets.Resources.Resources.ProgressPercent, 0);

        ScannedFilesText.IsVisible = false;
        LastScannedFileText.IsVisible = false;

        ReportGeneratedTextPanel.IsVisible = false;
        ScannedFilesPanel.IsVisible = false;

        ResetReportResendCooldownUI();
        // Clearing indeterminate mode lets the bar show the zero Value set above.
        ProgressReportGeneration.IsIndeterminate = false;
    }

    private void ResetReportResendCooldownUI()
    {
        // Stops the resend countdown so a new report starts without a cooldown.
        _reportResendTimer?.Stop();
        _reportResendCountdown = 0;
    }
}
