/*
 * Drives the private DownloadSingleFile of a MainViewModel built without its constructor, with
 * only the patch URL service and the play button manager set by reflection. All traffic goes
 * through NetworkService.Instance, which is pointed at an in-memory PatchMirror. The mirror
 * records the start offset of each request, and the tests compare that list with the resume and
 * retry pattern they expect.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using SoltaLor.Services;
using SoltaLor.ViewModels;
using Xunit;

namespace SoltaLor.Tests;

/// <summary>
/// The update's patch download (MainViewModel.DownloadSingleFile) against patch mirrors answered
/// from memory: a download cut off midway goes on with a Range request, and a file whose MD5 does
/// not match is refused on every mirror.
/// </summary>
[Collection("NetworkService")]
public sealed class PatchDownloadTests : IDisposable
{
    private const string PatchFile = "patch_1.0.0.1.en_1.0.0.2.en.exe";
    private readonly string _directory = Directory.CreateTempSubdirectory("patch-download-").FullName;
    /// <summary>
    /// The body is 3000 bytes, so a cut after 1000 leaves 2000 for the resumed request.
    /// </summary>
    private readonly byte[] _patch = new byte[3000];
    private readonly PatchMirror _mirror = new();
    private readonly MainViewModel _main = (MainViewModel)RuntimeHelpers.GetUninitializedObject(typeof(MainViewModel));
    private readonly PlayButtonManager _playButton = new();

    public PatchDownloadTests()
    {
        // A fixed seed gives the same bytes, and so the same MD5, on every run. The first two
        // bytes are then set to MZ, the signature Windows executables start with, to match the
        // .exe patch name.
        new Random(5).NextBytes(_patch);
        _patch[0] = (byte)'M';
        _patch[1] = (byte)'Z';
        _mirror.Body = _patch;
        // Replaces the singleton's client. Dispose passes null to restore the normal pipeline for
        // later tests in the collection.
        NetworkService.Instance.SetHttpClientForTesting(new HttpClient(_mirror));
        // Only these two fields are set; every other field of the uninitialized view model stays
        // null or default.
        typeof(MainViewModel).GetField("_patchUrlService", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(_main, new PatchUrlService());
        typeof(MainViewModel).GetField("_playButtonManager", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(_main, _playButton);
    }

    public void Dispose()
    {
        NetworkService.Instance.SetHttpClientForTesting(null!);
        Directory.Delete(_directory, recursive: true);
    }

    /// <summary>
    /// Finds the method by name and by its eight parameters. It is invoked with a fresh list, two
    /// zero longs, a no-op progress callback, the expected MD5 and false. The returned task yields
    /// the path of the downloaded file.
    /// </summary>
    private Task<string> Download(string expectedMd5) =>
        (Task<string>)typeof(MainViewModel).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
            .Single(method => method.Name == "DownloadSingleFile" && method.GetParameters().Length == 8)
            .Invoke(_main, [PatchFile, _directory, new List<string>(), 0L, 0L, new Action<long, long>((_, _) => { }), expectedMd5, false])!;

    [Fact]
    public async Task PatchDownload_CutOffMidway_GoesOnWithARangeRequest()
    {
        // Trace: the first response starts at 0 but breaks after 1000 bytes. The downloader then
        // asks for bytes from 1000, gets a 206 with the other 2000 bytes, and the joined file
        // matches the MD5.
        _mirror.CutFirstBodyAfter = 1000;

        string downloaded = await Download(Convert.ToHexString(MD5.HashData(_patch)));

        Assert.Equal(new long[] { 0, 1000 }, _mirror.Ranges);
        Assert.Equal(_patch, File.ReadAllBytes(downloaded));
        // No .resume file is left next to the finished download.
        Assert.False(File.Exists(downloaded + ".resume"));
    }

    [Fact]
    public async Task PatchDownload_WrongMd5_IsRefusedOnEveryMirrorAndNothingIsKept()
    {
        // The mirror always serves the real body, so this wrong hash makes every attempt fail
        // verification.
        var refused = await Assert.ThrowsAnyAsync<Exception>(() => Download("0123456789abcdef0123456789abcdef"));

        // The expected hash appears in the message in upper case, although it was passed in lower
        // case.
        Assert.Contains("Expected MD5: 0123456789ABCDEF0123456789ABCDEF", refused.Message);
        // Three requests, each from offset 0: every mirror is tried from the start, and none
        // resumes from bytes that were refused.
        Assert.Equal(3, _mirror.Ranges.Count);
        Assert.All(_mirror.Ranges, range => Assert.Equal(0, range));
        // A refused download leaves no file of any kind in the target folder.
        Assert.Empty(Directory.GetFiles(_directory));
        Assert.Equal(PlayButtonState.Error, _playButton.CurrentState);
    }

    /// <summary>
    /// Answers every patch/en/ request with Body (a strong ETag, byte ranges); CutFirstBodyAfter
    /// breaks the first answer off after that many bytes.
    /// </summary>
    private sealed class PatchMirror : HttpMessageHandler
    {
        public byte[] Body { get; set; } = [];
        public int? CutFirstBodyAfter { get; set; }
        /// <summary>
        /// Holds the start offset of each request in arrival order; it is 0 when no Range header
        /// came.
        /// </summary>
        public List<long> Ranges { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (!request.RequestUri!.AbsolutePath.EndsWith("/patch/en/" + PatchFile, StringComparison.Ordinal))
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request });
            }

            // Only the first range's From is used. A request without a Range header, or with a
            // suffix range that has no From, starts at 0.
            long from = request.Headers.Range?.Ranges.First().From ?? 0;
            Ranges.Add(from);
            byte[] part = Body[(int)from..];
            var response = new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK) { RequestMessage = request };
            // Only the first response is cut, and only when CutFirstBodyAfter is set; later
            // responses send the whole remaining slice.
            response.Content = CutFirstBodyAfter is int cut && Ranges.Count == 1
                ? new StreamContent(new InstallTests.BrokenStream(part, cut))
                : new ByteArrayContent(part);
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // Content-Length states the full slice even when the stream breaks early, so the
            // client receives a body shorter than announced.
            response.Content.Headers.ContentLength = part.Length;
            // The ETag is the MD5 of the whole body, so the resumed answer carries the same tag as
            // the first one.
            response.Headers.ETag = new EntityTagHeaderValue("\"" + Convert.ToHexString(MD5.HashData(Body)) + "\"");
            if (from > 0)
            {
                // Example: a request from 1000 gets bytes 1000-2999/3000.
                response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, Body.Length - 1, Body.Length);
            }

            return Task.FromResult(response);
        }
    }
}
