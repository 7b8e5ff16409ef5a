/*
 * Sends update diagnostics through App.ReportUpdateOperationAsync while suppressing repeats: an
 * outcome-plus-fingerprint key already reported within the last 24 hours is skipped. The seen keys
 * live in a static dictionary guarded by a one-slot semaphore. The dictionary is loaded lazily
 * from a JSON file in the launcher log folder and saved after each new key. EnsureReportedAsync
 * sends without that check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SoltaLor.Services;

internal static class UpdateOperationDiagnosticsReporter
{
    /// <summary>
    /// Only ShouldReportAsync touches the dictionary and _loaded, and it does so while holding this
    /// gate.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly Dictionary<string, DateTimeOffset> ReportedFingerprints = new(StringComparer.Ordinal);
    private static bool _loaded;

    internal static async Task ReportAsync(UpdateOperationDiagnostics diagnostics, Exception? exception = null)
    {
        if (diagnostics is null) return;
        if (exception is not null) diagnostics.CaptureException(exception);
        diagnostics.Fingerprint ??= diagnostics.CreateFingerprint();
        // Outcome is part of the key, so a failure and a later success with the same fingerprint
        // are each reported.
        if (!await ShouldReportAsync(diagnostics.Outcome + ":" + diagnostics.Fingerprint).ConfigureAwait(false))
        {
            // When the send is suppressed, the message is kept on the record so a later forced
            // send can include it.
            diagnostics.ExceptionMessage ??= exception?.Message;
            return;
        }
        // Duration is filled in only if the caller has not set it, and it is never negative.
        diagnostics.OverallDurationMs ??=
            Math.Max(0, (long)(DateTimeOffset.UtcNow - diagnostics.StartedUtc).TotalMilliseconds);
        diagnostics.IsReported = await App.ReportUpdateOperationAsync(diagnostics, exception)
            .ConfigureAwait(false);
    }

    internal static async Task EnsureReportedAsync(UpdateOperationDiagnostics diagnostics)
    {
        // Bypasses the 24-hour check; a record already sent is not sent a second time.
        if (diagnostics.IsReported) return;
        diagnostics.OverallDurationMs ??=
            Math.Max(0, (long)(DateTimeOffset.UtcNow - diagnostics.StartedUtc).TotalMilliseconds);
        diagnostics.IsReported = await App.ReportUpdateOperationAsync(diagnostics).ConfigureAwait(false);
    }

    private static async Task<bool> ShouldReportAsync(string key)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            LoadStateBestEffort();
            var now = DateTimeOffset.UtcNow;
            if (ReportedFingerprints.TryGetValue(key, out var reportedAt) && now - reportedAt < TimeSpan.FromHours(24))
                return false;
            // The time is recorded before the report is sent, so the key counts as reported from
            // this point on.
            ReportedFingerprints[key] = now;
            SaveStateBestEffort();
            return true;
        }
        finally
        {
            Gate.Release();
        }
    }

    private static string StatePath => LauncherLogStorage.ResolveLogPath("operation_diagnostics_reported.json");

    private static void LoadStateBestEffort()
    {
        if (_loaded) return;
        // Set before reading, so a failed or corrupt load is not retried and the process continues
        // with an empty history.
        _loaded = true;
        try
        {
            if (!File.Exists(StatePath)) return;
            var values = JsonSerializer.Deserialize<Dictionary<string, DateTimeOffset>>(File.ReadAllText(StatePath));
            if (values is null) return;
            foreach (var (key, value) in values)
                if (DateTimeOffset.UtcNow - value < TimeSpan.FromDays(2)) ReportedFingerprints[key] = value;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[OPERATION_DIAGNOSTICS] State load failed: {ex.Message}");
        }
    }

    private static void SaveStateBestEffort()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            // The whole in-memory dictionary is rewritten each time. Failures are only printed to
            // the console.
            File.WriteAllText(StatePath, JsonSerializer.Serialize(ReportedFingerprints));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[OPERATION_DIAGNOSTICS] State save failed: {ex.Message}");
        }
    }
}
