/*
 * Keeps a regional-connectivity notice bar in step with the guide service. Each action (Evaluate,
 * ForceShow, ClearNetworkIssue, Dismiss) first acts on the service where needed, then
 * RefreshFromService copies the service's dismiss permission and visibility into bindable
 * properties. The read-more command only raises GuideRequested, so the host opens the guide, whose
 * text it can get from LoadGuideMarkdown. Bar labels come from localized resources.
 */
using SoltaLor.Assets.Resources;
using SoltaLor.Services;
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;

namespace SoltaLor.ViewModels;

public class RegionalInfoBarViewModel : ViewModelBase
{
    private readonly RegionalConnectivityGuideService _guideService;
    private bool _isVisible;
    /// <summary>
    /// Starts true so the dismiss command is enabled before the first refresh.
    /// </summary>
    private bool _isDismissAllowed = true;

    public event EventHandler? GuideRequested;

    public RegionalInfoBarViewModel(RegionalConnectivityGuideService guideService)
    {
        _guideService = guideService;
        ReadMoreCommand = new RelayCommand(_ => GuideRequested?.Invoke(this, EventArgs.Empty));
        // The command's enabled state reads IsDismissAllowed, whose setter re-raises
        // CanExecuteChanged so bound buttons query it again.
        DismissCommand = new RelayCommand(_ => Dismiss(), _ => IsDismissAllowed);
    }

    public ICommand ReadMoreCommand { get; }

    public RelayCommand DismissCommand { get; }

    public string Message => GetResource("RegionalInfoBarMessage");

    public string ReadMoreText => GetResource("RegionalInfoBarReadMore");

    public string CloseText => GetResource("RegionalInfoBarClose");

    public bool IsVisible
    {
        get => _isVisible;
        private set => SetProperty(ref _isVisible, value);
    }

    public bool IsDismissAllowed
    {
        get => _isDismissAllowed;
        private set
        {
            // CanExecuteChanged is raised only when SetProperty reports an actual change.
            if (SetProperty(ref _isDismissAllowed, value))
            {
                DismissCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string? LoadGuideMarkdown() => _guideService.LoadGuideMarkdown();

    /// <summary>
    /// Changes nothing in the service and only re-reads its state; IsVisible stays false until this
    /// or another action runs.
    /// </summary>
    public void Evaluate()
    {
        RefreshFromService();
    }

    /// <summary>
    /// Forces the guide into the "network-blocked" mode and refreshes visibility.
    /// </summary>
    public void ForceShow(string reason)
    {
        _guideService.ForceShow(reason);
        RefreshFromService();
    }

    /// <summary>
    /// Clears the network-blocked mode and refreshes visibility.
    /// </summary>
    public void ClearNetworkIssue()
    {
        _guideService.ClearForceShow();
        RefreshFromService();
    }

    /// <summary>
    /// Probes <paramref name="url"/> and forces the guide visible when the probe fails.
    /// </summary>
    public async Task ProbeAndForceShowIfBlockedAsync(CloudflareConnectivityProbe probe, string url, string reason)
    {
        var result = await probe.ProbeAsync(url);
        if (!result.Success)
        {
            // For reason "startup" and error "timeout" this passes "startup: timeout"; a null
            // error gives "startup: probe failed". A successful probe changes nothing, so an
            // earlier forced state stays.
            ForceShow(reason + ": " + (result.ErrorMessage ?? "probe failed"));
        }
    }

    private void Dismiss()
    {
        _guideService.Dismiss();
        RefreshFromService();
    }

    private void RefreshFromService()
    {
        IsDismissAllowed = _guideService.IsDismissAllowed;
        IsVisible = _guideService.ShouldShow();
    }

    /// <summary>
    /// Tries the resource culture, then the invariant culture, and returns an empty string rather
    /// than null when neither has the key.
    /// </summary>
    private static string GetResource(string key)
    {
        return Resources.ResourceManager.GetString(key, Resources.Culture)
               ?? Resources.ResourceManager.GetString(key, CultureInfo.InvariantCulture)
               ?? string.Empty;
    }
}
