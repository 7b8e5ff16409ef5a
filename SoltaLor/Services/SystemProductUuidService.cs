/*
 * Reads the machine's product UUID from WMI Win32_ComputerSystemProduct once per process. It
 * returns the UUID only when it has the 8-4-4-4-12 hexadecimal form, and null otherwise. The Lazy
 * wraps a Task.Run, so the first caller starts the query on a pool thread and every caller gets
 * the same task.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Management;

namespace SoltaLor.Services;

public static class SystemProductUuidService
{
    private static readonly Regex UuidPattern = new(
        @"^[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}$",
        RegexOptions.Compiled);

    /// <summary>
    /// The Lazy's default thread-safe mode creates a single task; its null result on failure is
    /// cached as well, so the lookup is never retried.
    /// </summary>
    private static readonly Lazy<Task<string?>> CachedUuid = new(() =>
        Task.Run<string?>(ReadSystemProductUuidOrNull));

    public static Task<string?> GetSystemProductUuidOrNullAsync()
    {
        return CachedUuid.Value;
    }

    internal static string? NormalizeOrNull(string? rawUuid)
    {
        // Null becomes an empty string, which fails the pattern; surrounding whitespace is trimmed
        // before matching.
        var normalized = (rawUuid ?? string.Empty).Trim();
        return UuidPattern.IsMatch(normalized) ? normalized : null;
    }

    private static string? ReadSystemProductUuidOrNull()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
            using var results = searcher.Get();

            // The first non-blank UUID value from the results is the only one checked.
            return NormalizeOrNull(results
                .Cast<ManagementBaseObject>()
                .Select(item => item["UUID"]?.ToString())
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)));
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged; the lookup then yields null.
            Console.WriteLine("[SystemProductUuidService] UUID lookup failed: " + ex.GetType().Name);
            return null;
        }
    }
}
