/*
 * Drives MainViewModel's connectivity handling without running its constructor. The view model is
 * created uninitialized, and only the private fields the status path reads are filled in by
 * reflection. A stub checker returns whatever status the test last set, so one test can move the
 * launcher from no internet to online. On each side it checks the play button, retry button, menu
 * item and content opacity. A second test rewrites the launcher ini and checks that the
 * diagnostics logger writes only while the setting reads 1.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia.Headless.XUnit;
using SoltaLor.Services;
using SoltaLor.ViewModels;
using Xunit;
using AppResources = SoltaLor.Assets.Resources.Resources;

namespace SoltaLor.Tests;

public class ConnectivityTests
{
    /// <summary>
    /// Stub checker: each call returns the current Status at once and ignores the token, so the
    /// test can change the answer between calls.
    /// </summary>
    private sealed class StatusAnswer : IServerStatusChecker
    {
        public ServerStatusResult Status { get; set; }

        public Task<ServerStatusResult> CheckServerStatusAsync(CancellationToken cancellationToken) => Task.FromResult(Status);
    }

    /// <summary>
    /// Sets a private instance field by name; the null-forgiving GetField makes a renamed field
    /// fail the test with an exception instead of leaving the field unset.
    /// </summary>
    private static void Set(MainViewModel main, string field, object value) =>
        typeof(MainViewModel).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(main, value);

    [AvaloniaFact]
    public async Task NoInternetAtStart_DisablesNetworkFeatures_AndASuccessfulRetryRestoresThem()
    {
        // The constructor never runs, so every field starts at its default. The Set calls below
        // supply the checker, probe gate, lifetime token source, play button manager and menu
        // collection that the status check needs.
        var main = (MainViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MainViewModel));
        var status = new StatusAnswer { Status = ServerStatusResult.NoInternet };
        // The item starts available and requires internet, so the asserts can see it switched off
        // while offline and back on after the retry.
        var news = new SoltaLor.ViewModels.MenuItem { RequiresInternet = true, IsAvailable = true };
        Set(main, "_serverStatusChecker", status);
        Set(main, "_serverStatusProbeGate", new SemaphoreSlim(1, 1));
        Set(main, "_lifetimeCts", new CancellationTokenSource());
        Set(main, "_playButtonManager", new PlayButtonManager());
        Set(main, "<MenuItems>k__BackingField", new ObservableCollection<SoltaLor.ViewModels.MenuItem> { news });

        // Startup options followed by the network initialization step follow the launch order; the
        // offline asserts are read only after both have finished.
        await main.CheckServerStatus(CheckServerStatusOptions.Startup);
        await main.CompleteStartupNetworkInitializationAsync(CancellationToken.None);

        Assert.Equal(LauncherConnectivityState.NoInternet, main.ConnectivityState);
        Assert.Equal(PlayButtonState.NoInternet, main.PlayButton.CurrentState);
        Assert.Equal(AppResources.NoInternetConnection, main.PlayButton.ButtonText);
        Assert.True(main.ShowRetryButton);
        Assert.False(main.CanUseInternetFeatures);
        Assert.False(news.IsAvailable);
        // 0.48 is the dimmed opacity the view model sets while offline; the retry below must bring
        // it back to 1.0.
        Assert.Equal(0.48, main.NetworkContentOpacity);

        status.Status = ServerStatusResult.Online;
        // InitializeGameAfterStatus = false limits the retry to the status change itself.
        await main.CheckServerStatus(new CheckServerStatusOptions { InitializeGameAfterStatus = false });

        Assert.Equal(LauncherConnectivityState.Online, main.ConnectivityState);
        Assert.True(main.CanUseInternetFeatures);
        Assert.True(news.IsAvailable);
        Assert.Equal(1.0, main.NetworkContentOpacity);
    }

    [Fact]
    public void NetworkDiagnosticsSetting_ReadAtStart_TurnsTheDiagnosticsLogOnAndOff()
    {
        // A GUID-named folder gives each run its own ini file, and the finally block removes it.
        string folder = Path.Combine(Path.GetTempPath(), "ConnectivityTests_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string ini = Path.Combine(folder, "MelroTra.ini");
        // The unique marker lets the asserts find this run's lines in a log file that may also
        // hold other entries.
        string marker = "connectivity-test-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(ini, "[Launcher]\nNetworkDiagnostics=1\n");
            NetworkDiagnosticsLogger.ConfigureFromMelroTraIni(ini);
            NetworkDiagnosticsLogger.Log(marker + "-on");

            File.WriteAllText(ini, "[Launcher]\nNetworkDiagnostics=0\n");
            NetworkDiagnosticsLogger.ConfigureFromMelroTraIni(ini);
            NetworkDiagnosticsLogger.Log(marker + "-off");

            // Both Log calls target CurrentLogFilePath, so the "-on" line being present and the
            // "-off" line absent shows that the second configure turned logging off.
            string log = File.ReadAllText(NetworkDiagnosticsLogger.CurrentLogFilePath!);
            Assert.Contains(marker + "-on", log);
            Assert.DoesNotContain(marker + "-off", log);
        }
        finally
        {
            // The static switch is reset even when an assert fails, so diagnostics are not left on
            // for later tests in the same process.
            NetworkDiagnosticsLogger.ENABLE_NETWORK_DIAGNOSTICS = false;
            Directory.Delete(folder, true);
        }
    }
}
