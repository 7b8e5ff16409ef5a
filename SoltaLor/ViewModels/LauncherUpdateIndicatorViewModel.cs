/*
 * Shows a title-bar indicator that becomes visible once a refresh reports an available update, and
 * whose command runs an injected install routine. Callers push state through Refresh, which raises
 * change notices for visibility and the tooltip. InstallCommand starts InstallAsync without
 * awaiting it, and a flag stops a second install from starting while one is running. The tooltip
 * comes from a localized format resource with the update version filled in.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Input;

namespace SoltaLor.ViewModels;

public class LauncherUpdateIndicatorViewModel : ViewModelBase
{
    private readonly Func<Task> _installUpdate;
    /// <summary>
    /// Null means no availability is known, so IsVisible is false and the tooltip gets an empty
    /// version.
    /// </summary>
    private Services.LauncherUpdateAvailability? _availability;
    private bool _isInstalling;

    public LauncherUpdateIndicatorViewModel(Func<Task> installUpdate)
    {
        _installUpdate = installUpdate ?? throw new ArgumentNullException(nameof(installUpdate));
        InstallCommand = new RelayCommand(_ => _ = InstallAsync());
    }

    public ICommand InstallCommand { get; }

    public bool IsVisible => _availability?.UpdateAvailable == true;

    public string ToolTipText
    {
        get
        {
            return Format("LauncherUpdateIndicatorToolTipFormat", _availability?.Version ?? string.Empty);
        }
    }

    internal void Refresh(Services.LauncherUpdateAvailability? availability)
    {
        _availability = availability;
        OnPropertyChanged(nameof(IsVisible));
        OnPropertyChanged(nameof(ToolTipText));
    }

    internal async Task InstallAsync()
    {
        // Returns early when no update is shown or an install is already running, so repeated
        // clicks start only one install.
        if (!IsVisible || _isInstalling)
        {
            return;
        }

        _isInstalling = true;
        try
        {
            await _installUpdate();
        }
        catch (Exception ex)
        {
            // Failures are only logged. The finally block still clears the flag, so a later click
            // can try again.
            Console.WriteLine($"[LAUNCHER_UPDATE] Launcher update from the title bar failed: {ex.Message}");
        }
        finally
        {
            _isInstalling = false;
        }
    }

    private static string Format(string key, params object[] values)
    {
        var template = GetResource(key);
        try
        {
            return string.Format(CultureInfo.CurrentCulture, template, values);
        }
        catch (FormatException)
        {
            // A template whose placeholders do not match the values is shown unformatted instead
            // of throwing.
            return template;
        }
    }

    private static string GetResource(string key)
    {
        // Looks in the resource culture first, then the invariant culture, and falls back to an
        // empty string.
        return Assets.Resources.Resources.ResourceManager.GetString(key, Assets.Resources.Resources.Culture)
            ?? Assets.Resources.Resources.ResourceManager.GetString(key, CultureInfo.InvariantCulture)
            ?? string.Empty;
    }
}
