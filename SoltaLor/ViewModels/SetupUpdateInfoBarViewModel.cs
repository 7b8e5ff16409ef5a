/*
 * Projects a setup self-update status onto a notification bar. Refresh stores a new status, with
 * null meaning inactive, and raises change notifications for the bound properties, each of which
 * is computed from the stored status on read. The state decides visibility, the restart button
 * (Ready), the download link (Outdated or RunningCopy) and a localized message filled with
 * versions or a path. The commands open a fixed download page or run the restart callback supplied
 * by the owner.
 */
using SoltaLor.Assets.Resources;
using SoltaLor.Services;
using System;
using System.Globalization;
using System.Windows.Input;

namespace SoltaLor.ViewModels;

/// <summary>
/// Main-window notification projection for Pelvatra Setup self-update state.
/// </summary>
public class SetupUpdateInfoBarViewModel : ViewModelBase
{
    private readonly Action _restartIntoReadySetup;
    /// <summary>
    /// Starts inactive so the bar stays hidden until the first Refresh.
    /// </summary>
    private SetupSelfUpdateStatus _status = SetupSelfUpdateStatus.Inactive;

    public SetupUpdateInfoBarViewModel(Action restartIntoReadySetup)
    {
        // Rejected here because RestartCommand calls the callback without checking it.
        _restartIntoReadySetup = restartIntoReadySetup
            ?? throw new ArgumentNullException(nameof(restartIntoReadySetup));

        OpenDownloadPageCommand = new RelayCommand(
            _ => ExternalLinkService.TryOpenAllowedHttpUrl("https://game-portal.example/download"));
        RestartCommand = new RelayCommand(_ => _restartIntoReadySetup());
    }

    public ICommand OpenDownloadPageCommand { get; }

    public ICommand RestartCommand { get; }

    public bool IsVisible => _status.State != SetupSelfUpdateState.None;

    public bool IsReady => _status.State == SetupSelfUpdateState.Ready;

    public bool IsDownloadLinkVisible =>
        _status.State is SetupSelfUpdateState.Outdated or SetupSelfUpdateState.RunningCopy;

    /// <summary>
    /// The Outdated arm guarded by BlocksInstallation must stay above the plain Outdated arm,
    /// otherwise a blocking update would show the ordinary outdated text. None and any other state
    /// give an empty message.
    /// </summary>
    public string Message => _status.State switch
    {
        SetupSelfUpdateState.Ready => Format(
            "SetupUpdateReadyMessageFormat",
            _status.AvailableVersion),
        SetupSelfUpdateState.Outdated when _status.BlocksInstallation => Format(
            "SetupUpdateRequiredMessageFormat",
            _status.CurrentVersion,
            _status.AvailableVersion),
        SetupSelfUpdateState.Outdated => Format(
            "SetupUpdateOutdatedMessageFormat",
            _status.CurrentVersion,
            _status.AvailableVersion),
        SetupSelfUpdateState.RunningCopy => Format(
            "SetupUpdateCopyMessageFormat",
            _status.NotUpdatedSetupPath ?? string.Empty,
            _status.CurrentVersion),
        _ => string.Empty,
    };

    public string DownloadPageText => GetResource("SetupUpdateDownloadPageLink");

    public string RestartText => GetResource("SetupUpdateRestartButton");

    internal void Refresh(SetupSelfUpdateStatus status)
    {
        // The properties hold no state of their own, so these notifications are what make bindings
        // read them again after the status changes.
        _status = status ?? SetupSelfUpdateStatus.Inactive;
        OnPropertyChanged(nameof(IsVisible));
        OnPropertyChanged(nameof(IsReady));
        OnPropertyChanged(nameof(IsDownloadLinkVisible));
        OnPropertyChanged(nameof(Message));
        OnPropertyChanged(nameof(DownloadPageText));
        OnPropertyChanged(nameof(RestartText));
    }

    /// <summary>
    /// A missing key gives an empty format and so an empty result. If the text has a placeholder
    /// the values can't fill, such as {2} with two values, the FormatException is caught and the
    /// raw text is returned, so the property getter doesn't throw.
    /// </summary>
    private static string Format(string key, params object?[] values)
    {
        var format = GetResource(key);
        try
        {
            return string.Format(CultureInfo.CurrentCulture, format, values);
        }
        catch (FormatException)
        {
            return format;
        }
    }

    /// <summary>
    /// Falls back from the resource culture to the invariant culture, then to an empty string.
    /// </summary>
    private static string GetResource(string key)
    {
        return Resources.ResourceManager.GetString(key, Resources.Culture)
               ?? Resources.ResourceManager.GetString(key, CultureInfo.InvariantCulture)
               ?? string.Empty;
    }
}
