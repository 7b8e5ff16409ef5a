/*
 * Runs one background polling loop per registered character name. Each loop asks a remote HTTP
 * endpoint to claim a pending launcher request, passes each claimed request to the injected
 * execute callback, and reports failed executions back with a "fail" action. Pollers are
 * reference-counted by trimmed, case-insensitive name. All of them share one poll schedule, one
 * failure policy and a non-blocking execution gate, so at most one character claims and executes
 * at a time while the others skip that round. A successful execution loops straight into another
 * claim. An empty claim or a failure ends the round, after which the loop sleeps for the jittered
 * schedule delay or, after a transient error, for the failure policy's backoff.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoltaLor.Services;

/// <summary>
/// Authenticates launcher-initiated character moves and claims accepted requests one at a time.
/// </summary>
public sealed class LauncherRemoteRequestService : IDisposable
{
    private const string Endpoint = "https://launcher.example/launcher_request_api.php";
    /// <summary>
    /// Applied to each HTTP send through a linked token in SendAsync; when it expires, the caller
    /// sees a TimeoutException rather than a cancellation.
    /// </summary>
    internal static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    internal static readonly TimeSpan DefaultPollInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Error bodies are cut to this many bytes; ReadLimitedErrorBodyAsync reads one extra byte only
    /// to detect that the body was cut.
    /// </summary>
    private const int MaximumErrorResponseBytes = 1024;
    /// <summary>
    /// Label passed to the report callback for each non-transient failure, while the next label
    /// marks the aggregated transient report.
    /// </summary>
    private const string PollingExceptionType = "LauncherRemoteRequestPollingException";
    private const string AggregatedPollingExceptionType = "LauncherRemoteRequestPollingTransientAggregate";
    private const string LocalLogFileName = "LauncherRemoteRequest.log";
    /// <summary>
    /// Static, so every service instance in the process serializes its appends to the same log
    /// file.
    /// </summary>
    private static readonly object LocalLogLock = new();
    /// <summary>
    /// Lets the claim response use any property casing, numbers sent as JSON strings (for example
    /// "60" for next_poll_seconds) and enum values written as names.
    /// </summary>
    private static readonly JsonSerializerOptions ClaimJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _apiKey;
    private readonly string _clientVersion;
    private readonly Func<bool> _canClaim;
    private readonly Func<LauncherRemoteRequest, Task<RemoteRequestExecutionResult>> _execute;
    /// <summary>
    /// When set, these hooks replace the HTTP claim and fail calls entirely, so no payload is built
    /// or sent.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<LauncherRemoteRequest?>>? _claimOverride;
    private readonly Func<LauncherRemoteRequest, RemoteRequestExecutionResult, CancellationToken, Task>? _failureOverride;
    /// <summary>
    /// Keyed by trimmed name, ignoring case, so "Mage" and " mage " share one poller and one
    /// reference count.
    /// </summary>
    private readonly ConcurrentDictionary<string, CharacterPoller> _characters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Taken with a zero timeout in TryProcessNextAsync, so a poller that finds it held skips the
    /// round instead of queuing behind the other character.
    /// </summary>
    private readonly SemaphoreSlim _executionSemaphore = new(1, 1);
    /// <summary>
    /// Optional external gate, awaited rather than skipped, and only after the execution gate is
    /// held, so remote work waits for other holders of the same semaphore.
    /// </summary>
    private readonly SemaphoreSlim? _operationSemaphore;
    /// <summary>
    /// Guards every mutation of _characters together with the _disposeState check, so adds,
    /// removals and disposal cannot interleave.
    /// </summary>
    private readonly object _lifecycleSync = new();
    private readonly LauncherRemoteRequestPollSchedule _pollSchedule;
    private readonly LauncherRemoteRequestFailurePolicy _failurePolicy;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly Func<double> _nextJitterSample;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<Exception, string, Task> _reportException;
    private readonly Action<string> _localLog;
    /// <summary>
    /// 0 while live and 1 once Dispose has run; it is set with Interlocked.Exchange so disposal
    /// happens once.
    /// </summary>
    private int _disposeState;

    /// <summary>
    /// Uses the default poll interval, no operation gate, and the built-in claim, fail, clock,
    /// jitter, delay, report and log implementations.
    /// </summary>
    public LauncherRemoteRequestService(
        string apiKey,
        string clientVersion,
        Func<bool> canClaim,
        Func<LauncherRemoteRequest, Task<RemoteRequestExecutionResult>> execute)
        : this(apiKey, clientVersion, canClaim, execute, null)
    {
    }

    /// <summary>
    /// Uses the desktop-wide operation gate so queued remote moves and normal launcher actions are serialized.
    /// </summary>
    public LauncherRemoteRequestService(
        string apiKey,
        string clientVersion,
        Func<bool> canClaim,
        Func<LauncherRemoteRequest, Task<RemoteRequestExecutionResult>> execute,
        SemaphoreSlim? operationSemaphore)
        : this(apiKey, clientVersion, canClaim, execute, null, null, DefaultPollInterval, operationSemaphore)
    {
    }

    internal LauncherRemoteRequestService(
        string apiKey,
        string clientVersion,
        Func<bool> canClaim,
        Func<LauncherRemoteRequest, Task<RemoteRequestExecutionResult>> execute,
        Func<string, CancellationToken, Task<LauncherRemoteRequest?>>? claimOverride,
        Func<LauncherRemoteRequest, RemoteRequestExecutionResult, CancellationToken, Task>? failureOverride,
        TimeSpan pollInterval,
        SemaphoreSlim? operationSemaphore = null,
        LauncherRemoteRequestFailurePolicy? failurePolicy = null,
        Func<DateTimeOffset>? utcNow = null,
        Func<double>? nextJitterSample = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<Exception, string, Task>? reportException = null,
        Action<string>? localLog = null)
    {
        _apiKey = apiKey ?? throw new ArgumentNullException(nameof(apiKey));
        _clientVersion = clientVersion ?? string.Empty;
        _canClaim = canClaim ?? throw new ArgumentNullException(nameof(canClaim));
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _claimOverride = claimOverride;
        _failureOverride = failureOverride;
        _operationSemaphore = operationSemaphore;
        // A zero or negative interval falls back to DefaultPollInterval; this interval is the
        // baseline until the server supplies next_poll_seconds.
        _pollSchedule = new LauncherRemoteRequestPollSchedule(pollInterval > TimeSpan.Zero ? pollInterval : DefaultPollInterval);
        _failurePolicy = failurePolicy ?? new LauncherRemoteRequestFailurePolicy();
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        // Supplies the jitter samples consumed by both the poll schedule and the failure backoff;
        // each consumer clamps them to 0..1.
        _nextJitterSample = nextJitterSample ?? Random.Shared.NextDouble;
        _delay = delay ?? Task.Delay;
        _reportException = reportException ?? App.LogErrorAndUpload;
        _localLog = localLog ?? WriteLocalLog;
    }

    internal int ActiveCharacterCount => _characters.Count;

    /// <summary>
    /// Returns 0 for blank or unknown names; otherwise it returns how many AddCharacter calls are
    /// still unmatched by RemoveCharacter.
    /// </summary>
    internal int GetReferenceCount(string characterName)
    {
        if (string.IsNullOrWhiteSpace(characterName) ||
            !_characters.TryGetValue(characterName.Trim(), out var poller))
        {
            return 0;
        }

        return Volatile.Read(ref poller.ReferenceCount);
    }

    public void AddCharacter(string characterName)
    {
        if (string.IsNullOrWhiteSpace(characterName)) return;
        lock (_lifecycleSync)
        {
            // Checked inside the lock so that no poller can be created after Dispose has
            // snapshotted and cleared the dictionary.
            if (Volatile.Read(ref _disposeState) != 0) return;
            // Because every writer holds _lifecycleSync, the add factory runs once per new name
            // and starts one PollAsync loop; a repeat add only bumps the reference count, which
            // starts at 1.
            _characters.AddOrUpdate(
                characterName.Trim(),
                name =>
                {
                    var poller = new CharacterPoller(name);
                    // PollAsync runs on this thread, still inside the lock, up to its first await
                    // that is not already complete.
                    poller.Task = PollAsync(poller);
                    return poller;
                },
                (_, poller) =>
                {
                    Interlocked.Increment(ref poller.ReferenceCount);
                    return poller;
                });
        }
    }

    public void RemoveCharacter(string characterName)
    {
        if (string.IsNullOrWhiteSpace(characterName)) return;
        CharacterPoller? poller;
        lock (_lifecycleSync)
        {
            if (!_characters.TryGetValue(characterName.Trim(), out poller)) return;
            // Only the last matching RemoveCharacter stops polling; for example, two adds followed
            // by one remove leave the count at 1 and the poller running.
            if (Interlocked.Decrement(ref poller.ReferenceCount) > 0) return;
            if (!_characters.TryRemove(characterName.Trim(), out poller)) return;
        }
        // Cancelled outside the lock; the loop disposes its own token source in PollAsync's
        // finally, which is why Cancel tolerates an already-disposed source.
        poller.Cancel();
    }

    // The public poller catches every non-cancellation failure; the suppression is
    // intentional so one unexpected exception cannot permanently kill move polling.
    private async Task PollAsync(CharacterPoller poller)
    {
        try
        {
            while (!poller.Cancellation.IsCancellationRequested)
            {
                // The failure policy is shared by all pollers, so one character's transient
                // failure also holds every other character back until the backoff time passes.
                var backoffDelay = _failurePolicy.GetRemainingDelay(_utcNow());
                if (backoffDelay > TimeSpan.Zero)
                {
                    await _delay(backoffDelay, poller.Cancellation.Token).ConfigureAwait(false);
                }

                TimeSpan? failureDelay = null;
                try
                {
                    // When the callback refuses claiming, no request is made and the loop just
                    // waits the normal schedule delay.
                    if (_canClaim())
                    {
                        var attemptedPolling = false;
                        // Drains requests back to back: each successful execution returns
                        // MoreRequests and claims again at once, while an empty claim, a failed
                        // execution or a skipped round ends the drain.
                        while (true)
                        {
                            var result = await TryProcessNextAsync(
                                poller.CharacterName,
                                poller.Cancellation.Token).ConfigureAwait(false);
                            attemptedPolling |= result.WasAttempted;
                            if (!result.HasMoreRequests)
                            {
                                break;
                            }
                        }

                        // A round skipped because another character held the execution gate does
                        // not count as success, so any backoff state stays untouched.
                        if (attemptedPolling)
                        {
                            _failurePolicy.ResetAfterSuccess();
                        }
                    }
                }
                catch (OperationCanceledException) when (poller.Cancellation.IsCancellationRequested)
                {
                    // Cancellation from RemoveCharacter or Dispose ends the loop, and the finally
                    // below still disposes the token source.
                    return;
                }
                catch (Exception ex)
                {
                    // An unrelated exception that arrives after cancellation also ends the loop,
                    // without being logged or reported.
                    if (poller.Cancellation.IsCancellationRequested) break;
                    // Transient errors get an escalating backoff that replaces the normal poll
                    // delay; an aggregated report goes out only when the policy allows it, from
                    // the fifth consecutive failure on and once per fingerprint per 24 hours.
                    if (LauncherRemoteRequestFailureClassifier.IsTransient(ex))
                    {
                        var fingerprint = LauncherRemoteRequestFailureClassifier.CreateFingerprint(ex);
                        var decision = _failurePolicy.RecordTransientFailure(
                            fingerprint,
                            _utcNow(),
                            _nextJitterSample());
                        failureDelay = decision.Delay;
                        // The logged x/5 counts consecutive failures against the report threshold
                        // of 5, and the count keeps rising past it, for example 7/5.
                        _localLog(
                            $"Transient polling failure {decision.ConsecutiveFailures}/5 " +
                            $"({fingerprint}); retry in {decision.Delay}. {ex.GetType().Name}: {ex.Message}");

                        if (decision.ShouldReport && !poller.Cancellation.IsCancellationRequested)
                        {
                            await ReportAggregatedFailureAsync(ex, decision).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // A non-transient error clears the transient streak and backoff and is
                        // reported every time it happens; the loop then waits the normal schedule
                        // delay.
                        _failurePolicy.ResetAfterSuccess();
                        _localLog($"Non-transient polling failure: {ex.GetType().Name}: {ex.Message}");
                        await ReportSafelyAsync(ex, PollingExceptionType).ConfigureAwait(false);
                    }
                }

                // failureDelay is set only on the transient path; otherwise the schedule picks the
                // active or baseline interval with jitter. A cancelled wait throws
                // OperationCanceledException, which the outer catch absorbs.
                var delay = failureDelay
                            ?? _pollSchedule.GetNextDelay(_utcNow(), _nextJitterSample());
                await _delay(delay, poller.Cancellation.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Runs on every exit path; DisposeCancellation acts only once, and a later Cancel
            // ignores the disposed source.
            poller.DisposeCancellation();
        }
    }

    /// <summary>
    /// WasAttempted says whether this poller actually got past the execution gate, and
    /// HasMoreRequests asks the caller to claim again immediately.
    /// </summary>
    private readonly record struct PollAttemptResult(bool WasAttempted, bool HasMoreRequests)
    {
        internal static PollAttemptResult Skipped { get; } = new(WasAttempted: false, HasMoreRequests: false);
        internal static PollAttemptResult Completed { get; } = new(WasAttempted: true, HasMoreRequests: false);
        internal static PollAttemptResult MoreRequests { get; } = new(WasAttempted: true, HasMoreRequests: true);
    }

    private async Task<PollAttemptResult> TryProcessNextAsync(
        string characterName,
        CancellationToken cancellationToken)
    {
        // A zero-timeout wait returns false at once if another poller is mid-claim or
        // mid-execution, which yields Skipped.
        if (!await _executionSemaphore.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return PollAttemptResult.Skipped;
        }

        var operationSemaphoreAcquired = false;
        try
        {
            if (_operationSemaphore is not null)
            {
                // Awaited while the execution gate is held, so other pollers keep skipping during
                // this wait.
                await _operationSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
                operationSemaphoreAcquired = true;
            }

            var request = await ClaimAsync(characterName, cancellationToken).ConfigureAwait(false);
            if (request is null)
            {
                return PollAttemptResult.Completed;
            }
            // Any claimed request opens the ten-minute window of 30-second polling, even one whose
            // execution later fails.
            _pollSchedule.MarkRequestHandled(_utcNow());

            RemoteRequestExecutionResult result;
            try
            {
                result = await _execute(request).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A throwing execute callback becomes a retryable failure carrying the exception
                // message, so the failure is reported to the server instead of escaping to
                // PollAsync.
                result = RemoteRequestExecutionResult.Failed(ex.Message, true);
            }

            if (!result.Success)
            {
                // If reporting the failure throws, the exception reaches PollAsync's classifier,
                // and the finally below still releases both gates.
                await ReportFailureAsync(request, result, cancellationToken).ConfigureAwait(false);
                return PollAttemptResult.Completed;
            }

            return PollAttemptResult.MoreRequests;
        }
        finally
        {
            // The gates are released in reverse order of acquisition, and the operation gate only
            // if its wait completed, because a cancelled wait never took it.
            if (operationSemaphoreAcquired)
            {
                _operationSemaphore!.Release();
            }

            _executionSemaphore.Release();
        }
    }

    private async Task<LauncherRemoteRequest?> ClaimAsync(string characterName, CancellationToken cancellationToken)
    {
        if (_claimOverride is not null)
        {
            return await _claimOverride(characterName, cancellationToken).ConfigureAwait(false);
        }

        // A missing public address is sent as an empty string.
        var publicIpv4 = await PublicIpv4Service.GetValidPublicIpv4OrNullAsync().ConfigureAwait(false) ?? string.Empty;
        var payload = new
        {
            action = "claim",
            character = characterName,
            public_ip = publicIpv4,
            launcher_version = _clientVersion
        };

        using var response = await SendAsync(payload, cancellationToken).ConfigureAwait(false);
        // A non-success status becomes an HttpRequestException carrying the status code and at
        // most 1024 bytes of the body.
        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await ReadLimitedErrorBodyAsync(response.Content, cancellationToken).ConfigureAwait(false);
            throw CreateHttpFailure("Remote request claim failed", response.StatusCode, errorBody);
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // A JSON null body yields a null envelope, which is treated as no pending request;
        // malformed JSON throws a JsonException to PollAsync.
        var envelope = ParseClaimResponse(body);
        // Applies next_poll_seconds on every claim, but writes the log line only when the clamped
        // interval changes.
        if (_pollSchedule.ApplyServerInterval(envelope?.NextPollSeconds))
        {
            _localLog($"Server set the idle poll interval to {_pollSchedule.BaselineInterval}.");
        }

        return envelope?.Request;
    }

    internal static ClaimResponse? ParseClaimResponse(string body)
            => JsonSerializer.Deserialize<ClaimResponse>(body, ClaimJsonOptions);

    internal sealed class ClaimResponse
    {
        [JsonPropertyName("request")]
        public LauncherRemoteRequest? Request { get; set; }

        [JsonPropertyName("next_poll_seconds")]
        public int? NextPollSeconds { get; set; }
    }

    private async Task ReportFailureAsync(
        LauncherRemoteRequest request,
        RemoteRequestExecutionResult result,
        CancellationToken cancellationToken)
    {
        if (_failureOverride is not null)
        {
            await _failureOverride(request, result, cancellationToken).ConfigureAwait(false);
            return;
        }

        // retryable comes from the execution result, and exceptions thrown by execute always
        // arrive here marked retryable.
        var payload = new
        {
            action = "fail",
            id = request.Id,
            claim_token = request.ClaimToken,
            error = result.Error ?? "Unknown launcher error",
            retryable = result.Retryable
        };

        using var response = await SendAsync(payload, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await ReadLimitedErrorBodyAsync(response.Content, cancellationToken).ConfigureAwait(false);
            throw CreateHttpFailure(
                "Remote request failure update failed",
                response.StatusCode,
                errorBody);
        }
    }

    private async Task<HttpResponseMessage> SendAsync(object payload, CancellationToken cancellationToken)
    {
        // Every call is a JSON POST to the same endpoint with the API key header; the action field
        // in the payload selects the operation.
        using var message = new HttpRequestMessage(HttpMethod.Post, Endpoint);
        message.Headers.TryAddWithoutValidation("X-Launcher-Api-Key", _apiKey);
        message.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
        // Linked to the caller's token, so either poller cancellation or the 20-second timeout
        // aborts the send.
        using var timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutCancellation.CancelAfter(RequestTimeout);
        try
        {
            return await NetworkService.Instance.HttpClient
                .SendAsync(message, timeoutCancellation.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter tells the two apart: if the caller did not cancel, the timeout fired, so
            // it is rethrown as a TimeoutException, while caller cancellation propagates
            // unchanged.
            throw new TimeoutException(
                $"Launcher remote request exceeded the {RequestTimeout.TotalSeconds:0}-second timeout.",
                exception);
        }
    }

    private async Task ReportAggregatedFailureAsync(Exception exception, LauncherRemoteRequestFailureDecision decision)
    {
        // Wraps the latest failure as the inner exception and puts the streak count, fingerprint
        // and next delay in the message.
        var aggregate = new LauncherRemoteRequestTransientException(
            $"Launcher remote request polling failed {decision.ConsecutiveFailures} consecutive times. " +
            $"Fingerprint: {decision.Fingerprint}. Next retry: {decision.Delay}.",
            exception);
        await ReportSafelyAsync(aggregate, AggregatedPollingExceptionType).ConfigureAwait(false);
    }

    private async Task ReportSafelyAsync(Exception exception, string exceptionType)
    {
        try
        {
            // If the report callback throws, the error is only logged locally, so it never
            // disturbs the polling loop.
            await _reportException(exception, exceptionType).ConfigureAwait(false);
        }
        catch (Exception uploadException)
        {
            _localLog($"Unable to upload polling report '{exceptionType}': {uploadException.GetType().Name}: {uploadException.Message}");
        }
    }

    private static HttpRequestException CreateHttpFailure(
        string operation,
        System.Net.HttpStatusCode statusCode,
        string responseBody)
    {
        // Example: status 503 with body "busy" gives "Remote request claim failed: 503 busy",
        // while an empty or whitespace body leaves just the code.
        var body = string.IsNullOrWhiteSpace(responseBody) ? string.Empty : " " + responseBody;
        return new HttpRequestException(
            $"{operation}: {(int)statusCode}{body}",
            null,
            statusCode);
    }

    internal static async Task<string> ReadLimitedErrorBodyAsync(
        HttpContent? content,
        CancellationToken cancellationToken)
    {
        if (content is null)
        {
            return string.Empty;
        }

        await using var stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // One byte beyond the limit is enough to tell a 1024-byte body from a longer one without
        // reading the rest.
        var buffer = new byte[MaximumErrorResponseBytes + 1];
        var totalRead = 0;
        // Keeps reading until the buffer is full or the stream ends, because a single ReadAsync
        // may return fewer bytes than requested.
        while (totalRead < buffer.Length)
        {
            var read = await stream.ReadAsync(
                buffer.AsMemory(totalRead, buffer.Length - totalRead),
                cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            totalRead += read;
        }

        // Example: a 3000-byte body reads 1025 bytes, so the first 1024 are decoded and an
        // ellipsis is appended, while a 1024-byte body is returned whole.
        var wasTruncated = totalRead > MaximumErrorResponseBytes;
        var byteCount = Math.Min(totalRead, MaximumErrorResponseBytes);
        var value = Encoding.UTF8.GetString(buffer, 0, byteCount);
        return wasTruncated ? value + "…" : value;
    }

    private static void WriteLocalLog(string message)
    {
        var line = $"[REMOTE_REQUEST] {message}";
        // Written before the file append, so the message still appears if the append fails.
        Console.WriteLine(line);
        try
        {
            // A failure while resolving the path or appending goes to the console only and is
            // never thrown to the caller.
            var path = LauncherLogStorage.ResolveLogPath(LocalLogFileName);
            var entry = $"[{DateTimeOffset.UtcNow:O}] {message}{Environment.NewLine}";
            lock (LocalLogLock)
            {
                File.AppendAllText(path, entry, Encoding.UTF8);
            }
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[REMOTE_REQUEST] Local logging failed: {exception.Message}");
        }
    }

    private sealed class CharacterPoller
    {
        public CharacterPoller(string characterName)
        {
            CharacterName = characterName;
        }

        public string CharacterName { get; }
        public CancellationTokenSource Cancellation { get; } = new();
        /// <summary>
        /// Starts at 1 for the AddCharacter call that created the poller; it is changed with
        /// Interlocked under _lifecycleSync and read without the lock.
        /// </summary>
        public int ReferenceCount = 1;
        public Task? Task { get; set; }
        private int _cancellationDisposed;

        public void Cancel()
        {
            // May run after PollAsync's finally has disposed the source, so
            // ObjectDisposedException is ignored.
            try { Cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        public void DisposeCancellation()
        {
            // Interlocked.Exchange makes the disposal happen once even if this is called
            // repeatedly.
            if (Interlocked.Exchange(ref _cancellationDisposed, 1) == 0)
            {
                Cancellation.Dispose();
            }
        }
    }

    public void Dispose()
    {
        CharacterPoller[] pollers;
        lock (_lifecycleSync)
        {
            // Second and later calls return here, and AddCharacter's check of _disposeState under
            // the same lock keeps new pollers from appearing afterwards.
            if (Interlocked.Exchange(ref _disposeState, 1) != 0) return;
            pollers = _characters.Values.ToArray();
            _characters.Clear();
        }
        // Only cancels the loops; the poll tasks finish on their own and are not awaited.
        foreach (var poller in pollers) poller.Cancel();
    }
}

/// <summary>
/// Owns the two runtime timing layers for remote-request polling. The baseline
/// interval comes from the trusted API response and falls back only when the
/// server omits it. A successful request returns polling to the faster active
/// interval, while the randomized idle delay prevents synchronized launchers
/// from producing a checker spike.
/// </summary>
internal sealed class LauncherRemoteRequestPollSchedule
{
    /// <summary>
    /// Bounds for a server-supplied interval; for example, 10 seconds becomes 30 seconds and 7200
    /// seconds becomes 30 minutes.
    /// </summary>
    internal static readonly TimeSpan MinimumInterval = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan MaximumInterval = TimeSpan.FromMinutes(30);
    /// <summary>
    /// After a handled request, polling uses 30 seconds for 10 minutes, but only when the baseline
    /// is longer than that.
    /// </summary>
    internal static readonly TimeSpan ActiveInterval = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan ActiveWindow = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Spreads the chosen interval over a multiplier from 0.9 to 1.1.
    /// </summary>
    private const double JitterSpread = 0.2;

    private readonly TimeSpan _fallbackInterval;
    /// <summary>
    /// Null until the server sends a positive next_poll_seconds; once set it is never cleared, so
    /// later responses without the field keep it.
    /// </summary>
    private TimeSpan? _serverInterval;
    /// <summary>
    /// Defaults to DateTimeOffset.MinValue, so there is no active window before the first handled
    /// request.
    /// </summary>
    private DateTimeOffset _activeUntilUtc;
    private readonly object _sync = new();

    internal LauncherRemoteRequestPollSchedule(TimeSpan fallbackInterval)
    {
        _fallbackInterval = fallbackInterval > TimeSpan.Zero ? fallbackInterval : LauncherRemoteRequestService.DefaultPollInterval;
    }

    internal TimeSpan BaselineInterval
    {
        get
        {
            lock (_sync) return _serverInterval ?? _fallbackInterval;
        }
    }

    internal bool ApplyServerInterval(int? seconds)
    {
        // Null, zero and negative values leave the interval as it is and report no change.
        if (seconds is not > 0) return false;
        var requested = TimeSpan.FromSeconds(seconds.Value);
        var clamped = requested < MinimumInterval ? MinimumInterval
            : requested > MaximumInterval ? MaximumInterval
            : requested;
        lock (_sync)
        {
            // Returns true only on a real change, so the caller logs once per new value.
            if (_serverInterval == clamped) return false;
            _serverInterval = clamped;
            return true;
        }
    }

    internal void MarkRequestHandled(DateTimeOffset now)
    {
        // Each handled request restarts the full ten-minute window from now rather than adding to
        // what is left.
        lock (_sync) _activeUntilUtc = now + ActiveWindow;
    }

    internal TimeSpan GetNextDelay(DateTimeOffset now, double jitterSample)
    {
        TimeSpan interval;
        lock (_sync)
        {
            interval = _serverInterval ?? _fallbackInterval;
            // Example: with a 5-minute baseline and a request handled 3 minutes ago, the interval
            // becomes 30 seconds, while a 10-second fallback stays at 10 seconds.
            if (now < _activeUntilUtc && ActiveInterval < interval)
            {
                interval = ActiveInterval;
            }
        }

        // Samples outside 0..1 are clamped; for example, 5 minutes with sample 0 gives 4.5
        // minutes, 0.5 gives 5 minutes and 1 gives 5.5 minutes.
        var normalized = Math.Clamp(jitterSample, 0, 1);
        var multiplier = 0.9 + normalized * JitterSpread;
        return interval * multiplier;
    }
}

/// <summary>
/// Tracks consecutive transient polling failures independently from the handled
/// remote-request schedule. Re-fingerprinting a singleton queue or character
/// exception therefore produces one useful aggregate with a 24-hour cooldown.
/// </summary>
internal sealed class LauncherRemoteRequestFailurePolicy
{
    /// <summary>
    /// Aggregated reports start on the fifth consecutive failure.
    /// </summary>
    private const int ReportThreshold = 5;
    private static readonly TimeSpan ReportCooldown = TimeSpan.FromHours(24);
    /// <summary>
    /// Backoff minutes indexed by failure number; from the fifth failure on, 15 minutes is reused.
    /// </summary>
    private static readonly double[] BackoffMinutes = [1, 2, 4, 8, 15];
    private readonly object _sync = new();
    /// <summary>
    /// Last report time per fingerprint; ResetAfterSuccess does not clear it, so the 24-hour
    /// cooldown spans separate failure streaks.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastReports = new(StringComparer.Ordinal);
    private int _consecutiveFailures;
    /// <summary>
    /// Earliest time any poller may try again; after a reset it is the default value, which
    /// GetRemainingDelay turns into zero.
    /// </summary>
    private DateTimeOffset _nextAttemptUtc;

    internal LauncherRemoteRequestFailureDecision RecordTransientFailure(
        string fingerprint,
        DateTimeOffset now,
        double jitterSample)
    {
        lock (_sync)
        {
            _consecutiveFailures++;
            // Example: the third failure picks 4 minutes, and the sixth and later failures pick
            // 15.
            var baselineMinutes = BackoffMinutes[Math.Min(_consecutiveFailures, BackoffMinutes.Length) - 1];
            var normalized = Math.Clamp(jitterSample, 0, 1);
            // Jitter runs from 0.8 to 1.2, so the third failure with sample 0.5 waits 4 minutes
            // and the sixth with sample 1 waits 18 minutes.
            var jitter = 0.8 + normalized * 0.4;
            var delay = TimeSpan.FromMinutes(baselineMinutes * jitter);
            _nextAttemptUtc = now + delay;
            // Reports only from the threshold on, and only when this fingerprint was never
            // reported or was last reported at least 24 hours ago; the time is recorded at once,
            // so later failures within the cooldown are refused.
            var shouldReport = _consecutiveFailures >= ReportThreshold &&
                               (!_lastReports.TryGetValue(fingerprint, out var lastReported) ||
                                now - lastReported >= ReportCooldown);
            if (shouldReport)
            {
                _lastReports[fingerprint] = now;
            }

            return new LauncherRemoteRequestFailureDecision(
                fingerprint,
                _consecutiveFailures,
                delay,
                shouldReport);
        }
    }

    internal TimeSpan GetRemainingDelay(DateTimeOffset now)
    {
        lock (_sync)
        {
            // The time left until _nextAttemptUtc, never negative.
            var remaining = _nextAttemptUtc - now;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
    }

    internal void ResetAfterSuccess()
    {
        lock (_sync)
        {
            // Clears the streak and the backoff but keeps the report history.
            _consecutiveFailures = 0;
            _nextAttemptUtc = default;
        }
    }
}
