/*
 * Checks whether a URL is reachable by sending a GET under an eight-second limit and reading at
 * most the first 1024 bytes of the body. The outcome comes back as a CloudflareProbeResult, which
 * records success, timeout, bytes received and an error text. The HTTP client comes from a
 * provider that runs on every probe and by default returns the shared NetworkService client.
 */
using System.IO;
using System.Net.Http;

namespace SoltaLor.Services;

public sealed record CloudflareProbeResult(
    bool Success,
    bool TimedOut,
    long BytesReceived,
    string? ErrorMessage);

public class CloudflareConnectivityProbe
{
    /// <summary>
    /// This provider is called on each ProbeAsync call rather than once, so the client is resolved
    /// when the probe runs.
    /// </summary>
    private readonly Func<HttpClient> _httpClientProvider;
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(8);

    public CloudflareConnectivityProbe()
        : this(() => NetworkService.Instance.HttpClient)
    {
    }

    public CloudflareConnectivityProbe(HttpClient httpClient)
        : this(() => httpClient)
    {
    }

    public CloudflareConnectivityProbe(Func<HttpClient> httpClientProvider)
    {
        // A null provider falls back to the shared client, so a later call does not fail on a null
        // delegate.
        _httpClientProvider = httpClientProvider ?? (() => NetworkService.Instance.HttpClient);
    }

    public async Task<CloudflareProbeResult> ProbeAsync(string url, CancellationToken cancellationToken = default)
    {
        using var timeoutCts = new CancellationTokenSource(DefaultTimeout);
        // This token cancels when either the caller's token or the eight-second timer fires. The
        // OperationCanceledException filter below tells the two apart.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is not
            // buffered before the single read below.
            using var response = await _httpClientProvider().GetAsync(url, HttpCompletionOption.ResponseHeadersRead, linkedCts.Token);
            if (!response.IsSuccessStatusCode)
            {
                return new CloudflareProbeResult(
                    Success: false,
                    TimedOut: false,
                    BytesReceived: 0,
                    ErrorMessage: $"{(int)response.StatusCode} {response.StatusCode}");
            }

            await using var stream = await response.Content.ReadAsStreamAsync(linkedCts.Token);
            var buffer = new byte[1024];
            // One read can return fewer than 1024 bytes. Any positive count counts as success, and
            // zero is reported as an empty response.
            var bytesRead = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), linkedCts.Token);

            return new CloudflareProbeResult(
                Success: bytesRead > 0,
                TimedOut: false,
                BytesReceived: bytesRead,
                ErrorMessage: bytesRead > 0 ? null : "Empty response");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // This is reached only when the caller did not cancel, so the exception came from a
            // timeout. A cancellation requested by the caller is not caught and propagates.
            return new CloudflareProbeResult(
                Success: false,
                TimedOut: true,
                BytesReceived: 0,
                ErrorMessage: "Probe timed out");
        }
        catch (IOException ex)
        {
            // I/O and HTTP failures return their message with TimedOut set to false. Other
            // exception types are not caught here.
            return new CloudflareProbeResult(
                Success: false,
                TimedOut: false,
                BytesReceived: 0,
                ErrorMessage: ex.Message);
        }
        catch (HttpRequestException ex)
        {
            return new CloudflareProbeResult(
                Success: false,
                TimedOut: false,
                BytesReceived: 0,
                ErrorMessage: ex.Message);
        }
    }
}
