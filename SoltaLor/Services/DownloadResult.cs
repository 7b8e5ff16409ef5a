using Polly;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SoltaLor.Services
{
    /// <summary>
    /// Represents the outcome of downloading a file from remote sources.
    /// </summary>
    public class DownloadResult
    {
        /// <summary>
        /// Gets or sets whether the file was downloaded successfully.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets an error message if the download failed.
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the classified reason an updater download failed.
        /// </summary>
        public LauncherUpdaterDownloadFailure FailureKind { get; set; }

        /// <summary>
        /// Gets or sets the first meaningful exception behind a failed result.
        /// </summary>
        public Exception? Cause { get; set; }
    }
}
