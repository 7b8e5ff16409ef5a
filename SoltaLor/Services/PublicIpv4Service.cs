using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace SoltaLor.Services;

/// <summary>
/// The computer's public IPv4 as the launcher host sees it. Uploads that must name their sender
/// are refused without one.
/// </summary>
internal static class PublicIpv4Service
{
    private const string LookupUrl = "https://launcher.example/get_ip.php";
    private const string FormFieldName = "client_ipv4";
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(10);
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static string? _cachedAddress;
    private static DateTime _cachedUtc;

    /// <summary>
    /// Returns a public IPv4 address, or null when the lookup fails or answers a private,
    /// loopback or otherwise non-public address.
    /// </summary>
    internal static async Task<string?> GetValidPublicIpv4OrNullAsync()
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_cachedAddress != null && DateTime.UtcNow - _cachedUtc < CacheLifetime)
            {
                return _cachedAddress;
            }

            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var body = await NetworkService.Instance.HttpClient.GetStringAsync(LookupUrl, timeout.Token).ConfigureAwait(false);
            var candidate = body.Trim();
            if (!IsPublicIpv4(candidate))
            {
                Console.WriteLine("[PublicIpv4] The lookup answered no public IPv4 address.");
                return null;
            }

            _cachedAddress = candidate;
            _cachedUtc = DateTime.UtcNow;
            return candidate;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PublicIpv4] Lookup failed: {ex.Message}");
            return null;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Adds the client_ipv4 field; false (nothing added) when no public IPv4 is known.
    /// </summary>
    internal static async Task<bool> TryAddClientIpv4Async(MultipartFormDataContent form, string uploadTag)
    {
        var address = await GetValidPublicIpv4OrNullAsync().ConfigureAwait(false);
        if (address == null)
        {
            Console.WriteLine($"[PublicIpv4] {uploadTag}: no public IPv4, upload skipped.");
            return false;
        }

        form.Add(new StringContent(address), FormFieldName);
        return true;
    }

    internal static bool IsPublicIpv4(string value)
    {
        if (!IPAddress.TryParse(value, out var address) ||
            address.AddressFamily != AddressFamily.InterNetwork ||
            value.Count(c => c == '.') != 3)
        {
            return false;
        }

        var octets = address.GetAddressBytes();
        return !(octets[0] == 0 || octets[0] == 10 || octets[0] == 127 || octets[0] >= 224 ||
                 (octets[0] == 100 && octets[1] >= 64 && octets[1] <= 127) ||
                 (octets[0] == 169 && octets[1] == 254) ||
                 (octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31) ||
                 (octets[0] == 192 && octets[1] == 168));
    }
}
