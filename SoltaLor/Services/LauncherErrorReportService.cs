/*
 * Keeps launcher error and update-operation logs in one zip archive per local day, and uploads
 * archives whose content changed. Writers go through AppendAsync, which rewrites the day's
 * archive, queues its SHA-256 and wakes the worker. The worker sleeps until the earliest due time
 * or a wake. It then uploads due archives, recording the hash on success or a backoff on failure.
 * A SemaphoreSlim serializes archive writes, state loading and uploads, while lock(_state) guards
 * the upload state, which is saved as JSON beside the archives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SoltaLor.Services;

/// <summary>
/// Settings for LauncherErrorReportService; CreateDefault fills them from the running launcher.
/// </summary>
internal sealed class LauncherErrorReportOptions
{
    internal required string BaseDirectory { get; init; }
    internal required string LocalApplicationDataDirectory { get; init; }
    internal required string LauncherVersion { get; init; }
    internal long? LauncherBuild { get; init; }
    internal required string UploadUrl { get; init; }
    internal required string ApiKey { get; init; }
    internal required string ZipPassword { get; init; }
    internal string VersionLabel => LauncherBuild is { } build
        ? $"{LauncherVersion}, Build: {build}"
        : LauncherVersion;
    /// <summary>
    /// Delay after the latest write before an archive becomes due.
    /// </summary>
    internal TimeSpan BurstDebounce { get; init; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// After any successful upload, scheduled uploads wait this long; flushes that ignore the
    /// schedule do not wait.
    /// </summary>
    internal TimeSpan SuccessfulUploadCooldown { get; init; } = TimeSpan.FromMinutes(15);
    internal TimeSpan Retention { get; init; } = TimeSpan.FromDays(14);
    internal int MaximumArchives { get; init; } = 10;
    /// <summary>
    /// When false, StartAsync never starts the upload loop, and only explicit flushes upload.
    /// </summary>
    internal bool EnableBackgroundWorker { get; init; } = true;

    /// <summary>
    /// Uses the entry assembly version, or "unknown" without one, plus the current build number.
    /// The background worker is off inside test hosts.
    /// </summary>
    internal static LauncherErrorReportOptions CreateDefault()
    {
        return new()
        {
            BaseDirectory = LauncherLogStorage.BaseDirectory,
            LocalApplicationDataDirectory = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            LauncherVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown",
            LauncherBuild = SetupSelfUpdateService.ReadCurrentBuild(),
            UploadUrl = "https://reports.example/upload-launcher-log.php",
            ApiKey = "YOUR_API_KEY",
            ZipPassword = "YOUR_ZIP_PASSWORD",
            // Unit tests instantiate the application class and therefore execute
            // LauncherRuntime.Initialize. Never let that detached real-time worker
            // begin a new upload after a test has completed.
            EnableBackgroundWorker = !RunsInsideTestHost()
        };
    }

    private static readonly string[] TestHostAssemblyMarkers =
    [
        "testhost",
        "vstest",
        "xunit",
        "nunit",
        "mstest",
        "ReSharper",
        "JetBrains",
        "dotnet-test"
    ];

    internal static bool RunsInsideTestHost()
    {
        string? assemblyName = Assembly.GetEntryAssembly()?.GetName().Name;
        if (string.IsNullOrEmpty(assemblyName))
        {
            // Fail closed. A test host can temporarily resolve no entry assembly,
            // and the background worker must never upload on unknown hosts.
            return true;
        }

        foreach (string marker in TestHostAssemblyMarkers)
        {
            if (assemblyName.Contains(marker, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}

/// <summary>
/// Real-time clock behind the injected interface, with one shared instance.
/// </summary>
internal sealed class SystemLauncherErrorReportClock : ILauncherErrorReportClock
{
    internal static readonly SystemLauncherErrorReportClock Instance = new();
    private SystemLauncherErrorReportClock() { }

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    public DateTimeOffset LocalNow => DateTimeOffset.Now;
    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        return Task.Delay(delay, cancellationToken);
    }
}

/// <summary>
/// Jitter source backed by Random.Shared.
/// </summary>
internal sealed class SystemLauncherErrorReportRandom : ILauncherErrorReportRandom
{
    internal static readonly SystemLauncherErrorReportRandom Instance = new();
    private SystemLauncherErrorReportRandom() { }

    public double NextDouble() => Random.Shared.NextDouble();
}

/// <summary>
/// Collects the launcher's errors into one password-protected archive per local day and uploads
/// the archives that changed since their last upload, debounced, with backoff after failures.
/// </summary>
internal sealed class LauncherErrorReportService
{
    private const string StateFileName = "launcher_error_upload_state.json";
    private const string ErrorsEntryName = "errors.log";
    private const string OperationsEntryName = "update_operations.log";
    private static readonly TimeSpan MaximumBackoff = TimeSpan.FromHours(1);

    private readonly LauncherErrorReportOptions _options;
    private readonly ILauncherErrorReportClock _clock;
    private readonly ILauncherErrorReportRandom _random;
    private readonly ILauncherLogUploadClient _uploadClient;
    /// <summary>
    /// Serializes every archive write, state load and upload. It stays held during the network
    /// upload, so a new log entry waits until a running upload finishes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Latest diagnostic metadata JSON for each archive name. It is kept in memory only and sent
    /// with that archive's next upload.
    /// </summary>
    private readonly Dictionary<string, string> _metadataByFile = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _instanceId;
    /// <summary>
    /// Also serves as the monitor for lock(_state). EnsureStateLoaded copies loaded values into
    /// this object instead of replacing it, so every lock uses the same monitor.
    /// </summary>
    private LauncherErrorUploadState _state = new();
    private bool _stateLoaded;
    private string? _directory;
    /// <summary>
    /// Set from 0 to 1 atomically, so at most one worker runs per instance.
    /// </summary>
    private int _workerStarted;
    /// <summary>
    /// Replaced on every Wake; completing the old source ends the worker's current wait early.
    /// </summary>
    private TaskCompletionSource _wake = new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal LauncherErrorReportService(
        LauncherErrorReportOptions options,
        ILauncherErrorReportClock clock,
        ILauncherErrorReportRandom random,
        ILauncherLogUploadClient uploadClient)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _random = random ?? throw new ArgumentNullException(nameof(random));
        _uploadClient = uploadClient ?? throw new ArgumentNullException(nameof(uploadClient));
        // One id per installation folder: the first 32 characters of its instance key.
        _instanceId = LauncherErrorReportPaths.GetInstanceKey(options.BaseDirectory)[..32];
    }

    /// <summary>
    /// Production setup: the system clock and random source, and an upload client built from the
    /// options' URL and key.
    /// </summary>
    internal static LauncherErrorReportService CreateDefault()
    {
        var options = LauncherErrorReportOptions.CreateDefault();
        return new LauncherErrorReportService(
            options,
            SystemLauncherErrorReportClock.Instance,
            SystemLauncherErrorReportRandom.Instance,
            new LauncherLogUploadClient(options.UploadUrl, options.ApiKey));
    }

    /// <summary>
    /// Resolved on first use and cached.
    /// </summary>
    internal string ReportDirectory => _directory ??= LauncherLogStorage.ResolveLogDirectory(
        _options.BaseDirectory,
        _options.LocalApplicationDataDirectory);

    /// <summary>
    /// Named by the local date, so all writes of one local day share one archive.
    /// </summary>
    internal string GetArchivePath(DateTimeOffset localNow) =>
        Path.Combine(ReportDirectory, $"error_launcher_{localNow:yyyy-MM-dd}.zip");

    /// <summary>
    /// Deletes stale temporary files older than an hour and applies retention. It then loads the
    /// state and queues every archive whose hash differs from its last upload. Failures are only
    /// logged, and the worker is started anyway.
    /// </summary>
    internal async Task StartAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            LauncherErrorArchive.CleanupStaleTemporaryFiles(ReportDirectory, _clock.UtcNow - TimeSpan.FromHours(1));
            LauncherErrorLogRetention.Cleanup(
                ReportDirectory,
                _clock.LocalNow.Date,
                _clock.UtcNow,
                _options.Retention,
                _options.MaximumArchives);
            EnsureStateLoaded();
            QueueChangedArchives();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[LAUNCHER_ERROR_REPORT] Start failed: {ex.Message}");
        }
        finally
        {
            _gate.Release();
        }

        // The gate is already released here, so the worker's first UploadAsync does not wait on
        // this call.
        if (_options.EnableBackgroundWorker && Interlocked.Exchange(ref _workerStarted, 1) == 0)
        {
            _ = Task.Run(RunWorkerAsync);
        }
    }

    /// <summary>
    /// Archives moved in by the log migration are queued when their content was never uploaded.
    /// </summary>
    internal async Task RefreshAfterMigrationAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            EnsureStateLoaded();
            QueueChangedArchives();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[LAUNCHER_ERROR_REPORT] Refresh after migration failed: {ex.Message}");
        }
        finally
        {
            _gate.Release();
        }

        // Lets the worker recompute its sleep at once, now that new archives may be queued.
        Wake();
    }

    internal Task LogErrorAsync(Exception exception, string exceptionType) =>
        LogErrorAsync(exception, exceptionType, string.Empty, null);

    internal async Task LogErrorAsync(
        Exception exception,
        string exceptionType,
        string diagnosticEntryPrefix,
        string? diagnosticText)
    {
        var now = _clock.LocalNow;
        // The exception may be null; this line and the log entry then say so.
        Console.WriteLine($"[LAUNCHER_ERROR_REPORT] {exceptionType}: {exception?.GetType().Name}: {exception?.Message}");
        // Each entry ends with a line of 60 dashes, which keeps appended entries apart inside
        // errors.log.
        var text = new StringBuilder()
            .AppendLine($"[{now:yyyy-MM-dd HH:mm:ss zzz}] {exceptionType}")
            .AppendLine($"Launcher: {_options.VersionLabel}")
            .AppendLine($"OS: {System.Runtime.InteropServices.RuntimeInformation.OSDescription}")
            .AppendLine(exception is null
                ? "(no exception)"
                : $"{exception.GetType().FullName} {DescribeHResult(exception.HResult)}")
            .AppendLine(exception?.ToString() ?? string.Empty)
            .AppendLine(new string('-', 60))
            .ToString();
        await AppendAsync(now, ErrorsEntryName, text, diagnosticEntryPrefix, diagnosticText, null).ConfigureAwait(false);
    }

    /// <summary>
    /// Logs the error, then tries to upload today's archive within maximumWait; any failure only
    /// goes to the console.
    /// </summary>
    internal async Task LogErrorAndTryFatalFlushAsync(Exception exception, string exceptionType, TimeSpan maximumWait)
    {
        try
        {
            await LogErrorAsync(exception, exceptionType).ConfigureAwait(false);
            await FlushTodayAndCheckSentAsync(maximumWait).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[LAUNCHER_ERROR_REPORT] Fatal flush failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Stores the operation's diagnostic entry in today's archive; true when it was stored.
    /// Delivery is checked apart (FlushTodayAndCheckSentAsync).
    /// </summary>
    internal async Task<bool> LogUpdateOperationAsync(
        UpdateOperationDiagnostics diagnostics,
        Exception? exception = null,
        string? diagnosticEntryPrefix = null,
        string? diagnosticText = null)
    {
        try
        {
            var now = _clock.LocalNow;
            var text = $"[{now:yyyy-MM-dd HH:mm:ss zzz}]{Environment.NewLine}{diagnostics.ToLogText(exception)}{Environment.NewLine}{new string('-', 60)}{Environment.NewLine}";
            // Update operations go to their own entry and also store metadata JSON for this
            // archive's next upload.
            return await AppendAsync(
                now,
                OperationsEntryName,
                text,
                diagnosticEntryPrefix ?? string.Empty,
                diagnosticText,
                diagnostics.ToMetadataJson()).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[LAUNCHER_ERROR_REPORT] Could not store the update operation report: {ex.Message}");
            return false;
        }
    }

    internal async Task TryFlushPendingAsync(TimeSpan maximumWait)
    {
        using var timeout = new CancellationTokenSource(maximumWait);
        try
        {
            // Uploads every pending archive regardless of due time and cooldown. The timeout
            // cancels waiting for the gate or the upload, and the catch swallows that
            // cancellation.
            await UploadAsync(_ => true, ignoreSchedule: true, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[LAUNCHER_ERROR_REPORT] Flush failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Uploads today's archive now; true when its current content is confirmed as received.
    /// </summary>
    internal async Task<bool> FlushTodayAndCheckSentAsync(TimeSpan maximumWait)
    {
        var archivePath = GetArchivePath(_clock.LocalNow);
        var fileName = Path.GetFileName(archivePath);
        using var timeout = new CancellationTokenSource(maximumWait);
        try
        {
            // Only today's archive is sent. The hash check below decides the result, so an archive
            // already received with the same content also returns true.
            await UploadAsync(name => string.Equals(name, fileName, StringComparison.OrdinalIgnoreCase), ignoreSchedule: true, timeout.Token)
                .ConfigureAwait(false);
            if (!File.Exists(archivePath))
            {
                return false;
            }

            // Hashing again after the upload catches content that changed after sending; only a
            // match with the recorded uploaded hash counts.
            var sha256 = LauncherErrorArchive.CalculateSha256(archivePath);
            lock (_state)
            {
                return _state.UploadedSha256ByFile.TryGetValue(fileName, out var uploaded) &&
                       string.Equals(uploaded, sha256, StringComparison.OrdinalIgnoreCase);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[LAUNCHER_ERROR_REPORT] Flush of today's report failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The HResult as it follows the exception type in one-line details.
    /// </summary>
    internal static string DescribeHResult(int hResult) => $"hresult=0x{hResult:X8}";

    private async Task<bool> AppendAsync(
        DateTimeOffset localNow,
        string entryName,
        string text,
        string diagnosticEntryPrefix,
        string? diagnosticText,
        string? metadataJson)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            EnsureStateLoaded();
            var archivePath = GetArchivePath(localNow);
            // The entry becomes its old text, read from the current archive, plus the new text, so
            // every write rewrites the whole entry.
            var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [entryName] = LauncherErrorArchive.ReadEntry(archivePath, entryName, _options.ZipPassword) + text
            };
            if (!string.IsNullOrEmpty(diagnosticEntryPrefix) && diagnosticText != null)
            {
                // Characters other than letters, digits, '_' and '-' become '_'. For example,
                // prefix "net err" at 14:03:05.123 gives net_err_140305_123.txt. A null diagnostic
                // text adds no file.
                var safePrefix = string.Concat(diagnosticEntryPrefix.Select(c => char.IsLetterOrDigit(c) || c is '_' or '-' ? c : '_'));
                entries[$"{safePrefix}_{localNow:HHmmss_fff}.txt"] = diagnosticText;
            }

            LauncherErrorArchive.WriteAtomically(archivePath, entries, _options.ZipPassword);
            var fileName = Path.GetFileName(archivePath);
            if (metadataJson != null)
            {
                _metadataByFile[fileName] = metadataJson;
            }

            // The hash of the rewritten archive is queued, so an earlier upload of older content
            // no longer counts as sent.
            Queue(fileName, localNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                LauncherErrorArchive.CalculateSha256(archivePath));
            SaveState();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[LAUNCHER_ERROR_REPORT] Could not write the error report: {ex.Message}");
            return false;
        }
        finally
        {
            _gate.Release();
        }

        // Reached only on success; a failed write has already returned false from the catch.
        Wake();
        return true;
    }

    /// <summary>
    /// A new or changed archive is due after the burst debounce; one already waiting keeps its
    /// later retry time and failure count.
    /// </summary>
    private void Queue(string fileName, string logDate, string sha256)
    {
        var now = _clock.UtcNow;
        lock (_state)
        {
            var pending = _state.PendingReports.FirstOrDefault(report =>
                string.Equals(report.FileName, fileName, StringComparison.OrdinalIgnoreCase));
            if (pending == null)
            {
                pending = new LauncherPendingErrorReport { FileName = fileName, FirstQueuedUtc = now };
                _state.PendingReports.Add(pending);
            }

            pending.LogDate = logDate;
            pending.Sha256 = sha256;
            var debounced = now + _options.BurstDebounce;
            // Only ever moves the due time later. Each write pushes it to now plus the debounce,
            // unless a failure backoff already lies further out. Example: with a backoff due in 4
            // minutes and a 60-second debounce, 4 minutes stays. The failure count is not reset.
            if (pending.NextAttemptUtc < debounced)
            {
                pending.NextAttemptUtc = debounced;
            }
        }
    }

    private void QueueChangedArchives()
    {
        if (!Directory.Exists(ReportDirectory))
        {
            return;
        }

        // Files whose name gives no report date are skipped.
        foreach (var file in Directory.GetFiles(ReportDirectory, "error_launcher_*.zip"))
        {
            var fileName = Path.GetFileName(file);
            if (!LauncherErrorLogRetention.TryGetReportDate(fileName, out var reportDate))
            {
                continue;
            }

            var sha256 = LauncherErrorArchive.CalculateSha256(file);
            bool uploaded;
            lock (_state)
            {
                uploaded = _state.UploadedSha256ByFile.TryGetValue(fileName, out var known) &&
                           string.Equals(known, sha256, StringComparison.OrdinalIgnoreCase);
            }

            if (!uploaded)
            {
                Queue(fileName, reportDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), sha256);
            }
        }

        lock (_state)
        {
            // Pending entries whose archive no longer exists are dropped.
            _state.PendingReports.RemoveAll(report => !File.Exists(Path.Combine(ReportDirectory, report.FileName)));
        }

        SaveState();
    }

    /// <summary>
    /// Uploads the pending archives the filter selects: those due (and outside the cooldown after
    /// a success), or all of them when the schedule is ignored. An archive whose content was
    /// already received is dropped from the queue without a second upload.
    /// </summary>
    private async Task UploadAsync(Func<string, bool> filter, bool ignoreSchedule, CancellationToken cancellationToken)
    {
        // The wait on the gate honours cancellation. A cancelled wait throws before the try, so
        // the gate is released only when it was taken.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            EnsureStateLoaded();
            var now = _clock.UtcNow;
            List<LauncherPendingErrorReport> due;
            lock (_state)
            {
                // The cooldown blocks every scheduled upload after any success, not only uploads
                // of the same archive.
                bool inCooldown = _state.LastSuccessfulUploadUtc is { } last &&
                                  now - last < _options.SuccessfulUploadCooldown;
                // Clones of the selected reports are iterated, so the live queue can change while
                // uploads are awaited.
                due = _state.PendingReports
                    .Where(report => filter(report.FileName))
                    .Where(report => ignoreSchedule || (!inCooldown && report.NextAttemptUtc <= now))
                    .Select(report => report.Clone())
                    .ToList();
            }

            foreach (var report in due)
            {
                // Cancellation leaves here or inside the client, and the finally still saves the
                // state gathered so far.
                cancellationToken.ThrowIfCancellationRequested();
                var path = Path.Combine(ReportDirectory, report.FileName);
                if (!File.Exists(path))
                {
                    RemovePending(report.FileName);
                    continue;
                }

                // The hash is taken right before sending, and this is the value recorded on
                // success.
                var sha256 = LauncherErrorArchive.CalculateSha256(path);
                lock (_state)
                {
                    if (_state.UploadedSha256ByFile.TryGetValue(report.FileName, out var uploaded) &&
                        string.Equals(uploaded, sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        _state.PendingReports.RemoveAll(pending =>
                            string.Equals(pending.FileName, report.FileName, StringComparison.OrdinalIgnoreCase));
                        continue;
                    }
                }

                // An archive without stored metadata is sent with null metadata.
                _metadataByFile.TryGetValue(report.FileName, out var metadata);
                LauncherLogUploadResult result;
                try
                {
                    result = await _uploadClient.UploadAsync(new LauncherLogUploadRequest
                    {
                        FilePath = path,
                        MultipartFileName = report.FileName,
                        LauncherInstanceId = _instanceId,
                        LauncherVersion = _options.VersionLabel,
                        LogDate = report.LogDate,
                        Sha256 = sha256,
                        DiagnosticMetadataJson = metadata
                    }, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A client exception counts as a failed attempt and gets a backoff, while
                    // cancellation propagates to the caller.
                    Console.WriteLine($"[LAUNCHER_ERROR_REPORT] Upload of {report.FileName} failed: {ex.Message}");
                    result = LauncherLogUploadResult.Failure();
                }

                RecordResult(report.FileName, sha256, result);
            }
        }
        finally
        {
            SaveState();
            _gate.Release();
        }
    }

    private void RecordResult(string fileName, string sha256, LauncherLogUploadResult result)
    {
        var now = _clock.UtcNow;
        lock (_state)
        {
            var pending = _state.PendingReports.FirstOrDefault(report =>
                string.Equals(report.FileName, fileName, StringComparison.OrdinalIgnoreCase));
            if (result.Succeeded)
            {
                Console.WriteLine($"[LAUNCHER_ERROR_REPORT] Uploaded {fileName}.");
                // Success records the sent hash for this file and starts the global cooldown.
                _state.UploadedSha256ByFile[fileName] = sha256;
                _state.LastSuccessfulSha256 = sha256;
                _state.LastSuccessfulUploadUtc = now;
                // A write during the upload changed the archive; it stays queued for its new
                // content.
                if (pending != null && string.Equals(pending.Sha256, sha256, StringComparison.OrdinalIgnoreCase))
                {
                    _state.PendingReports.Remove(pending);
                }

                return;
            }

            // A report removed from the queue during the upload gets no failure bookkeeping.
            if (pending == null)
            {
                return;
            }

            pending.FailureCount++;
            // The backoff starts at one minute and doubles per failure: failures 1, 2 and 3 give
            // 1, 2 and 4 minutes, and the 7th gives 64 minutes, capped to one hour. The exponent
            // stops at 10.
            var backoff = TimeSpan.FromMinutes(Math.Pow(2, Math.Min(pending.FailureCount - 1, 10)));
            if (backoff > MaximumBackoff)
            {
                backoff = MaximumBackoff;
            }

            // A server Retry-After is used unchanged. Otherwise jitter scales the backoff by 0.8
            // to 1.2, so 4 minutes becomes 3.2 to 4.8 minutes.
            var delay = result.RetryAfter ?? backoff * (0.8 + 0.4 * _random.NextDouble());
            pending.NextAttemptUtc = now + delay;
            Console.WriteLine($"[LAUNCHER_ERROR_REPORT] Upload of {fileName} failed ({result.Code ?? "no code"}); next attempt in {delay}.");
        }
    }

    private void RemovePending(string fileName)
    {
        lock (_state)
        {
            _state.PendingReports.RemoveAll(report =>
                string.Equals(report.FileName, fileName, StringComparison.OrdinalIgnoreCase));
        }
    }

    private async Task RunWorkerAsync()
    {
        while (true)
        {
            try
            {
                // The wake task is read before the delay is computed. A Wake between these steps
                // completes this task, and the wait below returns at once.
                var wake = Volatile.Read(ref _wake).Task;
                var delay = GetDelayUntilDue();
                if (delay > TimeSpan.Zero)
                {
                    using var wait = new CancellationTokenSource();
                    // Whichever finishes first, the loop recomputes the delay; cancelling ends the
                    // clock delay that is still running after a wake.
                    await Task.WhenAny(wake, _clock.DelayAsync(delay, wait.Token)).ConfigureAwait(false);
                    wait.Cancel();
                    continue;
                }

                // Scheduled pass: only reports that are due and outside the cooldown are sent.
                await UploadAsync(_ => true, ignoreSchedule: false, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LAUNCHER_ERROR_REPORT] Upload worker error: {ex.Message}");
                // After an unexpected error, the loop pauses for a minute instead of spinning.
                await _clock.DelayAsync(TimeSpan.FromMinutes(1), CancellationToken.None).ConfigureAwait(false);
            }
        }
    }

    private TimeSpan GetDelayUntilDue()
    {
        var now = _clock.UtcNow;
        lock (_state)
        {
            if (_state.PendingReports.Count == 0)
            {
                // With nothing pending, the worker rechecks hourly; a Wake cuts that short.
                return TimeSpan.FromHours(1);
            }

            var due = _state.PendingReports.Min(report => report.NextAttemptUtc);
            // Example: last success at 10:00 with a 15-minute cooldown and the earliest report due
            // at 10:05 moves due to 10:15, so at 10:07 the delay is 8 minutes. A negative result
            // means a report is already due.
            if (_state.LastSuccessfulUploadUtc is { } last && last + _options.SuccessfulUploadCooldown > due)
            {
                due = last + _options.SuccessfulUploadCooldown;
            }

            return due - now;
        }
    }

    private void Wake()
    {
        Interlocked.Exchange(ref _wake, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously))
            .TrySetResult();
    }

    private string StatePath => Path.Combine(ReportDirectory, StateFileName);

    private void EnsureStateLoaded()
    {
        if (_stateLoaded)
        {
            return;
        }

        // Marked as loaded before reading, so an unreadable file is tried only once and the
        // service goes on with empty state.
        _stateLoaded = true;
        try
        {
            if (!File.Exists(StatePath))
            {
                return;
            }

            var loaded = JsonSerializer.Deserialize<LauncherErrorUploadState>(File.ReadAllText(StatePath));
            if (loaded == null)
            {
                return;
            }

            lock (_state)
            {
                _state.PendingReports = loaded.PendingReports ?? new();
                // Rebuilt with a case-insensitive comparer, so file-name lookups ignore case
                // whatever comparer the deserialized dictionary had.
                _state.UploadedSha256ByFile = new Dictionary<string, string>(
                    loaded.UploadedSha256ByFile ?? new Dictionary<string, string>(),
                    StringComparer.OrdinalIgnoreCase);
                _state.LastSuccessfulSha256 = loaded.LastSuccessfulSha256;
                _state.LastSuccessfulUploadUtc = loaded.LastSuccessfulUploadUtc;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[LAUNCHER_ERROR_REPORT] Upload state unreadable, starting fresh: {ex.Message}");
        }
    }

    private void SaveState()
    {
        try
        {
            string json;
            lock (_state)
            {
                // Only archives still on disk are remembered as uploaded.
                foreach (var name in _state.UploadedSha256ByFile.Keys.ToList())
                {
                    if (!File.Exists(Path.Combine(ReportDirectory, name)))
                    {
                        _state.UploadedSha256ByFile.Remove(name);
                    }
                }

                json = JsonSerializer.Serialize(_state);
            }

            Directory.CreateDirectory(ReportDirectory);
            // Written to a temporary file and then moved over the old one, so a failed write
            // leaves the previous state file in place.
            var temporaryPath = StatePath + ".tmp";
            File.WriteAllText(temporaryPath, json);
            File.Move(temporaryPath, StatePath, overwrite: true);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[LAUNCHER_ERROR_REPORT] Could not save the upload state: {ex.Message}");
        }
    }
}
