/*
 * Sends best-effort diagnostic messages for the install handoff. Report formats one line from the
 * operation, path, source, exception and details, echoes it to standard error, then passes it to a
 * writer delegate. CreateWriter builds such a delegate around a single install log client in local
 * mode, waiting for each write to finish. When no writer is given, Report uses a shared default
 * writer built once on first need. Writer failures are caught and echoed to standard error and
 * trace instead of reaching the caller.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SoltaLor.Services
{
    /// <summary>
    /// Best-effort diagnostic reporting for launcher-to-game install handoff.
    /// Reports must never change installer, process, or filesystem behavior.
    /// </summary>
    internal static class InstallHandoffDiagnostics
    {
        private const string LogSource = "Launcher";
        private const string LogState = "1";

        /// <summary>
        /// Both providers are checked here, so a null provider fails at creation rather than at the
        /// first logged message.
        /// </summary>
        internal static InstallHandoffDiagnosticWriter CreateWriter(
            Func<string> baseDirectoryProvider,
            Func<string> localAppDataProvider)
        {
            if (baseDirectoryProvider == null)
                throw new ArgumentNullException(nameof(baseDirectoryProvider));
            if (localAppDataProvider == null)
                throw new ArgumentNullException(nameof(localAppDataProvider));

            // The lock object and client are captured per delegate. Each writer therefore creates
            // its own client once, under the lock, and reuses it. The lock also serializes writes
            // from concurrent callers.
            object syncRoot = new object();
            InstallLogClient? logClient = null;
            return message =>
            {
                lock (syncRoot)
                {
                    logClient ??= new InstallLogClient(
                        NetworkService.Instance.HttpClient,
                        "https://launcher.example/install-log.php",
                        null,
                        baseDirectoryProvider,
                        InstallLogMode.Local,
                        localAppDataProvider);

                    // Blocks on the asynchronous write so the delegate returns only once the write
                    // has finished. Any exception it throws reaches the catch in Report.
                    logClient.LogAsync(
                            message,
                            LogState,
                            LogSource,
                            InstallLogMode.Local)
                        .GetAwaiter()
                        .GetResult();
                }
            };
        }

        internal static void Report(
            InstallHandoffDiagnosticWriter? writer,
            string operation,
            string path,
            string source,
            Exception? exception = null,
            string? details = null)
        {
            string message = BuildMessage(
                operation,
                path,
                source,
                exception,
                details);

            // Written before the writer runs, so the message stays visible even when the log write
            // fails.
            Console.Error.WriteLine("[INSTALL_HANDOFF] " + message);

            try
            {
                (writer ?? DefaultWriter.Value)(message);
            }
            catch (Exception logException)
            {
                string logFailure =
                    "[INSTALL_HANDOFF] Diagnostic log write failed. " +
                    $"HResult=0x{logException.HResult:X8}; " +
                    $"Exception={logException}";
                Console.Error.WriteLine(logFailure);
                Trace.TraceError(logFailure);
            }
        }

        private static string BuildMessage(
            string operation,
            string path,
            string source,
            Exception? exception,
            string? details)
        {
            // Without an exception, fixed placeholders keep the same field layout in every
            // message.
            string exceptionText = exception == null
                ? "ExceptionType=<none>; HResult=<none>; Exception=<none>"
                : $"ExceptionType='{exception.GetType().FullName}'; " +
                  $"HResult=0x{exception.HResult:X8}; " +
                  $"Exception={exception}";

            // Whitespace-only details are dropped rather than producing an empty Details field.
            string detailsSuffix = string.IsNullOrWhiteSpace(details)
                ? string.Empty
                : " Details=" + details;

            return $"Operation='{operation ?? string.Empty}'; " +
                   $"Path='{path ?? string.Empty}'; " +
                   $"Source='{source ?? string.Empty}'; " +
                   $"{exceptionText}." +
                   $"{detailsSuffix}";
        }

        /// <summary>
        /// Built on first use only. Its base directory is the folder of the running executable,
        /// falling back to AppContext.BaseDirectory when the process path is unavailable.
        /// </summary>
        private static readonly Lazy<InstallHandoffDiagnosticWriter> DefaultWriter =
            new(() => CreateWriter(
                static () => Path.GetDirectoryName(Environment.ProcessPath)
                             ?? AppContext.BaseDirectory,
                static () => Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData)));
    }
}
