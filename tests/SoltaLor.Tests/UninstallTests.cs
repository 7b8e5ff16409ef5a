using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using SoltaLor.Services;
using Xunit;

namespace SoltaLor.Tests;

public sealed class UninstallTests : IDisposable
{
    private readonly string _game = Path.Combine(Path.GetTempPath(), "soltalor-uninstall-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(_game, true); } catch { }
    }

    // A game client running from the install folder blocks the uninstall until it is closed.
    [Fact]
    public async Task A_client_running_from_the_install_blocks_until_closed()
    {
        if (!OperatingSystem.IsLinux())
            return;
        Directory.CreateDirectory(_game);
        // A native program named like the client, so its process name is "client" as on Windows.
        string client = Path.Combine(_game, "client");
        File.Copy("/usr/bin/sleep", client);
        using var process = Process.Start(client, "60");
        var service = GameUninstallService.CreateDefault();

        Assert.Contains(service.FindBlockingProcesses(_game), p => p.Id == process.Id);
        Assert.True(await service.CloseBlockingProcessesAsync(_game));
        Assert.True(process.HasExited);
    }
}
