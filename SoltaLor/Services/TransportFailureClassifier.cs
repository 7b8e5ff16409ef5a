/*
 * Walks an exception and its InnerException chain to decide what kind of connection problem
 * occurred, and turns that into a user-facing text. ClassifyLocalBlock feeds the
 * DescribeLocalBlock overloads, which fill a localized format with a list of security products and
 * the program name. IsNetworkUnavailable and IsDownloadConnectionFailure are yes/no tests over the
 * same chain. DescribeDownloadFailure builds an English reason from the most telling exception it
 * finds, and GetContentErrorMessage picks a resource key by status code or network state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading.Tasks;
using Resources = SoltaLor.Assets.Resources.Resources;

namespace SoltaLor.Services
{
    /// <summary>
    /// Sorts network failures by who is responsible for the outage.
    /// </summary>
    internal static class TransportFailureClassifier
    {
        // Windows error 0x80090330 (SEC_E_DECRYPT_FAILURE) as a signed native error code.
        private const int SecDecryptFailure = unchecked((int)0x80090330);

        /// <summary>
        /// Tells whether the connection was refused on this computer or the secure channel failed.
        /// </summary>
        public static LocalConnectionBlock ClassifyLocalBlock(Exception exception)
        {
            // A security failure is only remembered, because an access-denied socket error deeper
            // in the chain still wins.
            var securityFailure = false;

            for (var current = exception; current != null; current = current.InnerException)
            {
                // Returns at once: a chain with both an AuthenticationException and a
                // SocketException(AccessDenied) is classified BlockedLocally.
                if (current is SocketException { SocketErrorCode: SocketError.AccessDenied })
                    return LocalConnectionBlock.BlockedLocally;

                if (current is AuthenticationException
                    || current is HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError })
                    securityFailure = true;
            }

            return securityFailure ? LocalConnectionBlock.SecureChannel : LocalConnectionBlock.None;
        }

        public static string DescribeLocalBlock(Exception exception)
        {
            // When the process path is unavailable, the fixed file name is used instead.
            return DescribeLocalBlock(exception, SecurityProductDetector.GetProducts,
                                      Path.GetFileName(Environment.ProcessPath) ?? "DraviLix.exe");
        }

        internal static string DescribeLocalBlock(Exception exception, Func<IReadOnlyList<string>> securityProducts,
                                                  string programName)
        {
            var block = ClassifyLocalBlock(exception);
            // The product delegate is called only when a block was found; otherwise the result is
            // null.
            return block == LocalConnectionBlock.None ? null : DescribeLocalBlock(block, securityProducts(), programName);
        }

        internal static string DescribeLocalBlock(LocalConnectionBlock block, IReadOnlyList<string> securityProducts,
                                                  string programName)
        {
            var resourceKey = block switch
            {
                LocalConnectionBlock.BlockedLocally => "ConnectionBlockedByLocalSoftwareFormat",
                LocalConnectionBlock.SecureChannel => "ConnectionBlockedByHttpsScanningFormat",
                _ => null
            };

            if (resourceKey == null)
                return null;

            // The format receives {0} = the product suffix and {1} = the program name. A missing
            // resource yields an empty format and therefore an empty string, not null.
            var format = Resources.ResourceManager.GetString(resourceKey, Resources.Culture) ?? string.Empty;
            // For products A and B the suffix is " (A, B)"; with no products it is empty.
            var products = securityProducts.Count == 0
                ? string.Empty
                : " (" + string.Join(", ", securityProducts) + ")";

            return string.Format(format, products, programName);
        }

        public static bool IsNetworkUnavailable(Exception exception)
        {
            for (var current = exception; current != null; current = current.InnerException)
            {
                // Only the socket codes listed in the SocketError overload count; for example,
                // ConnectionRefused does not.
                if (current is SocketException socketException && IsNetworkUnavailable(socketException.SocketErrorCode))
                    return true;

                // This is the legacy WebException path; only these three statuses count as
                // unavailable.
                if (current is System.Net.WebException { Status: WebExceptionStatus.NameResolutionFailure
                                                               or WebExceptionStatus.ConnectFailure
                                                               or WebExceptionStatus.Timeout })
                    return true;

                // No status code means no HTTP response really arrived.
                if (current is HttpRequestException { StatusCode: null }
                    || current is TimeoutException or TaskCanceledException)
                    return true;
            }

            return false;
        }

        public static bool IsNetworkUnavailable(SocketError socketError)
        {
            return socketError is SocketError.AddressNotAvailable
                               or SocketError.NetworkDown
                               or SocketError.NetworkUnreachable
                               or SocketError.TimedOut
                               or SocketError.HostUnreachable
                               or SocketError.HostNotFound
                               or SocketError.TryAgain;
        }

        /// <summary>
        /// Answers whether a download failed in the connection layer rather than from a file
        /// operation or a cancellation.
        /// </summary>
        public static bool IsDownloadConnectionFailure(Exception exception)
        {
            // Only the outermost exception is tested here. TaskCanceledException derives from
            // OperationCanceledException, so a top-level one also returns false.
            if (exception is GameInstallFileOperationException or OperationCanceledException)
                return false;

            for (var current = exception; current != null; current = current.InnerException)
            {
                // Any SocketException or AuthenticationException counts. A Win32Exception counts
                // only when the outermost exception is an IOException (HttpIOException included)
                // or an HttpRequestException.
                if (current is TimeoutException
                    || (current is HttpRequestException { StatusCode: null })
                    || current is HttpIOException
                    || current is SocketException
                    || current is AuthenticationException
                    || (current is System.ComponentModel.Win32Exception
                        && (exception is System.IO.IOException or HttpRequestException)))
                {
                    return true;
                }
            }

            return false;
        }

        public static string DescribeDownloadFailure(Exception exception)
        {
            // Each slot keeps the first (outermost) match of its kind through ??=. The return line
            // then ranks the slots: decrypt, transport, transfer, timeout.
            string decryptFailure = null;
            string transportFailure = null;
            string transferFailure = null;
            string timeoutMessage = null;

            for (var current = exception; current != null; current = current.InnerException)
            {
                switch (current)
                {
                    case SocketException socketException:
                        transportFailure ??= DescribeSocketError(socketException.SocketErrorCode);
                        break;

                    // This case must stay above the general Win32Exception case, or the specific
                    // decrypt text would never be chosen.
                    case System.ComponentModel.Win32Exception { NativeErrorCode: SecDecryptFailure }:
                        decryptFailure ??= "the encrypted data arrived damaged and could not be decrypted (TLS error 0x80090330)";
                        break;

                    case System.ComponentModel.Win32Exception win32Exception:
                        decryptFailure ??= $"the secure connection failed (Windows error 0x{win32Exception.NativeErrorCode:X8})";
                        break;

                    case AuthenticationException:
                        decryptFailure ??= "the secure connection (TLS) could not be established";
                        break;

                    // An error of Unknown gives no useful reason, so the loop moves on to inner
                    // exceptions.
                    case HttpRequestException { HttpRequestError: not HttpRequestError.Unknown } httpRequestException:
                        transferFailure ??= DescribeHttpRequestError(httpRequestException.HttpRequestError);
                        break;

                    case HttpIOException httpIOException when httpIOException.HttpRequestError != HttpRequestError.Unknown:
                        transferFailure ??= DescribeHttpRequestError(httpIOException.HttpRequestError);
                        break;

                    case TimeoutException timeoutException:
                        // Trailing periods are dropped; for example, "The operation has timed
                        // out." becomes "The operation has timed out".
                        timeoutMessage ??= timeoutException.Message.TrimEnd('.');
                        break;
                }
            }

            // For example, an HttpRequestException(SecureConnectionError) wrapping an
            // AuthenticationException returns the TLS text from the decrypt slot. When nothing
            // matched, the result is the outer type name and its message.
            return decryptFailure ?? transportFailure ?? transferFailure ?? timeoutMessage
                   ?? (exception.GetType().Name + ": " + exception.Message.TrimEnd('.'));
        }

        private static string DescribeSocketError(SocketError error)
        {
            var reason = error switch
            {
                SocketError.ConnectionReset => "the connection was cut by the server or by a device or program in between",
                SocketError.ConnectionAborted => "the connection was aborted on this computer",
                SocketError.ConnectionRefused => "the server refused the connection",
                SocketError.TimedOut => "the server did not answer in time",
                SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => "the server name could not be resolved",
                SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.HostUnreachable => "the network or server is unreachable",
                _ => "the connection failed"
            };

            // For example, ConnectionReset becomes "...in between (ConnectionReset, 10054)".
            return $"{reason} ({error}, {(int)error})";
        }

        private static string DescribeHttpRequestError(HttpRequestError error)
        {
            var reason = error switch
            {
                HttpRequestError.NameResolutionError => "the server name could not be resolved",
                HttpRequestError.ConnectionError => "no connection to the server could be made",
                HttpRequestError.SecureConnectionError => "the secure connection (TLS) could not be established",
                HttpRequestError.ResponseEnded => "the server closed the connection before the file was complete",
                HttpRequestError.ProxyTunnelError => "the proxy refused the connection",
                _ => "the transfer failed"
            };

            return $"{reason} ({error})";
        }

        public static string GetContentErrorMessage(Exception exception, string maintenanceResourceKey, string fallbackResourceKey)
        {
            // A 302 Found is checked only on the outermost exception. The network test walks the
            // whole chain; anything else gets the fallback key.
            var resourceKey = exception is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Found }
                ? maintenanceResourceKey
                : IsNetworkUnavailable(exception) ? "ConnectionUnavailable" : fallbackResourceKey;

            // A missing resource yields an empty string.
            return Resources.ResourceManager.GetString(resourceKey, Resources.Culture) ?? string.Empty;
        }
    }
}
