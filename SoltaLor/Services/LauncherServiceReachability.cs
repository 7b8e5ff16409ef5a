namespace SoltaLor.Services;

using System.Net.Http;
using System.Net.Sockets;

/// <summary>
/// Turns the status API's service status string into an online / offline judgment
/// that only a completed network request answers for: an error status such as
/// an HTTP status is still an answer and never means offline.
/// </summary>
internal static class LauncherServiceReachability
{
    /// <summary>
    /// True when the clean API status string means the service itself answered,
    /// even with an error status, so the launcher must not be treated as offline.
    /// </summary>
    internal static bool StatusApiAnswered(string? apiStatus)
    {
        // Blank input counts as answered, so a missing status string never leads to an offline
        // judgment.
        if (string.IsNullOrWhiteSpace(apiStatus))
        {
            return true;
        }

        var status = apiStatus.Trim().ToLowerInvariant();
        // Any "http_" prefix is an answered error status. Unknown strings return false.
        return status is "online"
            or "offline"
            or "maintenance"
            or "invalid_response"
            or "invalid_json"
            || status.StartsWith("http_", StringComparison.Ordinal);
    }

    /// <summary>
    /// True for requests that never completed at the network level (DNS errors,
    /// refused or dropped connections, timeouts), which occur before any status
    /// could exist and therefore mean the launcher is genuinely offline.
    /// </summary>
    internal static bool IsConnectivityFailure(Exception exception)
    {
        // Any HttpRequestException in the chain counts, including one that carries a status code,
        // and so does any cancellation. Callers must therefore check an answered status before
        // calling this method.
        for (var current = exception; current is not null; current = current.InnerException!)
        {
            if (
                current is HttpRequestException
                    or SocketException
                    or IOException
                    or TimeoutException
                    or OperationCanceledException
            )
            {
                return true;
            }
        }

        return false;
    }
}
