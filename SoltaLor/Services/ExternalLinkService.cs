using System;
using System.Diagnostics;

namespace SoltaLor.Services;

/// <summary>
/// Opens web links with the system's default handler; anything but an absolute http or https URL
/// is refused.
/// </summary>
public static class ExternalLinkService
{
    public static bool IsAllowedHttpUrl(string? url)
    {
        return Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    public static bool TryOpenAllowedHttpUrl(string? url)
    {
        if (!IsAllowedHttpUrl(url))
        {
            Console.WriteLine($"[ExternalLink] Refused to open '{url}'");
            return false;
        }

        try
        {
            var uri = new Uri(url!.Trim(), UriKind.Absolute);
            // UseShellExecute hands the URL to the system opener (xdg-open on Linux).
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ExternalLink] Could not open '{url}': {ex.Message}");
            return false;
        }
    }
}
