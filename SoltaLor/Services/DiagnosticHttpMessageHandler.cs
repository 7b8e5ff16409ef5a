/*
 * Wraps an inner HTTP handler so that, while the static switch in NetworkDiagnosticsLogger is on,
 * each request is written to the diagnostics log before it is forwarded, and its response or
 * failure is logged afterwards. URLs and header values pass through SanitizeUri and
 * SanitizeHeaderValue before they are logged, so the listed credential headers and matching query
 * parameters appear as REDACTED. Three stopwatches feed the timing summary: one over the whole
 * call, one over the forwarded send plus the response logging, and one stopped as soon as the
 * awaited send returns. When the switch is off, the request is forwarded with no logging and no
 * timers.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace SoltaLor.Services;

/// <summary>
/// HTTP message handler that logs detailed diagnostics about API requests
/// including headers, timing and response headers.
/// </summary>
public class DiagnosticHttpMessageHandler : DelegatingHandler
{
    /// <summary>
    /// Label shown in the header line of every logged request; it falls back to UNKNOWN when the
    /// constructor is given null.
    /// </summary>
    private readonly string _requestContext;
    /// <summary>
    /// Matches a listed parameter name, ignoring case, only when it follows a ? or &amp; and is
    /// directly followed by =. The separator is captured so the replacement can keep it. Example:
    /// ?page=2&amp;api_key=abc becomes ?page=2&amp;api_key=REDACTED, while apikeys=1 is left alone
    /// because no alternative is followed by =.
    /// </summary>
    private static readonly Regex SensitiveQueryParameterRegex = new(
        "(?<separator>[?&])(?<name>(?:access[_-]?token|api[_-]?key|api|token|secret|signature|sig|key))=(?<value>[^&]*)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The DelegatingHandler base stores innerHandler and forwards each base.SendAsync call to it.
    /// </summary>
    public DiagnosticHttpMessageHandler(HttpMessageHandler innerHandler, string? requestContext = null)
        : base(innerHandler)
    {
        _requestContext = requestContext ?? "UNKNOWN";
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        System.Threading.CancellationToken cancellationToken)
    {
        // The flag is read on every call, so switching it takes effect from the next request
        // without rebuilding the handler.
        if (!NetworkDiagnosticsLogger.ENABLE_NETWORK_DIAGNOSTICS)
        {
            return await base.SendAsync(request, cancellationToken);
        }

        // Eight hex characters from a new Guid in N format, printed in the header line to tie this
        // request's entries together in the shared log.
        var requestId = Guid.NewGuid().ToString("N")[..8];
        var overallTimer = Stopwatch.StartNew();

        NetworkDiagnosticsLogger.LogHeader($"HTTP REQUEST [{_requestContext}] ID: {requestId}");

        // Log timestamp
        NetworkDiagnosticsLogger.Log($"Timestamp: {DateTime.UtcNow:O}");

        // Log full request URL
        NetworkDiagnosticsLogger.Log($"URL: {SanitizeUri(request.RequestUri)}");
        NetworkDiagnosticsLogger.Log($"Method: {request.Method}");
        NetworkDiagnosticsLogger.Log($"HTTP Version: {request.Version}");

        // Log request headers
        NetworkDiagnosticsLogger.Log("Request Headers:");
        // Request headers and content headers share one heading, and every value goes through
        // SanitizeHeaderValue.
        foreach (var header in request.Headers)
        {
            NetworkDiagnosticsLogger.Log($"  {header.Key}: {SanitizeHeaderValue(header.Key, header.Value)}");
        }

        // Log content headers if present
        if (request.Content != null)
        {
            // Content headers such as Content-Type live on HttpContent rather than on the request,
            // so they need their own loop; a request without a body skips it.
            foreach (var header in request.Content.Headers)
            {
                NetworkDiagnosticsLogger.Log($"  {header.Key}: {SanitizeHeaderValue(header.Key, header.Value)}");
            }
        }

        // Note: Skipping DNS/TCP pre-flight test - would double request latency in production
        // The actual HTTP request will measure the real DNS resolution and TCP connection time
        NetworkDiagnosticsLogger.Log("DNS/TCP preflight: skipped (measured by the real HTTP request)");

        // Declared outside the try so it can be used after it; the catch always rethrows, so the
        // code after the try only runs once the inner handler has returned.
        HttpResponseMessage? response = null;
        // Both timers start together. ttfbTimer stops as soon as the send returns, while httpTimer
        // keeps running through the header logging below, so its figure is always at least the
        // TTFB figure.
        var httpTimer = Stopwatch.StartNew();
        var ttfbTimer = Stopwatch.StartNew();

        try
        {
            // Make the actual HTTP request
            NetworkDiagnosticsLogger.Log("HTTP: Sending request...");
            response = await base.SendAsync(request, cancellationToken);
            // Stopped before any logging so that the log writes are not counted in TTFB.
            ttfbTimer.Stop();

            NetworkDiagnosticsLogger.Log($"HTTP: TTFB (Time To First Byte): {ttfbTimer.ElapsedMilliseconds}ms");
        }
        catch (Exception ex)
        {
            // On failure, both timers stop at once so the reported time covers only the failed
            // send.
            httpTimer.Stop();
            ttfbTimer.Stop();

            NetworkDiagnosticsLogger.Log($"HTTP: REQUEST FAILED after {httpTimer.ElapsedMilliseconds}ms");
            NetworkDiagnosticsLogger.Log($"HTTP: Exception Type: {ex.GetType().Name}");
            NetworkDiagnosticsLogger.Log($"HTTP: Exception Message: {ex.Message}");

            if (ex.InnerException != null)
            {
                NetworkDiagnosticsLogger.Log($"HTTP: Inner Exception: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
            }

            // Log stack trace
            var stackTraceLines = ex.StackTrace?.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            if (stackTraceLines != null && stackTraceLines.Length > 0)
            {
                NetworkDiagnosticsLogger.Log("HTTP: Stack Trace (first 5 lines):");
                for (int i = 0; i < Math.Min(5, stackTraceLines.Length); i++)
                {
                    NetworkDiagnosticsLogger.Log($"  {stackTraceLines[i].Trim()}");
                }
            }

            // A bare throw rethrows the same exception with its stack trace, so the caller sees
            // the failure exactly as if this handler were absent.
            throw;
        }

        if (response != null)
        {
            // The cast prints the numeric code, for example 404 followed by the reason phrase Not
            // Found.
            NetworkDiagnosticsLogger.Log($"HTTP: Status Code: {(int)response.StatusCode} {response.ReasonPhrase}");
            NetworkDiagnosticsLogger.Log($"HTTP: Version: {response.Version}");

            // Log response headers
            NetworkDiagnosticsLogger.Log("Response Headers:");
            foreach (var header in response.Headers)
            {
                var headerValue = SanitizeHeaderValue(header.Key, header.Value);
                NetworkDiagnosticsLogger.Log($"  {header.Key}: {headerValue}");

                // Highlight Cloudflare-specific headers
                if (header.Key.StartsWith("CF-", StringComparison.OrdinalIgnoreCase) ||
                    header.Key.Equals("Server", StringComparison.OrdinalIgnoreCase))
                {
                    // Names that start with CF- or equal Server are logged a second time with a
                    // marker. The value reused here is the one already sanitized.
                    NetworkDiagnosticsLogger.Log($"  >> CLOUDFLARE HEADER: {header.Key} = {headerValue}");
                }
            }

            // Log content headers
            if (response.Content != null)
            {
                // This heading is only written when the response carries a content object.
                NetworkDiagnosticsLogger.Log("Content Headers:");
                foreach (var header in response.Content.Headers)
                {
                    NetworkDiagnosticsLogger.Log($"  {header.Key}: {SanitizeHeaderValue(header.Key, header.Value)}");
                }
            }

            // Highlight critical Cloudflare headers
            if (response.Headers.TryGetValues("CF-Ray", out var cfRay))
            {
                // TryGetValues matches the name ignoring case, and multiple values are joined with
                // commas. These lines repeat values from the lists above in one easy-to-find
                // place.
                NetworkDiagnosticsLogger.Log($">> Cloudflare Ray ID: {string.Join(", ", cfRay)}");
            }

            if (response.Headers.TryGetValues("CF-Cache-Status", out var cfCache))
            {
                NetworkDiagnosticsLogger.Log($">> Cloudflare Cache Status: {string.Join(", ", cfCache)}");
            }
            if (response.Headers.TryGetValues("Server", out var cfServer))
            {
                NetworkDiagnosticsLogger.Log($">> Server: {string.Join(", ", cfServer)}");
            }

            // Stopped only after all the header logging, so Total HTTP Request Time includes that
            // logging time. Overall time also covers the request-side logging done before the
            // send.
            httpTimer.Stop();
            overallTimer.Stop();

            NetworkDiagnosticsLogger.Log("");
            NetworkDiagnosticsLogger.Log("TIMING SUMMARY:");
            NetworkDiagnosticsLogger.Log($"  TTFB (includes TLS handshake): {ttfbTimer.ElapsedMilliseconds}ms");
            NetworkDiagnosticsLogger.Log($"  Total HTTP Request Time: {httpTimer.ElapsedMilliseconds}ms");
            NetworkDiagnosticsLogger.Log($"  Overall Request Time: {overallTimer.ElapsedMilliseconds}ms");

            // Log any performance anomalies
            if (overallTimer.ElapsedMilliseconds > 5000)
            {
                // The two thresholds are checked independently: a 12000 ms request logs both the
                // WARNING and the CRITICAL line, while a 7000 ms request logs only the WARNING.
                NetworkDiagnosticsLogger.Log($">> WARNING: Request took longer than 5 seconds!");
            }

            if (overallTimer.ElapsedMilliseconds > 10000)
            {
                NetworkDiagnosticsLogger.Log($">> CRITICAL: Request took longer than 10 seconds!");
            }

            NetworkDiagnosticsLogger.LogSeparator();
        }

        // Returned as received; the body is never read here, so the caller still gets the content.
        return response;
    }

    /// <summary>
    /// Returns &lt;null&gt; when there is no URI; otherwise only the query is rewritten, and the
    /// URI is rebuilt through UriBuilder.
    /// </summary>
    internal static string SanitizeUri(Uri? uri)
    {
        if (uri is null)
        {
            return "<null>";
        }

        // uri.Query keeps its leading ?, so the first parameter is matched through the ? separator
        // too. Example: ?token=abc&x=1 becomes ?token=REDACTED&x=1. An empty query stays empty.
        string sanitizedQuery = SensitiveQueryParameterRegex.Replace(
            uri.Query,
            static match => $"{match.Groups["separator"].Value}{match.Groups["name"].Value}=REDACTED");
        // The ? is trimmed from the rewritten query before it is assigned, and the builder
        // supplies the separator when it produces the URI.
        return new UriBuilder(uri)
        {
            Query = sanitizedQuery.TrimStart('?')
        }.Uri.ToString();
    }

    /// <summary>
    /// Compares the name, ignoring case, against a fixed list of credential, cookie and
    /// authentication-challenge headers. A match hides all of its values behind a single REDACTED.
    /// </summary>
    internal static string SanitizeHeaderValue(string headerName, System.Collections.Generic.IEnumerable<string> values)
    {
        if (headerName.Equals("Authorization", StringComparison.OrdinalIgnoreCase) ||
            headerName.Equals("Proxy-Authorization", StringComparison.OrdinalIgnoreCase) ||
            headerName.Equals("Cookie", StringComparison.OrdinalIgnoreCase) ||
            headerName.Equals("Cookie2", StringComparison.OrdinalIgnoreCase) ||
            headerName.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase) ||
            headerName.Equals("X-Api-Key", StringComparison.OrdinalIgnoreCase) ||
            headerName.Equals("Api-Key", StringComparison.OrdinalIgnoreCase) ||
            headerName.Equals("X-Auth-Token", StringComparison.OrdinalIgnoreCase) ||
            headerName.Equals("X-Access-Token", StringComparison.OrdinalIgnoreCase) ||
            headerName.Equals("Access-Token", StringComparison.OrdinalIgnoreCase) ||
            headerName.Equals("X-Signature", StringComparison.OrdinalIgnoreCase) ||
            headerName.Equals("Signature", StringComparison.OrdinalIgnoreCase) ||
            headerName.Equals("WWW-Authenticate", StringComparison.OrdinalIgnoreCase) ||
            headerName.Equals("Proxy-Authenticate", StringComparison.OrdinalIgnoreCase))
        {
            return "REDACTED";
        }

        // Any other header has its values joined: Accept with text/html and application/json gives
        // text/html, application/json, and an empty value list gives an empty string.
        return string.Join(", ", values);
    }
}
