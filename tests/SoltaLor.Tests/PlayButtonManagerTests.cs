/*
 * Checks the play button's state handling: the flags and texts each SetState call produces,
 * progress reset between states, the maintenance-override flag and the launching spinner.
 */
using System.Collections.Generic;
using Avalonia.Headless.XUnit;
using SoltaLor.Services;
using Xunit;

namespace SoltaLor.Tests;

public class PlayButtonManagerTests
{
    [AvaloniaFact]
    public void Download_progress_then_install_then_ready()
    {
        var button = new PlayButtonManager();
        var changed = new List<string?>();
        button.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        button.SetState(PlayButtonState.Downloading, "Downloading 50%");
        // 512 of 1024 gives a Progress of 50.
        button.UpdateDownloadProgress(512, 1024, 256);

        Assert.Equal(PlayButtonState.Downloading, button.CurrentState);
        Assert.Equal("Downloading 50%", button.ButtonText);
        Assert.Equal(50, button.Progress);
        Assert.True(button.ShowDownloadInfo);
        Assert.True(button.ShowDeterminateProgress);
        Assert.False(button.IsPlayPresentation);
        // Progress raises PropertyChanged under its own name, which is what a binding to it
        // listens for.
        Assert.Contains(nameof(PlayButtonManager.Progress), changed);

        // A new state starts without the progress of the previous one.
        button.SetState(PlayButtonState.Installing, "Installing");
        Assert.Equal(0, button.Progress);
        Assert.False(button.ShowDownloadInfo);

        button.SetState(PlayButtonState.Ready);
        Assert.True(button.IsPlayPresentation);
        Assert.False(string.IsNullOrEmpty(button.ButtonText));
    }

    [AvaloniaFact]
    public void Maintenance_override_only_from_the_override_reason()
    {
        var button = new PlayButtonManager();

        // Ready with this reason string and true sets the override flag.
        button.SetState(PlayButtonState.Ready, null, "patch_check_maintenance_override", true);
        Assert.True(button.IsMaintenanceOverride);

        button.SetState(PlayButtonState.Maintenance);
        // SetState(Maintenance) without that reason clears the flag, and the Maintenance state is
        // not shown as play.
        Assert.False(button.IsMaintenanceOverride);
        Assert.False(button.IsPlayPresentation);
    }

    [AvaloniaFact]
    public void Launching_replaces_the_caption_with_the_spinner_until_another_state()
    {
        var button = new PlayButtonManager();

        // While launching, the spinner replaces the play look.
        button.SetLaunching(true);
        Assert.True(button.ShowLaunchActivityIndicator);
        Assert.False(button.IsPlayPresentation);

        button.SetState(PlayButtonState.Error, "Update failed");
        // An error state ends launching: the spinner goes away and the error text becomes the
        // caption.
        Assert.False(button.ShowLaunchActivityIndicator);
        Assert.Equal("Update failed", button.ButtonText);
    }
}
