/*
 * Exercises the launcher's runtime services with fakes in place of time, randomness, HTTP and
 * sockets. It covers the daily error-report archive and its upload queue, the log upload client,
 * and the server status check against a loopback TCP peer. It also covers remote request polling
 * with claim, fail and backoff, addon archiving and upload, the game-client start watcher and its
 * advice, the integrity report upload, CRC-32 and the versioned patch manifest. Several tests
 * install an HttpClient into the shared NetworkService.Instance, so they rely on running one at a
 * time within the NetworkService collection. Tests that need real endpoints post to the injected
 * fixture's web services and then read what it wrote under its uploads directory.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json.Nodes;
using SoltaLor.Services;
using SoltaLor.ViewModels;
using Xunit;

namespace SoltaLor.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another, which keeps the HttpClient swaps on
/// the NetworkService singleton from overlapping; the collection's fixture supplies
/// UploadsDirectory.
/// </summary>
[Collection("NetworkService")]
public class RuntimeServicesTests(WebServicesFixture webServices)
{
    /// <summary>
    /// Clock that stays at the time it was given until a test changes UtcNow; LocalNow mirrors
    /// UtcNow, so date-based names follow the UTC date, and DelayAsync finishes at once so no wait
    /// takes real time.
    /// </summary>
    private sealed class FixedClock(DateTimeOffset now) : ILauncherErrorReportClock
    {
        public DateTimeOffset UtcNow { get; set; } = now;
        public DateTimeOffset LocalNow => UtcNow;
        public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    /// <summary>
    /// Always returns 0.5, fixing whatever jitter the report service draws from it.
    /// </summary>
    private sealed class HalfRandom : ILauncherErrorReportRandom
    {
        public double NextDouble() => 0.5;
    }

    /// <summary>
    /// Records each request and answers every call with the same result, so a test can count
    /// uploads and inspect their fields.
    /// </summary>
    private sealed class RecordingUploadClient(LauncherLogUploadResult result) : ILauncherLogUploadClient
    {
        public List<LauncherLogUploadRequest> Requests { get; } = new();

        public Task<LauncherLogUploadResult> UploadAsync(LauncherLogUploadRequest request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            return Task.FromResult(result);
        }
    }

    /// <summary>
    /// Reads each request body to a string before calling the answer function, so the function can
    /// branch on both URL and body and tests can later search the recorded bodies.
    /// </summary>
    private sealed class AnsweringHandler(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<string> Bodies { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            // Locked because services under test may send requests from background tasks while the
            // test reads the list.
            lock (Bodies) Bodies.Add(body);
            return answer(request, body);
        }
    }

    /// <summary>
    /// Each call gets its own temporary root with the background worker disabled, so uploads happen
    /// only when a test asks for a flush; the caller deletes Root.
    /// </summary>
    private static (LauncherErrorReportService Service, FixedClock Clock, string Root) CreateReportService(ILauncherLogUploadClient client)
    {
        var root = Directory.CreateTempSubdirectory("error-report-").FullName;
        var options = new LauncherErrorReportOptions
        {
            BaseDirectory = root,
            LocalApplicationDataDirectory = Path.Combine(root, "local"),
            LauncherVersion = "1.2.3.4",
            LauncherBuild = 7,
            UploadUrl = "https://reports.example/upload-launcher-log.php",
            ApiKey = "YOUR_API_KEY",
            ZipPassword = "YOUR_ZIP_PASSWORD",
            EnableBackgroundWorker = false
        };
        // This is 4 March 2026, 10:00 UTC; with LocalNow equal to UtcNow, it gives the date in the
        // archive name error_launcher_2026-03-04.zip.
        var clock = new FixedClock(new DateTimeOffset(2026, 3, 4, 10, 0, 0, TimeSpan.Zero));
        return (new LauncherErrorReportService(options, clock, new HalfRandom(), client), clock, root);
    }

    [Fact]
    public async Task ErrorReport_ErrorsOfADayShareOneZip_AndSentContentIsNotSentAgain()
    {
        var client = new RecordingUploadClient(LauncherLogUploadResult.Success());
        var (service, clock, root) = CreateReportService(client);
        try
        {
            // Two errors are logged on the same clock date, and the second also carries a named
            // extra field with its value.
            await service.LogErrorAsync(new InvalidOperationException("feed answered garbage"), "FeedParseError");
            await service.LogErrorAsync(new IOException("disk"), "SaveFailed", "feed_body", "<html>");

            var archive = Path.Combine(service.ReportDirectory, "error_launcher_2026-03-04.zip");
            // Both errors land in the one dated archive, which is read back with the ZIP password
            // from the options.
            Assert.Single(Directory.GetFiles(service.ReportDirectory, "error_launcher_*.zip"));
            var errors = LauncherErrorArchive.ReadEntry(archive, "errors.log", "YOUR_ZIP_PASSWORD");
            Assert.Contains("FeedParseError", errors);
            Assert.Contains("SaveFailed", errors);

            // The flush uploads today's archive and reports it as sent.
            Assert.True(await service.FlushTodayAndCheckSentAsync(TimeSpan.FromSeconds(5)));
            // A rescan (as after the log migration) finds the archive already sent.
            await service.RefreshAfterMigrationAsync();
            // After the rescan, the pending flush must not upload the same archive again, so
            // exactly one request is recorded, dated by the clock and hashed to the archive's
            // current SHA-256.
            await service.TryFlushPendingAsync(TimeSpan.FromSeconds(5));
            Assert.Single(client.Requests);
            Assert.Equal("2026-03-04", client.Requests[0].LogDate);
            Assert.Equal(LauncherErrorArchive.CalculateSha256(archive), client.Requests[0].Sha256);

            // A new error changes the archive's content and makes it due again, so the next flush
            // adds a second request.
            await service.LogErrorAsync(new Exception("later"), "Later");
            await service.TryFlushPendingAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(2, client.Requests.Count);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task ErrorReport_RefusedUpload_WaitsForTheServersRetryAfter()
    {
        // Every upload is refused with code 429 and a 30-minute retry delay.
        var client = new RecordingUploadClient(LauncherLogUploadResult.Failure(TimeSpan.FromMinutes(30), "429"));
        var (service, clock, root) = CreateReportService(client);
        try
        {
            await service.LogErrorAsync(new Exception("x"), "X");
            Assert.False(await service.FlushTodayAndCheckSentAsync(TimeSpan.FromSeconds(5)));

            // The upload state is kept as JSON beside the archives; its one pending report must
            // show one failure and a next attempt at clock time plus 30 minutes, that is 10:30
            // UTC.
            var state = System.Text.Json.JsonSerializer.Deserialize<LauncherErrorUploadState>(
                File.ReadAllText(Path.Combine(service.ReportDirectory, "launcher_error_upload_state.json")))!;
            var pending = Assert.Single(state.PendingReports);
            Assert.Equal(1, pending.FailureCount);
            Assert.Equal(clock.UtcNow + TimeSpan.FromMinutes(30), pending.NextAttemptUtc);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task LogUploadClient_PostsTheArchive_AndReadsSuccessAndRetryAfter()
    {
        // A small temporary file serves as the archive; its content is only sent, never checked.
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "zip");
        try
        {
            var request = new LauncherLogUploadRequest
            {
                FilePath = file,
                MultipartFileName = "error_launcher_2026-03-04.zip",
                LauncherInstanceId = new string('a', 32),
                LauncherVersion = "1.2.3.4, Build: 7",
                LogDate = "2026-03-04",
                Sha256 = new string('b', 64)
            };
            // An OK reply with this exact text counts as success, and the recorded multipart body
            // must name the file part with the request's multipart file name and carry sha256 and
            // log_date fields.
            var accepted = new AnsweringHandler((_, _) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("File uploaded successfully") });
            var ok = await new LauncherLogUploadClient("https://reports.example/upload-launcher-log.php", "KEY", () => new HttpClient(accepted))
                .UploadAsync(request, CancellationToken.None);
            Assert.True(ok.Succeeded);
            Assert.Contains("name=file; filename=error_launcher_2026-03-04.zip", accepted.Bodies[0]);
            Assert.Contains("name=sha256", accepted.Bodies[0]);
            Assert.Contains("name=log_date", accepted.Bodies[0]);

            // A 429 reply with Retry-After set to 120 seconds must give a failure that carries
            // that delay and the status number as its code.
            var busy = new AnsweringHandler((_, _) =>
            {
                var response = new HttpResponseMessage(HttpStatusCode.TooManyRequests) { Content = new StringContent("slow down") };
                response.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(120));
                return response;
            });
            var refused = await new LauncherLogUploadClient("https://reports.example/upload-launcher-log.php", "KEY", () => new HttpClient(busy))
                .UploadAsync(request, CancellationToken.None);
            Assert.False(refused.Succeeded);
            Assert.Equal(TimeSpan.FromSeconds(120), refused.RetryAfter);
            Assert.Equal("429", refused.Code);
        }
        finally
        {
            File.Delete(file);
        }
    }

    /// <summary>
    /// A loopback status port: null = accept and stay silent, otherwise answer the handshake.
    /// </summary>
    private static (TcpListener Listener, Task Server) StartStatusPeer(bool? ready)
    {
        // Port 0 lets the OS pick a free loopback port; the test reads it back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The peer serves a single connection and then ends.
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            // A silent peer holds the connection for 5 seconds, which outlasts the checker's
            // 2-second timeout in the test, so the checker must report Offline.
            if (ready is null)
            {
                await Task.Delay(5000);
                return;
            }

            // The 32-byte hello holds the four marker bytes, two set bytes at offsets 4 and 5, the
            // nonce little-endian at offset 8, and from offset 16 the proof built from the same
            // nonce.
            ulong nonce = 0x1122334455667788;
            var hello = new byte[32];
            "NBRT"u8.CopyTo(hello);
            hello[4] = 5;
            hello[5] = 1;
            BinaryPrimitives.WriteUInt64LittleEndian(hello.AsSpan(8), nonce);
            NetBridgeStatusProtocol.CreateProof(nonce, true, 0).CopyTo(hello, 16);
            await stream.WriteAsync(hello);
            // Reads and discards the client's 28-byte reply before answering.
            await stream.ReadExactlyAsync(new byte[16 + 12]);
            // The 8-byte response holds a 32-bit value of 15, then 1 when ready and 0 otherwise,
            // both little-endian.
            var response = new byte[8];
            BinaryPrimitives.WriteUInt32LittleEndian(response, 15);
            BinaryPrimitives.WriteUInt32LittleEndian(response.AsSpan(4), ready.Value ? 1u : 0u);
            // The checksum is computed over the response with the same nonce, and the frame goes
            // out as an 8-byte header (payload length 8, then checksum) followed by the payload.
            uint checksum = NetBridgeStatusProtocol.Transform(response, true, nonce, 0, 0, false);
            var header = new byte[8];
            BinaryPrimitives.WriteUInt32LittleEndian(header, 8);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), checksum);
            await stream.WriteAsync(header);
            await stream.WriteAsync(response);
            // Keeps the socket open briefly so the checker can read the frame before the
            // connection is disposed.
            await Task.Delay(200);
        });
        return (listener, server);
    }

    /// <summary>
    /// Ready maps to Online, not ready to Maintenance and silence to Offline, and none of these may
    /// be flagged for reporting.
    /// </summary>
    [Theory]
    [InlineData(true, ServerStatusResult.Online)]
    [InlineData(false, ServerStatusResult.Maintenance)]
    [InlineData(null, ServerStatusResult.Offline)]
    public async Task StatusChecker_FollowsTheStatusPortsAnswer(bool? ready, ServerStatusResult expected)
    {
        var (listener, server) = StartStatusPeer(ready);
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var checker = new ServerStatusService("127.0.0.1", port, TimeSpan.FromSeconds(2));

            var details = await checker.CheckServerStatusDetailedAsync(CancellationToken.None);

            Assert.Equal(expected, details.Status);
            Assert.False(details.ShouldReport);
        }
        finally
        {
            // Stopping the listener ends the peer; the server task itself is not awaited.
            listener.Stop();
        }
    }

    [Fact]
    public void StatusChecker_TakesTheServerFromTheServerListInUpdateInf()
    {
        var game = Directory.CreateTempSubdirectory("server-list-").FullName;
        try
        {
            // update.inf is written as a password-protected ZIP holding serverlist.ini, and
            // ReadServerAddress must open it and return the IP and Port of the listed server.
            using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(File.Create(Path.Combine(game, "update.inf"))))
            {
                zip.Password = "<update-inf-password>";
                zip.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry("serverlist.ini"));
                zip.Write("[Server1]\nName=Test\nIP=127.0.0.1\nPort=47610\n"u8);
            }

            Assert.Equal(("127.0.0.1", 47610), ServerStatusService.ReadServerAddress(game));
        }
        finally
        {
            Directory.Delete(game, true);
        }
    }

    [Fact]
    public async Task RemoteRequest_ClaimedRequestThatFails_IsReportedWithItsToken()
    {
        // get_ip.php answers with an address, and every other request is JSON whose action picks
        // the reply: claim returns request 7 of type IntegrityReport with claim token tok, and
        // anything else gets an empty object.
        var handler = new AnsweringHandler((request, body) =>
        {
            if (request.RequestUri!.AbsolutePath.EndsWith("get_ip.php"))
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("203.0.113.5") };
            var action = JsonNode.Parse(body)!["action"]!.GetValue<string>();
            var reply = action == "claim"
                ? """{"request":{"id":7,"type":"IntegrityReport","character_name":"Hero","requested_by":"GM","notes":"","claim_token":"tok"}}"""
                : "{}";
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(reply) };
        });
        NetworkService.Instance.SetHttpClientForTesting(new HttpClient(handler));
        // The executor keeps the claimed request and reports a retryable failure.
        LauncherRemoteRequest? executed = null;
        var stopped = new TaskCompletionSource();
        using var service = new LauncherRemoteRequestService(
            "KEY", "1.2.3.4", () => true,
            request =>
            {
                executed = request;
                return Task.FromResult(RemoteRequestExecutionResult.Failed("report failed", true));
            },
            claimOverride: null,
            failureOverride: null,
            pollInterval: TimeSpan.FromMinutes(5),
            nextJitterSample: () => 0.5,
            delay: (_, token) => { stopped.TrySetResult(); return Task.Delay(Timeout.Infinite, token); },
            reportException: (_, _) => Task.CompletedTask,
            localLog: _ => { });

        service.AddCharacter("Hero");
        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(LauncherRemoteRequestType.IntegrityReport, executed!.Type);
        Assert.Equal("tok", executed.ClaimToken);
        // Bodies that are JSON are parsed, and exactly one must be a fail action that carries the
        // request id, the claim token and the retryable flag from the executor's result.
        var fail = handler.Bodies.Select(body => body.StartsWith("{") ? JsonNode.Parse(body) : null)
            .Single(node => node?["action"]?.GetValue<string>() == "fail")!;
        Assert.Equal(7, fail["id"]!.GetValue<int>());
        Assert.Equal("tok", fail["claim_token"]!.GetValue<string>());
        Assert.True(fail["retryable"]!.GetValue<bool>());
    }

    [Fact]
    public async Task RemoteRequest_TransientClaimFailure_BacksOff()
    {
        // Every request except get_ip.php fails with 502, so each claim attempt fails.
        var handler = new AnsweringHandler((request, _) => request.RequestUri!.AbsolutePath.EndsWith("get_ip.php")
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("203.0.113.5") }
            : new HttpResponseMessage(HttpStatusCode.BadGateway));
        NetworkService.Instance.SetHttpClientForTesting(new HttpClient(handler));
        var delays = new List<TimeSpan>();
        var threeDelays = new TaskCompletionSource();
        using var service = new LauncherRemoteRequestService(
            "KEY", "1.2.3.4", () => true,
            _ => Task.FromResult(RemoteRequestExecutionResult.Completed()),
            claimOverride: null,
            failureOverride: null,
            pollInterval: TimeSpan.FromMinutes(5),
            utcNow: () => DateTimeOffset.UnixEpoch,
            nextJitterSample: () => 0.5,
            delay: (delay, token) =>
            {
                // Each requested wait is recorded; the first two return at once so the loop goes
                // straight on, and the third blocks until disposal and releases the test.
                lock (delays) delays.Add(delay);
                if (delays.Count >= 3) { threeDelays.TrySetResult(); return Task.Delay(Timeout.Infinite, token); }
                return Task.CompletedTask;
            },
            reportException: (_, _) => Task.CompletedTask,
            localLog: _ => { });

        service.AddCharacter("Hero");
        await threeDelays.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // 1 minute after the first failure (jitter 0.5 = x1.0), which also holds the next poll
        // back, then 2 minutes after the second.
        Assert.Equal(new[] { TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2) }, delays.Take(3));
    }

    /// <summary>
    /// The service as MainViewModel starts it for a character, against the stand-in's queue: an
    /// addons request for the character (this process's folder holds no addons, so the empty
    /// completion is posted), an integrity report, and an addons request without a character,
    /// which the launcher refuses with the fail action.
    /// </summary>
    [Fact]
    public async Task RemoteRequests_FromTheStandInsQueue_AreUploadedWithTheirTokensOrFailed()
    {
        // Earlier tests install an AnsweringHandler through this setter; this one passes null,
        // since its requests must reach the fixture's web services, whose uploads directory is
        // read below.
        NetworkService.Instance.SetHttpClientForTesting(null!);
        var game = Directory.CreateTempSubdirectory("remote-requests-").FullName;
        // A three-byte client.exe gives the integrity scan a file to hash.
        File.WriteAllText(Path.Combine(game, "client.exe"), "abc");
        // The view model is made without running its constructor, and only its IntegrityReport
        // backing field is set, pointing the report at the temporary game folder.
        var main = (MainViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MainViewModel));
        typeof(MainViewModel).GetField("<IntegrityReport>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(main, new IntegrityReportSession(game));
        // The private executor is bound to that instance and passed as the service's execute
        // delegate, so each request runs the view model's own handling.
        var execute = typeof(MainViewModel).GetMethod("ExecuteRemoteRequestAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
            .CreateDelegate<Func<LauncherRemoteRequest, Task<RemoteRequestExecutionResult>>>(main);
        using var service = new LauncherRemoteRequestService(
            "YOUR_LAUNCHER_API_KEY", "1.0.0.0", () => true, execute,
            claimOverride: null,
            failureOverride: null,
            pollInterval: TimeSpan.FromMinutes(5),
            delay: (_, token) => Task.Delay(50, token),
            reportException: (_, _) => Task.CompletedTask,
            localLog: _ => { });

        service.AddCharacter("Hero");
        string uploads = webServices.UploadsDirectory;
        // The fixture keeps one JSON state file per request id under this folder, and State
        // returns null until that file exists.
        string state = Path.Combine(uploads, "launcher.example", "launcher_request_api.php", "state");
        JsonNode? State(int id) => File.Exists(Path.Combine(state, $"{id}.json"))
            ? JsonNode.Parse(File.ReadAllText(Path.Combine(state, $"{id}.json"))) : null;
        // Fields joins every fields.txt recorded for one endpoint of a host, so a test can search
        // all uploads to it at once.
        string Fields(string host, string endpoint) => string.Join("\n",
            Directory.Exists(Path.Combine(uploads, host, endpoint))
                ? Directory.GetFiles(Path.Combine(uploads, host, endpoint), "fields.txt", SearchOption.AllDirectories).Select(File.ReadAllText)
                : []);
        // Waits up to 600 × 50 ms = 30 seconds for the third request to be marked failed.
        for (int wait = 0; wait < 600 && State(3)?["status"]?.GetValue<string>() != "failed"; wait++)
            await Task.Delay(50);
        // Removing the character stops the polling before the game folder is deleted.
        service.RemoveCharacter("Hero");
        Directory.Delete(game, true);

        // Each completed request's upload carries its id followed by the claim token stored in its
        // state.
        Assert.Contains($"request_id=1\nclaim_token={State(1)!["claim_token"]}", Fields("launcher.gamehost.example", "complete_empty_addons.php"));
        Assert.Contains($"request_id=2\nclaim_token={State(2)!["claim_token"]}", Fields("reports.example", "upload_integrityreports.php"));
        Assert.Equal("Addon request has no character name.", State(3)!["error"]!.GetValue<string>());
        Assert.False(State(3)!["retryable"]!.GetValue<bool>());
    }

    [Fact]
    public async Task AddonArchive_ZipsTheAddonsFolderWithCounts_AndIsUploadedWithTheRequestsToken()
    {
        var root = Directory.CreateTempSubdirectory("addon-archive-").FullName;
        try
        {
            var game = Path.Combine(root, "game");
            Directory.CreateDirectory(Path.Combine(game, "Interface", "Addons", "MyBars"));
            File.WriteAllText(Path.Combine(game, "Interface", "Addons", "MyBars", "MyBars.toc"), "## Title: MyBars");
            File.WriteAllText(Path.Combine(game, "Interface", "Addons", "MyBars", "core.lua"), "print(1)");
            // The clock is pinned to the Unix epoch, and the second folder lies under root so it
            // is removed with it.
            var service = new AddonRequestArchiveService(game, Path.Combine(root, "tmp"), () => DateTimeOffset.UnixEpoch);

            var result = await service.CreateArchiveAsync("Hero");

            // One addon folder holding two files gives counts of 1 and 2.
            Assert.True(result.HasAddons);
            Assert.Equal(1, result.AddonFolderCount);
            Assert.Equal(2, result.FileCount);
            using (var zip = ZipFile.OpenRead(result.ArchivePath!))
                Assert.Contains(zip.Entries, entry => entry.FullName.EndsWith("MyBars/core.lua"));

            // The upload step of an addons request, to the stand-in.
            var main = (MainViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MainViewModel));
            // Called through reflection on an uninitialized view model with the archive, request
            // 41 with token41, a client address, the character and a version; the fixture stores
            // each upload in its own folder with a fields.txt and the file.
            var upload = (Task<RemoteRequestExecutionResult>)typeof(MainViewModel).GetMethod("UploadAddonsZipAsync", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(main, [result.ArchivePath, new AddonRequestInfo { RequestId = 41, ClaimToken = "token41" }, "203.0.113.10", "Hero", "1.0"])!;
            Assert.True((await upload).Success);
            var stored = Directory.GetDirectories(Path.Combine(webServices.UploadsDirectory, "launcher.gamehost.example", "upload_addons.php"))
                .Single(folder => File.ReadAllText(Path.Combine(folder, "fields.txt")).Contains("request_id=41\nclaim_token=token41\ncharacter_name=Hero"));
            // The stored file must match the archive byte for byte.
            Assert.Equal(File.ReadAllBytes(result.ArchivePath!), File.ReadAllBytes(Directory.GetFiles(stored, "addons_zip--*").Single()));

            // With its only addon folder gone, a new archive reports no addons.
            Directory.Delete(Path.Combine(game, "Interface", "Addons", "MyBars"), true);
            Assert.False((await service.CreateArchiveAsync("Hero")).HasAddons);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public async Task StartWatcher_ClientEndingAtOnce_GetsTheFailureAdvice()
    {
        var gameDir = Directory.CreateTempSubdirectory("start-watch-").FullName;
        try
        {
            // sh exits at once with code 3, so the watcher sees the client end during the watch.
            var process = Process.Start(new ProcessStartInfo("sh", "-c \"exit 3\"") { UseShellExecute = false })!;
            GameClientStartResult result;
            using (var client = new GameClientStartWatcher.SystemStartedGameClient(process))
            {
                result = await GameClientStartWatcher.WatchAsync(
                    client, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(50));
            }

            var failure = GameClientStartFailureClassifier.Classify(result, crashDumpWritten: false);
            // The localizer returns the key itself, so the advice message starts with the resource
            // key; the dependency check points at a client.exe that does not exist in the empty
            // folder.
            var advice = GameClientStartAdviceBuilder.Build(
                failure!,
                GameClientSystemInfo.Read(),
                GameClientDependencyCheck.Inspect(Path.Combine(gameDir, "client.exe"), gameDir, Path.Combine(gameDir, "win64")),
                (key, fallback) => key);

            Assert.True(result.ExitedDuringWatch);
            Assert.Equal(3, result.ExitCode);
            // An exit during the watch with no crash dump is classified as the crashed stage,
            // whose advice carries the system requirements URL.
            Assert.Equal("crashed", failure!.Stage);
            Assert.StartsWith("GameStartCrashedMessage", advice.Message);
            Assert.Equal(GameClientStartAdviceBuilder.SystemRequirementsUrl, advice.ActionUrl);
        }
        finally
        {
            Directory.Delete(gameDir, true);
        }
    }

    /// <summary>
    /// Only an OK status with the success text counts as uploaded; a refusal text or a 500 reply
    /// leaves a report that is generated but has an error.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, "File uploaded successfully", true)]
    [InlineData(HttpStatusCode.OK, "Upload refused", false)]
    [InlineData(HttpStatusCode.InternalServerError, "File uploaded successfully", false)]
    public async Task IntegrityReport_IsUploadedWithTheScanAndTheMaskedLog(HttpStatusCode status, string reply, bool uploaded)
    {
        var game = Directory.CreateTempSubdirectory("integrity-report-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(game, "client.exe"), "abc");
            // One log session folder holds a Client.log with a private address that must be masked
            // before upload.
            var session = Path.Combine(game, "Log", "20260101", "1");
            Directory.CreateDirectory(session);
            File.WriteAllText(Path.Combine(session, "Client.log"), "###################### Binary Started\nconnect 192.168.1.20\n");
            var handler = new AnsweringHandler((request, _) => request.RequestUri!.AbsolutePath.EndsWith("get_ip.php")
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("203.0.113.5") }
                : new HttpResponseMessage(status) { Content = new StringContent(reply) });
            NetworkService.Instance.SetHttpClientForTesting(new HttpClient(handler));

            var result = await new IntegrityReportSession(game).RunAsync(new IntegrityReportRunContext { RequestId = 7, ClaimToken = "tok" });

            Assert.True(result.Generated);
            Assert.Equal(uploaded, result.Success);
            Assert.Equal(uploaded, result.Error is null);
            var upload = handler.Bodies.Last();
            // The scan line gives the hex digest and the 3-byte size of client.exe.
            Assert.Contains("client.exe: 900150983CD24FB0D6963F7D28E17F72, Size: 3 bytes", upload);
            Assert.Contains("name=file; filename=FileIntegrityReport.txt", upload);
            // The public address from get_ip.php is included, while the address from the log must
            // not appear.
            Assert.Contains("203.0.113.5", upload);
            Assert.Contains("name=claim_token", upload);
            Assert.DoesNotContain("192.168.1.20", upload);
        }
        finally
        {
            Directory.Delete(game, true);
        }
    }

    [Fact]
    public void Crc32_GivesTheStandardValues()
    {
        // 0xCBF43926 is the standard CRC-32 check value for "123456789".
        Assert.Equal(0xCBF43926u, Crc32.Compute(Encoding.ASCII.GetBytes("123456789")));
        // 43 bytes: runs through the 16-byte slicing path as well.
        var hash = new Crc32().ComputeHash(Encoding.ASCII.GetBytes("The quick brown fox jumps over the lazy dog"));
        // ComputeHash returns the checksum bytes most significant first, so the hex string reads
        // as the value 0x414FA339.
        Assert.Equal("414FA339", Convert.ToHexString(hash));
    }

    [Fact]
    public async Task StartWatcher_ClientStillRunningAfterTheWatch_IsNoFailure()
    {
        // sleep 5 outlives the 300 ms watch, so the client is still running when the watch ends,
        // and the test kills it afterwards.
        var process = Process.Start(new ProcessStartInfo("sleep", "5") { UseShellExecute = false })!;
        using var client = new GameClientStartWatcher.SystemStartedGameClient(process);
        var result = await GameClientStartWatcher.WatchAsync(
            client, TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(50));
        process.Kill();

        Assert.False(result.ExitedDuringWatch);
        // A client still running after the watch is no failure, so the classifier returns null.
        Assert.Null(GameClientStartFailureClassifier.Classify(result, crashDumpWritten: false));
    }

    [Fact]
    public void VersionedManifest_GivesThePatchChain_AndRefusesABrokenOne()
    {
        // A versioned manifest with a single patch from 1.0.0.2.en to 1.0.0.3.en.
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
        // An upper-case key still finds the patch, which gives the target version, the download
        // file and the MD5.
        Assert.Equal(("1.0.0.3.en", "patch_1.0.0.2.en_1.0.0.3.en.exe", "0123456789abcdef0123456789abcdef"), parsed.Patches["1.0.0.2.EN"]);

        // Raising LatestVersion to 1.0.0.4.en keeps the marker, but the only patch ends at
        // 1.0.0.3.en, so parsing fails with an error saying the chain does not reach it.
        var broken = manifest.Replace("LatestVersion=1.0.0.3.en", "LatestVersion=1.0.0.4.en");
        Assert.True(PatchManifestIntegrity.HasVersionedContractMarker(broken));
        Assert.False(PatchManifestIntegrity.TryParseVersionedContent(broken, out _, out var error));
        Assert.Contains("does not reach", error);
    }
}
