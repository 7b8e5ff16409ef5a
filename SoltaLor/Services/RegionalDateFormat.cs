using System;
using System.Globalization;
using System.Threading;

namespace SoltaLor.Services;

/// <summary>
/// Formats server dates for display using the machine's current regional format
/// (Control Panel &gt; Region &gt; Short date/time) instead of the ISO format the server sends.
/// </summary>
public static class RegionalDateFormat
{
    /// <summary>
    /// Set at most once; later Capture calls keep the first culture.
    /// </summary>
    private static CultureInfo? _regionalCulture;

    /// <summary>
    /// Snapshots the machine's regional culture. Call once at launcher startup, before
    /// anything else could change the UI culture - otherwise a user switching the
    /// launcher language later would change how dates render.
    /// </summary>
    public static void Capture()
        => Interlocked.CompareExchange(ref _regionalCulture, CultureInfo.CurrentCulture, null);

    public static string FormatServerDate(string? serverDate)
    {
        // Ensures a culture exists even if startup never called Capture, so the null-forgiving use
        // below holds.
        Capture();
        return FormatServerDate(serverDate, _regionalCulture!);
    }

    internal static string FormatServerDate(string? serverDate, CultureInfo culture)
    {
        // Parsed with the invariant culture so the server's ISO text reads the same on every
        // machine.
        if (string.IsNullOrWhiteSpace(serverDate) ||
            !DateTime.TryParse(
                serverDate,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out var utcTime))
        {
            // Unparseable dates are shown as received.
            return serverDate ?? string.Empty;
        }

        var format = culture.DateTimeFormat;
        // Short date and time joined by a space, e.g. "2024-03-05T14:30:00" in en-US gives
        // "3/5/2024 2:30 PM". No time-zone conversion is applied.
        return utcTime.ToString(
            format.ShortDatePattern + " " + format.ShortTimePattern,
            culture);
    }
}
