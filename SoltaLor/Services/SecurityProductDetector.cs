using System.Management;
using System.Runtime.Versioning;

namespace SoltaLor.Services;

// The local security products registered through Windows Security Center, discovered through WMI.
internal static class SecurityProductDetector
{
    // WSC_SECURITY_PRODUCT_STATE_ON (0x1000): present-and-enabled products. Expired, snoozed and disabled
    // entries stay registered and would otherwise be reported as well.
    private const uint ProductEnabledFlag = 0x1000;

    // Callers wait at most this long; product detection is advisory only.
    private static readonly TimeSpan DetectionWait = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Detection runs once per process; the Lazy caches the task so later calls reuse its result,
    /// even one that faulted or returned nothing.
    /// </summary>
    private static readonly Lazy<Task<IReadOnlyList<string>>> Detection = new(() => Task.Run(Detect));

    public static IReadOnlyList<string> GetProducts()
    {
        Task<IReadOnlyList<string>> detection = Detection.Value;
        try
        {
            // A timed-out wait leaves detection running in the background, so a later call can
            // still pick up its result.
            detection.Wait(DetectionWait);
        }
        catch (AggregateException)
        {
            // Discovery is advisory, so a fault must not propagate to the caller.
        }

        // A timeout or fault yields an empty list, so callers never need to tell "none found"
        // apart from "could not detect".
        return detection.IsCompletedSuccessfully ? detection.Result : Array.Empty<string>();
    }

    private static IReadOnlyList<string> Detect()
    {
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<string>();
        }

        List<string> names = new();
        AddDisplayNames(names, "AntiVirusProduct");
        AddDisplayNames(names, "FirewallProduct");

        // The two classes often list the same suite, so names are trimmed and deduplicated
        // case-insensitively.
        string[] resolved = names
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        NetworkDiagnosticsLogger.Log(resolved.Length == 0
            ? "SecurityProductDetector: none registered"
            : "SecurityProductDetector: " + string.Join(", ", resolved));
        return resolved;
    }

    [SupportedOSPlatform("windows")]
    private static void AddDisplayNames(List<string> names, string productClass)
    {
        try
        {
            using ManagementObjectSearcher searcher = new("root\\SecurityCenter2", "SELECT displayName, productState FROM " + productClass);
            using ManagementObjectCollection products = searcher.Get();
            foreach (ManagementBaseObject product in products)
            {
                using (product)
                {
                    // A missing state means this Windows version does not report one; treat the product
                    // as registered rather than silently hiding it.
                    object? state = product["productState"];
                    // The state is tested as a bitmask, so any other bits set alongside the
                    // enabled flag do not hide a product.
                    if (state is null || (Convert.ToUInt32(state) & ProductEnabledFlag) != 0)
                    {
                        // A missing or non-string name is stored as empty here and dropped by the
                        // whitespace filter in Detect.
                        names.Add(product["displayName"] as string ?? string.Empty);
                    }
                }
            }
        }
        catch (ManagementException)
        {
            // The namespace is absent on Windows editions without Security Center (Server, LTSC).
        }
        catch (UnauthorizedAccessException)
        {
            // The namespace exists but cannot be opened.
        }
    }
}
