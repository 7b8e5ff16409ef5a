/*
 * Carries the inputs and outcome of a launcher log upload: the request names the file along with
 * its version, date and SHA-256 details, and the result records success, an optional retry delay
 * and an optional code.
 */
namespace SoltaLor.Services
{
    internal sealed class LauncherLogUploadRequest
    {
        internal required string FilePath { get; init; }
        internal string? MultipartFileName { get; init; }
        internal string? LauncherInstanceId { get; init; }
        internal required string LauncherVersion { get; init; }
        internal required string LogDate { get; init; }
        internal required string Sha256 { get; init; }
        internal string? DiagnosticMetadataJson { get; init; }
    }

    internal sealed class LauncherLogUploadResult
    {
        /// <summary>
        /// Private, so results come only from Success, which never sets a retry delay, or from
        /// Failure, which may.
        /// </summary>
        private LauncherLogUploadResult(
            bool succeeded,
            TimeSpan? retryAfter,
            string? code)
        {
            Succeeded = succeeded;
            RetryAfter = retryAfter;
            Code = code;
        }

        internal bool Succeeded { get; }
        internal TimeSpan? RetryAfter { get; }
        internal string? Code { get; }

        internal static LauncherLogUploadResult Success(string? code = null) =>
            new(succeeded: true, null, code);

        internal static LauncherLogUploadResult Failure(
            TimeSpan? retryAfter = null,
            string? code = null) =>
            new(succeeded: false, retryAfter, code);
    }
}
