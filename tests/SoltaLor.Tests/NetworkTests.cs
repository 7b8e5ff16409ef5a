/*
 * Exercises ProxyFallbackHandler with in-memory handlers, and SmartDnsResolver against local
 * names. The handler first sends through the proxied handler. A proxy tunnel error makes it build
 * the direct invoker from its factory and resend there. The secure-connection error in the second
 * test reaches the caller unchanged.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using SoltaLor.Services;
using Xunit;

namespace SoltaLor.Tests;

public class NetworkTests
{
    [Fact]
    public async Task ProxyFallback_ResendsACopyDirectlyWhenTheProxyRefusesTheTunnel()
    {
        HttpRequestMessage? directRequest = null;
        string? directBody = null;
        // The proxied path fails with ProxyTunnelError, the error kind that leads to the direct
        // retry in this test.
        var proxied = new StubHandler(_ => throw new HttpRequestException(HttpRequestError.ProxyTunnelError, "407 from proxy"));
        var direct = new StubHandler(async request =>
        {
            directRequest = request;
            directBody = await request.Content!.ReadAsStringAsync();
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("direct") };
        });
        // The invoker returned by the factory owns the direct handler, because disposeHandler is
        // true.
        using var client = new HttpClient(new ProxyFallbackHandler(proxied, () => new HttpMessageInvoker(direct, true)));
        // A default header is set on the client so the test can see that headers travel with the
        // resent copy.
        client.DefaultRequestHeaders.Add("X-Launcher-Api-Key", "key");

        // The body is a StreamContent over a MemoryStream. The direct handler reading the full
        // JSON shows that the body was still whole after the failed proxied send.
        using var response = await client.PostAsync("https://launcher.example/launcher_request_api.php",
            new StreamContent(new MemoryStream(Encoding.UTF8.GetBytes("{\"action\":\"claim\"}"))));

        Assert.Equal("direct", await response.Content.ReadAsStringAsync());
        Assert.Equal(HttpMethod.Post, directRequest!.Method);
        Assert.Equal("https://launcher.example/launcher_request_api.php", directRequest.RequestUri!.AbsoluteUri);
        Assert.Equal("key", directRequest.Headers.GetValues("X-Launcher-Api-Key").Single());
        Assert.Equal("{\"action\":\"claim\"}", directBody);
    }

    [Fact]
    public async Task ProxyFallback_KeepsTheTargetsErrorWithoutTryingDirectly()
    {
        bool directCreated = false;
        // SecureConnectionError is the target's error rather than the proxy's, so the handler lets
        // it through instead of retrying.
        var proxied = new StubHandler(_ => throw new HttpRequestException(HttpRequestError.SecureConnectionError, "certificate rejected"));
        using var client = new HttpClient(new ProxyFallbackHandler(proxied, () =>
        {
            directCreated = true;
            return new HttpMessageInvoker(new StubHandler(_ => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK))), true);
        }));

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync("https://launcher.example/news_posts_json.php"));

        Assert.Equal(HttpRequestError.SecureConnectionError, error.HttpRequestError);
        // The factory is never called, so the direct invoker is created only when a fallback
        // happens.
        Assert.False(directCreated);
    }

    [Fact]
    public async Task SmartDns_ReturnsAnIpLiteralAsItIs()
    {
        // An IP literal comes back as the single parsed address.
        var addresses = await SmartDnsResolver.Shared.ResolveWithFallback("127.0.0.1");

        Assert.Equal(new[] { IPAddress.Loopback }, addresses);
    }

    [Fact]
    public async Task SmartDns_ResolvesLocalNamesThroughTheSystemResolver()
    {
        var addresses = await SmartDnsResolver.Shared.ResolveWithFallback("localhost");

        Assert.NotEmpty(addresses);
        Assert.All(addresses, address => Assert.True(IPAddress.IsLoopback(address)));
    }

    /// <summary>
    /// A minimal handler that passes each request to the delegate, letting a test throw, inspect or
    /// answer it.
    /// </summary>
    private sealed class StubHandler(Func<HttpRequestMessage, Task<HttpResponseMessage>> send) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => send(request);
    }
}
