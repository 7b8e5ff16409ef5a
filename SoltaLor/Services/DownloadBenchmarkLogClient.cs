/*
 * Collects download-benchmark rows as JSON objects and posts them in batches from one background
 * worker. Enqueue writes into a bounded channel that holds 500 rows and discards new rows once it
 * is full. The first accepted row starts the worker, which waits for data and pauses for the batch
 * window so more rows can gather. It then sends up to 20 rows in one POST with a 5-second timeout.
 * Three failed POSTs in a row, or an exception in the worker, set a shared disabled flag; after
 * that Enqueue refuses rows and StartRun returns null. DownloadBenchmarkRun holds one update
 * attempt's totals under a lock: Submit adds each file attempt and queues its row, and Complete
 * queues one summary row.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SoltaLor.Services
{
    /// <summary>
    /// Buffers download-benchmark rows in a bounded queue and posts them in short batches.
    /// Rows are dropped when the queue is full, and sending stops after repeated failures.
    /// </summary>
    public sealed class DownloadBenchmarkLogClient
    {
        internal const string DefaultEndpoint =
            "https://telemetry.example/download-benchmark-log.php";
        internal const string ProgramName = "NewLauncher";
        /// <summary>
        /// Batch size cap. For example, 45 queued rows leave in three requests of 20, 20 and 5, and
        /// each request is preceded by its own batch-window pause.
        /// </summary>
        internal const int MaxRowsPerRequest = 20;
        internal const int MaxConsecutiveFailures = 3;
        /// <summary>
        /// The summary is marked low-confidence when it measured under 8 MiB (8,388,608 bytes) or
        /// under 2000 ms in total.
        /// </summary>
        internal const long LowConfidenceBytes = 8L * 1024 * 1024;
        internal const long LowConfidenceElapsedMs = 2000;
        private const int QueueCapacity = 500;
        private const int RequestTimeoutSeconds = 5;
        private readonly Func<HttpClient> _httpClientProvider;
        private readonly string _endpoint;
        private readonly bool _enabled;
        private readonly TimeSpan _batchWindow;
        private readonly Channel<JObject> _queue;
        private static readonly TimeSpan DefaultBatchWindow = TimeSpan.FromSeconds(2);
        /// <summary>
        /// These flags are ints rather than bools so that Interlocked and Volatile can operate on
        /// them.
        /// </summary>
        private int _workerStarted;
        private int _consecutiveFailures;
        private int _disabled;

        /// <summary>
        /// Created once per process as 32 hex digits; used as the SessionId whenever the
        /// constructor receives none.
        /// </summary>
        internal static readonly string ProcessSessionId = Guid.NewGuid().ToString("N");

        internal DownloadBenchmarkLogClient(Func<HttpClient> httpClientProvider, string endpoint,
            bool enabled, TimeSpan? batchWindow = null, string programVersion = null, string sessionId = null)
        {
            _httpClientProvider = httpClientProvider ?? throw new ArgumentNullException(nameof(httpClientProvider));
            _endpoint = string.IsNullOrWhiteSpace(endpoint) ? DefaultEndpoint : endpoint;
            _enabled = enabled;
            _batchWindow = batchWindow ?? DefaultBatchWindow;
            ProgramVersion = string.IsNullOrWhiteSpace(programVersion)
                ? InstallLogClient.CurrentLauncherVersion
                : programVersion.Trim();
            SessionId = string.IsNullOrWhiteSpace(sessionId) ? ProcessSessionId : sessionId;
            // In DropWrite mode, rows written while 500 are waiting are discarded. SingleReader
            // matches the one worker started by Enqueue.
            _queue = Channel.CreateBounded<JObject>(new BoundedChannelOptions(QueueCapacity)
            {
                FullMode = BoundedChannelFullMode.DropWrite,
                SingleReader = true
            });
        }

        /// <summary>
        /// Built on first access through a Lazy, so every caller shares one client and one queue.
        /// </summary>
        public static DownloadBenchmarkLogClient Shared => SharedClient.Value;

        internal string ProgramVersion { get; }
        internal string SessionId { get; }
        internal bool IsDisabled => Volatile.Read(ref _disabled) != 0;

        internal DownloadBenchmarkRun StartRun(string eventPrefix, bool deliver)
        {
            // Returns null if the client was built disabled, if the caller passes deliver false,
            // or if failures have disabled it, so callers must handle null.
            return _enabled && deliver && !IsDisabled ? new DownloadBenchmarkRun(this, eventPrefix) : null;
        }

        internal void Enqueue(JObject row)
        {
            try
            {
                // Rows are refused once the client is disabled.
                if (IsDisabled || !_queue.Writer.TryWrite(row))
                    return;
                // Exchange lets only the first successful caller start the worker. The flag is
                // never reset, so no second worker is started.
                if (Interlocked.Exchange(ref _workerStarted, 1) == 0)
                    _ = Task.Run(RunWorkerAsync);
            }
            catch (Exception ex)
            {
                // Queueing errors are written to the console and never reach the caller.
                Console.WriteLine("[DownloadBenchmark] Row was not queued: " + ex.Message);
            }
        }

        private async Task RunWorkerAsync()
        {
            ChannelReader<JObject> reader = _queue.Reader;
            try
            {
                while (await reader.WaitToReadAsync().ConfigureAwait(false))
                {
                    // The pause lets rows that arrive within the window, 2 seconds by default,
                    // share one request; a zero window sends at once.
                    if (_batchWindow > TimeSpan.Zero)
                        await Task.Delay(_batchWindow).ConfigureAwait(false);

                    var batch = new List<JObject>(MaxRowsPerRequest);
                    // Rows beyond 20 stay queued. WaitToReadAsync then returns true at once on the
                    // next pass.
                    while (batch.Count < MaxRowsPerRequest && reader.TryRead(out JObject row))
                        batch.Add(row);
                    // A batch read after the client became disabled is discarded without being
                    // sent.
                    if (batch.Count != 0 && !IsDisabled)
                        await SendBatchAsync(batch).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Any unexpected worker exception disables the client for the rest of the process.
                Interlocked.Exchange(ref _disabled, 1);
                Console.WriteLine("[DownloadBenchmark] Worker stopped: " + ex.Message);
            }
        }

        private async Task SendBatchAsync(List<JObject> batch)
        {
            try
            {
                // The request body is {"app": program name, "rows": [...]}.
                var payload = new JObject
                {
                    ["app"] = ProgramName,
                    ["rows"] = new JArray(batch)
                };
                using (var content = new StringContent(payload.ToString(Formatting.None), Encoding.UTF8, "application/json"))
                using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(RequestTimeoutSeconds)))
                using (HttpResponseMessage response = await _httpClientProvider()
                    .PostAsync(_endpoint, content, timeoutCts.Token).ConfigureAwait(false))
                {
                    // A non-success status throws, so it counts as a failure like a timeout or a
                    // network error.
                    response.EnsureSuccessStatusCode();
                    // Resetting on success means only failures in a row count. For example, fail,
                    // fail, success, fail leaves the counter at 1.
                    Interlocked.Exchange(ref _consecutiveFailures, 0);
                }
            }
            catch (Exception ex)
            {
                int failures = Interlocked.Increment(ref _consecutiveFailures);
                // On the third failure in a row the client disables itself. Failed batches are
                // dropped, never retried.
                if (failures >= MaxConsecutiveFailures)
                    Interlocked.Exchange(ref _disabled, 1);
                Console.WriteLine($"[DownloadBenchmark] {batch.Count} row(s) dropped ({failures} failure(s) in a row): {ex.Message}");
            }
        }

        private static readonly Lazy<DownloadBenchmarkLogClient> SharedClient =
            new Lazy<DownloadBenchmarkLogClient>(() =>
            {
                // The HttpClient is looked up on every send rather than captured once.
                Func<HttpClient> httpClientProvider = static () => NetworkService.Instance.HttpClient;
                return new DownloadBenchmarkLogClient(httpClientProvider, DefaultEndpoint,
                    !LauncherErrorReportOptions.RunsInsideTestHost());
            });
    }

    /// <summary>
    /// One update attempt's telemetry state. Each file attempt is submitted as a row;
    /// the summary is sent at most once.
    /// </summary>
    public sealed class DownloadBenchmarkRun
    {
        private readonly DownloadBenchmarkLogClient _client;
        private readonly object _lock = new object();
        /// <summary>
        /// Ordinal comparison, so source names differing only in case are counted separately.
        /// </summary>
        private readonly Dictionary<string, long> _bytesBySource = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Starts when the run is created; Complete reports it as wallMs.
        /// </summary>
        private readonly Stopwatch _wallClock = Stopwatch.StartNew();
        private string _gameVersion = string.Empty;
        private long _configId;
        private int _attempts;
        private int _failedAttempts;
        private int _verifiedFiles;
        private long _bytes;
        private long _elapsedMs;
        private bool _anyFallback;
        private bool _anyResume;
        private int _completed;

        internal DownloadBenchmarkRun(DownloadBenchmarkLogClient client, string eventPrefix)
        {
            _client = client;
            EventPrefix = eventPrefix ?? string.Empty;
            RunId = Guid.NewGuid().ToString("N");
        }

        internal string EventPrefix { get; }
        internal string RunId { get; }

        internal void SetGameContext(string gameVersion, long configId)
        {
            lock (_lock) { _gameVersion = gameVersion ?? string.Empty; _configId = configId; }
        }

        /// <summary>
        /// Each call creates a new DownloadBenchmarkFile bound to this run.
        /// </summary>
        internal DownloadBenchmarkFile BeginFile(string fileName, long expectedBytes)
        {
            return new DownloadBenchmarkFile(this, fileName, expectedBytes);
        }

        internal void Complete(string result)
        {
            try
            {
                // The flag is set before the attempt check, so a Complete call made before any
                // Submit uses up the single summary, and later calls send nothing.
                if (Interlocked.Exchange(ref _completed, 1) != 0) return;
                JObject row;
                lock (_lock)
                {
                    // No attempt means no measurement was made.
                    if (_attempts == 0) return;
                    row = CreateRow("Summary");
                    // Picks the source with the most bytes; for example, {"A": 5, "B": 9} gives
                    // "B". Ties go by dictionary enumeration order.
                    string source = _bytesBySource.Count == 0 ? string.Empty :
                        _bytesBySource.OrderByDescending(pair => pair.Value).First().Key;
                    row["source"] = source;
                    row["attempt"] = _attempts;
                    row["fallback"] = _anyFallback;
                    row["resume"] = _anyResume;
                    row["result"] = result;
                    row["bytesRead"] = _bytes;
                    row["elapsedMs"] = _elapsedMs;
                    row["bytesPerSecond"] = DownloadBenchmarkFile.CalculateBytesPerSecond(_bytes, _elapsedMs);
                    // For example, 100 MiB read in 1500 ms is still low-confidence, because the
                    // elapsed time is under 2000 ms.
                    row["lowConfidence"] = _bytes < DownloadBenchmarkLogClient.LowConfidenceBytes ||
                        _elapsedMs < DownloadBenchmarkLogClient.LowConfidenceElapsedMs;
                    JObject info = CreateGameInfo();
                    info["files"] = _verifiedFiles;
                    info["failedAttempts"] = _failedAttempts;
                    // wallMs is real time since the run was created, while elapsedMs is the sum of
                    // the elapsed values passed to Submit.
                    info["wallMs"] = _wallClock.ElapsedMilliseconds;
                    info["bytesBySource"] = JObject.FromObject(_bytesBySource);
                    // The info object is stored as a compact JSON string rather than as a nested
                    // object.
                    row["info"] = info.ToString(Formatting.None);
                }
                _client.Enqueue(row);
            }
            catch (Exception ex)
            {
                // Complete never throws; any failure is only written to the console.
                Console.WriteLine("[DownloadBenchmark] Summary was not recorded: " + ex.Message);
            }
        }

        /// <summary>
        /// Fields shared by every row. eventType joins prefix and suffix, so prefix "Update" with
        /// "Summary" gives "UpdateSummary". The current user name is included.
        /// </summary>
        internal JObject CreateRow(string eventSuffix)
        {
            return new JObject
            {
                ["program"] = DownloadBenchmarkLogClient.ProgramName,
                ["programVersion"] = _client.ProgramVersion,
                ["sessionId"] = _client.SessionId,
                ["benchmarkRunId"] = RunId,
                ["eventType"] = EventPrefix + eventSuffix,
                ["windowsUser"] = Environment.UserName
            };
        }

        internal JObject CreateGameInfo()
        {
            var info = new JObject();
            // Complete calls this while already holding _lock; C# lock is re-entrant on the same
            // thread, so it does not deadlock.
            lock (_lock)
            {
                // The game version is omitted when blank, and the config id is omitted when it is
                // zero or negative.
                if (!string.IsNullOrWhiteSpace(_gameVersion)) info["game"] = _gameVersion;
                if (_configId > 0) info["config"] = _configId;
            }
            return info;
        }

        internal void Submit(JObject row, string source, long bytes, long elapsedMs,
            bool failed, bool verified, bool fallback, bool resume)
        {
            lock (_lock)
            {
                _attempts++;
                _bytes += bytes;
                _elapsedMs += elapsedMs;
                _anyFallback |= fallback;
                _anyResume |= resume;
                if (failed) _failedAttempts++;
                if (verified) _verifiedFiles++;
                // Bytes are credited to a source only when the source is non-empty and bytes is
                // positive. For example, two submits of 100 bytes from "A" leave "A" at 200.
                if (!string.IsNullOrEmpty(source) && bytes > 0)
                {
                    _bytesBySource.TryGetValue(source, out long current);
                    _bytesBySource[source] = current + bytes;
                }
            }
            // Queued after the lock is released, so channel work never runs while the totals are
            // locked.
            _client.Enqueue(row);
        }
    }
}
