/*
 * Decides whether a failed remote request is worth retrying and reduces it to a short fingerprint
 * string, both by walking the exception and its chain of inner exceptions. IsTransient and
 * CreateFingerprint share the same lazy chain walk, Enumerate, and the Find lookup built on it.
 * Neither keeps any state, so they can be called in any order and from any thread.
 */
namespace SoltaLor.Services;

using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;

internal readonly record struct LauncherRemoteRequestFailureDecision(
    string Fingerprint,
    int ConsecutiveFailures,
    TimeSpan Delay,
    bool ShouldReport);

internal static class LauncherRemoteRequestFailureClassifier
{
    /// <summary>
    /// Returns true at the first link in the chain that matches any rule. For example, a
    /// TaskCanceledException wrapping a TimeoutException matches on its second link.
    /// </summary>
    internal static bool IsTransient(Exception exception)
    {
        foreach (var current in Enumerate(exception))
        {
            if (current is TimeoutException or AuthenticationException)
            {
                return true;
            }

            if (current is HttpRequestException request)
            {
                // Only these three status codes count as transient. Any other status, such as 404,
                // still counts if the request error kind is in the list.
                if (request.StatusCode is HttpStatusCode.BadGateway or (HttpStatusCode)522 or (HttpStatusCode)520
                    || request.HttpRequestError is HttpRequestError.NameResolutionError
                        or HttpRequestError.ConnectionError
                        or HttpRequestError.SecureConnectionError
                        or HttpRequestError.ResponseEnded)
                {
                    return true;
                }
            }

            // Socket errors not listed here, such as ConnectionRefused, count only when some other
            // link in the chain matches.
            if (current is SocketException socket
                && socket.SocketErrorCode is SocketError.NetworkUnreachable
                    or SocketError.ConnectionReset
                    or SocketError.HostUnreachable
                    or SocketError.HostNotFound
                    or SocketError.TryAgain
                    or SocketError.NoRecovery
                    or SocketError.NoData)
            {
                return true;
            }

            // A failure while actually reading the HTTP body is a broken remote
            // response rather than a request that was definitely not sent.
            if (current is IOException)
            {
                return true;
            }
        }

        // Reached when no link matched, which includes a single exception that has no inner
        // exception.
        return false;
    }

    /// <summary>
    /// Checks proceed in a fixed priority, and each check searches the whole chain. An HTTP status
    /// anywhere therefore wins over a socket code. For example, status 503 gives "http:503".
    /// </summary>
    internal static string CreateFingerprint(Exception exception)
    {
        var request = Find<HttpRequestException>(exception);
        if (request?.StatusCode is { } statusCode)
        {
            return "http:" + (int)statusCode;
        }

        var socket = Find<SocketException>(exception);
        if (socket is not null)
        {
            return "socket:" + (int)socket.SocketErrorCode;
        }

        if (Find<AuthenticationException>(exception) is not null)
        {
            return "tls";
        }

        if (Find<TimeoutException>(exception) is not null)
        {
            return "timeout";
        }

        // Unknown is skipped, so an unclassified request error falls through to the IO or
        // type-name fallback.
        if (request is not null && request.HttpRequestError != HttpRequestError.Unknown)
        {
            return "http-request:" + request.HttpRequestError;
        }

        // Last resort is the type name. For example, an InvalidOperationException gives
        // "System.InvalidOperationException".
        return exception is IOException || Find<IOException>(exception) is not null
            ? "response-ended"
            : exception.GetType().FullName ?? exception.GetType().Name;
    }

    /// <summary>
    /// Returns the outermost link of type T, or null when the chain has none.
    /// </summary>
    private static T? Find<T>(Exception exception) where T : Exception
    {
        foreach (var current in Enumerate(exception))
        {
            if (current is T typed)
            {
                return typed;
            }
        }

        return null;
    }

    /// <summary>
    /// Follows only InnerException, so an AggregateException contributes just its first inner
    /// exception.
    /// </summary>
    private static IEnumerable<Exception> Enumerate(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException!)
        {
            yield return current;
        }
    }
}

/// <summary>
/// Keeps the original failure as its inner exception, so classifying this wrapper walks straight
/// into the real cause.
/// </summary>
internal sealed class LauncherRemoteRequestTransientException(string message, Exception innerException)
    : Exception(message, innerException);
