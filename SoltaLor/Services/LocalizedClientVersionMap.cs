namespace SoltaLor.Services;

/// <summary>
/// Localized client versions carry a language suffix ("11.1.1.5002.en"); the network version is
/// the numeric part.
/// </summary>
internal static class LocalizedClientVersionMap
{
    internal static Version? ParseNetworkVersionOrNull(string? localizedVersion)
    {
        if (string.IsNullOrWhiteSpace(localizedVersion))
        {
            return null;
        }

        var parts = localizedVersion.Trim().Split('.');
        var numeric = parts.Length > 4 ? string.Join('.', parts.Take(4)) : string.Join('.', parts);
        return Version.TryParse(numeric, out var version) ? version : null;
    }
}
