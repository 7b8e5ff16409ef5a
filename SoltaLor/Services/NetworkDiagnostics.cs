/*
 * Writes network diagnostics through NetworkDiagnosticsLogger and does nothing unless
 * ENABLE_NETWORK_DIAGNOSTICS is set. LogSystemNetworkInfo records the host name and the addresses
 * it resolves to. It then times a TCP connect to each probe endpoint. The endpoints come from the
 * [Launcher] NetworkDiagnosticsEndpoints ini entry when that yields a list, and from four built-in
 * DNS and HTTPS hosts otherwise. TestCloudflareConnectivity sends one GET through a
 * DiagnosticHttpMessageHandler whose certificate callback, LogCertificateInfo, logs the server
 * certificate and its chain before deciding whether to accept it. Lookup, probe and request
 * failures are logged rather than thrown.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace SoltaLor.Services;

public static class NetworkDiagnostics
{
    /// <summary>
    /// Each run is logged between a header and a closing separator. The address lookup and the
    /// probes sit in separate try blocks, so a failed lookup of the machine's own host name still
    /// lets the connectivity probes run.
    /// </summary>
    public static async Task LogSystemNetworkInfo()
    {
        if (!NetworkDiagnosticsLogger.ENABLE_NETWORK_DIAGNOSTICS)
            return;
            
        NetworkDiagnosticsLogger.LogHeader("SYSTEM NETWORK INFORMATION");
        
        try
        {
            // Get system DNS info
            var hostName = Dns.GetHostName();
            NetworkDiagnosticsLogger.Log($"Hostname: {hostName}");
            
            // Resolves the machine's own host name. The list can hold both IPv4 and IPv6 entries,
            // which the logged address family tells apart.
            var hostEntry = await Dns.GetHostEntryAsync(hostName);
            NetworkDiagnosticsLogger.Log("Local IP Addresses:");
            foreach (var addr in hostEntry.AddressList)
            {
                NetworkDiagnosticsLogger.Log($"  {addr} ({addr.AddressFamily})");
            }
        }
        catch (Exception ex)
        {
            NetworkDiagnosticsLogger.Log($"Failed to get system network info: {ex.Message}");
        }
        
        try
        {
            // Test connectivity to known endpoints
            NetworkDiagnosticsLogger.Log("Testing connectivity to known endpoints...");
            
            // [Launcher] NetworkDiagnosticsEndpoints (host:port,...) replaces the public endpoints,
            // so a test machine points the probes at itself.
            var testEndpoints = ReadConfiguredEndpoints() ?? new[]
            {
                ("Google DNS", "8.8.8.8", 53),
                ("Cloudflare DNS", "1.1.1.1", 53),
                ("Google HTTPS", "www.google.com", 443),
                ("Cloudflare HTTPS", "www.cloudflare.com", 443)
            };
            
            // Each probe has its own try, so an unreachable endpoint is logged and the loop moves
            // on to the next one.
            foreach (var (name, host, port) in testEndpoints)
            {
                try
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    using var client = new System.Net.Sockets.TcpClient();
                    // The token source cancels itself 3000 ms after creation. An unfinished
                    // ConnectAsync then ends in an OperationCanceledException, which the first
                    // catch logs as TIMEOUT; the stopwatch is only reported on success.
                    using var timeoutCts = new System.Threading.CancellationTokenSource(3000);
                    await client.ConnectAsync(host, port, timeoutCts.Token);
                    sw.Stop();
                    NetworkDiagnosticsLogger.Log($"  {name} ({host}:{port}): SUCCESS in {sw.ElapsedMilliseconds}ms");
                }
                catch (OperationCanceledException)
                {
                    NetworkDiagnosticsLogger.Log($"  {name} ({host}:{port}): TIMEOUT after 3000ms");
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    NetworkDiagnosticsLogger.Log($"  {name} ({host}:{port}): FAILED - {ex.Message}");
                }
                catch (Exception ex)
                {
                    NetworkDiagnosticsLogger.Log($"  {name} ({host}:{port}): ERROR - {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            NetworkDiagnosticsLogger.Log($"Failed to test connectivity: {ex.Message}");
        }
        
        NetworkDiagnosticsLogger.LogSeparator();
    }

    /// <summary>
    /// Parses the NetworkDiagnosticsEndpoints value into (name, host, port) triples that use the
    /// host as the name. Returns null when the lookup yields null or whitespace, which makes the
    /// caller fall back to its built-in list. Entries that do not split into exactly two
    /// colon-separated parts with an integer port are dropped. If every entry is dropped the result
    /// is an empty array, not null, and no probes run.
    /// </summary>
    private static (string, string, int)[]? ReadConfiguredEndpoints()
    {
        string? value = MelroTraIniService.ReadWithFallback(MelroTraIniService.GetMelroTraIniPath())?["Launcher"]?["NetworkDiagnosticsEndpoints"];
        if (string.IsNullOrWhiteSpace(value))
            return null;

        return value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(endpoint => endpoint.Split(':'))
            .Where(parts => parts.Length == 2 && int.TryParse(parts[1], out _))
            .Select(parts => (parts[0], parts[0], int.Parse(parts[1])))
            .ToArray();
    }

    public static async Task TestCloudflareConnectivity(string? testUrl = null)
    {
        if (!NetworkDiagnosticsLogger.ENABLE_NETWORK_DIAGNOSTICS)
            return;
            
        // Without a testUrl, the URL is the first candidate BuildCandidates returns for
        // version.txt under the Patch root, given the current Unix time in milliseconds as a
        // string. First throws if there are no candidates, and this step is outside the try block.
        testUrl ??= AlteRio.Downloads.DownloadMirrorCatalog.BuildCandidates(AlteRio.Downloads.DownloadContentRoot.Patch, "version.txt", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString()).First().Uri.AbsoluteUri;
        
        NetworkDiagnosticsLogger.LogHeader($"CLOUDFLARE CONNECTIVITY TEST: {testUrl}");
        
        // Only TLS 1.2 and 1.3 are allowed, and certificate validation goes through
        // LogCertificateInfo, so the certificate details are logged during the handshake, before
        // any response lines.
        var handler = new DiagnosticHttpMessageHandler(new HttpClientHandler
        {
            SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,
            ServerCertificateCustomValidationCallback = LogCertificateInfo
        }, "CLOUDFLARE_TEST");
        
        using var client = new HttpClient(handler);
        client.DefaultRequestHeaders.Add("User-Agent", "DraviLix/2.0 (Windows; Network Diagnostics)");
        
        try
        {
            var response = await client.GetAsync(testUrl);
            var content = await response.Content.ReadAsStringAsync();
            
            NetworkDiagnosticsLogger.Log($"Response content length: {content.Length} bytes");
            // The preview is capped at 200 characters; Math.Min keeps Substring in range when the
            // body is shorter.
            NetworkDiagnosticsLogger.Log($"Response preview (first 200 chars): {content.Substring(0, Math.Min(200, content.Length))}");
        }
        catch (Exception ex)
        {
            NetworkDiagnosticsLogger.Log($"TEST FAILED: {ex.GetType().Name}: {ex.Message}");
        }
        
        NetworkDiagnosticsLogger.LogSeparator();
    }
    
    /// <summary>
    /// Accepts a certificate exactly when sslPolicyErrors is None, with the same outcome whether
    /// diagnostics are on or off. With diagnostics on, it first logs the certificate fields, each
    /// chain element's subject and any chain status entries, and then the verdict.
    /// </summary>
    private static bool LogCertificateInfo(HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
        if (!NetworkDiagnosticsLogger.ENABLE_NETWORK_DIAGNOSTICS)
            return sslPolicyErrors == SslPolicyErrors.None;
            
        NetworkDiagnosticsLogger.Log("TLS/SSL Certificate Information:");
        NetworkDiagnosticsLogger.Log($"  Subject: {certificate.Subject}");
        NetworkDiagnosticsLogger.Log($"  Issuer: {certificate.Issuer}");
        NetworkDiagnosticsLogger.Log($"  Valid From: {certificate.NotBefore:yyyy-MM-dd HH:mm:ss} UTC");
        NetworkDiagnosticsLogger.Log($"  Valid Until: {certificate.NotAfter:yyyy-MM-dd HH:mm:ss} UTC");
        NetworkDiagnosticsLogger.Log($"  Serial Number: {certificate.SerialNumber}");
        NetworkDiagnosticsLogger.Log($"  Thumbprint: {certificate.Thumbprint}");
        NetworkDiagnosticsLogger.Log($"  SSL Policy Errors: {sslPolicyErrors}");
        
        if (chain != null)
        {
            NetworkDiagnosticsLogger.Log($"  Certificate Chain ({chain.ChainElements.Count} elements):");
            foreach (var element in chain.ChainElements)
            {
                NetworkDiagnosticsLogger.Log($"    - {element.Certificate.Subject}");
            }
            
            if (chain.ChainStatus.Length > 0)
            {
                NetworkDiagnosticsLogger.Log("  Chain Status Issues:");
                foreach (var status in chain.ChainStatus)
                {
                    NetworkDiagnosticsLogger.Log($"    - {status.Status}: {status.StatusInformation}");
                }
            }
        }
        
        // Return true if no errors, false otherwise
        var result = sslPolicyErrors == SslPolicyErrors.None;
        NetworkDiagnosticsLogger.Log($"  Certificate Validation Result: {(result ? "ACCEPTED" : "REJECTED")}");
        
        return result;
    }
}
