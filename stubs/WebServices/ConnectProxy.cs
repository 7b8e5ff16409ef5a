// Stand-in for the route to the web services' hosts: an HTTP proxy on 127.0.0.1 that answers
// every CONNECT by tunnelling it to the stand-in's own HTTPS port, whatever host it names. The
// launcher reaches it through HTTPS_PROXY.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SoltaLor.WebServices;

public sealed class ConnectProxy : IAsyncDisposable
{
    private readonly TcpListener _listener;
    private readonly int _targetPort;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _acceptLoop;

    public ConnectProxy(int port, int targetPort)
    {
        _targetPort = targetPort;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _acceptLoop = AcceptLoopAsync();
    }

    public int Port { get; }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
                return;
            }
            _ = Task.Run(() => TunnelAsync(client));
        }
    }

    private async Task TunnelAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var clientStream = client.GetStream();
                var (head, rest) = await ReadHeadAsync(clientStream);
                var requestLine = head.Split("\r\n")[0];
                var parts = requestLine.Split(' ');
                if (parts.Length < 3 || !parts[0].Equals("CONNECT", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine($"[WebServices] proxy refused: {requestLine}");
                    await clientStream.WriteAsync(Encoding.ASCII.GetBytes(
                        "HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                    return;
                }

                Console.WriteLine($"[WebServices] CONNECT {parts[1]}");
                using var target = new TcpClient();
                await target.ConnectAsync(IPAddress.Loopback, _targetPort, _stop.Token);
                var targetStream = target.GetStream();
                await clientStream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n"));
                if (rest.Length > 0)
                {
                    await targetStream.WriteAsync(rest);
                }

                var upstream = clientStream.CopyToAsync(targetStream, _stop.Token);
                var downstream = targetStream.CopyToAsync(clientStream, _stop.Token);
                await Task.WhenAny(upstream, downstream);
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or InvalidDataException)
            {
                // A closed tunnel ends here.
            }
        }
    }

    private static async Task<(string Head, byte[] Remainder)> ReadHeadAsync(NetworkStream stream)
    {
        var buffer = new byte[8192];
        int length = 0;
        while (length < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(length));
            if (read == 0)
            {
                throw new IOException("Proxy client closed before its request head.");
            }
            length += read;
            int end = IndexOfHeadEnd(buffer, length);
            if (end >= 0)
            {
                return (Encoding.ASCII.GetString(buffer, 0, end), buffer[(end + 4)..length]);
            }
        }
        throw new InvalidDataException("Proxy request head too long.");
    }

    private static int IndexOfHeadEnd(byte[] buffer, int length)
    {
        for (int i = 0; i + 3 < length; i++)
        {
            if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n')
            {
                return i;
            }
        }
        return -1;
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        await _acceptLoop;
        _stop.Dispose();
    }
}
