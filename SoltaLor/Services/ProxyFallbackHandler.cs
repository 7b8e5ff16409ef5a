using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SoltaLor.Services;

/// <summary>
/// Sends each request through the system proxy first. Only when the proxy itself fails (the
/// tunnel is refused, or the proxy cannot be reached) is a copy of the request sent over the direct
/// route. Target answers, other transport errors and the caller's cancellation pass through as
/// they are, so the real error is not replaced by the direct attempt's.
/// </summary>
internal sealed class ProxyFallbackHandler : HttpMessageHandler
{
    private readonly HttpMessageHandler _proxiedHandler;
    private readonly HttpMessageInvoker _proxiedInvoker;
    private readonly Lazy<HttpMessageInvoker> _directInvoker;

    internal ProxyFallbackHandler(HttpMessageHandler proxiedHandler, Func<HttpMessageInvoker> directInvokerFactory)
    {
        _proxiedHandler = proxiedHandler ?? throw new ArgumentNullException(nameof(proxiedHandler));
        ArgumentNullException.ThrowIfNull(directInvokerFactory);
        _proxiedInvoker = new HttpMessageInvoker(proxiedHandler, disposeHandler: true);
        _directInvoker = new Lazy<HttpMessageInvoker>(directInvokerFactory, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is buffered first so the direct attempt can resend it after the proxied one
        // has read it.
        if (request.Content != null)
        {
            await request.Content.LoadIntoBufferAsync(cancellationToken).ConfigureAwait(false);
        }

        try
        {
            return await _proxiedInvoker.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (!cancellationToken.IsCancellationRequested && IsProxyFault(ex, request.RequestUri))
        {
            Console.WriteLine($"[ProxyFallback] Proxy failed for {request.RequestUri?.Host} ({ex.HttpRequestError}: {ex.Message}); retrying directly");
            using var copy = await CopyRequestAsync(request, cancellationToken).ConfigureAwait(false);
            return await _directInvoker.Value.SendAsync(copy, cancellationToken).ConfigureAwait(false);
        }
    }

    private bool IsProxyFault(HttpRequestException ex, Uri? requestUri)
    {
        if (ex.HttpRequestError == HttpRequestError.ProxyTunnelError)
        {
            return true;
        }

        // Behind a proxy only the proxy's own host is resolved and connected to, so a name or
        // connection failure is the proxy's. Without one it is the target's.
        return (ex.HttpRequestError == HttpRequestError.ConnectionError ||
                ex.HttpRequestError == HttpRequestError.NameResolutionError) &&
               UsesProxy(requestUri);
    }

    private bool UsesProxy(Uri? requestUri)
    {
        if (requestUri == null || _proxiedHandler is not SocketsHttpHandler { UseProxy: true } socketsHandler)
        {
            return false;
        }

        var proxy = socketsHandler.Proxy ?? HttpClient.DefaultProxy;
        return !proxy.IsBypassed(requestUri) && proxy.GetProxy(requestUri) != null;
    }

    private static async Task<HttpRequestMessage> CopyRequestAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var copy = new HttpRequestMessage(request.Method, request.RequestUri)
        {
            Version = request.Version,
            VersionPolicy = request.VersionPolicy
        };

        foreach (var header in request.Headers)
        {
            copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        foreach (var option in request.Options)
        {
            copy.Options.Set(new HttpRequestOptionsKey<object?>(option.Key), option.Value);
        }

        if (request.Content != null)
        {
            var body = await request.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            copy.Content = new ByteArrayContent(body);
            foreach (var header in request.Content.Headers)
            {
                copy.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        return copy;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _proxiedInvoker.Dispose();
            if (_directInvoker.IsValueCreated)
            {
                _directInvoker.Value.Dispose();
            }
        }

        base.Dispose(disposing);
    }
}
