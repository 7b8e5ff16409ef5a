/*
 * Keeps installer state on disk as marker files and a recovery JSON file under the install
 * folder's ".installer-cache" directory, and checks whether the game or another launcher is
 * running from a target folder. Marker and recovery presence checks fail closed: any exception
 * while probing reads as "present". WriteInstallRecovery writes to a temp file, flushes it, moves
 * it over the final file and reads it back through TryReadInstallRecovery to confirm the operation
 * ID. Clearing deletes the files and then probes again, so success means the files are verifiably
 * gone. InstallScreenSessionArguments turns an install path and two shortcut flags into
 * "--name=value" arguments and parses them back, while the small result classes carry validation
 * and cache outcomes to callers.
 */
using SoltaLor.Assets.Resources;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace SoltaLor.Services
{
    /// <summary>
    /// Immutable value of a folder path and two flags; as a record struct it compares by value, so
    /// two candidates with the same path and flags are equal.
    /// </summary>
    public readonly record struct KnownInstallLocationCandidate(
        string Path,
        bool IsCurrentDefault,
        bool AcceptsIncompleteInstall);

    /// <summary>
    /// Outcome of validating an install path, created only through the three factories because the
    /// constructor is private; callers read EffectivePath for the folder to use and IsValid to
    /// decide whether to go on.
    /// </summary>
    public sealed class InstallPathValidationResult
    {
        private InstallPathValidationResult(
            string requestedPath,
            string effectivePath,
            bool isValid,
            bool usedFallback,
            string error,
            InstallPathValidationFailureKind failureKind)
        {
            RequestedPath = requestedPath;
            EffectivePath = effectivePath;
            IsValid = isValid;
            UsedFallback = usedFallback;
            Error = error;
            FailureKind = failureKind;
        }

        public string RequestedPath { get; }

        public string EffectivePath { get; }

        public bool IsValid { get; }

        public bool UsedFallback { get; }

        public string Error { get; }

        public InstallPathValidationFailureKind FailureKind { get; }

        /// <summary>
        /// Requested and effective path are the same value, with an empty error and failure kind
        /// None.
        /// </summary>
        public static InstallPathValidationResult Valid(string path)
        {
            return new InstallPathValidationResult(
                path,
                path,
                true,
                false,
                string.Empty,
                InstallPathValidationFailureKind.None);
        }

        /// <summary>
        /// Counts as valid, but UsedFallback is true, EffectivePath is the fallback folder, and the
        /// reason is stored in Error; the failure kind defaults to NotWritable when not given.
        /// </summary>
        public static InstallPathValidationResult Fallback(
            string requestedPath,
            string fallbackPath,
            string reason,
            InstallPathValidationFailureKind failureKind = InstallPathValidationFailureKind.NotWritable)
        {
            return new InstallPathValidationResult(
                requestedPath,
                fallbackPath,
                true,
                true,
                reason,
                failureKind);
        }

        /// <summary>
        /// Both IsValid and UsedFallback are false, yet EffectivePath still holds the given
        /// fallback path rather than the requested one; the failure kind defaults to NotWritable.
        /// </summary>
        public static InstallPathValidationResult Failed(
            string requestedPath,
            string fallbackPath,
            string error,
            InstallPathValidationFailureKind failureKind = InstallPathValidationFailureKind.NotWritable)
        {
            return new InstallPathValidationResult(
                requestedPath,
                fallbackPath,
                false,
                false,
                error,
                failureKind);
        }
    }

    /// <summary>
    /// Root and cache folders for an install, optionally owning a lock object whose release is tied
    /// to disposing this result.
    /// </summary>
    public sealed class InstallCachePathResult : IDisposable
    {
        /// <summary>
        /// Null when created through the public constructor, in which case Dispose has nothing to
        /// release.
        /// </summary>
        private readonly IDisposable? _installLock;

        public InstallCachePathResult(
            string rootDirectory,
            string cacheDirectory,
            bool usingFallback)
            : this(rootDirectory, cacheDirectory, usingFallback, null)
        {
        }

        /// <summary>
        /// Only this internal constructor accepts a lock, so only code inside this assembly can
        /// hand lock ownership to a result.
        /// </summary>
        internal InstallCachePathResult(
            string rootDirectory,
            string cacheDirectory,
            bool usingFallback,
            IDisposable? installLock)
        {
            RootDirectory = rootDirectory;
            CacheDirectory = cacheDirectory;
            UsingFallback = usingFallback;
            _installLock = installLock;
        }

        public string RootDirectory { get; }

        public string CacheDirectory { get; }

        public bool UsingFallback { get; }

        /// <summary>
        /// The null-conditional call makes Dispose a no-op for lock-free results; calling it twice
        /// forwards both calls to the lock's own Dispose.
        /// </summary>
        public void Dispose()
        {
            _installLock?.Dispose();
        }
    }

    /// <summary>
    /// IOException subtype that also records the lock file path; a null path is stored as an empty
    /// string so LockPath is never null.
    /// </summary>
    internal sealed class InstallCacheInUseException : IOException
    {
        internal InstallCacheInUseException(string lockPath, Exception innerException)
            : base("Another installation is already using this folder or installer cache.", innerException)
        {
            LockPath = lockPath ?? string.Empty;
        }

        internal string LockPath { get; }
    }

    /// <summary>
    /// Result of a free-space check; a shortage is reported through NotEnough with both byte
    /// counts, while Failed carries an error text and zero counts.
    /// </summary>
    public sealed class DiskSpaceValidationResult
    {
        private DiskSpaceValidationResult(
            bool success,
            long availableBytes,
            long requiredBytes,
            string error,
            DiskSpaceLocation location,
            string checkedPath)
        {
            Success = success;
            AvailableBytes = availableBytes;
            RequiredBytes = requiredBytes;
            Error = error;
            Location = location;
            CheckedPath = checkedPath ?? string.Empty;
        }

        public bool Success { get; }

        public long AvailableBytes { get; }

        public long RequiredBytes { get; }

        /// <summary>
        /// Negative availability is treated as zero. Example: required 500, available 200 gives
        /// 300; required 500, available -1 gives 500; available at or above required gives 0.
        /// </summary>
        public long MissingBytes => RequiredBytes > AvailableBytes
            ? RequiredBytes - Math.Max(0, AvailableBytes)
            : 0L;

        public string Error { get; }

        public DiskSpaceLocation Location { get; }

        public string CheckedPath { get; }

        /// <summary>
        /// Failed always stores RequiredBytes 0, so it reads as "check unavailable"; NotEnough with
        /// a positive requirement does not. A NotEnough call with a required size of 0 or less
        /// would also read as unavailable.
        /// </summary>
        public bool IsCheckUnavailable => !Success && RequiredBytes <= 0;

        /// <summary>
        /// Every count is zero and Success is true, so MissingBytes is 0 and IsCheckUnavailable is
        /// false.
        /// </summary>
        public static DiskSpaceValidationResult Ok()
        {
            return new DiskSpaceValidationResult(true, 0L, 0L, string.Empty, DiskSpaceLocation.None, string.Empty);
        }

        public static DiskSpaceValidationResult NotEnough(
            long availableBytes,
            long requiredBytes,
            DiskSpaceLocation location = DiskSpaceLocation.None,
            string? checkedPath = null)
        {
            return new DiskSpaceValidationResult(
                false,
                availableBytes,
                requiredBytes,
                "Not enough disk space.",
                location,
                checkedPath);
        }

        public static DiskSpaceValidationResult Failed(string error, string? checkedPath = null)
        {
            return new DiskSpaceValidationResult(false, 0L, 0L, error, DiskSpaceLocation.None, checkedPath);
        }
    }

    /// <summary>
    /// Static helpers for install markers, the recovery file, the running-launcher rename and the
    /// running-process check.
    /// </summary>
    public static class InstallRuntimeGuard
    {
        /// <summary>
        /// Appended to "Launcher.exe" to name the backup that PrepareRunningLauncherForExtraction
        /// creates and CleanupRenamedLauncherBackup deletes.
        /// </summary>
        public const string LauncherOldSuffix = ".old";
        /// <summary>
        /// The marker and recovery file names are all placed under the ".installer-cache" folder
        /// inside the install path.
        /// </summary>
        public const string InstallCanceledMarkerFileName = "install-canceled.marker";
        public const string InstallInProgressMarkerFileName = "install-in-progress.marker";
        public const string InstallRecoveryFileName = "install-recovery.json";

        /// <summary>
        /// Desired access passed to OpenProcess in GetProcessImagePath before querying the image
        /// name.
        /// </summary>
        private const int ProcessQueryLimitedInformation = 0x1000;

        /// <summary>
        /// Win32 imports used only on Windows by GetProcessImagePath; each returned handle is
        /// released through CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(int desiredAccess, bool inheritHandle, int processId);

        /// <summary>
        /// The size argument is in and out: on entry the buffer capacity in characters, on success
        /// the number of characters written.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(
            IntPtr process,
            int flags,
            StringBuilder exeName,
            ref int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Only builds the path; nothing is checked or created on disk.
        /// </summary>
        public static string GetInstallCanceledMarkerPath(string installPath)
        {
            return Path.Combine(
                installPath,
                ".installer-cache",
                InstallCanceledMarkerFileName);
        }

        /// <summary>
        /// Public form that discards the diagnostic text.
        /// </summary>
        public static bool HasInstallCanceledMarker(string installPath)
        {
            return HasInstallCanceledMarker(installPath, out _);
        }

        /// <summary>
        /// A blank path returns false with an empty diagnostic and touches no files; otherwise a
        /// probing error is reported as "canceled" because the check fails closed.
        /// </summary>
        internal static bool HasInstallCanceledMarker(string installPath, out string diagnostic)
        {
            if (string.IsNullOrWhiteSpace(installPath))
            {
                diagnostic = string.Empty;
                return false;
            }

            return HasMarkerFailClosed(installPath, GetInstallCanceledMarkerPath(installPath), out diagnostic);
        }

        public static string GetInstallInProgressMarkerPath(string installPath)
        {
            return Path.Combine(
                installPath,
                ".installer-cache",
                InstallInProgressMarkerFileName);
        }

        public static bool HasInstallInProgressMarker(string installPath)
        {
            return HasInstallInProgressMarker(installPath, out _);
        }

        /// <summary>
        /// Same fail-closed rule as the canceled marker: an error while probing reads as "in
        /// progress".
        /// </summary>
        internal static bool HasInstallInProgressMarker(string installPath, out string diagnostic)
        {
            if (string.IsNullOrWhiteSpace(installPath))
            {
                diagnostic = string.Empty;
                return false;
            }

            return HasMarkerFailClosed(installPath, GetInstallInProgressMarkerPath(installPath), out diagnostic);
        }

        /// <summary>
        /// A blank path is silently ignored; otherwise exceptions from WriteMarker reach the
        /// caller.
        /// </summary>
        public static void MarkInstallInProgress(string installPath)
        {
            if (string.IsNullOrWhiteSpace(installPath))
            {
                return;
            }

            WriteMarker(installPath, GetInstallInProgressMarkerPath(installPath));
        }

        public static void MarkInstallCanceled(string installPath)
        {
            if (string.IsNullOrWhiteSpace(installPath))
            {
                return;
            }

            WriteMarker(installPath, GetInstallCanceledMarkerPath(installPath));
        }

        /// <summary>
        /// The success flag is dropped, so a marker that could not be removed goes unnoticed by
        /// callers of this form.
        /// </summary>
        public static void ClearInstallCanceledMarker(string installPath)
        {
            TryClearInstallCanceledMarker(installPath);
        }

        public static bool TryClearInstallCanceledMarker(string installPath)
        {
            return TryClearInstallCanceledMarker(installPath, out _);
        }

        /// <summary>
        /// Passes the path builder itself, so TryClearMarker computes the path inside its own try
        /// block and catches errors from it.
        /// </summary>
        internal static bool TryClearInstallCanceledMarker(string installPath, out string diagnostic)
        {
            return TryClearMarker(installPath, GetInstallCanceledMarkerPath, out diagnostic);
        }

        public static void ClearInstallInProgressMarker(string installPath)
        {
            TryClearInstallInProgressMarker(installPath);
        }

        public static bool TryClearInstallInProgressMarker(string installPath)
        {
            return TryClearInstallInProgressMarker(installPath, out _);
        }

        internal static bool TryClearInstallInProgressMarker(string installPath, out string diagnostic)
        {
            return TryClearMarker(installPath, GetInstallInProgressMarkerPath, out diagnostic);
        }

        public static string GetInstallRecoveryPath(string installPath)
        {
            return Path.Combine(
                installPath,
                ".installer-cache",
                InstallRecoveryFileName);
        }

        public static bool HasInstallRecovery(string installPath)
        {
            return HasInstallRecovery(installPath, out _);
        }

        /// <summary>
        /// Tests only that the file exists; a file with invalid JSON still counts here, while
        /// TryReadInstallRecovery would return false for it.
        /// </summary>
        internal static bool HasInstallRecovery(string installPath, out string diagnostic)
        {
            if (string.IsNullOrWhiteSpace(installPath))
            {
                diagnostic = string.Empty;
                return false;
            }

            var markerPath = GetInstallRecoveryPath(installPath);
            return HasMarkerFailClosed(installPath, markerPath, out diagnostic);
        }

        /// <summary>
        /// Normalizes the state, writes it durably through a temp file and a replacing move, then
        /// verifies it by reading it back; every failure throws.
        /// </summary>
        public static void WriteInstallRecovery(InstallRecoveryState recovery)
        {
            if (recovery == null)
            {
                throw new ArgumentNullException(nameof(recovery));
            }

            // Null state or blank target path throws before anything is written.
            if (string.IsNullOrWhiteSpace(recovery.TargetPath))
            {
                throw new ArgumentException("The installation recovery target path is empty.", nameof(recovery));
            }

            // The full path is stored back into the state, so the file's TargetPath matches what
            // TryReadInstallRecovery compares against.
            var targetPath = Path.GetFullPath(recovery.TargetPath);
            // An existing OperationId is kept across rewrites of the same operation; a new one is
            // a GUID in "N" form, 32 hex digits without hyphens.
            if (string.IsNullOrWhiteSpace(recovery.OperationId))
            {
                recovery.OperationId = Guid.NewGuid().ToString("N");
            }

            // Forced to 1 because TryReadInstallRecovery rejects any other schema, including the
            // read-back check below.
            recovery.SchemaVersion = 1;
            recovery.TargetPath = targetPath;
            recovery.UpdatedAtUtc = DateTime.UtcNow;
            // StartedAtUtc is set only while it still holds the default value, so later rewrites
            // refresh UpdatedAtUtc but keep the first start time.
            if (recovery.StartedAtUtc == default)
            {
                recovery.StartedAtUtc = recovery.UpdatedAtUtc;
            }

            var recoveryPath = GetInstallRecoveryPath(targetPath);
            // Sibling ".tmp" file; TryClearInstallRecovery removes it as well.
            var tempPath = recoveryPath + ".tmp";
            var recoveryDirectory = Path.GetDirectoryName(recoveryPath) ?? targetPath;
            // Serialized before any disk change, so a serialization error leaves the folder
            // untouched.
            var content = Newtonsoft.Json.JsonConvert.SerializeObject(
                recovery,
                Newtonsoft.Json.Formatting.Indented);
            InstallPathSafety.EnsureSafePathForMutation(targetPath, recoveryPath);
            InstallPathSafety.EnsureSafePathForMutation(targetPath, tempPath);
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(recoveryDirectory);
            GameInstallArtifacts.TryHideInstallerCacheFolder(targetPath);

            // Validate the fully resolved cache directory after the existing hidden-cache
            // marker helper has had its chance to create and hide the folder.
            InstallPathSafety.EnsureSafePathForMutation(targetPath, recoveryPath);
            InstallPathSafety.EnsureSafePathForMutation(targetPath, tempPath);
            try
            {
                // FileMode.Create truncates any leftover temp file, FileShare.None keeps other
                // handles out while writing, and WriteThrough asks the OS not to hold the writes
                // in its cache.
                using (var stream = new FileStream(
                           tempPath,
                           FileMode.Create,
                           FileAccess.Write,
                           FileShare.None,
                           4096,
                           FileOptions.WriteThrough))
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, leaveOpen: true))
                {
                    writer.Write(content);
                    // The writer flush moves buffered characters into the FileStream, then
                    // Flush(true) asks the OS to commit them to storage, so the content is on disk
                    // before the rename.
                    writer.Flush();
                    stream.Flush(flushToDisk: true);
                }

                InstallPathSafety.EnsureSafePathForMutation(targetPath, tempPath);
                InstallPathSafety.EnsureSafePathForMutation(targetPath, recoveryPath);
                // Replaces an existing recovery file in a single call instead of a delete followed
                // by a move.
                File.Move(tempPath, recoveryPath, true);
                InstallPathSafety.EnsureSafePathForMutation(targetPath, recoveryPath);
                // The read-back applies the reader's full validation, so a state whose Action is
                // None is moved into place and then rejected with this exception; a different
                // OperationId on disk also throws.
                if (!TryReadInstallRecovery(targetPath, out var written)
                    || !string.Equals(written.OperationId, recovery.OperationId, StringComparison.Ordinal))
                {
                    throw new IOException("The durable installation recovery state could not be verified after writing.");
                }
            }
            finally
            {
                // Runs on success and failure; after a successful move the temp file is gone, so
                // this usually finds nothing, and any error here is swallowed.
                try
                {
                    InstallPathSafety.EnsureSafePathForMutation(targetPath, tempPath);
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                    // The normalized recovery file and operation ID identify the
                    // state. A stale private temp file is harmless and will be
                    // overwritten by the next handoff.
                }
            }
        }

        /// <summary>
        /// Public form that passes no diagnostic writer.
        /// </summary>
        public static bool TryReadInstallRecovery(string installPath, out InstallRecoveryState? recovery)
        {
            return TryReadInstallRecovery(installPath, out recovery, null);
        }

        /// <summary>
        /// Returns false on a blank path, a missing file, unreadable JSON, a schema other than 1, a
        /// missing OperationId, a None action, or a TargetPath for another folder. Every
        /// exception is caught and reported through diagnosticWriter, which may be null.
        /// </summary>
        internal static bool TryReadInstallRecovery(
            string installPath,
            out InstallRecoveryState? recovery,
            InstallHandoffDiagnosticWriter? diagnosticWriter)
        {
            // The out value stays null on every false return.
            recovery = null;
            if (string.IsNullOrWhiteSpace(installPath))
            {
                return false;
            }

            var recoveryPath = string.Empty;
            try
            {
                // GetFullPath can throw on a malformed path; the catch below reports that and
                // returns false.
                var fullInstallPath = Path.GetFullPath(installPath);
                recoveryPath = GetInstallRecoveryPath(fullInstallPath);
                InstallPathSafety.EnsureSafePathForMutation(fullInstallPath, recoveryPath);
                // A missing file returns false without reporting anything, since no recovery is
                // the normal case.
                if (!File.Exists(recoveryPath))
                {
                    return false;
                }

                var content = File.ReadAllText(recoveryPath);
                InstallPathSafety.EnsureSafePathForMutation(fullInstallPath, recoveryPath);
                var parsed = Newtonsoft.Json.JsonConvert.DeserializeObject<InstallRecoveryState>(content);
                // PathsEqual compares full paths with trailing separators trimmed, ignoring case
                // on Windows, so "C:\Game\" matches "c:\game" there.
                if (parsed == null
                    || parsed.SchemaVersion != 1
                    || string.IsNullOrWhiteSpace(parsed.OperationId)
                    || parsed.Action == GameInstallHandoffAction.None
                    || string.IsNullOrWhiteSpace(parsed.TargetPath)
                    || !PathsEqual(parsed.TargetPath, fullInstallPath))
                {
                    // Reports which checks failed as true/false and value fields, without
                    // including the file contents.
                    InstallHandoffDiagnostics.Report(
                        diagnosticWriter,
                        "read_install_recovery_invalid_metadata",
                        recoveryPath,
                        nameof(InstallRuntimeGuard),
                        null,
                        $"Parsed={parsed != null}; SchemaVersion={parsed?.SchemaVersion}; " +
                        $"HasOperationId={!string.IsNullOrWhiteSpace(parsed?.OperationId)}; " +
                        $"Action={parsed?.Action}; HasTargetPath={!string.IsNullOrWhiteSpace(parsed?.TargetPath)}; " +
                        $"TargetMatches={(parsed != null && PathsEqual(parsed.TargetPath, fullInstallPath))}.");
                    return false;
                }

                recovery = parsed;
                return true;
            }
            catch (Exception ex)
            {
                // Names the recovery path when it was computed; if GetFullPath threw, recoveryPath
                // is still empty and the raw install path is reported.
                InstallHandoffDiagnostics.Report(
                    diagnosticWriter,
                    "read_install_recovery_failed",
                    string.IsNullOrWhiteSpace(recoveryPath) ? installPath : recoveryPath,
                    nameof(InstallRuntimeGuard),
                    ex,
                    null);
                return false;
            }
        }

        public static bool TryClearInstallRecovery(string installPath)
        {
            return TryClearInstallRecovery(installPath, out _);
        }

        /// <summary>
        /// Both deletions are attempted whatever the first returns, then presence is probed again;
        /// that probe fails closed, so a probing error makes the result false. A blank path clears
        /// nothing and returns true.
        /// </summary>
        internal static bool TryClearInstallRecovery(string installPath, out string diagnostic)
        {
            var recoveryCleared = TryClearMarker(
                installPath,
                GetInstallRecoveryPath,
                out var recoveryDiagnostic);
            var tempCleared = TryClearMarker(
                installPath,
                path => GetInstallRecoveryPath(path) + ".tmp",
                out var tempDiagnostic);
            var recoveryStillPresent = HasInstallRecovery(installPath, out var verificationDiagnostic);
            // Joins only the non-blank diagnostics with " | ", so a clean run yields an empty
            // string.
            diagnostic = CombineMarkerDiagnostics(recoveryDiagnostic, tempDiagnostic, verificationDiagnostic);
            return recoveryCleared && tempCleared && !recoveryStillPresent;
        }

        /// <summary>
        /// Fails closed: any exception from the checks or the probe returns true with a diagnostic,
        /// so callers treat an unreadable state as a present marker.
        /// </summary>
        private static bool HasMarkerFailClosed(
            string installPath,
            string markerPath,
            out string diagnostic)
        {
            try
            {
                // The check runs both before and after the probe, and the result is returned only
                // if both calls complete without throwing.
                InstallPathSafety.EnsureSafePathForMutation(installPath, markerPath);
                var hasMarker = File.Exists(markerPath);
                InstallPathSafety.EnsureSafePathForMutation(installPath, markerPath);
                diagnostic = string.Empty;
                return hasMarker;
            }
            catch (Exception ex)
            {
                diagnostic = BuildMarkerDiagnostic(
                    "check_marker_state",
                    installPath,
                    markerPath,
                    ex);
                return true;
            }
        }

        /// <summary>
        /// Writes the current UTC time in round-trip "O" format as the marker content, then tries
        /// to hide the cache folder; exceptions reach the caller.
        /// </summary>
        private static void WriteMarker(string installPath, string markerPath)
        {
            var markerDirectory = Path.GetDirectoryName(markerPath) ?? installPath;
            InstallPathSafety.EnsureSafePathForMutation(installPath, markerPath);
            Directory.CreateDirectory(markerDirectory);
            InstallPathSafety.EnsureSafePathForMutation(installPath, markerPath);
            // The callback runs the same check against installPath for each path that
            // DurableFile.WriteAllText hands to it.
            DurableFile.WriteAllText(
                markerPath,
                DateTime.UtcNow.ToString("O"),
                path => InstallPathSafety.EnsureSafePathForMutation(installPath, path));
            InstallPathSafety.EnsureSafePathForMutation(installPath, markerPath);
            GameInstallArtifacts.TryHideInstallerCacheFolder(installPath);
        }

        /// <summary>
        /// Returns true when the marker is absent afterward, including for a blank path where
        /// nothing is cleared; returns false with a diagnostic when it remains or anything throws.
        /// </summary>
        private static bool TryClearMarker(
            string? installPath,
            Func<string, string> markerPathProvider,
            out string diagnostic)
        {
            if (string.IsNullOrWhiteSpace(installPath))
            {
                diagnostic = string.Empty;
                return true;
            }

            var markerPath = string.Empty;
            try
            {
                // Called inside the try so errors building the path are caught; if it throws,
                // markerPath stays empty in the diagnostic.
                markerPath = markerPathProvider(installPath);
                InstallPathSafety.EnsureSafePathForMutation(installPath, markerPath);
                var markerExists = File.Exists(markerPath);
                InstallPathSafety.EnsureSafePathForMutation(installPath, markerPath);
                if (markerExists)
                {
                    InstallPathSafety.EnsureSafePathForMutation(installPath, markerPath);
                    File.Delete(markerPath);
                    InstallPathSafety.EnsureSafePathForMutation(installPath, markerPath);
                }

                // File.Delete returns successfully when the file is already absent.
                InstallPathSafety.EnsureSafePathForMutation(installPath, markerPath);
                var markerStillExists = File.Exists(markerPath);
                InstallPathSafety.EnsureSafePathForMutation(installPath, markerPath);
                if (!markerStillExists)
                {
                    diagnostic = string.Empty;
                    return true;
                }

                // Reached when the delete and every check completed without throwing but the file
                // is still there.
                diagnostic = $"Operation='verify_marker_removed'. InstallPath='{installPath}'. " +
                             $"MarkerPath='{markerPath}'. Marker remains after the delete attempt " +
                             "without a reported file-system exception.";
                return false;
            }
            catch (Exception ex)
            {
                diagnostic = BuildMarkerDiagnostic("clear_marker", installPath, markerPath, ex);
                return false;
            }
        }

        /// <summary>
        /// The HResult is printed as eight uppercase hex digits; for example 255 formats as
        /// 0x000000FF.
        /// </summary>
        private static string BuildMarkerDiagnostic(
            string operation,
            string installPath,
            string markerPath,
            Exception exception)
        {
            return $"Operation='{operation}'. InstallPath='{installPath}'. MarkerPath='{markerPath}'. " +
                   $"ExceptionType='{exception.GetType().FullName}'. HResult=0x{exception.HResult:X8}. " +
                   $"Exception='{exception}'.";
        }

        /// <summary>
        /// A null array is treated as empty and blank entries are dropped; if all are blank the
        /// result is an empty string.
        /// </summary>
        private static string CombineMarkerDiagnostics(params string?[] diagnostics)
        {
            return string.Join(
                " | ",
                (diagnostics ?? Array.Empty<string?>())
                    .Where(diagnostic => !string.IsNullOrWhiteSpace(diagnostic)));
        }

        /// <summary>
        /// Removes the "Launcher.exe.old" file left by PrepareRunningLauncherForExtraction; a
        /// failed delete is only written to the console.
        /// </summary>
        public static void CleanupRenamedLauncherBackup(string? installDirectory)
        {
            if (string.IsNullOrWhiteSpace(installDirectory))
            {
                return;
            }

            var launcherBackupPath = Path.Combine(installDirectory, "Launcher.exe" + LauncherOldSuffix);
            try
            {
                if (File.Exists(launcherBackupPath))
                {
                    File.Delete(launcherBackupPath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[InstallRuntimeGuard] Could not delete renamed launcher backup '{launcherBackupPath}': {ex.Message}");
            }
        }

        /// <summary>
        /// Checks client.exe before Launcher.exe and returns the localized message for the first
        /// one found running, or null when neither is or the path is blank.
        /// </summary>
        public static string? GetBlockingProcessError(string targetPath)
        {
            if (string.IsNullOrWhiteSpace(targetPath))
            {
                return null;
            }

            var gamePath = Path.Combine(targetPath, "client.exe");
            // The current process is excluded by IsOtherProcessRunningFromPath, so a launcher
            // running from this folder does not block itself.
            if (IsOtherProcessRunningFromPath(gamePath))
            {
                // Falls back to the English text when the resource key is missing.
                return GetInstallText(
                    "GameInstallClientRunning",
                    "Close the game before installing or repairing in this folder.");
            }

            var launcherPath = Path.Combine(targetPath, "Launcher.exe");
            if (IsOtherProcessRunningFromPath(launcherPath))
            {
                return GetInstallText(
                    "GameInstallLauncherRunning",
                    "Close the other launcher instance in this folder before continuing installation.");
            }

            return null;
        }

        /// <summary>
        /// Acts only when the current process is the Launcher.exe inside the target folder; it
        /// removes an older backup and renames the running file to the ".old" name, leaving
        /// "Launcher.exe" free for the extracted copy.
        /// </summary>
        public static void PrepareRunningLauncherForExtraction(
            string targetPath,
            string? currentProcessPath)
        {
            if (string.IsNullOrWhiteSpace(targetPath) || string.IsNullOrWhiteSpace(currentProcessPath))
            {
                return;
            }

            var launcherPath = Path.Combine(targetPath, "Launcher.exe");
            if (!PathsEqual(currentProcessPath, launcherPath))
            {
                return;
            }

            var oldPath = launcherPath + LauncherOldSuffix;
            try
            {
                // The old backup is removed first so the rename does not collide with it.
                if (File.Exists(oldPath))
                {
                    File.Delete(oldPath);
                }

                if (File.Exists(launcherPath))
                {
                    File.Move(launcherPath, oldPath);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown, so the caller continues with the install either
                // way.
                Console.WriteLine($"[InstallRuntimeGuard] Could not rename running launcher before extraction: {ex.Message}");
            }
        }

        /// <summary>
        /// Looks up processes by file name without extension, for example "client" for
        /// "...\client.exe", then keeps only those whose executable path equals the full target
        /// path. Each Process is disposed, and errors for a single process are skipped.
        /// </summary>
        public static bool IsOtherProcessRunningFromPath(string executablePath)
        {
            if (string.IsNullOrWhiteSpace(executablePath))
            {
                return false;
            }

            var fullPath = Path.GetFullPath(executablePath);
            var processName = Path.GetFileNameWithoutExtension(fullPath);
            var currentProcessPath = Environment.ProcessPath;
            var currentProcessId = Environment.ProcessId;
            foreach (var process in Process.GetProcessesByName(processName))
            {
                try
                {
                    var processPath = GetProcessImagePath(process);
                    // The main module path is tried when the image path is missing or different.
                    if (!PathsEqual(processPath, fullPath))
                    {
                        processPath = TryGetMainModulePath(process);
                    }

                    if (string.IsNullOrWhiteSpace(processPath) || !PathsEqual(processPath, fullPath))
                    {
                        continue;
                    }

                    // The current process is skipped only when both path and ID match, so another
                    // instance started from the same file still counts as running.
                    if (PathsEqual(processPath, currentProcessPath) && process.Id == currentProcessId)
                    {
                        continue;
                    }

                    return true;
                }
                catch
                {
                    // Process access can fail for protected or already-exited processes.
                }
                finally
                {
                    process.Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// On Windows queries the image path with a 1024-character buffer; if the handle cannot be
        /// opened, the query fails, or on other systems, it falls back to the main module path.
        /// </summary>
        private static string? GetProcessImagePath(Process process)
        {
            if (OperatingSystem.IsWindows())
            {
                var handle = OpenProcess(ProcessQueryLimitedInformation, false, process.Id);
                if (handle != IntPtr.Zero)
                {
                    try
                    {
                        var buffer = new StringBuilder(1024);
                        var size = buffer.Capacity;
                        if (QueryFullProcessImageName(handle, 0, buffer, ref size))
                        {
                            // Uses the length the call wrote back, not the buffer capacity.
                            return buffer.ToString(0, size);
                        }
                    }
                    finally
                    {
                        // The handle is closed in finally, whether or not the query succeeded.
                        CloseHandle(handle);
                    }
                }
            }

            return TryGetMainModulePath(process);
        }

        /// <summary>
        /// Reading MainModule can throw for protected or exited processes; any exception becomes
        /// null.
        /// </summary>
        private static string? TryGetMainModulePath(Process process)
        {
            try
            {
                return process.MainModule?.FileName;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A blank side returns false, so two blank paths never match. Relative paths resolve
        /// against the current directory before trimming trailing separators; case is ignored only
        /// on Windows.
        /// </summary>
        private static bool PathsEqual(string? left, string? right)
        {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return false;
            }

            return string.Equals(
                Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        /// <summary>
        /// Looks the key up for the resource culture and uses the fallback when it returns null.
        /// </summary>
        private static string GetInstallText(string key, string fallback)
        {
            return SoltaLor.Assets.Resources.Resources.ResourceManager.GetString(key, SoltaLor.Assets.Resources.Resources.Culture)
                ?? fallback;
        }
    }

    /// <summary>
    /// Recovery data stored as indented JSON by WriteInstallRecovery. When Newtonsoft populates a
    /// new instance, properties missing from the file keep these initializers, so an absent
    /// SchemaVersion reads as 1 and an absent Action as Install.
    /// </summary>
    public sealed class InstallRecoveryState
    {
        public int SchemaVersion { get; set; } = 1;

        public string OperationId { get; set; } = string.Empty;

        public string TargetPath { get; set; } = string.Empty;

        public GameInstallHandoffAction Action { get; set; } = GameInstallHandoffAction.Install;

        public bool CreateDesktopShortcut { get; set; } = true;

        public bool CreateStartMenuShortcut { get; set; } = true;

        public string GameLanguageCode { get; set; } = "eneu";

        public string ManifestNamespace { get; set; } = string.Empty;

        public RequestedInstallPathSource RequestedPathSource { get; set; }

        public bool DeleteInterfaceSettings { get; set; }

        public long ConfigId { get; set; }

        public InstallRecoveryPhase Phase { get; set; }

        public DateTime StartedAtUtc { get; set; }

        public DateTime UpdatedAtUtc { get; set; }

        /// <summary>
        /// Number of automatic resume attempts made for this recovery state.
        /// </summary>
        public int AutoResumeAttempts { get; set; }

        public long AutoResumeProgressBytes { get; set; }

        /// <summary>
        /// Phase associated with <see cref="AutoResumeProgressBytes"/>.
        /// </summary>
        public InstallRecoveryPhase AutoResumeProgressPhase { get; set; }

        /// <summary>
        /// UTC time at which an automatic resume attempt was claimed, if any.
        /// </summary>
        public DateTime? AutoResumeClaimedUtc { get; set; }
    }

    /// <summary>
    /// Install screen settings rebuilt from command-line arguments by
    /// InstallScreenSessionArguments.TryRead; init-only, so they cannot change after creation.
    /// </summary>
    public sealed class InstallScreenSessionState
    {
        public string TargetPath { get; init; } = string.Empty;

        public bool CreateDesktopShortcut { get; init; } = true;

        public bool CreateStartMenuShortcut { get; init; } = true;
    }

    /// <summary>
    /// Encodes the install screen settings as "--name=value" arguments and reads them back.
    /// </summary>
    public static class InstallScreenSessionArguments
    {
        internal const string InstallPathArgument = "--install-path";
        internal const string DesktopShortcutArgument = "--install-desktop-shortcut";
        internal const string StartMenuShortcutArgument = "--install-start-menu-shortcut";

        /// <summary>
        /// Lazily yields the path argument only when InstallPathService accepts it as fully
        /// qualified, then both flags as "1" or "0". Example: an accepted path with true and false
        /// yields three arguments ending in "=1" and "=0"; a rejected path yields only the two
        /// flags.
        /// </summary>
        public static IEnumerable<string> Create(
            string targetPath,
            bool createDesktopShortcut,
            bool createStartMenuShortcut)
        {
            if (InstallPathService.IsFullyQualifiedInstallPath(targetPath))
            {
                yield return InstallPathArgument + "=" + targetPath;
            }

            yield return DesktopShortcutArgument + "=" + (createDesktopShortcut ? "1" : "0");
            yield return StartMenuShortcutArgument + "=" + (createStartMenuShortcut ? "1" : "0");
        }

        /// <summary>
        /// Matches on the name prefix alone, ignoring case and ignoring whether the value is valid.
        /// </summary>
        public static bool IsSessionArgument(string? argument)
        {
            return TryGetArgumentValue(argument, InstallPathArgument, out _)
                   || TryGetArgumentValue(argument, DesktopShortcutArgument, out _)
                   || TryGetArgumentValue(argument, StartMenuShortcutArgument, out _);
        }

        /// <summary>
        /// Later arguments overwrite earlier ones and unknown arguments are ignored. Both flags
        /// must end up as "1" or "0"; the path is optional and becomes empty when not fully
        /// qualified. On false, state is null despite its non-nullable type.
        /// </summary>
        public static bool TryRead(
            IEnumerable<string> arguments,
            out InstallScreenSessionState state)
        {
            var targetPath = string.Empty;
            bool? createDesktopShortcut = null;
            bool? createStartMenuShortcut = null;
            foreach (var argument in arguments ?? Array.Empty<string>())
            {
                if (TryGetArgumentValue(argument, InstallPathArgument, out var value))
                {
                    targetPath = InstallPathService.IsFullyQualifiedInstallPath(value)
                        ? value
                        : string.Empty;
                }
                else if (TryGetArgumentValue(argument, DesktopShortcutArgument, out value))
                {
                    // A bad value resets the flag to null, so "=1" followed by "=yes" makes
                    // TryRead return false.
                    createDesktopShortcut = ParseFlag(value);
                }
                else if (TryGetArgumentValue(argument, StartMenuShortcutArgument, out value))
                {
                    createStartMenuShortcut = ParseFlag(value);
                }
            }

            if (!createDesktopShortcut.HasValue || !createStartMenuShortcut.HasValue)
            {
                state = null!;
                return false;
            }

            state = new InstallScreenSessionState
            {
                TargetPath = targetPath,
                CreateDesktopShortcut = createDesktopShortcut.Value,
                CreateStartMenuShortcut = createStartMenuShortcut.Value,
            };
            return true;
        }

        /// <summary>
        /// Only the exact strings "1" and "0" are accepted; "true", " 1" or an empty value give
        /// null.
        /// </summary>
        private static bool? ParseFlag(string? value)
        {
            return value switch
            {
                "1" => true,
                "0" => false,
                _ => null,
            };
        }

        /// <summary>
        /// The prefix includes "=", so "--install-path-x=..." does not match "--install-path"; the
        /// value is everything after that prefix and may be empty.
        /// </summary>
        private static bool TryGetArgumentValue(
            string? argument,
            string name,
            out string value)
        {
            var prefix = name + "=";
            if (argument != null
                && argument.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                value = argument[prefix.Length..];
                return true;
            }

            value = string.Empty;
            return false;
        }
    }
}
