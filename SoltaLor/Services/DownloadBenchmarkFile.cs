/*
 * Records one benchmark row for each download attempt of a single file. A caller opens an attempt
 * with BeginAttempt and then feeds it the response, byte counts and an outcome or failure. The
 * open attempt becomes a JSON row submitted to the owning run when the next attempt begins, when
 * CompleteVerified is called, or on Dispose. Only one attempt is open at a time, held in _open.
 * Every instance entry point runs through Guard, which serializes work under one lock and logs and
 * drops any exception, so a measurement error does not reach the download code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace SoltaLor.Services
{
    public sealed class DownloadBenchmarkFile : IDisposable
    {
        //This includes the first request and every replacement or resume request for the same file.
        private sealed class Attempt
        {
            /// <summary>
            /// 1-based sequence within this file, taken from _attemptNumber, which BeginAttempt
            /// increments.
            /// </summary>
            public int Number;
            public bool Fallback;
            public long ResumeFrom;
            /// <summary>
            /// Set only when a resume was requested and the server answered 206. It decides whether
            /// pre-existing file bytes are subtracted and which completionReason is written.
            /// </summary>
            public bool Appending;
            /// <summary>
            /// Null when unknown. It starts from the caller's hint and is replaced by the response
            /// Content-Length, which for a 206 is the length of the remaining range only.
            /// </summary>
            public long? ExpectedBytes;
            public long StartTimestamp;
            /// <summary>
            /// Stopwatch ticks of the last recorded byte or failure. If it is still null at flush,
            /// the flush time is used as the end.
            /// </summary>
            public long? EndTimestamp;
            public long? FirstByteMs;
            public int? HttpStatus;
            public long BytesRead;
            /// <summary>
            /// Null means no outcome yet, and such an attempt is flushed as "Abandoned".
            /// </summary>
            public string Result;
            public string Error;
            /// <summary>
            /// Set only by CompleteVerified.
            /// </summary>
            public bool Selected;
            public string Source = string.Empty;
            public string Host = string.Empty;
            public readonly Dictionary<string, string> CacheHeaders = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        private const int MaxErrorLength = 1000;
        private const int MaxHeaderValueLength = 80;
        /// <summary>
        /// Looked up with TryGetValues. Multiple values are joined with commas and cut to
        /// MaxHeaderValueLength.
        /// </summary>
        private static readonly string[] CacheHeaderNames = { "x-cache", "x-amz-cf-pop", "cf-cache-status", "cf-ray", "cdn-cache", "cdn-requestcountrycode" };
        private readonly DownloadBenchmarkRun _run;
        private readonly string _fileName;
        private readonly long _fileSize;
        private readonly object _lock = new object();
        private int _attemptNumber;
        /// <summary>
        /// The attempt that the Record and Mark methods update. It is null between attempts, and
        /// then they do nothing.
        /// </summary>
        private Attempt _open;

        internal DownloadBenchmarkFile(DownloadBenchmarkRun run, string fileName, long fileSize)
        {
            _run = run;
            _fileName = fileName ?? string.Empty;
            _fileSize = fileSize;
        }

        //Always returns false.
        internal static bool ObserveFailure(DownloadBenchmarkFile file, Exception exception, string partialPath = null)
        {
            if (file != null)
            {
                // The partial file size is recorded before the failure so the row shows how far
                // the attempt got. MarkFailure then keeps that end timestamp instead of taking a
                // new one.
                if (!string.IsNullOrWhiteSpace(partialPath)) file.RecordBytesFromFile(partialPath);
                file.MarkFailure(exception);
            }
            return false;
        }

        internal void BeginAttempt(string source, string host, bool fallback, long resumeFrom, long expectedBytes)
        {
            Guard(() =>
            {
                // Flushing first means an attempt that never reached CompleteVerified or Dispose
                // is still reported, as "Abandoned" unless a result was marked.
                FlushOpenAttempt();
                _attemptNumber++;
                // A negative resume offset becomes 0 (no resume), and a non-positive expected size
                // becomes null.
                _open = new Attempt
                {
                    Number = _attemptNumber,
                    Source = source ?? string.Empty,
                    Host = host ?? string.Empty,
                    Fallback = fallback,
                    ResumeFrom = Math.Max(0, resumeFrom),
                    ExpectedBytes = expectedBytes > 0 ? (long?)expectedBytes : null,
                    StartTimestamp = Stopwatch.GetTimestamp()
                };
            });
        }

        internal void RecordResponse(HttpResponseMessage response)
        {
            Guard(() =>
            {
                Attempt current = _open;
                if (current == null || response == null) return;
                current.HttpStatus = (int)response.StatusCode;
                // Time to first byte is taken when the response arrives, relative to the
                // BeginAttempt timestamp.
                current.FirstByteMs = ElapsedMs(current.StartTimestamp, Stopwatch.GetTimestamp());
                // A resume counts only if the server answered 206 Partial Content. Any other
                // status means the body starts again from byte 0.
                current.Appending = current.ResumeFrom > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                long? length = response.Content?.Headers.ContentLength;
                if (length.HasValue && length.Value >= 0) current.ExpectedBytes = length.Value;
                foreach (string headerName in CacheHeaderNames)
                {
                    IEnumerable<string> values;
                    if (response.Headers.TryGetValues(headerName, out values))
                        current.CacheHeaders[headerName] = Truncate(string.Join(",", values), MaxHeaderValueLength);
                }
                IEnumerable<string> serverValues;
                // The server header is kept only when it starts with one specific CDN prefix,
                // compared case-insensitively.
                if (response.Headers.TryGetValues("server", out serverValues))
                {
                    string server = string.Join(",", serverValues);
                    if (server.StartsWith("BunnyCDN", StringComparison.OrdinalIgnoreCase)) current.CacheHeaders["server"] = Truncate(server, MaxHeaderValueLength);
                }
            });
        }

        internal void RecordBytes(long bytesRead)
        {
            Guard(() =>
            {
                Attempt current = _open;
                if (current == null) return;
                // The value replaces rather than adds, so callers pass the attempt's running
                // total. Negative values clamp to 0.
                current.BytesRead = Math.Max(0, bytesRead);
                current.EndTimestamp = Stopwatch.GetTimestamp();
            });
        }

        internal void RecordBytesFromFile(string path)
        {
            Guard(() =>
            {
                Attempt current = _open;
                // A recorded response is required: without HttpStatus it is unknown whether the
                // file on disk was appended to, so nothing is recorded.
                if (current == null || string.IsNullOrWhiteSpace(path) || current.HttpStatus == null) return;
                var file = new FileInfo(path);
                if (!file.Exists) return;
                // When appending, bytes that were on disk before the resume are not this
                // attempt's. For example, resuming from 1,000,000 with a 3,000,000-byte file gives
                // 2,000,000. After a restart from zero, the whole file counts.
                long residual = current.Appending ? current.ResumeFrom : 0;
                current.BytesRead = Math.Max(0, file.Length - residual);
                current.EndTimestamp = Stopwatch.GetTimestamp();
            });
        }

        internal void MarkOutcome(string result)
        {
            // Overwrites any earlier result, unlike MarkFailure.
            Guard(() => { if (_open != null) _open.Result = result; });
        }

        internal void MarkFailure(Exception exception)
        {
            Guard(() =>
            {
                Attempt current = _open;
                // The first recorded result wins, so a later failure does not replace an outcome
                // or an earlier failure.
                if (current == null || exception == null || current.Result != null) return;
                current.Result = ClassifyFailure(exception);
                current.Error = Truncate(exception.GetType().Name + ": " + exception.Message, MaxErrorLength);
                // The status carried by the exception is used only when no response was recorded.
                if (current.HttpStatus == null && exception is HttpRequestException httpException && httpException.StatusCode.HasValue)
                    current.HttpStatus = (int)httpException.StatusCode.Value;
                // An end time already set by RecordBytes is kept, so elapsed time stops at the
                // last byte rather than at the failure.
                current.EndTimestamp = current.EndTimestamp ?? Stopwatch.GetTimestamp();
            });
        }

        internal void CompleteVerified()
        {
            Guard(() =>
            {
                Attempt current = _open;
                if (current == null) return;
                current.Result = "OK";
                current.Selected = true;
                // The verified row is submitted at once, and a later Dispose finds nothing open.
                FlushOpenAttempt();
            });
        }

        public void Dispose()
        {
            Guard(FlushOpenAttempt);
        }

        internal static decimal? CalculateBytesPerSecond(long bytes, long elapsedMs)
        {
            // Non-positive bytes or time give null, so no bytesPerSecond field is written. For
            // example, 10,485,760 bytes in 4,000 ms gives 2,621,440.00.
            return bytes <= 0 || elapsedMs <= 0 ? (decimal?)null : Math.Round(bytes * 1000m / elapsedMs, 2);
        }

        internal static string ClassifyFailure(Exception exception)
        {
            // Order matters. OperationCanceledException also matches TaskCanceledException, and
            // EndOfStreamException is tested before the general IOException check further down.
            if (exception is OperationCanceledException) return "Cancelled";
            if (exception is TimeoutException) return "Timeout";
            if (exception is HttpRequestException httpException) return httpException.StatusCode.HasValue ? "HttpError" : "ConnectionFailed";
            if (exception is EndOfStreamException) return "Incomplete";
            if (exception is InvalidDataException) return "InvalidResponse";
            string name = exception.GetType().Name;
            // Exception types defined elsewhere are matched by an ordinal, case-sensitive
            // substring of the type name.
            if (name.Contains("InvalidDownloadResponse", StringComparison.Ordinal)) return "InvalidResponse";
            if (name.Contains("Stall", StringComparison.Ordinal)) return "Stalled";
            if (TransportFailureClassifier.IsDownloadConnectionFailure(exception)) return "ConnectionLost";
            // An IOException reaches this line only when the transport classifier did not claim it
            // as a lost connection.
            if (name.Contains("FileOperation", StringComparison.Ordinal) || exception is IOException || exception is UnauthorizedAccessException) return "LocalIOError";
            return "Failed";
        }

        private void FlushOpenAttempt()
        {
            Attempt attempt = _open;
            if (attempt == null) return;
            // _open is cleared before the row is built, so an exception in CreateRow or Submit,
            // caught by Guard, cannot cause the same attempt to be flushed twice.
            _open = null;
            long end = attempt.EndTimestamp ?? Stopwatch.GetTimestamp();
            long elapsed = ElapsedMs(attempt.StartTimestamp, end);
            string result = attempt.Result ?? "Abandoned";
            bool selected = attempt.Selected;
            JObject row = _run.CreateRow("File");
            row["fileName"] = _fileName;
            row["source"] = attempt.Source;
            row["urlHost"] = attempt.Host;
            row["attempt"] = attempt.Number;
            row["selected"] = attempt.Selected;
            row["fallback"] = attempt.Fallback;
            row["resume"] = attempt.ResumeFrom > 0;
            row["result"] = result;
            if (attempt.HttpStatus.HasValue) row["httpStatus"] = attempt.HttpStatus.Value;
            row["bytesRead"] = attempt.BytesRead;
            if (attempt.ExpectedBytes.HasValue) row["expectedBytes"] = attempt.ExpectedBytes.Value;
            row["elapsedMs"] = elapsed;
            decimal? speed = CalculateBytesPerSecond(attempt.BytesRead, elapsed);
            if (speed.HasValue) row["bytesPerSecond"] = speed.Value;
            // lowConfidence flags attempts under 8 MiB (8,388,608 bytes) or under 2,000 ms.
            row["lowConfidence"] = attempt.BytesRead < 8L * 1024L * 1024L || elapsed < 2000L;
            if (attempt.ResumeFrom > 0) row["completionReason"] = attempt.Appending ? $"Resumed from byte {attempt.ResumeFrom}" : $"Resume from byte {attempt.ResumeFrom} restarted from zero";
            if (!string.IsNullOrEmpty(attempt.Error)) row["error"] = attempt.Error;
            JObject info = _run.CreateGameInfo();
            if (_fileSize > 0) info["fileSize"] = _fileSize;
            if (attempt.FirstByteMs.HasValue) info["ttfbMs"] = attempt.FirstByteMs.Value;
            foreach (KeyValuePair<string, string> header in attempt.CacheHeaders) info[header.Key] = header.Value;
            // The info object is stored as a compact JSON string inside the row, not as a nested
            // object.
            row["info"] = info.ToString(Newtonsoft.Json.Formatting.None);
            // Submit receives the selected flag and its negation side by side, plus the fallback
            // and resume flags, with the same byte count and elapsed time that went into the row.
            _run.Submit(row, attempt.Source, attempt.BytesRead, elapsed, !selected, selected, attempt.Fallback, attempt.ResumeFrom > 0);
        }

        private void Guard(Action action)
        {
            // The lock is taken inside the try, so an exception from any recording step is written
            // to the console with the file name and then dropped.
            try { lock (_lock) action(); }
            catch (Exception exception) { Console.WriteLine("[DownloadBenchmark] Measurement skipped for " + _fileName + ": " + exception.Message); }
        }

        private static long ElapsedMs(long startTimestamp, long endTimestamp)
        {
            // Truncates to whole milliseconds, and a reversed pair of timestamps yields 0.
            return Math.Max(0, (long)Stopwatch.GetElapsedTime(startTimestamp, endTimestamp).TotalMilliseconds);
        }

        private static string Truncate(string value, int maxLength)
        {
            string result = value ?? string.Empty;
            // Null becomes empty, and longer strings are cut at maxLength with no marker.
            return result.Length <= maxLength ? result : result.Substring(0, maxLength);
        }
    }
}
