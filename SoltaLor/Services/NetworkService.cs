/*
 * Provides a process-wide NetworkService that owns two HttpClient instances built on
 * SocketsHttpHandler. The general client has an eight-minute timeout and optional diagnostic
 * wrapping; the metadata range client has a one-minute timeout and no decompression. Both open
 * connections through HappyEyeballsConnector and wrap a system-proxy handler in
 * ProxyFallbackHandler, together with a factory for a proxy-less one. The HttpClient property
 * rebuilds the general client under a shared lock whenever it is null or reports disposal. The
 * request helpers read that property afresh on each attempt through ExecuteWithRetryAsync, which
 * retries transport faults only. Creating the singleton can also start diagnostics logging that
 * runs on without being awaited.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Polly;

namespace SoltaLor.Services;

public partial class NetworkService
{
    /// <summary>
    /// Used as PooledConnectionIdleTimeout: a pooled connection left idle for longer than 20
    /// seconds is closed instead of reused.
    /// </summary>
    internal static readonly TimeSpan IdleConnectionReuseLimit = TimeSpan.FromSeconds(20);
    private const string LauncherUserAgent = "DraviLix/2.0 (Windows; Chronicles of Arcadia Game Launcher)";
    /// <summary>
    /// Lazy&lt;T&gt; in its default thread-safe mode runs the private constructor once, even when
    /// several threads first read Instance at the same time.
    /// </summary>
    private static readonly Lazy<NetworkService> _instance = new(() => new NetworkService());
    private HttpClient? _httpClient;
    private readonly object _httpClientLock = new();
    private HttpClient? _metadataRangeClient;
    private bool _diagnosticsInitialized = false;
    /// <summary>
    /// Counts retries after the first attempt, so a request runs at most three times.
    /// </summary>
    private const int TransportRetryCount = 2;

    public static NetworkService Instance => _instance.Value;

    public HttpClient HttpClient 
    { 
        get 
        { 
            // The check and the replacement happen under _httpClientLock. This stops two
            // concurrent callers from both building a replacement and serializes the swap with
            // SetHttpClientForTesting.
            lock (_httpClientLock)
            {
                if (_httpClient == null || IsHttpClientDisposed(_httpClient))
                {
                    _httpClient?.Dispose();
                    _httpClient = CreateHttpClient();
                    Console.WriteLine("Created new HttpClient instance due to disposal or null reference");
                }
                return _httpClient; 
            }
        } 
    }

    internal HttpClient MetadataRangeClient
    {
        get
        {
            lock (_httpClientLock)
            {
                // Created on first access under the same lock as the general client. Unlike
                // HttpClient, it is never checked for disposal.
                return _metadataRangeClient ??= CreateMetadataRangeClient();
            }
        }
    }

    public SmartDnsResolver DnsResolver => SmartDnsResolver.Shared;

    /// <summary>
    /// InitializeDiagnostics is async void, so the constructor returns after the startup lines are
    /// logged and does not wait for the system network probes.
    /// </summary>
    private NetworkService()
    {
        // Initialize HttpClient in constructor
        _httpClient = CreateHttpClient();
        Console.WriteLine("NetworkService singleton initialized with new HttpClient");
        
        // Initialize diagnostics if enabled
        if (NetworkDiagnosticsLogger.ENABLE_NETWORK_DIAGNOSTICS && !_diagnosticsInitialized)
        {
            InitializeDiagnostics();
        }
    }

    public void SetHttpClientForTesting(HttpClient client)
    {
        lock (_httpClientLock)
        {
            // After an earlier call both fields hold the same client, and the reference check
            // avoids disposing it twice. From then on both properties return the supplied client,
            // until HttpClient finds it disposed and replaces only the general one.
            if (!ReferenceEquals(_metadataRangeClient, _httpClient))
                _metadataRangeClient?.Dispose();
            _httpClient?.Dispose();
            _httpClient = client;
            _metadataRangeClient = client;
        }
    }

    /// <summary>
    /// Returns a new, independent client with the same handler chain, headers and timeout as the
    /// shared one; the caller owns it. The context value only labels the console line and the
    /// diagnostic handler.
    /// </summary>
    public static HttpClient CreateConfiguredHttpClient(string context = "General")
    {
        return CreateHttpClientInternal(context);
    }

    private async void InitializeDiagnostics()
    {
        _diagnosticsInitialized = true;
        
        NetworkDiagnosticsLogger.LogHeader("LAUNCHER NETWORK DIAGNOSTICS STARTED");
        NetworkDiagnosticsLogger.Log($"Diagnostics enabled at: {DateTime.UtcNow:O}");
        NetworkDiagnosticsLogger.Log($"Network diagnostics file: {NetworkDiagnosticsLogger.CurrentLogFilePath}");
        NetworkDiagnosticsLogger.Log($"Process: {Environment.ProcessPath}");
        NetworkDiagnosticsLogger.Log($"Working Directory: {Environment.CurrentDirectory}");
        NetworkDiagnosticsLogger.Log($"OS: {Environment.OSVersion}");
        NetworkDiagnosticsLogger.Log($".NET Version: {Environment.Version}");

        await NetworkDiagnostics.LogSystemNetworkInfo();
    }

    /// <summary>
    /// Reads Timeout and treats only ObjectDisposedException as disposal; any other exception
    /// counts as usable.
    /// </summary>
    private static bool IsHttpClientDisposed(HttpClient client)
    {
        try
        {
            // Try to access a property that will throw if disposed
            _ = client.Timeout;
            return false;
        }
        catch (ObjectDisposedException)
        {
            return true;
        }
        catch
        {
            // For any other exception, assume it's not disposed
            return false;
        }
    }

    private static HttpClient CreateHttpClient()
    {
        return CreateHttpClientInternal("NetworkService");
    }

    /// <summary>
    /// Certificates are accepted only with no policy errors, and revocation is not checked. HTTP/2
    /// keep-alive pings run only while requests are active, and pooled connections are recycled
    /// after five minutes. Every new connection is opened through HappyEyeballsConnector.Shared for
    /// the request's DnsEndPoint instead of the handler's default connect.
    /// </summary>
    internal static SocketsHttpHandler CreateSocketsHandler(bool useSystemProxy, bool decompress = true)
    {
        return new SocketsHttpHandler
        {
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12
                                    | System.Security.Authentication.SslProtocols.Tls13,
                CertificateRevocationCheckMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) => {
                    if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                        return true;
                    
                    Console.WriteLine($"Certificate error: {sslPolicyErrors}");
                    return false;
                }
            },
            AutomaticDecompression = decompress
                ? DecompressionMethods.GZip | DecompressionMethods.Deflate
                : DecompressionMethods.None,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            PooledConnectionIdleTimeout = IdleConnectionReuseLimit,
            KeepAlivePingDelay = TimeSpan.FromSeconds(30),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(10),
            KeepAlivePingPolicy = HttpKeepAlivePingPolicy.WithActiveRequests,
            UseProxy = useSystemProxy,
            ConnectCallback = async (connectContext, cancellationToken) =>
            {
                return await HappyEyeballsConnector.Shared.ConnectAsync(
                    connectContext.DnsEndPoint,
                    cancellationToken).ConfigureAwait(false);
            },
        };
    }

    private static HttpClient CreateHttpClientInternal(string context)
    {
        // ProxyFallbackHandler receives the system-proxy handler directly and a factory for a
        // proxy-less invoker that disposes its own handler. When the factory runs is left to
        // ProxyFallbackHandler.
        var innerHandler = new ProxyFallbackHandler(
            CreateSocketsHandler(useSystemProxy: true),
            () => new HttpMessageInvoker(CreateSocketsHandler(useSystemProxy: false), true)); // AUDIT-OK(dispose-message-handler)

        HttpMessageHandler handlerChain;
        string handlerType;
        // The diagnostic handler sits outermost, so it sees each request as HttpClient issues it,
        // in front of the proxy fallback.
        if (NetworkDiagnosticsLogger.ENABLE_NETWORK_DIAGNOSTICS)
        {
            handlerChain = new DiagnosticHttpMessageHandler(innerHandler, context);
            handlerType = "dual-stack racing handler with proxy fallback + diagnostic handler enabled";
        }
        else
        {
            handlerChain = innerHandler;
            handlerType = "dual-stack racing handler with proxy fallback";
        }

        // The eight minutes bound the whole request, including buffering the body unless the
        // caller asks for headers only. Expiry surfaces as a TaskCanceledException, which
        // ExecuteWithRetryAsync retries.
        var httpClient = new HttpClient(handlerChain) // AUDIT-OK(dispose-httpclient): shared singleton client lives for the process.
        {
            Timeout = TimeSpan.FromMinutes(8)
        };

        System.Console.WriteLine($"[{context}] Created HttpClient with {handlerType}");
        
        httpClient.DefaultRequestHeaders.Add("User-Agent", LauncherUserAgent);
        httpClient.DefaultRequestHeaders.Add("Connection", "keep-alive");

        return httpClient;
    }

    /// <summary>
    /// Decompression is off, so no Accept-Encoding header is added and bodies and lengths arrive
    /// exactly as the server sent them. No diagnostic wrapper is added, even when diagnostics are
    /// enabled.
    /// </summary>
    private static HttpClient CreateMetadataRangeClient()
    {
        var innerHandler = new ProxyFallbackHandler(
            CreateSocketsHandler(useSystemProxy: true, decompress: false),
            () => new HttpMessageInvoker(
                CreateSocketsHandler(useSystemProxy: false, decompress: false),
                true)); // AUDIT-OK(dispose-message-handler)

        return new HttpClient(innerHandler) // AUDIT-OK(dispose-httpclient): reusable by range scanner.
        {
            Timeout = TimeSpan.FromMinutes(1),
            DefaultRequestHeaders = { { "User-Agent", LauncherUserAgent } }
        };
    }

    /// <summary>
    /// Adapts a request that takes no token by passing CancellationToken.None. As a result every
    /// TaskCanceledException, including HttpClient timeouts, qualifies for retry.
    /// </summary>
    private async Task<T> ExecuteWithRetryAsync<T>(Func<HttpClient, Task<T>> httpRequest)
    {
        return await ExecuteWithRetryAsync(
            (client, _) => httpRequest(client),
            CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the request on the shared client, retrying transport faults (no response, or a
    /// timeout that is not the caller's cancellation) up to twice, 1 and 2 seconds apart. Any
    /// response, successful or not, is returned to the caller as it came.
    /// </summary>
    private async Task<T> ExecuteWithRetryAsync<T>(
        Func<HttpClient, CancellationToken, Task<T>> httpRequest,
        CancellationToken cancellationToken)
    {
        // HttpRequestException carries a StatusCode only when a response arrived, as with
        // GetStringAsync on a 404, so that case propagates at once while connection failures are
        // retried. Delays are retryAttempt seconds: attempt 1 fails, wait 1 s; attempt 2 fails,
        // wait 2 s; then the exception from attempt 3 propagates.
        var policy = Policy
            .Handle<HttpRequestException>(ex => ex.StatusCode == null)
            .Or<TaskCanceledException>(_ => !cancellationToken.IsCancellationRequested)
            .WaitAndRetryAsync(
                TransportRetryCount,
                retryAttempt => TimeSpan.FromSeconds(retryAttempt),
                onRetry: (exception, delay, retryCount, _) =>
                {
                    Console.WriteLine($"[Network] Request failed ({exception.GetType().Name}: {exception.Message}); retry {retryCount}/{TransportRetryCount} in {delay.TotalSeconds:0}s");
                    NetworkDiagnosticsLogger.Log($"NetworkService: retry {retryCount}/{TransportRetryCount} after transport fault", exception);
                });

        // The HttpClient property is read on each attempt, so a retry uses the replacement client
        // if the previous one was found disposed in between.
        return await policy.ExecuteAsync(
            token => httpRequest(HttpClient, token),
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<HttpResponseMessage> GetAsync(string url)
    {
        return await ExecuteWithRetryAsync(async (client) =>
        {
            return await client.GetAsync(url).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    public async Task<HttpResponseMessage> GetAsync(string url, CancellationToken cancellationToken)
    {
        return await ExecuteWithRetryAsync(
            (client, token) => client.GetAsync(url, token),
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<HttpResponseMessage?> GetAsync(string url, HttpCompletionOption completionOption)
    {
        return await ExecuteWithRetryAsync(async (client) =>
        {
            return await client.GetAsync(url, completionOption).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    public async Task<HttpResponseMessage?> PostAsync(string url, HttpContent content)
    {
        return await ExecuteWithRetryAsync(async (client) =>
        {
            return await client.PostAsync(url, content).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Serializes with Newtonsoft's default settings and sends the result as UTF-8 with an
    /// application/json content type.
    /// </summary>
    public async Task<HttpResponseMessage?> PostJsonAsync(string url, object data)
    {
        var json = JsonConvert.SerializeObject(data);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        return await PostAsync(url, content);
    }

    /// <summary>
    /// A non-success status throws HttpRequestException with its status code set, which is not
    /// retried and reaches the caller.
    /// </summary>
    public async Task<string?> GetStringAsync(string url)
    {
        return await ExecuteWithRetryAsync(async (client) =>
        {
            return await client.GetStringAsync(url).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    // Connectivity test
    public async Task<bool> TestConnectivityAsync(string testUrl = "https://www.google.com")
    {
        // Any exception, including one left after retries run out, and any non-success status both
        // yield false.
        try
        {
            var response = await GetAsync(testUrl);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }
}
