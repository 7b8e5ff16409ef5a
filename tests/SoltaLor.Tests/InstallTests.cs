/*
 * Runs GameInstallService end to end against ClientMirror, an in-memory handler that serves the
 * client files, and also tests the automatic-resume policy and the path refusals. The constructor
 * builds a manifest naming a zip to unpack and a 200,000-byte data file, each with its size and
 * MD5, and points the shared NetworkService at the mirror. Each test installs into _root/Game.
 * CreateService places the local app data folder, the launcher location and the local-mode log
 * client under _root. Dispose resets the client and deletes _root, ignoring IO errors.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using SoltaLor.Services;
using Xunit;

namespace SoltaLor.Tests;

/// <summary>
/// The game install through GameInstallService against a client mirror answered from memory, the
/// automatic-resume rule, and the path refusals.
/// </summary>
[Collection("NetworkService")]
public sealed class InstallTests : IDisposable
{
    /// <summary>
    /// TestFolder is evaluated once per test instance; the GUID subfolder keeps concurrent or
    /// leftover runs apart.
    /// </summary>
    private readonly string _root = Path.Combine(TestFolder(), Guid.NewGuid().ToString("N"));
    private readonly string _target;
    private readonly ClientMirror _mirror = new();

    public InstallTests()
    {
        _target = Path.Combine(_root, "Game");
        Directory.CreateDirectory(_root);
        byte[] clientZip = CreateZip(("client.exe", "client"), ("update.inf", "inf"), ("interface/readme.txt", "ui"));
        // 200,000 bytes is larger than the 50,000-byte cut used in the resume test, so that cut
        // breaks this file partway through; the small zip stays whole.
        byte[] dataFdb = Encoding.ASCII.GetBytes(new string('d', 200_000));
        _mirror.Files["client.zip"] = clientZip;
        _mirror.Files["fdb/data.fdb"] = dataFdb;
        // Size and Md5 are computed from the same bytes the mirror serves, so verification passes.
        // The zip is marked for extraction, which is why interface/readme.txt appears in the
        // target after installing.
        _mirror.Files["install-manifest.json"] = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
        {
            Namespace = "eneu",
            ConfigId = 1,
            Files = new object[]
            {
                new { Path = "client.zip", Size = clientZip.Length, Md5 = Md5(clientZip), Extract = true },
                new { Path = "fdb/data.fdb", Size = dataFdb.Length, Md5 = Md5(dataFdb), Extract = false },
            },
        }));
        NetworkService.Instance.SetHttpClientForTesting(new HttpClient(_mirror));
    }

    public void Dispose()
    {
        NetworkService.Instance.SetHttpClientForTesting(null!);
        try
        {
            Directory.Delete(_root, recursive: true);
        }
        catch (IOException)
        {
        }
    }

    [Fact]
    public async Task Install_DownloadsUnpacksAndRecordsTheGame()
    {
        GameInstallResult result = await CreateService().InstallAsync(Options(), null, CancellationToken.None);

        Assert.True(result.Success, result.Error);
        // Success is checked on disk: complete files, extracted content, a valid state marker, no
        // in-progress marker, and no download cache left behind.
        Assert.True(GameInstallArtifacts.IsCompleteInstall(_target));
        Assert.True(File.Exists(Path.Combine(_target, "interface", "readme.txt")));
        Assert.True(GameInstallArtifacts.HasValidInstallStateMarker(_target));
        Assert.False(InstallRuntimeGuard.HasInstallInProgressMarker(_target));
        Assert.False(Directory.Exists(Path.Combine(_target, ".installer-cache", "download-cache")));
    }

    [Fact]
    public async Task Install_CutMidway_ContinuesWithARangeRequestNextTime()
    {
        // Each data file body longer than 50,000 bytes now breaks off with an IOException at that
        // point.
        _mirror.CutAfterBytes = 50_000;
        GameInstallResult first = await CreateService().InstallAsync(Options(), null, CancellationToken.None);

        Assert.False(first.Success);
        // The failed run reports RepairNeeded, and detecting the state from the folder alone gives
        // the same answer.
        Assert.Equal(GameInstallationState.RepairNeeded, first.State);
        Assert.Equal(GameInstallationState.RepairNeeded, GameInstallService.DetectInstallationState(_target));

        _mirror.CutAfterBytes = null;
        // Clearing Ranges leaves only the second run's requests; a range starting above 0 shows
        // that the download continued from the partial file rather than from byte 0.
        _mirror.Ranges.Clear();
        GameInstallResult second = await CreateService().InstallAsync(Options(), null, CancellationToken.None);

        Assert.True(second.Success, second.Error);
        Assert.Contains(_mirror.Ranges, range => range > 0);
        Assert.True(GameInstallArtifacts.IsCompleteInstall(_target));
    }

    [Fact]
    public void AutomaticResume_StopsAfterThreeTriesWithoutProgress()
    {
        Directory.CreateDirectory(_target);
        InstallRuntimeGuard.MarkInstallInProgress(_target);
        InstallRuntimeGuard.WriteInstallRecovery(new InstallRecoveryState { TargetPath = _target, Phase = InstallRecoveryPhase.Downloading });

        // With the recovery record in place and no partial data, the first
        // MaxAttemptsWithoutProgress claims succeed and the next one is refused.
        for (int attempt = 0; attempt < InstallAutoResumePolicy.MaxAttemptsWithoutProgress; attempt++)
        {
            Assert.True(InstallAutoResumePolicy.TryClaimAutomaticResume(_target, _ => false, out _));
        }

        Assert.False(InstallAutoResumePolicy.TryClaimAutomaticResume(_target, _ => false, out _));

        string cache = Path.Combine(_target, ".installer-cache", "download-cache");
        Directory.CreateDirectory(cache);
        // A partial download file counts as progress, so a claim succeeds again after the limit
        // was reached.
        File.WriteAllBytes(Path.Combine(cache, "client.zip.partial"), new byte[10]);
        Assert.True(InstallAutoResumePolicy.TryClaimAutomaticResume(_target, _ => false, out _));

        // Once the install is marked canceled, no automatic resume is claimed, even though partial
        // data exists.
        InstallRuntimeGuard.MarkInstallCanceled(_target);
        Assert.False(InstallAutoResumePolicy.TryClaimAutomaticResume(_target, _ => false, out _));
    }

    [Fact]
    public async Task Install_RefusesAFolderWithForeignFiles()
    {
        Directory.CreateDirectory(_target);
        File.WriteAllText(Path.Combine(_target, "holiday.jpg"), "x");

        GameInstallResult result = await CreateService().InstallAsync(Options(), null, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Equal(GameInstallFailureKind.DestinationUnavailable, result.FailureKind);
        Assert.Contains("not part of a game installation", result.Error);
        // The refusal comes before any request reaches the mirror, since Requests records every
        // path asked for, including those answered with 404.
        Assert.Empty(_mirror.Requests);
        // A directory path that passes through an existing file cannot be created, and the method
        // fills error with the reason.
        Assert.False(new InstallPathService().CanCreateAndWriteToDirectory(Path.Combine(_target, "holiday.jpg", "sub"), out string error));
        Assert.NotEmpty(error);
    }

    [Fact]
    public void PathSafety_RefusesPathsOutsideTheRootAndThroughLinks()
    {
        Directory.CreateDirectory(_target);
        string outside = Path.Combine(_root, "Outside");
        Directory.CreateDirectory(outside);
        // fdb inside the target is a symbolic link to a folder outside it.
        Directory.CreateSymbolicLink(Path.Combine(_target, "fdb"), outside);

        // A ".." path that leaves the target, a path through the linked fdb folder, and a
        // recursive delete over a tree containing that link are each refused.
        Assert.Throws<InstallPathSafetyException>(() => InstallPathSafety.EnsureSafePathForMutation(_target, Path.Combine(_target, "..", "Outside", "x")));
        Assert.Throws<InstallPathSafetyException>(() => InstallPathSafety.EnsureSafePathForMutation(_target, Path.Combine(_target, "fdb", "data.fdb")));
        Assert.Throws<InstallPathSafetyException>(() => InstallPathSafety.EnsureSafeDirectoryTreeForRecursiveDelete(_root, _target));
        // A path under a folder that does not exist yet, inside the target, passes without an
        // exception.
        InstallPathSafety.EnsureSafePathForMutation(_target, Path.Combine(_target, "Log", "x.log"));
    }

    private static string TestFolder()
    {
        // A checkout under the temp folder would be refused as an install target, so the tests
        // then use a folder in the home directory.
        string folder = Path.Combine(AppContext.BaseDirectory, "install-tests");
        return new InstallPathService().IsTransientInstallRootLocation(folder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".soltalor-install-tests")
            : folder;
    }

    private GameInstallService CreateService()
    {
        string localAppData = Path.Combine(_root, "LocalAppData");
        var pathService = new InstallPathService();
        var locationService = new GameInstallLocationService(
            pathService,
            () => localAppData,
            () => Path.Combine(_root, "Launcher", "Launcher.exe"),
            () => Path.Combine(_root, "Launcher"));
        // Logging is local only, with its folders under _root.
        var logClient = new InstallLogClient(null, InstallLogClient.DefaultEndpoint, null, () => _root, InstallLogMode.Local, () => localAppData);
        return new GameInstallService(pathService, locationService, new SystemGameInstallFileOperations(), logClient);
    }

    private GameInstallOptions Options()
    {
        // Shortcuts and starting the installed launcher are turned off, so a test run creates no
        // desktop or Start menu entries and launches no process.
        return new GameInstallOptions(_target, createDesktopShortcut: false, createStartMenuShortcut: false, startInstalledLauncher: false, installLogMode: InstallLogMode.Local);
    }

    /// <summary>
    /// Lower-case hex MD5, the same form used in the manifest and in the ETag.
    /// </summary>
    private static string Md5(byte[] bytes) => Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant();

    private static byte[] CreateZip(params (string Name, string Text)[] entries)
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed; the archive must
        // be disposed at the end of this block, before ToArray, so that the finished zip is in the
        // stream.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach ((string name, string text) in entries)
            {
                // The writer is disposed at the end of each pass, closing the entry before the
                // next CreateEntry, because a zip in create mode allows only one open entry at a
                // time.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Answers https://*.launcher-host.example/client/&lt;path&gt; from memory with a strong ETag
    /// and byte ranges; CutAfterBytes breaks every full body off after that many bytes.
    /// </summary>
    private sealed class ClientMirror : HttpMessageHandler
    {
        public Dictionary<string, byte[]> Files { get; } = new();
        public List<string> Requests { get; } = new();
        public List<long> Ranges { get; } = new();
        public int? CutAfterBytes { get; set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            string path = request.RequestUri!.AbsolutePath.TrimStart('/');
            Requests.Add(path);
            // Only paths under "client/" are served, keyed by the rest of the path:
            // "client/fdb/data.fdb" looks up "fdb/data.fdb".
            if (!path.StartsWith("client/", StringComparison.Ordinal) || !Files.TryGetValue(path["client/".Length..], out byte[]? body))
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request });
            }

            // Only the first range's start is used and its end is ignored, so the rest of the file
            // is always sent; a request without a Range header starts at 0.
            long from = request.Headers.Range?.Ranges.First().From ?? 0;
            Ranges.Add(from);
            // A resumed request gets 206 and a Content-Range header, a whole one gets 200. For
            // example, the 200,000-byte file resumed at 50,000 is sent as bytes
            // 50000-199999/200000.
            var response = new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK) { RequestMessage = request };
            byte[] part = body[(int)from..];
            // The cut applies whenever the part being sent is longer than CutAfterBytes, whether
            // the request was full or resumed.
            response.Content = CutAfterBytes is int cut && part.Length > cut
                ? new StreamContent(new BrokenStream(part, cut))
                : new ByteArrayContent(part);
            // The ETag is the MD5 of the whole file and is the same on full and partial answers,
            // so a resumed download is matched to the same content.
            response.Headers.ETag = new EntityTagHeaderValue("\"" + Md5(body) + "\"");
            if (from > 0)
            {
                response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, body.Length - 1, body.Length);
            }

            return Task.FromResult(response);
        }
    }

    /// <summary>
    /// Serves bytes up to cut, then throws IOException as a dropped connection would. Each read is
    /// clamped to end at cut: with cut 50,000, a read at position 49,000 asking for 4,096 bytes
    /// gets 1,000, and the next read throws.
    /// </summary>
    internal sealed class BrokenStream(byte[] data, int cut) : MemoryStream(data)
    {
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (Position >= cut)
            {
                throw new IOException("The connection was reset.");
            }

            return base.Read(buffer, offset, (int)Math.Min(count, cut - Position));
        }

        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (Position >= cut)
            {
                throw new IOException("The connection was reset.");
            }

            return base.ReadAsync(buffer[..(int)Math.Min(buffer.Length, cut - Position)], cancellationToken);
        }
    }
}
