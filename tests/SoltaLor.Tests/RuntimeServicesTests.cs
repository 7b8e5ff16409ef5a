using System.Diagnostics;
using System.Text;
using SoltaLor.Services;
using SoltaLor.ViewModels;
using Xunit;

namespace SoltaLor.Tests;

public class RuntimeServicesTests
{
    [Fact]
    public void Crc32_GivesTheStandardValues()
    {
        Assert.Equal(0xCBF43926u, Crc32.Compute(Encoding.ASCII.GetBytes("123456789")));
        // 43 bytes: runs through the 16-byte slicing path as well.
        var hash = new Crc32().ComputeHash(Encoding.ASCII.GetBytes("The quick brown fox jumps over the lazy dog"));
        Assert.Equal("414FA339", Convert.ToHexString(hash));
    }

    [Fact]
    public async Task StartWatcher_ClientEndingAtOnce_IsClassifiedAsFailedStart()
    {
        var process = Process.Start(new ProcessStartInfo("sh", "-c \"exit 3\"") { UseShellExecute = false })!;
        var client = new GameClientStartWatcher.SystemStartedGameClient(process);

        var result = await GameClientStartWatcher.WatchAsync(
            client, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(50));
        var failure = GameClientStartFailureClassifier.Classify(result, crashDumpWritten: false);

        Assert.True(result.ExitedDuringWatch);
        Assert.Equal(3, result.ExitCode);
        Assert.False(result.GameWindowSeen);
        Assert.NotNull(failure);
        Assert.Equal("crashed", failure!.Stage);
        Assert.Equal("0x00000003 CRT_ABORT", failure.ExitStatus);
    }

    [Fact]
    public async Task StartWatcher_ClientStillRunningAfterTheWatch_IsNoFailure()
    {
        var process = Process.Start(new ProcessStartInfo("sleep", "5") { UseShellExecute = false })!;
        using var client = new GameClientStartWatcher.SystemStartedGameClient(process);
        var result = await GameClientStartWatcher.WatchAsync(
            client, TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(50));
        process.Kill();

        Assert.False(result.ExitedDuringWatch);
        Assert.Null(GameClientStartFailureClassifier.Classify(result, crashDumpWritten: false));
    }

    [Fact]
    public async Task IntegrityScan_ListsEveryFileWithMd5AndSize()
    {
        var folder = Directory.CreateTempSubdirectory("integrity-scan-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(folder, "fdb"));
            File.WriteAllText(Path.Combine(folder, "client.exe"), "abc");
            File.WriteAllText(Path.Combine(folder, "fdb", "texture0.fdb"), "");

            var files = IntegrityFileScanner.EnumerateFiles(folder, recursive: true);
            var results = await IntegrityFileScanner.ScanFilesAsync(folder, files, CancellationToken.None);

            Assert.Equal(
                new[]
                {
                    "client.exe: 900150983CD24FB0D6963F7D28E17F72, Size: 3 bytes",
                    $"fdb{Path.DirectorySeparatorChar}texture0.fdb: D41D8CD98F00B204E9800998ECF8427E, Size: 0 bytes"
                },
                results.Select(result => result.ReportLine));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void IntegrityLogExcerpt_MasksIpAddressesOfTheLatestSession()
    {
        var folder = Directory.CreateTempSubdirectory("integrity-log-").FullName;
        try
        {
            var session = Path.Combine(folder, "Log", "20260101", "1");
            Directory.CreateDirectory(session);
            File.WriteAllText(Path.Combine(session, "Client.log"),
                "###################### Binary Started\nold session 10.0.0.1\n" +
                "###################### Binary Started\nconnecting to 192.168.1.20:7000\n");

            var report = new StringBuilder();
            IntegrityClientLogExcerpt.AppendTo(report, folder, CancellationToken.None);
            var text = report.ToString();

            Assert.Contains("connecting to", text);
            Assert.DoesNotContain("192.168.1.20", text);
            Assert.DoesNotContain("10.0.0.1", text);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void VersionedManifest_GivesThePatchChain_AndRefusesABrokenOne()
    {
        const string manifest = """
            [Manifest]
            Format=versioned-1
            LatestVersion=1.0.0.3.en
            [1.0.0.2.en]
            Version=1.0.0.3.en
            DownloadFile=patch_1.0.0.2.en_1.0.0.3.en.exe
            MD5=0123456789abcdef0123456789abcdef
            """;

        Assert.True(PatchManifestIntegrity.TryParseVersionedContent(manifest, out var parsed, out _));
        Assert.Equal("1.0.0.3.en", parsed!.LatestVersion);
        Assert.Equal(("1.0.0.3.en", "patch_1.0.0.2.en_1.0.0.3.en.exe", "0123456789abcdef0123456789abcdef"), parsed.Patches["1.0.0.2.EN"]);

        var broken = manifest.Replace("LatestVersion=1.0.0.3.en", "LatestVersion=1.0.0.4.en");
        Assert.True(PatchManifestIntegrity.HasVersionedContractMarker(broken));
        Assert.False(PatchManifestIntegrity.TryParseVersionedContent(broken, out _, out var error));
        Assert.Contains("does not reach", error);
    }
}
