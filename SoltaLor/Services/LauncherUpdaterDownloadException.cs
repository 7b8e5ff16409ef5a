using System;

namespace SoltaLor.Services
{
    /// <summary>
    /// Carries an updater download result across the download-with-fallback boundary.
    /// </summary>
    internal sealed class LauncherUpdaterDownloadException(
        LauncherUpdaterDownloadFailure failureKind,
        string message,
        Exception? innerException = null)
        : Exception(message, innerException)
    {
        /// <summary>
        /// Preserves the classified failure so that a DownloadResult can be rebuilt after the
        /// exception crosses the fallback boundary.
        /// </summary>
        internal LauncherUpdaterDownloadFailure FailureKind { get; } = failureKind;
    }
}
