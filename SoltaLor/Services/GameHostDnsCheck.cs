/*
 * Reports whether the system resolver returns at least one address for a host within a time limit.
 * Blank hosts and IP address literals count as resolved without any lookup.
 */
namespace SoltaLor.Services;

internal static class GameHostDnsCheck {
    internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(8);

    internal static async Task<bool> SystemResolverResolvesAsync(
        string host,
        TimeSpan timeout,
        CancellationToken cancellationToken,
        Func<string, CancellationToken, Task<System.Net.IPAddress[]>>? resolver = null
    ) {
        if (string.IsNullOrWhiteSpace(host) || System.Net.IPAddress.TryParse(host, out _)) {
            return true;
        }

        // A caller-supplied resolver replaces the Dns lookup but gets the same linked token.
        resolver ??= System.Net.Dns.GetHostAddressesAsync;
        using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken
        );
        // The linked source cancels on the caller's token or when the timeout elapses, whichever
        // comes first.
        timeoutCts.CancelAfter(timeout);

        try {
            System.Net.IPAddress[] addresses = await resolver(host, timeoutCts.Token)
                .ConfigureAwait(false);
            return addresses is { Length: > 0 };
        } catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested) {
            // Only a timeout maps to false here; when the caller's own token fired, the filter
            // fails and the cancellation propagates.
            return false;
        } catch (System.Net.Sockets.SocketException) {
            return false;
        } catch (ArgumentException) {
            return false;
        }
    }
}
