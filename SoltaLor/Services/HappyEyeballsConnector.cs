/*
 * Connects to a host by resolving it through a swappable resolver, ordering the addresses, and
 * starting a connection attempt on each in turn. Attempts are started through a staggered loop,
 * and each one runs under its own timeout. The first stream that completes successfully is
 * returned. Every attempt that loses is cancelled, and any stream it still produces is disposed.
 * Per-host state is held in a dictionary guarded by one lock: the winning family, the last attempt
 * summary and an update time. That state feeds the address order for later calls and is capped by
 * evicting the least recently updated host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace SoltaLor.Services;

/// <summary>
/// Opens TCP connections to a host that may resolve to both IPv6 and IPv4 addresses
/// by racing the addresses (Happy Eyeballs). Attempts start one after another with a
/// short stagger and alternate between the address families. The first connection that
/// succeeds wins, and the rest are discarded. The family that won is remembered per host
/// for a while, so the next race for that host starts with it.
/// </summary>
internal sealed class HappyEyeballsConnector
{
    /// <summary>
    /// Gap before the next address is started while earlier attempts are still pending; a failing
    /// attempt does not wait for it.
    /// </summary>
    internal static readonly TimeSpan DefaultAttemptDelay = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Per-attempt limit, applied in ConnectAttemptAsync; an attempt cut off by it is reported as
    /// "timeout".
    /// </summary>
    internal static readonly TimeSpan DefaultAttemptTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long a recorded preference stays valid after it was recorded.
    /// </summary>
    private static readonly TimeSpan PreferredFamilyLifetime = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Setting this environment variable to <c>1</c>, <c>true</c> or <c>yes</c> makes
    /// IPv4 addresses go first for every host.
    /// </summary>
    internal const string ForceIpv4FirstEnvironmentVariable = "DRAVILIX_FORCE_IPV4_FIRST";

    /// <summary>
    /// When a 33rd host would be added, the entry with the oldest UpdatedAt is removed first.
    /// </summary>
    private const int MaximumTrackedHosts = 32;

    /// <summary>
    /// Uses every default: the shared DNS resolver, real sockets, the environment variable check
    /// and the UTC clock.
    /// </summary>
    internal static HappyEyeballsConnector Shared { get; } = new();

    /// <summary>
    /// These delegates replace DNS, sockets, the IPv4 override and time, so the race logic can run
    /// without a network.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<IPAddress[]>> _resolver;
    private readonly Func<IPAddress, int, CancellationToken, Task<Stream>> _connector;
    private readonly Func<bool> _forceIpv4First;
    private readonly Func<DateTimeOffset> _clock;
    private readonly TimeSpan _attemptDelay;
    private readonly TimeSpan _attemptTimeout;
    /// <summary>
    /// Guards _hostState and every HostConnectState field; all reads and writes of that state
    /// happen under this lock.
    /// </summary>
    private readonly object _stateLock = new();

    private readonly Dictionary<string, HostConnectState> _hostState =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Any argument left null falls back to the matching default.
    /// </summary>
    internal HappyEyeballsConnector(
        Func<string, CancellationToken, Task<IPAddress[]>>? resolver = null,
        Func<IPAddress, int, CancellationToken, Task<Stream>>? connector = null,
        Func<bool>? forceIpv4First = null,
        Func<DateTimeOffset>? clock = null,
        TimeSpan? attemptDelay = null,
        TimeSpan? attemptTimeout = null)
    {
        _resolver = resolver ?? ((host, token) => SmartDnsResolver.Shared.ResolveWithFallback(host, token));
        _connector = connector ?? ConnectSocketAsync;
        _forceIpv4First = forceIpv4First ?? IsIpv4FirstForcedByEnvironment;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _attemptDelay = attemptDelay ?? DefaultAttemptDelay;
        _attemptTimeout = attemptTimeout ?? DefaultAttemptTimeout;
    }

    /// <summary>
    /// Connects to the resolved address of <paramref name="endPoint"/> using the races
    /// described on <see cref="HappyEyeballsConnector"/>, and returns the stream of the
    /// connection that won.
    /// </summary>
    internal async Task<Stream> ConnectAsync(DnsEndPoint endPoint, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(endPoint);
        // Measures the whole call, resolution included, for the success log.
        var stopwatch = Stopwatch.StartNew();
        var addresses = await _resolver(endPoint.Host, cancellationToken).ConfigureAwait(false);
        var ordered = OrderAddresses(endPoint.Host, addresses);
        // OrderAddresses returns an empty list for a null or empty resolver result, so both cases
        // end here.
        if (ordered.Count == 0)
        {
            throw new HttpRequestException(
                $"No IP addresses were resolved for {endPoint.Host}.");
        }

        NetworkDiagnosticsLogger.Log(
            $"HappyEyeballs: connecting to {endPoint.Host}:{endPoint.Port} using {string.Join(", ", ordered.Select(address => address.ToString()))}");
        var results = new List<string>(ordered.Count);
        var pending = new List<PendingAttempt>(ordered.Count);
        // Cancelling this source after a win stops the losing attempts without touching the
        // caller's token.
        using var attemptsCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Exception? lastError = null;

        try
        {
            int next = 0;
            // Runs until every address has been started and every started attempt has settled.
            while (next < ordered.Count || pending.Count > 0)
            {
                // Each pass starts at most one attempt. A pass also follows a failure, so a failed
                // address makes the next one start at once. Example: with A, B and C, if A fails
                // after 100 ms, B starts at 100 ms instead of 250 ms.
                if (next < ordered.Count)
                {
                    var address = ordered[next++];
                    pending.Add(new PendingAttempt(
                        address,
                        Stopwatch.StartNew(),
                        ConnectAttemptAsync(address, endPoint.Port, attemptsCts.Token)));
                }

                var tasks = new List<Task>(pending.Count + 1);
                foreach (var pendingAttempt in pending)
                {
                    tasks.Add(pendingAttempt.Task);
                }
                // The delay only takes part while addresses remain; after the last start, the loop
                // waits on the attempts alone.
                Task? stagger = next < ordered.Count ? Task.Delay(_attemptDelay) : null;
                if (stagger is not null)
                {
                    tasks.Add(stagger);
                }

                var completed = await Task.WhenAny(tasks).ConfigureAwait(false);
                // The delay finished first, so no attempt has settled; the next pass starts the
                // next address.
                if (stagger is not null && ReferenceEquals(completed, stagger))
                {
                    continue;
                }

                // Matched by reference, because the completed task is one of the attempt tasks
                // just collected.
                var attempt = pending.First(candidate => ReferenceEquals(candidate.Task, completed));
                pending.Remove(attempt);
                attempt.Stopwatch.Stop();

                // A faulted or cancelled attempt takes the failure path below.
                if (completed.IsCompletedSuccessfully)
                {
                    results.Add(Describe(attempt, "ok"));
                    var stream = attempt.Task.Result;
                    RememberSuccess(endPoint.Host, attempt.Address.AddressFamily, results);
                    // Cancelling first stops the losing attempts. DiscardAttempts then disposes
                    // any stream that still arrives.
                    attemptsCts.Cancel();
                    DiscardAttempts(pending);
                    // Clearing keeps the finally block from attaching a second continuation, which
                    // would dispose a stream twice.
                    pending.Clear();
                    NetworkDiagnosticsLogger.Log(
                        $"HappyEyeballs: connected to {endPoint.Host}:{endPoint.Port} via {attempt.Address} ({DescribeFamily(attempt.Address.AddressFamily)}) in {stopwatch.ElapsedMilliseconds} ms");
                    // Results hold only settled attempts. More than one entry means at least one
                    // attempt failed before the winner.
                    if (results.Count > 1)
                    {
                        Console.WriteLine(
                            $"[Connect] {endPoint.Host}:{endPoint.Port} connected via {attempt.Address} after: {string.Join("; ", results.Take(results.Count - 1))}");
                    }

                    return stream;
                }

                // A cancelled attempt yields a TimeoutException from Unwrap; the last non-null
                // error becomes the inner exception.
                lastError = Unwrap(attempt.Task) ?? lastError;
                results.Add(Describe(attempt, DescribeFailure(attempt.Task)));
                NetworkDiagnosticsLogger.Log(
                    $"HappyEyeballs: {attempt.Address} ({DescribeFamily(attempt.Address.AddressFamily)}) failed for {endPoint.Host}:{endPoint.Port} - {results[^1]}");
            }
        }
        finally
        {
            // On normal exit pending is empty. If anything escapes the loop, attempts still
            // running get disposal continuations.
            DiscardAttempts(pending);
        }

        // A failed race records its summary but leaves any remembered family as it was.
        RememberFailure(endPoint.Host, results);
        // Caller cancellation surfaces as OperationCanceledException rather than
        // HttpRequestException, after the failure has been recorded.
        cancellationToken.ThrowIfCancellationRequested();
        throw new HttpRequestException(
            $"Could not connect to {endPoint.Host}:{endPoint.Port} ({string.Join("; ", results)})",
            lastError);
    }

    /// <summary>
    /// Describes the results of every attempt of the most recent connection race for the host.
    /// </summary>
    internal string? DescribeAttempts(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return null;
        }

        lock (_stateLock)
        {
            // Null for a host never raced or since evicted; otherwise the entries joined with ";
            // ".
            return _hostState.TryGetValue(host, out var state) ? state.LastAttemptSummary : null;
        }
    }

    /// <summary>
    /// Orders the resolved addresses: IPv6 first unless IPv4 is preferred for this host,
    /// alternating between the preferred family and the fallback family in resolver order,
    /// with addresses of any other family appended at the end.
    /// </summary>
    internal IReadOnlyList<IPAddress> OrderAddresses(string host, IReadOnlyList<IPAddress>? addresses)
    {
        if (addresses is null || addresses.Count == 0)
        {
            return Array.Empty<IPAddress>();
        }

        // Each list keeps the resolver's order within its family.
        var ipv6 = addresses.Where(address => address.AddressFamily == AddressFamily.InterNetworkV6).ToList();
        var ipv4 = addresses.Where(address => address.AddressFamily == AddressFamily.InterNetwork).ToList();
        var other = addresses.Where(address =>
            address.AddressFamily != AddressFamily.InterNetworkV6 &&
            address.AddressFamily != AddressFamily.InterNetwork).ToList();

        var preferIpv4 = PrefersIpv4(host);
        var preferred = preferIpv4 ? ipv4 : ipv6;
        var fallback = preferIpv4 ? ipv6 : ipv4;

        var ordered = new List<IPAddress>(addresses.Count);
        // Interleaves by index. Example: preferred [A6, B6] and fallback [X4] give A6, X4, B6.
        // Other families follow after these.
        for (int index = 0; index < Math.Max(preferred.Count, fallback.Count); index++)
        {
            if (index < preferred.Count)
            {
                ordered.Add(preferred[index]);
            }

            if (index < fallback.Count)
            {
                ordered.Add(fallback[index]);
            }
        }

        ordered.AddRange(other);
        return ordered;
    }

    private bool PrefersIpv4(string host)
    {
        // The environment override wins over any remembered preference.
        if (_forceIpv4First())
        {
            return true;
        }

        lock (_stateLock)
        {
            // A remembered family only counts while it is under 30 minutes old; an expired or
            // missing one means IPv6 first. A clock that moved backwards gives a negative age,
            // which still counts as fresh.
            if (_hostState.TryGetValue(host, out var state) &&
                state.PreferredFamily is AddressFamily preferred &&
                _clock() - state.PreferredFamilyRecordedAt < PreferredFamilyLifetime)
            {
                return preferred == AddressFamily.InterNetwork;
            }
        }

        return false;
    }

    private void RememberSuccess(string host, AddressFamily family, IReadOnlyList<string> results)
    {
        lock (_stateLock)
        {
            var state = GetOrCreateState(host);
            state.PreferredFamily = family;
            // Recording time for the family, checked against PreferredFamilyLifetime in
            // PrefersIpv4.
            state.PreferredFamilyRecordedAt = _clock();
            state.LastAttemptSummary = string.Join("; ", results);
            // UpdatedAt decides which host GetOrCreateState evicts first.
            state.UpdatedAt = _clock();
        }
    }

    private void RememberFailure(string host, IReadOnlyList<string> results)
    {
        lock (_stateLock)
        {
            var state = GetOrCreateState(host);
            state.LastAttemptSummary = string.Join("; ", results);
            // Refreshing UpdatedAt on failure also keeps this host from being evicted soon.
            state.UpdatedAt = _clock();
        }
    }

    /// <summary>
    /// Callers hold _stateLock.
    /// </summary>
    private HostConnectState GetOrCreateState(string host)
    {
        if (_hostState.TryGetValue(host, out var existing))
        {
            return existing;
        }

        if (_hostState.Count >= MaximumTrackedHosts)
        {
            // Linear scan over at most 32 entries.
            var oldest = _hostState.OrderBy(pair => pair.Value.UpdatedAt).First().Key;
            _hostState.Remove(oldest);
        }

        var created = new HostConnectState { UpdatedAt = _clock() };
        _hostState[host] = created;
        return created;
    }

    private async Task<Stream> ConnectAttemptAsync(IPAddress address, int port, CancellationToken cancellationToken)
    {
        // Cancelled by the caller, by the race's winner, or by the timeout; it is disposed when
        // the attempt ends.
        using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        attemptCts.CancelAfter(_attemptTimeout);
        return await _connector(address, port, attemptCts.Token).ConfigureAwait(false);
    }

    private static async Task<Stream> ConnectSocketAsync(IPAddress address, int port, CancellationToken cancellationToken)
    {
        // NoDelay turns off Nagle batching so small writes go out immediately.
        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
        {
            NoDelay = true
        };

        try
        {
            // Keepalive is set before connecting, so it is in force from the start.
            EnableTcpKeepAlive(socket);
            await socket.ConnectAsync(address, port, cancellationToken).ConfigureAwait(false);
            // ownsSocket: true makes disposing the stream close the socket.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            // A failed or cancelled connect releases the socket before the error propagates.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Turns on TCP keepalive so a dead socket is noticed instead of stalling
    /// indefinitely. Idle probing starts after 30 seconds, and the socket fails after
    /// three unanswered probes sent five seconds apart. This is best-effort: where the
    /// platform refuses these options, the connection keeps running without them.
    /// </summary>
    internal static void EnableTcpKeepAlive(Socket socket)
    {
        try
        {
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 30);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 5);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3);
        }
        catch (SocketException socketException)
        {
            // Platforms that lack a keepalive option refuse it; the connection then
            // keeps going without keepalive.
            NetworkDiagnosticsLogger.Log(
                $"HappyEyeballs: TCP keepalive not set - {socketException.SocketErrorCode}");
        }
    }

    private static bool IsIpv4FirstForcedByEnvironment()
    {
        string? value = Environment.GetEnvironmentVariable(ForceIpv4FirstEnvironmentVariable);
        // Comparison ignores case, so "TRUE" or "Yes" also count. An unset variable gives null and
        // so false.
        return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
    }

    private static void DiscardAttempts(IEnumerable<PendingAttempt> attempts)
    {
        foreach (var attempt in attempts)
        {
            // A losing attempt may still succeed later; its stream is then disposed so the socket
            // closes. Reading Exception marks a fault as observed, so it is not raised as an
            // unobserved task exception.
            attempt.Task.ContinueWith(
                task =>
                {
                    if (task.Status == TaskStatus.RanToCompletion)
                    {
                        task.Result.Dispose();
                    }
                    else
                    {
                        _ = task.Exception;
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }

    private static Exception? Unwrap(Task task)
    {
        // GetBaseException unwraps the AggregateException that Task.Exception wraps faults in.
        var exception = task.Exception?.GetBaseException();
        if (exception is not null)
        {
            return exception;
        }

        // A cancelled task has no exception, so it is reported as a TimeoutException; a task with
        // neither yields null.
        return task.IsCanceled ? new TimeoutException("The connection attempt timed out.") : null;
    }

    private static string Describe(PendingAttempt attempt, string outcome) =>
        $"{attempt.Address}/{DescribeFamily(attempt.Address.AddressFamily)}={outcome}({attempt.Stopwatch.ElapsedMilliseconds}ms)";

    private static string DescribeFailure(Task task)
    {
        if (task.IsCanceled)
        {
            return "timeout";
        }

        var exception = task.Exception?.GetBaseException();
        // A socket error becomes its lowercased code, e.g. ConnectionRefused gives
        // "connectionrefused". A fault that is an OperationCanceledException also reads as
        // "timeout".
        return exception switch
        {
            SocketException socketException => socketException.SocketErrorCode.ToString().ToLowerInvariant(),
            OperationCanceledException => "timeout",
            null => "failed",
            _ => exception.GetType().Name
        };
    }

    /// <summary>
    /// Families other than the two IP ones show their lowercased enum name.
    /// </summary>
    private static string DescribeFamily(AddressFamily family) => family switch
    {
        AddressFamily.InterNetwork => "ipv4",
        AddressFamily.InterNetworkV6 => "ipv6",
        _ => family.ToString().ToLowerInvariant()
    };

    /// <summary>
    /// Ties an attempt's address and timer to its task so a completed task can be traced back to
    /// its address.
    /// </summary>
    private sealed class PendingAttempt
    {
        internal PendingAttempt(IPAddress address, Stopwatch stopwatch, Task<Stream> task)
        {
            Address = address;
            Stopwatch = stopwatch;
            Task = task;
        }

        internal IPAddress Address { get; }
        internal Stopwatch Stopwatch { get; }
        internal Task<Stream> Task { get; }
    }

    /// <summary>
    /// Per-host record, mutated only under _stateLock.
    /// </summary>
    private sealed class HostConnectState
    {
        /// <summary>
        /// Null until a race for the host succeeds; a later failure leaves it set.
        /// </summary>
        internal AddressFamily? PreferredFamily { get; set; }
        internal DateTimeOffset PreferredFamilyRecordedAt { get; set; }
        internal string? LastAttemptSummary { get; set; }
        internal DateTimeOffset UpdatedAt { get; set; }
    }
}
