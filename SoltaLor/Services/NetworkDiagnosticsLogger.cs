/*
 * Writes network diagnostics to a log file and echoes them to the console, but only while the
 * public static ENABLE_NETWORK_DIAGNOSTICS flag is set; each logging method returns at once when
 * it is off. ConfigureFromMelroTraIni sets the flag from the NetworkDiagnostics key in the
 * Launcher section of an ini file and leaves it unchanged when the section or key is absent. Log
 * is the single writer that LogSeparator, LogHeader and ClearLog build on, and every file write
 * takes the same lock.
 */
using System;
using System.IO;
using System.Text;

namespace SoltaLor.Services;

public static class NetworkDiagnosticsLogger
{
    /// <summary>
    /// Read on each call here and in DiagnosticHttpMessageHandler, so a change takes effect with
    /// the next message.
    /// </summary>
    public static bool ENABLE_NETWORK_DIAGNOSTICS = false;
    
    /// <summary>
    /// Resolved once, when the class is first used; every write goes to this path.
    /// </summary>
    private static readonly string LogFilePath = LauncherLogStorage.ResolveLogPath("network_diagnostics.log");

    private static readonly object FileLock = new object();
    private const string NetworkDiagnosticsIniKey = "NetworkDiagnostics";

    public static string? CurrentLogFilePath => LogFilePath;

    public static void ConfigureFromMelroTraIni(string filePath)
    {
        try
        {
            // A null section or a missing key returns with the flag unchanged. Any exception is
            // caught below and only printed.
            var launcherSection = MelroTraIniService.ReadWithFallback(filePath)?["Launcher"];
            if (launcherSection == null || !launcherSection.ContainsKey(NetworkDiagnosticsIniKey))
                return;

            string? rawValue = launcherSection[NetworkDiagnosticsIniKey]?.Trim();
            // Any value other than 1, true, yes or on (ignoring case), including an empty value,
            // turns diagnostics off.
            bool enabled = IsTruthy(rawValue);
            ENABLE_NETWORK_DIAGNOSTICS = enabled;

            // Written only after the flag is set, because Log does nothing while it is off.
            if (enabled)
            {
                LogHeader("NETWORK DIAGNOSTICS ENABLED FROM MELROTRA.INI");
                Log($"Configuration path: {filePath}");
                Log($"[Launcher] {NetworkDiagnosticsIniKey}={rawValue}");
            }

            // Printed whether or not diagnostics end up enabled, and not subject to the flag.
            Console.WriteLine($"[NET_DIAG] MelroTra.ini {NetworkDiagnosticsIniKey}={rawValue} -> enabled={enabled}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NET_DIAG] Failed to configure diagnostics from MelroTra.ini: {ex.Message}");
        }
    }

    private static bool IsTruthy(string? value)
    {
        return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
    }

    public static void Log(string message)
    {
        if (!ENABLE_NETWORK_DIAGNOSTICS) return;

        try
        {
            var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff");
            var logEntry = $"[{timestamp} UTC] {message}{Environment.NewLine}";
            
            // Serializes file writes from concurrent callers that share one path. The console echo
            // happens outside the lock.
            lock (FileLock)
            {
                File.AppendAllText(LogFilePath, logEntry, Encoding.UTF8);
            }

            // Also write to console for real-time debugging
            Console.WriteLine($"[NET_DIAG] {message}");
        }
        catch (Exception ex)
        {
            // A failed write is reported on the console and swallowed, so a logging failure does
            // not reach the caller.
            Console.WriteLine($"[NET_DIAG] Failed to write to log: {ex.Message}");
        }
    }

    public static void Log(string message, Exception exception)
    {
        if (!ENABLE_NETWORK_DIAGNOSTICS) return;
        Log($"{message}: {DescribeException(exception)}");
    }

    /// <summary>
    /// One line for an exception and its inner exceptions: type, HTTP status or request error,
    /// socket error code and message of each.
    /// </summary>
    public static string DescribeException(Exception exception)
    {
        var parts = new System.Collections.Generic.List<string>();
        // Walks the InnerException chain from outermost to innermost, for example
        // HttpRequestException (ConnectionError): ... -> SocketException (ConnectionRefused): ...
        for (var current = exception; current != null; current = current.InnerException)
        {
            // The first matching arm wins: an HttpRequestException with a status code shows the
            // numeric code, and one without shows its HttpRequestError.
            var detail = current switch
            {
                System.Net.Http.HttpRequestException http when http.StatusCode != null => $" (HTTP {(int)http.StatusCode.Value})",
                System.Net.Http.HttpRequestException http => $" ({http.HttpRequestError})",
                System.Net.Sockets.SocketException socket => $" ({socket.SocketErrorCode})",
                _ => string.Empty
            };
            parts.Add($"{current.GetType().Name}{detail}: {current.Message}");
        }

        return string.Join(" -> ", parts);
    }

    public static void LogSeparator()
    {
        if (!ENABLE_NETWORK_DIAGNOSTICS) return;
        // A line of 80 equals signs.
        Log(new string('=', 80));
    }

    public static void LogHeader(string header)
    {
        if (!ENABLE_NETWORK_DIAGNOSTICS) return;
        // The header becomes three entries: separator, title, separator.
        LogSeparator();
        Log($"=== {header} ===");
        LogSeparator();
    }

    /// <summary>
    /// Replaces the file with a start line and a blank line, then records the clearing through Log.
    /// While diagnostics are off, nothing happens and any earlier file is kept.
    /// </summary>
    public static void ClearLog()
    {
        if (!ENABLE_NETWORK_DIAGNOSTICS) return;

        try
        {
            lock (FileLock)
            {
                File.WriteAllText(LogFilePath, $"Network Diagnostics Log - Started at {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC{Environment.NewLine}{Environment.NewLine}");
            }
            Log("Log file cleared and initialized");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NET_DIAG] Failed to clear log: {ex.Message}");
        }
    }
}
