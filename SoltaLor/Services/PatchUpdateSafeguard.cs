/*
 * Guards the launcher's patch workflow by checking patch executable names and paths, and by
 * checking that a manifest of source-to-target updates forms one advancing chain from the
 * installed version to a target. It also tracks an in-progress patch through a JSON marker file
 * and an update.inf backup kept in the game directory. A run validates the chain, calls
 * BeginPendingPatch before starting a patch, and then calls CompletePendingPatch or
 * CancelPendingPatchBeforeStart. On a later launch, TryReadPendingPatch, ClassifyUpdateInf,
 * TryResolveRecoveryManifest and EvaluateRecovery decide how to resume. The patcher's patchlog.txt
 * is parsed for its last session and phase. Versions are compared numerically after their ".en"
 * suffix is removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using SoltaLor.Assets.Resources;
using Newtonsoft.Json;

namespace SoltaLor.Services
{
    internal static class PatchUpdateSafeguard
    {
        /// <summary>
        /// Upper bound on the number of patch files in one chain. When a chain needs more than
        /// this, ValidateChain reports ExceedsPatchLimit and then counts the full length with no
        /// limit.
        /// </summary>
        internal const int MaximumSafePatchCount = 60;
        /// <summary>
        /// Phase strings built by ReadPackagePhase and matched again by IsPackageWriteInterrupted,
        /// GetPackageErrorFile and GetDiskSpaceShortageDrive. A prefix changed here changes both
        /// the writing and the matching.
        /// </summary>
        private const string PackageMergePhasePrefix = "package_merge:";
        private const string PackageSavePhasePrefix = "package_save:";
        private const string PackageErrorPhase = "package_error";
        private const string DiskSpacePhasePrefix = "disk_space:";
        /// <summary>
        /// GetLastPatchLogPhase returns this when the log's last session names a different patch
        /// file than the caller asked about.
        /// </summary>
        internal const string OtherPatchSessionPhase = "other_patch_session";
        /// <summary>
        /// Full suffix of leftover merged packages. CleanupKnownPatcherArtifacts removes only the
        /// trailing ".IspaniaData" part to find the matching source package.
        /// </summary>
        private const string MergedPackageSuffix = ".fdb.IspaniaData";
        /// <summary>
        /// Attempt limits compared against PendingPatchInfo.AttemptCount. An automatic recovery may
        /// run a patch at most twice and a user-initiated one at most three times;
        /// TryValidatePendingPatchInfo also rejects markers above the user limit.
        /// </summary>
        internal const int MaximumAutomaticPatchAttempts = 2;
        internal const int MaximumUserPatchAttempts = 3;
        /// <summary>
        /// Name of the marker that records the in-progress patch. While it exists,
        /// BeginPendingPatch refuses to start and CleanupStalePatchInstallers deletes nothing.
        /// </summary>
        internal const string PendingPatchFileName = "DraviLix.patch.pending";
        /// <summary>
        /// Copy of update.inf taken by BeginPendingPatch. TryRestoreUpdateInfBackup puts it back
        /// only when its version equals the pending patch's source.
        /// </summary>
        internal const string UpdateInfBackupFileName = "DraviLix.update.inf.backup";
        private const string UpdateInfFileName = "update.inf";
        /// <summary>
        /// ClearPendingPatchAfterInstall renames patchlog.txt to this name, so later log reads no
        /// longer see the finished session.
        /// </summary>
        internal const string PatchLogBeforeInstallFileName = "patchlog.before-install.txt";
        /// <summary>
        /// Characters rejected in patch file names on every platform, together with any control
        /// character below a space.
        /// </summary>
        private const string WindowsInvalidFileNameChars = "<>:\"/\\|?*";

        /// <summary>
        /// Maps a source version to the target that its patch file name declares. This covers
        /// manifest entries whose Target field equals their own source. ValidateChainCore and
        /// TryResolveRecoveryManifest accept such an entry only when the file name's target, or the
        /// pending target, equals the mapped value.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> HistoricalSelfLoopTargets =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["8.1.3.1027.en"] = "8.2.0.1209.en",
                ["11.0.0.1006.en"] = "11.0.0.1007.en",
            };

        /// <summary>
        /// Four dot-separated numbers followed by ".en", with case ignored. TryParseVersion removes
        /// the last three characters before handing the rest to Version.TryParse.
        /// </summary>
        private static readonly Regex VersionRegex = new(
            @"^\d+\.\d+\.\d+\.\d+\.en$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Exactly 32 hex digits in either case. NormalizeMd5 upper-cases values, so they line up
        /// with the output of CalculateMd5.
        /// </summary>
        private static readonly Regex Md5Regex = new(
            "^[0-9a-f]{32}$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Matches patch_&lt;source&gt;_&lt;target&gt;[_tag].exe. For example,
        /// "patch_1.0.0.1.en_1.0.0.2.en_b.exe" gives source 1.0.0.1.en and target 1.0.0.2.en. The
        /// optional tag may contain only letters, digits, dots, underscores and hyphens.
        /// </summary>
        private static readonly Regex PatchFileRegex = new(
            @"^patch_(?<source>\d+\.\d+\.\d+\.\d+\.en)_(?<target>\d+\.\d+\.\d+\.\d+\.en)(?:_[A-Za-z0-9._-]+)?\.exe$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Captures the version inside a "Patch Success(...)" log entry. The reader counts it only
        /// when that version equals the session target.
        /// </summary>
        private static readonly Regex PatchSuccessRegex = new(
            @"Patch Success\((?<target>\d+\.\d+\.\d+\.\d+\.en)\)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Captures the process return code from a log line, including a minus sign, so that a
        /// negative code also counts as a non-zero exit.
        /// </summary>
        private static readonly Regex PatchExitRegex = new(
            @"Exit retCode=(?<code>-?\d+)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Runs the checks in a fixed order and returns on the first failure, with a localized
        /// message that falls back to English. On success, safeFileName is the candidate unchanged;
        /// on failure it is an empty string. Running the naming pattern last lets callers see the
        /// specific reason, such as a path or a bad character, before the generic pattern error.
        /// </summary>
        internal static bool TryValidatePatchFileName(
            string? candidate,
            out string safeFileName,
            out string? error)
        {
            safeFileName = string.Empty;
            error = null;

            if (string.IsNullOrEmpty(candidate))
            {
                error = GetResource("PatchFilenameEmpty", "Patch filename is empty.");
                return false;
            }

            // Comparing the name with its trimmed form catches leading or trailing whitespace, as
            // in " patch_1.0.0.1.en_1.0.0.2.en.exe".
            if (!string.Equals(candidate, candidate.Trim(), StringComparison.Ordinal))
            {
                error = GetResource(
                    "PatchFilenameWhitespace",
                    "Patch filename contains leading or trailing whitespace.");
                return false;
            }

            // Rejects rooted names and any slash or backslash. The GetFileName comparison also
            // rejects anything else the platform treats as a directory part.
            if (Path.IsPathRooted(candidate) ||
                candidate.IndexOfAny(['/', '\\']) >= 0 ||
                !string.Equals(Path.GetFileName(candidate), candidate, StringComparison.Ordinal))
            {
                error = GetResource(
                    "PatchFilenameContainsPath",
                    "Patch filename must not contain a path.");
                return false;
            }

            // Rejects ".." anywhere in the name, even where it could not step out of the
            // directory, as in "patch_..exe".
            if (candidate.Contains("..", StringComparison.Ordinal))
            {
                error = GetResource(
                    "PatchFilenameParentDirectory",
                    "Patch filename must not contain a parent-directory marker.");
                return false;
            }

            // Windows-invalid characters are rejected on every operating system, so a name
            // accepted here can also be used on Windows.
            foreach (var character in candidate)
            {
                if (character < ' ' || WindowsInvalidFileNameChars.IndexOf(character) >= 0)
                {
                    error = GetResource(
                        "PatchFilenameInvalidCharacter",
                        "Patch filename contains an invalid Windows filename character.");
                    return false;
                }
            }

            if (!PatchFileRegex.IsMatch(candidate))
            {
                error = GetResource(
                    "PatchFilenameUnexpectedPattern",
                    "Patch filename does not match the expected executable naming pattern.");
                return false;
            }

            safeFileName = candidate;
            return true;
        }

        /// <summary>
        /// Validates the name again before building paths, and throws InvalidDataException with the
        /// validation message when it fails. The download goes to "temp_"+name in the same
        /// directory, and the final file goes next to it. Both paths pass through
        /// EnsurePathWithinDirectory, so each result is a full path inside the game directory.
        /// </summary>
        internal static PatchFilePaths ResolvePatchFilePaths(string directory, string patchFileName)
        {
            if (!TryValidatePatchFileName(patchFileName, out var safeFileName, out var error))
                throw new InvalidDataException(error ?? "Patch filename is invalid.");

            return new PatchFilePaths
            {
                FileName = safeFileName,
                TemporaryPath = EnsurePathWithinDirectory(
                    directory,
                    Path.Combine(directory, "temp_" + safeFileName)),
                DestinationPath = EnsurePathWithinDirectory(
                    directory,
                    Path.Combine(directory, safeFileName)),
            };
        }

        /// <summary>
        /// Returns the full form of candidatePath when it lies strictly below directory, and throws
        /// otherwise. Adding a trailing separator to the root stops sibling folders from matching.
        /// For example, with root "C:\Game", "C:\GameOther\x" is rejected, and so is "C:\Game"
        /// itself. Letter case is ignored only on Windows.
        /// </summary>
        internal static string EnsurePathWithinDirectory(string directory, string candidatePath)
        {
            if (string.IsNullOrWhiteSpace(directory))
                throw new ArgumentException("Patch directory is empty.", nameof(directory));
            if (string.IsNullOrWhiteSpace(candidatePath))
                throw new ArgumentException("Patch path is empty.", nameof(candidatePath));

            // Trimming and then adding one separator gives "C:\Game\" whether the input ends in a
            // separator or not. The EndsWith check avoids doubling the separator when the root
            // keeps its own separator.
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
            var candidate = Path.GetFullPath(candidatePath);
            var rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar)
                ? root
                : root + Path.DirectorySeparatorChar;
            var comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

            if (!candidate.StartsWith(rootWithSeparator, comparison))
                throw new InvalidDataException($"Patch path is outside the game directory: {candidatePath}");

            return candidate;
        }

        /// <summary>
        /// Decides whether the last patchlog session leaves update.inf in a state from which
        /// another chain may start. The result is Safe when there is no readable session, when
        /// update.inf was never upgraded, or when the installed version has reached or passed the
        /// session target. In every other case it is Blocked, with a reason that depends on the
        /// evidence. For example, take a 1.0.0.1.en -&gt; 1.0.0.2.en session with success and exit
        /// 0 logged while update.inf still reads 1.0.0.1.en: it gives the version-mismatch message.
        /// </summary>
        internal static PatchSafetyInspectionResult InspectLastPatchSession(
            string directory,
            string currentVersion)
        {
            var patchLogPath = Path.Combine(directory, "patchlog.txt");
            if (!TryReadLastPatchSession(
                    patchLogPath,
                    out var sourceVersion,
                    out var targetVersion,
                    out var startedUpdateInfUpgrade,
                    out var hasSuccess,
                    out var hasSuccessfulExit,
                    out _))
            {
                return Safe();
            }

            if (!startedUpdateInfUpgrade)
                return Safe();

            // A version newer than the session target means a later update has since completed, so
            // the old session no longer matters. This applies only when both versions parse.
            if (TryParseVersion(currentVersion, out var installedVersion) &&
                TryParseVersion(targetVersion, out var sessionTargetVersion) &&
                installedVersion > sessionTargetVersion)
            {
                return Safe();
            }

            if (VersionsEqual(currentVersion, targetVersion))
                return Safe();

            // A blank version is shown as the localized "missing or unreadable" text. This value
            // appears only in the version-mismatch message.
            var displayedVersion = string.IsNullOrWhiteSpace(currentVersion)
                ? GetResource("PatchVersionMissingOrUnreadable", "missing or unreadable")
                : currentVersion;
            // Reasons are chosen in order: no success line first, then a success line without a
            // zero exit code, and otherwise a success whose target differs from update.inf.
            var reason = !hasSuccess
                ? FormatResource(
                    "PatchSafetyDidNotFinishFormat",
                    "The last {0} -> {1} patch changed update.inf but did not finish successfully.",
                    sourceVersion,
                    targetVersion)
                : !hasSuccessfulExit
                    ? FormatResource(
                        "PatchSafetyNoSuccessfulExitFormat",
                        "The last {0} -> {1} patch reported success but did not record a successful process exit.",
                        sourceVersion,
                        targetVersion)
                    : FormatResource(
                        "PatchSafetyVersionMismatchFormat",
                        "The last {0} -> {1} patch reported success, but update.inf contains {2}.",
                        sourceVersion,
                        targetVersion,
                        displayedVersion);

            return new PatchSafetyInspectionResult
            {
                Status = PatchSafetyStatus.Blocked,
                Error = $"{reason} {GetResource("PatchSafetyStoppedBeforeAnotherChain", "The launcher stopped before downloading another patch chain.")}",
            };
        }

        /// <summary>
        /// The return value means "a marker file exists", not "the marker is valid". A true result
        /// can come with a null pendingPatch and an error set, so callers must check pendingPatch.
        /// Two formats are read: a JSON object, and a legacy marker holding only the patch file
        /// name.
        /// </summary>
        internal static bool TryReadPendingPatch(
            string directory,
            out PendingPatchInfo? pendingPatch,
            out string? error)
        {
            pendingPatch = null;
            error = null;

            var markerPath = Path.Combine(directory, PendingPatchFileName);
            if (!File.Exists(markerPath))
                return false;

            try
            {
                var content = File.ReadAllText(markerPath, Encoding.UTF8).Trim();
                if (content.StartsWith('{'))
                {
                    // A JSON marker is accepted only after TryValidatePendingPatchInfo passes. On
                    // failure, the error is set and pendingPatch stays null.
                    var candidate = JsonConvert.DeserializeObject<PendingPatchInfo>(content);
                    if (!TryValidatePendingPatchInfo(candidate, out error))
                        return true;

                    pendingPatch = candidate;
                    return true;
                }

                // The legacy form takes its versions from the file name and its times from the
                // marker's last write time. It starts at attempt 1 and carries no MD5 and no
                // package list.
                var fileName = content;
                if (!TryGetPatchVersions(fileName, out var sourceVersion, out var targetVersion))
                {
                    error = FormatResource(
                        "PatchSafetyInvalidPendingFilenameFormat",
                        "The pending patch marker contains an invalid patch filename: {0}.",
                        fileName);
                    return true;
                }

                var startedUtc = new DateTimeOffset(File.GetLastWriteTimeUtc(markerPath));
                pendingPatch = new PendingPatchInfo
                {
                    FileName = fileName,
                    SourceVersion = sourceVersion,
                    TargetVersion = targetVersion,
                    StartedUtc = startedUtc,
                    LastAttemptUtc = startedUtc,
                    AttemptCount = 1,
                    IsLegacyMarker = true,
                };
                return true;
            }
            catch (Exception ex)
            {
                error = FormatResource(
                    "PatchSafetyPendingMarkerReadFailedFormat",
                    "The pending patch marker could not be read: {0}",
                    ex.Message);
                return true;
            }
        }

        /// <summary>
        /// The order matters. The name and the optional MD5 are checked first, an existing marker
        /// stops the call, update.inf is backed up, the client packages are listed, and the marker
        /// is written last. Because any earlier failure throws, a marker written here always comes
        /// after a backup taken in the same call.
        /// </summary>
        internal static void BeginPendingPatch(
            string directory,
            string patchFileName,
            string? expectedMd5 = null)
        {
            if (!TryGetPatchVersions(patchFileName, out var sourceVersion, out var targetVersion))
            {
                throw new InvalidDataException($"Patch filename {patchFileName} is invalid.");
            }

            // A blank MD5 is allowed and is stored as null by NormalizeMd5. A non-blank one must
            // be 32 hex digits.
            if (!string.IsNullOrWhiteSpace(expectedMd5) && !Md5Regex.IsMatch(expectedMd5))
                throw new InvalidDataException($"Patch {patchFileName} has an invalid MD5 checksum.");

            var markerPath = Path.Combine(directory, PendingPatchFileName);
            // Only one patch may be pending at a time. The existing marker must be cleared or
            // recovered first.
            if (File.Exists(markerPath))
                throw new InvalidOperationException("A previous patch is still pending recovery.");

            BackupUpdateInf(directory);

            // A failed package listing is tolerated. A null Packages value makes
            // GetMissingClientPackages report nothing missing.
            IReadOnlyList<string>? packages;
            try
            {
                packages = ListClientPackages(directory);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                packages = null;
            }

            // On the first attempt, StartedUtc and LastAttemptUtc are the same instant and
            // AttemptCount is 1. TryPreparePendingPatchRetry later advances the last two.
            var startedUtc = DateTimeOffset.UtcNow;
            WritePendingPatchAtomically(
                directory,
                new PendingPatchInfo
                {
                    FileName = patchFileName,
                    SourceVersion = sourceVersion,
                    TargetVersion = targetVersion,
                    ExpectedMd5 = NormalizeMd5(expectedMd5),
                    StartedUtc = startedUtc,
                    LastAttemptUtc = startedUtc,
                    AttemptCount = 1,
                    Packages = packages,
                });
        }

        /// <summary>
        /// When update.inf is absent, any old backup is deleted, so a backup from an earlier patch
        /// cannot be restored against this one. Otherwise the file is copied through a temporary
        /// file.
        /// </summary>
        private static void BackupUpdateInf(string directory)
        {
            var updateInfPath = Path.Combine(directory, UpdateInfFileName);
            var backupPath = Path.Combine(directory, UpdateInfBackupFileName);
            if (!File.Exists(updateInfPath))
            {
                DeleteIfExists(backupPath);
                return;
            }

            CopyAtomically(updateInfPath, backupPath);
        }

        internal static PatchUpdateInfState ClassifyUpdateInf(
            string currentVersion,
            string clientExeVersion,
            PendingPatchInfo pendingPatch)
        {
            if (VersionsEqual(currentVersion, pendingPatch.SourceVersion) ||
                VersionsEqual(currentVersion, pendingPatch.TargetVersion))
            {
                return PatchUpdateInfState.MatchesPatch;
            }

            if (TryParseVersion(currentVersion, out var currentParsed) &&
                TryParseVersion(pendingPatch.TargetVersion, out var targetParsed) &&
                currentParsed > targetParsed)
            {
                return PatchUpdateInfState.OtherClient;
            }

            // A blank exe version becomes null, which VersionsEqual never treats as equal to
            // anything.
            var clientExeDefinedVersion = string.IsNullOrWhiteSpace(clientExeVersion)
                ? null
                : clientExeVersion.Trim() + ".en";

            if (VersionsEqual(clientExeDefinedVersion, pendingPatch.SourceVersion) ||
                VersionsEqual(clientExeDefinedVersion, pendingPatch.TargetVersion))
            {
                return PatchUpdateInfState.Damaged;
            }

            if (VersionsEqual(clientExeDefinedVersion, currentVersion))
                return PatchUpdateInfState.OtherClient;

            if (TryParseVersion(currentVersion, out _) || TryParseVersion(clientExeDefinedVersion, out _))
                return PatchUpdateInfState.Unverified;

            return PatchUpdateInfState.Damaged;
        }

        /// <summary>
        /// Restores update.inf from the backup only when the backup exists and its version, read by
        /// the caller's readVersion, equals the pending source. Any exception from readVersion
        /// returns false, but copy failures still throw. A backup with a different version is left
        /// in place and not used.
        /// </summary>
        internal static bool TryRestoreUpdateInfBackup(
            string directory,
            PendingPatchInfo pendingPatch,
            Func<string, string> readVersion)
        {
            var backupPath = Path.Combine(directory, UpdateInfBackupFileName);
            if (!File.Exists(backupPath))
                return false;

            string backupVersion;
            try
            {
                backupVersion = readVersion(backupPath);
            }
            catch
            {
                return false;
            }

            if (!VersionsEqual(backupVersion, pendingPatch.SourceVersion))
                return false;

            CopyAtomically(backupPath, Path.Combine(directory, UpdateInfFileName));
            return true;
        }

        /// <summary>
        /// Returns the names, not paths, of the top-level *.fdb files in the fdb folder, sorted
        /// ignoring case. A missing folder gives an empty list. The EndsWith check keeps only names
        /// that really end in ".fdb".
        /// </summary>
        internal static IReadOnlyList<string> ListClientPackages(string directory)
        {
            var fdbDirectory = Path.Combine(directory, "fdb");
            if (!Directory.Exists(fdbDirectory))
                return Array.Empty<string>();

            var packages = new List<string>();
            foreach (var path in Directory.EnumerateFiles(fdbDirectory, "*.fdb", SearchOption.TopDirectoryOnly))
            {
                if (path.EndsWith(".fdb", StringComparison.OrdinalIgnoreCase))
                    packages.Add(Path.GetFileName(path));
            }

            packages.Sort(StringComparer.OrdinalIgnoreCase);
            return packages;
        }

        /// <summary>
        /// Opens each package for read/write with no sharing and closes it at once, so the file
        /// contents are not changed. The first package whose open fails with an HResult low word of
        /// 32 or 33 is returned in lower case. Other IO or access errors skip that package. An
        /// unreadable or missing fdb folder gives null. Which package counts as first follows
        /// GetFiles order, which is not sorted.
        /// </summary>
        internal static string? FindLockedClientPackage(string directory)
        {
            string[] packages;
            try
            {
                packages = Directory.GetFiles(Path.Combine(directory, "fdb"), "*.fdb");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }

            foreach (var package in packages)
            {
                try
                {
                    using (new FileStream(package, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        // The handle is intentionally closed immediately.
                    }
                }
                catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33)
                {
                    return Path.GetFileName(package).ToLowerInvariant();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    continue;
                }
            }

            return null;
        }

        /// <summary>
        /// Compares the package names recorded by BeginPendingPatch with the files now in fdb. A
        /// null list, from a legacy marker or a failed listing, gives an empty result.
        /// </summary>
        internal static IReadOnlyList<string> GetMissingClientPackages(
            string directory,
            PendingPatchInfo pendingPatch)
        {
            if (pendingPatch.Packages == null)
                return Array.Empty<string>();

            var missing = new List<string>();
            foreach (var fileName in pendingPatch.Packages)
            {
                // Blank entries and entries with any directory part are skipped, so only names
                // directly inside fdb are checked.
                if (string.IsNullOrWhiteSpace(fileName) ||
                    !string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal))
                {
                    continue;
                }

                if (!File.Exists(Path.Combine(directory, "fdb", fileName)))
                    missing.Add(fileName);
            }

            return missing;
        }

        /// <summary>
        /// Moves patchlog.txt aside, replacing any earlier before-install copy, so later session
        /// reads start from a fresh log. It then deletes the backup and the marker. The marker goes
        /// last, so a failure before that point leaves the patch still marked as pending.
        /// </summary>
        internal static void ClearPendingPatchAfterInstall(string directory)
        {
            var patchLogPath = Path.Combine(directory, "patchlog.txt");
            if (File.Exists(patchLogPath))
            {
                File.Move(
                    patchLogPath,
                    Path.Combine(directory, PatchLogBeforeInstallFileName),
                    overwrite: true);
            }

            DeleteIfExists(Path.Combine(directory, UpdateInfBackupFileName));
            DeleteIfExists(Path.Combine(directory, PendingPatchFileName));
        }

        /// <summary>
        /// Copies to a uniquely named .tmp file beside the destination, then moves it over the
        /// destination. Attributes are cleared first, so a read-only destination does not block the
        /// replace. The finally block removes the temporary file if the move did not happen.
        /// Cleanup errors are ignored while the original exception still propagates.
        /// </summary>
        private static void CopyAtomically(string sourcePath, string destinationPath)
        {
            var backupPath = destinationPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.Copy(sourcePath, backupPath);
                if (File.Exists(destinationPath))
                    File.SetAttributes(destinationPath, FileAttributes.Normal);
                File.Move(backupPath, destinationPath, overwrite: true);
            }
            finally
            {
                try
                {
                    if (File.Exists(backupPath))
                        File.Delete(backupPath);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Attributes are reset before deleting, so a read-only file can still be removed. A
        /// missing file is not an error.
        /// </summary>
        private static void DeleteIfExists(string path)
        {
            if (!File.Exists(path))
                return;

            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }

        /// <summary>
        /// Checks the retry limit and the manifest MD5, then writes a new marker with
        /// AttemptCount+1 and LastAttemptUtc set to now. The original StartedUtc and package list
        /// are kept. Unlike BeginPendingPatch, an MD5 is required here. Example: an automatic retry
        /// at AttemptCount 1 becomes 2, the next automatic one is refused, and a user retry at 2
        /// may still become 3. The marker is always rewritten as JSON, so a legacy plain-name
        /// marker is replaced.
        /// </summary>
        internal static bool TryPreparePendingPatchRetry(
            string directory,
            PendingPatchInfo pendingPatch,
            string expectedMd5,
            bool userInitiated,
            out PendingPatchInfo? updatedPatch,
            out string? error)
        {
            updatedPatch = null;
            error = null;

            var retryLimit = userInitiated
                ? MaximumUserPatchAttempts
                : MaximumAutomaticPatchAttempts;
            if (pendingPatch.AttemptCount >= retryLimit)
            {
                error = $"Patch retry limit reached ({pendingPatch.AttemptCount}/{retryLimit}).";
                return false;
            }

            if (!Md5Regex.IsMatch(expectedMd5 ?? string.Empty))
            {
                error = "The recovery manifest contains an invalid MD5 checksum.";
                return false;
            }

            // StateVersion is set to 1 because TryValidatePendingPatchInfo accepts no other value
            // when the marker is read back.
            updatedPatch = new PendingPatchInfo
            {
                StateVersion = 1,
                FileName = pendingPatch.FileName,
                SourceVersion = pendingPatch.SourceVersion,
                TargetVersion = pendingPatch.TargetVersion,
                ExpectedMd5 = NormalizeMd5(expectedMd5),
                StartedUtc = pendingPatch.StartedUtc == default
                    ? DateTimeOffset.UtcNow
                    : pendingPatch.StartedUtc,
                LastAttemptUtc = DateTimeOffset.UtcNow,
                AttemptCount = pendingPatch.AttemptCount + 1,
                Packages = pendingPatch.Packages,
            };

            WritePendingPatchAtomically(directory, updatedPatch);
            return true;
        }

        /// <summary>
        /// Removes the marker only when it names this patch file. It throws if the marker is
        /// missing, invalid, or belongs to another file.
        /// </summary>
        internal static void CancelPendingPatchBeforeStart(string directory, string patchFileName)
        {
            DeleteMatchingPendingPatch(directory, patchFileName);
        }

        /// <summary>
        /// Uses the same matching rules as cancelling. Clearing the marker is the same operation
        /// whether the patch finished or never started.
        /// </summary>
        internal static void CompletePendingPatch(string directory, string patchFileName)
        {
            DeleteMatchingPendingPatch(directory, patchFileName);
        }

        /// <summary>
        /// True only when update.inf already reports the pending target version. The result depends
        /// on nothing else.
        /// </summary>
        internal static bool CanRecoverCompletedPendingPatch(
            string directory,
            string currentVersion,
            PendingPatchInfo pendingPatch)
        {
            return VersionsEqual(currentVersion, pendingPatch.TargetVersion);
        }

        /// <summary>
        /// Finds the manifest entry whose key equals the pending source version, with versions
        /// compared numerically. The first such entry decides the result. Its file name must match
        /// ignoring case, and its target must equal the pending target. An entry whose target
        /// equals its own source is also accepted when HistoricalSelfLoopTargets maps that source
        /// to the pending target. The entry's MD5 must be valid and, if the marker stored one, must
        /// be the same.
        /// </summary>
        internal static bool TryResolveRecoveryManifest(
            PendingPatchInfo pendingPatch,
            IReadOnlyDictionary<string, (string Target, string FileName, string Md5)> updates,
            out string expectedMd5,
            out string? error)
        {
            expectedMd5 = string.Empty;
            error = null;

            foreach (var update in updates)
            {
                if (!VersionsEqual(update.Key, pendingPatch.SourceVersion))
                    continue;

                var targetMatches = VersionsEqual(update.Value.Target, pendingPatch.TargetVersion);
                if (!targetMatches &&
                    HistoricalSelfLoopTargets.TryGetValue(
                        pendingPatch.SourceVersion,
                        out var historicalTarget))
                {
                    targetMatches = VersionsEqual(update.Value.Target, pendingPatch.SourceVersion) &&
                        VersionsEqual(historicalTarget, pendingPatch.TargetVersion);
                }

                if (!string.Equals(
                        update.Value.FileName,
                        pendingPatch.FileName,
                        StringComparison.OrdinalIgnoreCase) ||
                    !targetMatches)
                {
                    error = "The recovery manifest entry does not match the pending patch filename and versions.";
                    return false;
                }

                if (!Md5Regex.IsMatch(update.Value.Md5 ?? string.Empty))
                {
                    error = "The recovery manifest entry has no valid MD5 checksum.";
                    return false;
                }

                // The manifest MD5 becomes the expected value. A marker MD5 only has to agree with
                // it, and a marker without one accepts any valid manifest MD5.
                expectedMd5 = NormalizeMd5(update.Value.Md5);
                if (!string.IsNullOrWhiteSpace(pendingPatch.ExpectedMd5) &&
                    !string.Equals(
                        NormalizeMd5(pendingPatch.ExpectedMd5),
                        expectedMd5,
                        StringComparison.OrdinalIgnoreCase))
                {
                    error = "The recovery manifest MD5 does not match the persisted pending patch MD5.";
                    return false;
                }

                return true;
            }

            error = "The recovery manifest does not contain the exact pending patch source version.";
            return false;
        }

        /// <summary>
        /// Applies recovery rules in a fixed order. A running patch process means wait, and
        /// reaching the target means finalize. A wrong local version blocks with no retry offer. A
        /// manifest mismatch or the retry limit blocks, but may offer a user retry. Otherwise the
        /// installer is retried if its MD5 matches, or downloaded again if it differs or is
        /// missing. Example: an automatic run at AttemptCount 2, with versions and manifest
        /// matching, gives automatic_retry_limit with CanOfferUserRetry true, because 2 is below
        /// the user limit of 3.
        /// </summary>
        internal static PatchRecoveryEvaluation EvaluateRecovery(
            string currentVersion,
            PendingPatchInfo pendingPatch,
            bool processRunning,
            bool manifestMatches,
            string? expectedMd5,
            bool installerExists,
            string? actualMd5,
            bool userInitiated)
        {
            if (processRunning)
                return Recovery(PatchRecoveryDecision.WaitForProcess, "process_running");

            if (VersionsEqual(currentVersion, pendingPatch.TargetVersion))
                return Recovery(PatchRecoveryDecision.FinalizeCompleted, "target_reached");

            // The user-retry offer is based on the user limit even during automatic recovery, so a
            // user can go one attempt further than automation.
            var canRetry = pendingPatch.AttemptCount < MaximumUserPatchAttempts;

            if (!VersionsEqual(currentVersion, pendingPatch.SourceVersion))
            {
                return BlockRecovery(
                    "unexpected_local_version",
                    "The local game version is missing, unreadable, or does not match the pending patch source or target.",
                    false);
            }

            if (!manifestMatches || !Md5Regex.IsMatch(expectedMd5 ?? string.Empty))
            {
                return BlockRecovery(
                    "manifest_mismatch",
                    "The current patch manifest does not match the interrupted patch.",
                    canRetry);
            }

            var retryLimit = userInitiated
                ? MaximumUserPatchAttempts
                : MaximumAutomaticPatchAttempts;
            if (pendingPatch.AttemptCount >= retryLimit)
            {
                return BlockRecovery(
                    userInitiated ? "user_retry_limit" : "automatic_retry_limit",
                    $"The controlled patch retry limit was reached ({pendingPatch.AttemptCount}/{retryLimit}).",
                    canRetry);
            }

            var normalizedExpected = NormalizeMd5(expectedMd5);
            if (!installerExists)
            {
                return Recovery(
                    PatchRecoveryDecision.DownloadAndRetry,
                    "installer_missing",
                    PatchInstallerMd5Status.Missing,
                    normalizedExpected,
                    actualMd5,
                    canOfferUserRetry: canRetry);
            }

            // A null or blank actual MD5 normalizes to null and can never equal the validated
            // expected value, so the installer is downloaded again.
            var md5Matches = string.Equals(
                NormalizeMd5(actualMd5),
                normalizedExpected,
                StringComparison.OrdinalIgnoreCase);
            return Recovery(
                md5Matches ? PatchRecoveryDecision.RetryExistingInstaller : PatchRecoveryDecision.DownloadAndRetry,
                md5Matches ? "installer_md5_match" : "installer_md5_mismatch",
                md5Matches ? PatchInstallerMd5Status.Match : PatchInstallerMd5Status.Mismatch,
                normalizedExpected,
                NormalizeMd5(actualMd5),
                canOfferUserRetry: canRetry);
        }

        /// <summary>
        /// Hashes the whole file. Convert.ToHexString gives 32 upper-case hex characters, which
        /// matches Md5Regex and NormalizeMd5 output. Errors opening or reading the file propagate.
        /// </summary>
        internal static string CalculateMd5(string path)
        {
            using var md5 = MD5.Create();
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(md5.ComputeHash(stream));
        }

        /// <summary>
        /// Removes update.inf.tmp and update.inf.zip from the game folder. It then removes
        /// merged-package leftovers in fdb, but only those whose source package still exists. A
        /// merged file without its source is logged and kept. Failures deleting the two update.inf
        /// files propagate, while failures on merged packages are only logged.
        /// </summary>
        internal static void CleanupKnownPatcherArtifacts(string directory)
        {
            var updateArtifacts = new[]
            {
                "update.inf.tmp",
                "update.inf.zip",
            };

            foreach (var fileName in updateArtifacts)
            {
                var path = EnsurePathWithinDirectory(directory, Path.Combine(directory, fileName));
                if (!File.Exists(path))
                    continue;

                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }

            var fdbDirectory = Path.Combine(directory, "fdb");
            if (!Directory.Exists(fdbDirectory))
                return;

            foreach (var mergedPackage in Directory.EnumerateFiles(
                fdbDirectory,
                "*.IspaniaData",
                SearchOption.TopDirectoryOnly))
            {
                // The enumeration pattern also finds files that lack ".fdb" before the suffix.
                // This check keeps only names ending in ".fdb.IspaniaData".
                if (!mergedPackage.EndsWith(
                        MergedPackageSuffix,
                        StringComparison.OrdinalIgnoreCase))
                    continue;

                // Removing the trailing ".IspaniaData" gives the source path. For example,
                // fdb/ui.fdb.IspaniaData maps to fdb/ui.fdb.
                var sourcePackage = mergedPackage[..^".IspaniaData".Length];
                if (!File.Exists(sourcePackage))
                {
                    NetworkDiagnosticsLogger.Log(
                        "PATCH CLEANUP WARNING: kept " +
                        $"{Path.GetFileName(mergedPackage)} because {Path.GetFileName(sourcePackage)} is missing");
                    continue;
                }

                try
                {
                    var safePackagePath = EnsurePathWithinDirectory(directory, mergedPackage);
                    File.SetAttributes(safePackagePath, FileAttributes.Normal);
                    File.Delete(safePackagePath);
                    NetworkDiagnosticsLogger.Log(
                        "PATCH CLEANUP: removed leftover " + Path.GetFileName(safePackagePath));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    NetworkDiagnosticsLogger.Log(
                        "PATCH CLEANUP WARNING: " +
                        Path.GetFileName(mergedPackage) +
                        " was not removed: " + ex.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Deletes every top-level patch_*.exe and returns "name: message" for each file that could
        /// not be removed, instead of throwing. While a pending marker exists, nothing is deleted
        /// and the list is empty, because recovery may retry the installer already on disk.
        /// </summary>
        internal static IReadOnlyList<string> CleanupStalePatchInstallers(string directory)
        {
            var failures = new List<string>();
            if (File.Exists(Path.Combine(directory, PendingPatchFileName)))
                return failures;

            foreach (var file in Directory.GetFiles(directory, "patch_*.exe", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    failures.Add($"{Path.GetFileName(file)}: {ex.Message}");
                }
            }

            return failures;
        }

        /// <summary>
        /// Reports the phase of the last patchlog session. When patchFileName is given and a
        /// session was found, a session with different versions, or an unparsable patchFileName,
        /// gives OtherPatchSessionPhase. Otherwise it returns the last phase, or
        /// "patch_session_detected" or "unavailable" when no phase was recorded. A log without a
        /// usable session can still yield a phase such as "session_started".
        /// </summary>
        internal static string GetLastPatchLogPhase(
            string directory,
            string? patchFileName = null)
        {
            var patchLogPath = Path.Combine(directory, "patchlog.txt");
            var foundSession = TryReadLastPatchSession(
                patchLogPath,
                out var sessionSource,
                out var sessionTarget,
                out _,
                out _,
                out _,
                out var lastPhase);
            if (foundSession && patchFileName is not null)
            {
                if (!TryGetPatchSourceVersion(patchFileName, out var expectedSource) ||
                    !TryGetPatchTargetVersion(patchFileName, out var expectedTarget) ||
                    !VersionsEqual(sessionSource, expectedSource) ||
                    !VersionsEqual(sessionTarget, expectedTarget))
                {
                    // patchlog.txt is append-only as a file, but its latest session may
                    // belong to a different executable. Do not reuse that session for
                    // another patcher instance.
                    return OtherPatchSessionPhase;
                }
            }

            return foundSession ? lastPhase ?? "patch_session_detected" : lastPhase ?? "unavailable";
        }

        /// <summary>
        /// True only when the last session belongs to this exact patch, logged no zero exit, and
        /// did not end on an exit line or a disk-space shortage. For example, a last phase of
        /// "package_save:ui.fdb" counts as interrupted, while "disk_space:C:" does not, because
        /// callers read that case through GetDiskSpaceShortageDrive.
        /// </summary>
        internal static bool WasPatchSessionInterrupted(string directory, string patchFileName)
        {
            if (!TryGetPatchSourceVersion(patchFileName, out var sourceVersion) ||
                !TryGetPatchTargetVersion(patchFileName, out var targetVersion) ||
                !TryReadLastPatchSession(
                    Path.Combine(directory, "patchlog.txt"),
                    out var logSourceVersion,
                    out var logTargetVersion,
                    out _,
                    out _,
                    out var hasSuccessfulExit,
                    out var lastPhase))
            {
                return false;
            }

            return VersionsEqual(logSourceVersion, sourceVersion) &&
                VersionsEqual(logTargetVersion, targetVersion) &&
                !hasSuccessfulExit &&
                !string.Equals(lastPhase, "exit_0", StringComparison.Ordinal) &&
                !string.Equals(lastPhase, "exit_nonzero", StringComparison.Ordinal) &&
                GetDiskSpaceShortageDrive(lastPhase) is null;
        }

        /// <summary>
        /// Validates with the safe limit first. Only when that run exceeds the limit, the chain is
        /// walked again with no limit into a separate list, to report how many patches it really
        /// needs. The error text comes from the limited run. RequiredPatchCount is at least the
        /// limit plus one, so a 75-step chain reports 75.
        /// </summary>
        internal static PatchChainValidationResult ValidateChain(
            string currentVersion,
            IReadOnlyDictionary<string, (string Target, string FileName, string Md5)> updates,
            string? expectedTargetVersion = null)
        {
            var standard = ValidateChainCore(
                currentVersion,
                updates,
                expectedTargetVersion,
                new List<string>(),
                MaximumSafePatchCount);
            if (!standard.ExceedsPatchLimit)
                return standard;

            var full = new List<string>();
            ValidateChainCore(
                currentVersion,
                updates,
                expectedTargetVersion,
                full,
                int.MaxValue);
            return new PatchChainValidationResult
            {
                IsValid = false,
                Error = standard.Error,
                ExceedsPatchLimit = true,
                RequiredPatchCount = Math.Max(full.Count, MaximumSafePatchCount + 1),
            };
        }

        /// <summary>
        /// Walks from currentVersion to the target, one manifest entry per step, and appends each
        /// validated file name to the caller's files list. This in-place list is how ValidateChain
        /// counts the full length. Without an explicit target, the latest Target in the manifest is
        /// used. A current version at or above the target is valid and adds no files.
        /// </summary>
        private static PatchChainValidationResult ValidateChainCore(
            string currentVersion,
            IReadOnlyDictionary<string, (string Target, string FileName, string Md5)> updates,
            string? expectedTargetVersion,
            List<string> files,
            int patchLimit)
        {
            var targetVersion = expectedTargetVersion ?? string.Empty;
            if (targetVersion.Length == 0 &&
                !TryGetLatestTargetVersion(updates, out targetVersion))
            {
                return Invalid(GetResource(
                    "PatchManifestInvalidTargetVersion",
                    "The patch manifest does not contain a valid target version."));
            }

            if (!TryParseVersion(currentVersion, out var current) ||
                !TryParseVersion(targetVersion, out var target))
            {
                return new PatchChainValidationResult
                {
                    IsValid = false,
                    Error = GetResource(
                        "PatchLocalOrTargetVersionInvalid",
                        "The local or target game version is invalid."),
                    LocalVersionUnknown = !TryParseVersion(currentVersion, out _),
                };
            }

            if (current >= target)
                return new PatchChainValidationResult { IsValid = true };

            // Keys are copied into a case-insensitive dictionary, so "1.0.0.1.en" and "1.0.0.1.EN"
            // count as a duplicate. Lookups then use the version text as written, with case
            // ignored.
            var normalizedUpdates = new Dictionary<string, (string Target, string FileName, string Md5)>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var update in updates)
            {
                if (!normalizedUpdates.TryAdd(update.Key, update.Value))
                {
                    return Invalid(FormatResource(
                        "PatchManifestDuplicateVersionFormat",
                        "The patch manifest contains duplicate version {0}.",
                        update.Key));
                }
            }
            var visitedSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var usedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var currentSource = currentVersion;

            // The loop ends when the current step equals the target numerically. Each step must
            // either advance toward it or fail.
            while (!VersionsEqual(currentSource, targetVersion))
            {
                // Revisiting a source version means the manifest loops back. Without this check
                // the walk would not end.
                if (!visitedSources.Add(currentSource))
                {
                    return Invalid(FormatResource(
                        "PatchChainCycleFormat",
                        "The reachable patch chain contains a cycle at {0}.",
                        currentSource));
                }

                if (!normalizedUpdates.TryGetValue(currentSource, out var update))
                {
                    // If the very first lookup fails and the installed version is not a target of
                    // any entry, the version is flagged as unknown to the chain, not as a gap.
                    if (files.Count == 0 && !IsPatchTarget(currentSource, normalizedUpdates))
                    {
                        return new PatchChainValidationResult
                        {
                            IsValid = false,
                            Error = FormatResource(
                                "PatchLocalVersionUnknownFormat",
                                "The installed game version {0} is not part of the update chain.",
                                currentSource),
                            LocalVersionUnknown = true,
                        };
                    }

                    return Invalid(FormatResource(
                        "PatchChainGapFormat",
                        "The reachable patch chain has a gap after {0}.",
                        currentSource));
                }

                if (!Md5Regex.IsMatch(update.Md5 ?? string.Empty))
                {
                    return Invalid(FormatResource(
                        "PatchMissingMd5Format",
                        "Patch {0} has no valid MD5 checksum.",
                        update.FileName));
                }

                if (!TryValidatePatchFileName(
                        update.FileName,
                        out var patchFileName,
                        out var filenameError))
                {
                    return Invalid("The patch filename for " + currentSource + " is invalid: " + filenameError);
                }

                // The file name has already passed the pattern, so its source and target groups
                // are present. The declared source must equal the current step.
                var declared = PatchFileRegex.Match(patchFileName);
                var sourceFromFile = declared.Groups["source"].Value;
                var targetFromFile = declared.Groups["target"].Value;
                if (!VersionsEqual(sourceFromFile, currentSource))
                {
                    return Invalid(FormatResource(
                        "PatchSourceVersionMismatchFormat",
                        "Patch {0} does not start from {1}.",
                        patchFileName,
                        currentSource));
                }

                var exactTarget = update.Target;
                if (!TryParseVersion(currentSource, out var currentParsed) ||
                    !TryParseVersion(exactTarget, out var exactTargetParsed) ||
                    !TryParseVersion(targetFromFile, out var firmwareTargetParsed))
                {
                    return Invalid(FormatResource(
                        "PatchContainsInvalidVersionFormat",
                        "Patch {0} contains an invalid version.",
                        patchFileName));
                }

                // A manifest target that does not move forward is allowed only for a mapped source
                // whose file name declares the mapped target. The walk then continues from that
                // mapped target. Otherwise, the manifest target and the file name's target must be
                // the same version.
                if (exactTargetParsed <= currentParsed)
                {
                    if (!HistoricalSelfLoopTargets.TryGetValue(currentSource, out var firmwareTarget) ||
                        !VersionsEqual(targetFromFile, firmwareTarget))
                    {
                        return Invalid(FormatResource(
                            "PatchChainDoesNotAdvanceFormat",
                            "The reachable patch chain does not advance from {0}.",
                            currentSource));
                    }

                    exactTarget = firmwareTarget;
                    exactTargetParsed = firmwareTargetParsed;
                }
                else if (firmwareTargetParsed != exactTargetParsed)
                {
                    return Invalid(FormatResource(
                        "PatchDeclaredTargetMismatchFormat",
                        "Patch {0} does not match its declared target {1}.",
                        patchFileName,
                        exactTarget));
                }

                // Overshooting is an error. For example, stepping from 1.0.0.1.en to 1.0.0.4.en
                // when the target is 1.0.0.3.en means the chain never lands on the target.
                if (exactTargetParsed > target)
                {
                    return Invalid(FormatResource(
                        "PatchChainSkipsTargetFormat",
                        "The patch chain skips the target version {0}.",
                        targetVersion));
                }

                // The same patch file may not be used for two steps, matched ignoring case.
                if (!usedFiles.Add(patchFileName))
                {
                    return Invalid(FormatResource(
                        "PatchChainReusesFileFormat",
                        "The reachable patch chain reuses patch file {0}.",
                        patchFileName));
                }

                files.Add(patchFileName);
                // The check runs after adding, so a failing limited run holds exactly patchLimit+1
                // files.
                if (files.Count > patchLimit)
                {
                    return new PatchChainValidationResult
                    {
                        IsValid = false,
                        Error = "This client would require more than " +
                            $"{MaximumSafePatchCount} patches, " +
                            "which exceeds the launcher's controlled update limit.",
                        ExceedsPatchLimit = true,
                        RequiredPatchCount = files.Count,
                    };
                }

                currentSource = exactTarget;
            }

            return new PatchChainValidationResult
            {
                IsValid = true,
                Files = files,
            };
        }

        /// <summary>
        /// A version counts as part of the chain if any entry lists it as Target or as the target
        /// in its file name. Only file names matching the pattern are considered.
        /// </summary>
        private static bool IsPatchTarget(
            string version,
            IReadOnlyDictionary<string, (string Target, string FileName, string Md5)> updates)
        {
            foreach (var update in updates.Values)
            {
                if (VersionsEqual(update.Target, version))
                    return true;

                var firmwareMatch = PatchFileRegex.Match(Path.GetFileName(update.FileName ?? string.Empty));
                if (firmwareMatch.Success &&
                    VersionsEqual(firmwareMatch.Groups["target"].Value, version))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Always validates the full chain to the latest target first. An intermediate plan is
        /// built only when that full chain is valid, so a broken chain is never hidden by a shorter
        /// plan.
        /// </summary>
        internal static PatchChainValidationResult BuildSafePatchPlan(
            string currentVersion,
            IReadOnlyDictionary<string, (string Target, string FileName, string Md5)> updates,
            string? intermediateTargetVersion = null)
        {
            var complete = ValidateChain(currentVersion, updates);
            if (!complete.IsValid || intermediateTargetVersion is null)
                return complete;

            return ValidateChain(currentVersion, updates, intermediateTargetVersion);
        }

        /// <summary>
        /// Picks the highest parsable Target and returns it as written. On ties the first one seen
        /// is kept, because the comparison is strict. When no target parses, the result is false
        /// with an empty string.
        /// </summary>
        internal static bool TryGetLatestTargetVersion(
            IReadOnlyDictionary<string, (string Target, string FileName, string Md5)> updates,
            out string targetVersion)
        {
            targetVersion = string.Empty;
            Version? latest = null;

            foreach (var update in updates.Values)
            {
                if (!TryParseVersion(update.Target, out var version))
                    continue;

                if (latest is null || version > latest)
                {
                    latest = version;
                    targetVersion = update.Target;
                }
            }

            return latest is not null;
        }

        /// <summary>
        /// When the manifest text declares a current version that differs from the latest target,
        /// only entries whose source is older than that version are kept. Their latest target must
        /// then equal the declared version, otherwise this throws. Example: declared 1.0.0.3.en
        /// with 1-&gt;2, 2-&gt;3 and 3-&gt;4 keeps the first two entries, which end at 3. The input
        /// dictionary is returned unchanged when nothing needs trimming.
        /// </summary>
        internal static Dictionary<string, (string Target, string FileName, string Md5)>
            AlignWithDeclaredCurrentVersion(
                string content,
                Dictionary<string, (string Target, string FileName, string Md5)> updates)
        {
            var declaredCurrentVersion = ReadDeclaredCurrentVersion(content);
            if (declaredCurrentVersion is null || updates.Count == 0)
                return updates;

            // A declared version that does not parse, including an empty value, is treated as a
            // manifest error rather than ignored.
            if (!TryParseVersion(declaredCurrentVersion, out var declaredVersion))
            {
                throw new InvalidDataException(
                    $"The patch manifest declares an invalid current version '{declaredCurrentVersion}'.");
            }

            if (!TryGetLatestTargetVersion(updates, out var latestTarget) ||
                VersionsEqual(latestTarget, declaredCurrentVersion))
            {
                return updates;
            }

            // The trimmed copy uses the default case-sensitive comparer. ValidateChainCore copies
            // keys into its own case-insensitive dictionary anyway.
            var alignedUpdates = new Dictionary<string, (string Target, string FileName, string Md5)>();
            foreach (var update in updates)
            {
                if (TryParseVersion(update.Key, out var sourceVersion) && sourceVersion < declaredVersion)
                    alignedUpdates[update.Key] = update.Value;
            }

            if (!TryGetLatestTargetVersion(alignedUpdates, out var alignedTarget) ||
                !VersionsEqual(alignedTarget, declaredCurrentVersion))
            {
                throw new InvalidDataException(
                    $"The patch manifest declares current version {declaredCurrentVersion}, " +
                    $"but its patches reach {latestTarget}.");
            }

            return alignedUpdates;
        }

        /// <summary>
        /// Scans INI-style text for "Version=" inside a "[Current Version]" section, matching names
        /// without regard to case, and returns the first trimmed value. It returns null when there
        /// is none. Example: "[Current Version]\r\nVersion = 1.0.0.3.en" gives "1.0.0.3.en".
        /// Splitting on '\n' and trimming each line also handles "\r\n" endings, and a leading
        /// byte-order mark is removed first.
        /// </summary>
        internal static string? ReadDeclaredCurrentVersion(string content)
        {
            if (string.IsNullOrEmpty(content))
                return null;

            var inCurrentVersionSection = false;
            var lines = content.TrimStart('\uFEFF').Split('\n');
            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (line.StartsWith("[", StringComparison.Ordinal) &&
                    line.EndsWith("]", StringComparison.Ordinal))
                {
                    var section = line[1..^1].Trim();
                    inCurrentVersionSection = string.Equals(
                        section,
                        "Current Version",
                        StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                var separator = line.IndexOf('=');
                if (inCurrentVersionSection &&
                    separator > 0 &&
                    string.Equals(
                        line[..separator].Trim(),
                        "Version",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return line[(separator + 1)..].Trim();
                }
            }

            return null;
        }

        internal static bool TryGetPatchTargetVersion(
            string patchFileName,
            out string targetVersion)
        {
            return TryGetPatchVersions(patchFileName, out _, out targetVersion);
        }

        internal static bool TryGetPatchSourceVersion(
            string patchFileName,
            out string sourceVersion)
        {
            return TryGetPatchVersions(patchFileName, out sourceVersion, out _);
        }

        /// <summary>
        /// Uses the full name validation, not just the pattern, so names with paths or bad
        /// characters yield no versions.
        /// </summary>
        private static bool TryGetPatchVersions(
            string patchFileName,
            out string sourceVersion,
            out string targetVersion)
        {
            sourceVersion = string.Empty;
            targetVersion = string.Empty;
            if (!TryValidatePatchFileName(patchFileName, out var fileName, out _))
                return false;

            var match = PatchFileRegex.Match(fileName);
            if (!match.Success)
                return false;

            sourceVersion = match.Groups["source"].Value;
            targetVersion = match.Groups["target"].Value;
            return true;
        }

        /// <summary>
        /// Deletes the marker only when it exists, parses, and names this patch file, compared
        /// ignoring case. Otherwise it throws. The marker is deleted before the backup, and backup
        /// deletion errors are ignored, because the next BeginPendingPatch overwrites or deletes a
        /// leftover backup.
        /// </summary>
        private static void DeleteMatchingPendingPatch(string directory, string patchFileName)
        {
            if (!TryReadPendingPatch(directory, out var pendingPatch, out var error))
                throw new InvalidDataException("The pending patch marker is missing.");

            if (pendingPatch is null)
                throw new InvalidDataException(error ?? "The pending patch marker is invalid.");

            if (!string.Equals(pendingPatch.FileName, patchFileName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    $"The pending patch marker belongs to {pendingPatch.FileName}, not {patchFileName}.");
            }

            File.Delete(Path.Combine(directory, PendingPatchFileName));
            try
            {
                DeleteIfExists(Path.Combine(directory, UpdateInfBackupFileName));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// A stored marker is valid only when all of these hold: it is state version 1, its file
        /// name yields its stored source and target, any MD5 is 32 hex digits, both timestamps are
        /// set, and AttemptCount is between 1 and the user limit.
        /// </summary>
        private static bool TryValidatePendingPatchInfo(
            PendingPatchInfo? pendingPatch,
            out string? error)
        {
            error = null;
            if (pendingPatch is null)
            {
                error = "The pending patch marker JSON is empty.";
                return false;
            }

            if (pendingPatch.StateVersion != 1)
            {
                error = $"The pending patch marker version {pendingPatch.StateVersion} is not supported.";
                return false;
            }

            if (!TryGetPatchVersions(
                    pendingPatch.FileName,
                    out var sourceVersion,
                    out var targetVersion) ||
                !VersionsEqual(sourceVersion, pendingPatch.SourceVersion) ||
                !VersionsEqual(targetVersion, pendingPatch.TargetVersion))
            {
                error = "The pending patch marker filename and versions do not match.";
                return false;
            }

            if (!string.IsNullOrWhiteSpace(pendingPatch.ExpectedMd5) &&
                !Md5Regex.IsMatch(pendingPatch.ExpectedMd5))
            {
                error = "The pending patch marker contains an invalid MD5 checksum.";
                return false;
            }

            if (pendingPatch.StartedUtc == default ||
                pendingPatch.LastAttemptUtc == default ||
                pendingPatch.AttemptCount is < 1 or > MaximumUserPatchAttempts)
            {
                error = "The pending patch marker contains invalid recovery state.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Serializes the marker as indented JSON into a new uniquely named .tmp file opened with
        /// write-through. It flushes and closes that file, then moves it over the marker. A crash
        /// while writing therefore leaves the previous marker, or none, plus at most a stray .tmp
        /// file.
        /// </summary>
        private static void WritePendingPatchAtomically(
            string directory,
            PendingPatchInfo pendingPatch)
        {
            var markerPath = Path.Combine(directory, PendingPatchFileName);
            var temporaryPath = markerPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var json = JsonConvert.SerializeObject(
                    pendingPatch,
                    Formatting.Indented);
                // CreateNew fails if the temporary name already exists, so a file already at that
                // path is never written into. The writer leaves the stream open so the stream can
                // be flushed to disk after the writer.
                using (var stream = new FileStream(
                           temporaryPath,
                           FileMode.CreateNew,
                           FileAccess.Write,
                           FileShare.None,
                           bufferSize: 4096,
                           options: FileOptions.WriteThrough))
                using (var writer = new StreamWriter(
                           stream,
                           new UTF8Encoding(false),
                           bufferSize: 1024,
                           leaveOpen: true))
                {
                    writer.Write(json);
                    writer.WriteLine();
                    // The writer's buffered characters must reach the stream before Flush(true)
                    // pushes the stream's data to disk.
                    writer.Flush();
                    stream.Flush(flushToDisk: true);
                }

                File.Move(temporaryPath, markerPath, overwrite: true);
            }
            finally
            {
                try
                {
                    if (File.Exists(temporaryPath))
                        File.Delete(temporaryPath);
                }
                catch
                {
                    // A stale .tmp file never affects the next launch decision.
                }
            }
        }

        /// <summary>
        /// Reads the whole log and keeps only the last session, resetting its state at every
        /// session-start line and every PatchFile entry. It returns true only when a source and
        /// target were found and the file's length and write time did not change during the read. A
        /// log still being appended to therefore gives false. The sharing flags let the patcher
        /// keep writing, or delete the log, while it is read.
        /// </summary>
        private static bool TryReadLastPatchSession(
            string patchLogPath,
            out string? sourceVersion,
            out string? targetVersion,
            out bool startedUpdateInfUpgrade,
            out bool hasSuccess,
            out bool hasSuccessfulExit,
            out string? lastPhase)
        {
            sourceVersion = null;
            targetVersion = null;
            startedUpdateInfUpgrade = false;
            hasSuccess = false;
            hasSuccessfulExit = false;
            lastPhase = null;
            if (!File.Exists(patchLogPath))
                return false;

            try
            {
                using var firmwareLogLock = new FileStream(
                    patchLogPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                var logLength = firmwareLogLock.Length;
                var logTimestamp = File.GetLastWriteTimeUtc(patchLogPath);

                using var reader = new StreamReader(
                    firmwareLogLock,
                    Encoding.UTF8,
                    detectEncodingFromByteOrderMarks: true,
                    bufferSize: 4096,
                    leaveOpen: true);
                while (reader.ReadLine() is { } line)
                {
                    if (line.Contains("Log Intital", StringComparison.OrdinalIgnoreCase))
                    {
                        // Each firmware launcher invocation resets update.inf metadata.
                        // Parse only the last invocation; earlier invocations may belong
                        // to a cancelled or continuing update chain.
                        sourceVersion = null;
                        targetVersion = null;
                        startedUpdateInfUpgrade = false;
                        hasSuccess = false;
                        hasSuccessfulExit = false;
                        lastPhase = "session_started";
                    }

                    // The last PatchFile entry on a line wins. Only the name after the final slash
                    // or backslash is matched, with trailing NULs removed. Success and exit text
                    // is then searched only after the closing bracket.
                    var candidateStart = line.LastIndexOf(
                        "PatchFile=[",
                        StringComparison.OrdinalIgnoreCase);
                    var stateSearchStart = 0;
                    if (candidateStart >= 0)
                    {
                        // One firmware launcher invocation owns exactly one patch file.
                        // If its evidence is incomplete, a later incomplete invocation
                        // must not be overwritten by an older complete one.
                        sourceVersion = null;
                        targetVersion = null;
                        startedUpdateInfUpgrade = false;
                        hasSuccess = false;
                        hasSuccessfulExit = false;
                        lastPhase = "patch_file_detected";
                        var filenameStart = candidateStart + "PatchFile=[".Length;
                        var filenameEnd = line.IndexOf(']', filenameStart);
                        if (filenameEnd >= 0)
                        {
                            var loggedPath = line[filenameStart..filenameEnd].TrimEnd('\0');
                            var filenameOnly = Math.Max(
                                loggedPath.LastIndexOf('/'),
                                loggedPath.LastIndexOf('\\'));
                            var fileName = loggedPath[(filenameOnly + 1)..];
                            var match = PatchFileRegex.Match(fileName);
                            if (match.Success)
                            {
                                sourceVersion = match.Groups["source"].Value;
                                targetVersion = match.Groups["target"].Value;
                                stateSearchStart = filenameEnd + 1;
                            }
                        }
                    }

                    // Log events count only after a patch file has been identified in the current
                    // session.
                    if (targetVersion is not null &&
                        line.Contains("Upgrade update.inf", StringComparison.OrdinalIgnoreCase))
                    {
                        startedUpdateInfUpgrade = true;
                        lastPhase = "update_inf_upgrade";
                    }

                    if (targetVersion is not null)
                    {
                        // A package phase replaces the current phase only when the line contains
                        // one.
                        lastPhase = ReadPackagePhase(line) ?? lastPhase;
                        var successMatch = PatchSuccessRegex.Match(line[stateSearchStart..]);
                        if (successMatch.Success &&
                            VersionsEqual(successMatch.Groups["target"].Value, targetVersion))
                        {
                            hasSuccess = true;
                            lastPhase = "patch_success";
                        }

                        // Every exit line overwrites the flag, so a non-zero exit logged after a
                        // zero exit leaves hasSuccessfulExit false.
                        var exitMatch = PatchExitRegex.Match(line[stateSearchStart..]);
                        if (exitMatch.Success)
                        {
                            hasSuccessfulExit = string.Equals(
                                exitMatch.Groups["code"].Value,
                                "0",
                                StringComparison.Ordinal);
                            lastPhase = hasSuccessfulExit ? "exit_0" : "exit_nonzero";
                        }
                    }
                }

                // A changed length or timestamp means the log moved on during the read, so the
                // parsed state is not reported as a session.
                return firmwareLogLock.Length == logLength &&
                    File.GetLastWriteTimeUtc(patchLogPath) == logTimestamp &&
                    sourceVersion is not null &&
                    targetVersion is not null;
            }
            catch
            {
                sourceVersion = null;
                targetVersion = null;
                startedUpdateInfUpgrade = false;
                hasSuccess = false;
                hasSuccessfulExit = false;
                lastPhase = null;
                return false;
            }
        }

        /// <summary>
        /// Maps one log line to a phase string, checking in order. A failed disk check ("ret=No")
        /// gives "disk_space:&lt;drive&gt;". Save, replace, read or missing-merge failures give
        /// "package_error", optionally with the file name. "DoPack end" gives "package_done". A
        /// save line gives "package_save:&lt;name&gt;". A merge line gives
        /// "package_merge:&lt;name&gt;" for the file after "=&gt;". Anything else gives null.
        /// Example: "CheckDiskFreeSpace d:\x,ret=No" gives "disk_space:D:".
        /// </summary>
        private static string? ReadPackagePhase(string line)
        {
            var diskSpaceStart = line.IndexOf(
                "CheckDiskFreeSpace ",
                StringComparison.OrdinalIgnoreCase);
            if (diskSpaceStart >= 0 &&
                line.Contains(",ret=No", StringComparison.OrdinalIgnoreCase))
            {
                var driveStart = line[(diskSpaceStart + "CheckDiskFreeSpace ".Length)..].TrimStart();
                var drive = driveStart.Length >= 2 && char.IsLetter(driveStart[0]) && driveStart[1] == ':'
                    ? char.ToUpperInvariant(driveStart[0]) + ":"
                    : "unknown";
                return DiskSpacePhasePrefix + drive;
            }

            if (line.Contains("DoPack save failed", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("DoPack replace failed", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("DoPack cannot read", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("DoPack merged package missing", StringComparison.OrdinalIgnoreCase))
            {
                // The save-failure name is read from the text before " saved=". If there is no
                // save-failure marker, the name after "cannot read existing package" is tried.
                var erroredPackage = ReadLoggedFileName(
                    StripAfter(line, " saved="),
                    "DoPack save failed ",
                    null) ?? ReadLoggedFileName(
                    line,
                    "DoPack cannot read existing package ",
                    null);
                return erroredPackage is null
                    ? PackageErrorPhase
                    : PackageErrorPhase + ":" + erroredPackage;
            }

            if (line.Contains("DoPack end", StringComparison.OrdinalIgnoreCase))
                return "package_done";

            var savedPackage = ReadLoggedFileName(line, "Bigfdb SaveToFile ", null);
            if (savedPackage is not null)
                return PackageSavePhasePrefix + savedPackage;

            var mergedPackage = ReadLoggedFileName(line, "DoPack beging ", "=>");

            return mergedPackage is not null
                ? PackageMergePhasePrefix + mergedPackage
                : null;
        }

        /// <summary>
        /// Takes the text after marker and, if pathSeparator is given, after that separator; no
        /// separator gives null. It trims spaces and NULs and returns the last path segment in
        /// lower case. Example: "DoPack beging C:\a\x.fdb =&gt; C:\a\y.fdb" with "=&gt;" gives
        /// "y.fdb".
        /// </summary>
        private static string? ReadLoggedFileName(
            string line,
            string marker,
            string? pathSeparator)
        {
            var markerStart = line.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (markerStart < 0)
                return null;

            var path = line[(markerStart + marker.Length)..];
            if (pathSeparator is not null)
            {
                var separator = path.IndexOf(pathSeparator, StringComparison.Ordinal);
                path = separator < 0 ? string.Empty : path[(separator + pathSeparator.Length)..];
            }

            path = path.Trim().TrimEnd('\0').Trim();
            var fileNameStart = Math.Max(path.LastIndexOf('\\'), path.LastIndexOf('/'));
            var fileName = path[(fileNameStart + 1)..];
            return fileName.Length == 0 ? null : fileName.ToLowerInvariant();
        }

        /// <summary>
        /// Returns the part of the line before marker, matched ignoring case, or the whole line
        /// when marker is absent.
        /// </summary>
        private static string StripAfter(string line, string marker)
        {
            var markerStart = line.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            return markerStart < 0 ? line : line[..markerStart];
        }

        /// <summary>
        /// Example: "package_error:ui.fdb" gives "ui.fdb". A bare "package_error", or any other
        /// phase, gives null.
        /// </summary>
        internal static string? GetPackageErrorFile(string? patchLogPhase)
        {
            const string prefix = PackageErrorPhase + ":";
            return patchLogPhase is not null && patchLogPhase.StartsWith(prefix, StringComparison.Ordinal)
                ? patchLogPhase[prefix.Length..]
                : null;
        }

        /// <summary>
        /// True for merge, save and error phases. "package_done" and disk-space phases do not
        /// count.
        /// </summary>
        internal static bool IsPackageWriteInterrupted(string? patchLogPhase)
        {
            return patchLogPhase is not null && (
                patchLogPhase.StartsWith(PackageMergePhasePrefix, StringComparison.Ordinal) ||
                patchLogPhase.StartsWith(PackageSavePhasePrefix, StringComparison.Ordinal) ||
                string.Equals(patchLogPhase, PackageErrorPhase, StringComparison.Ordinal) ||
                patchLogPhase.StartsWith(PackageErrorPhase + ":", StringComparison.Ordinal));
        }

        /// <summary>
        /// Example: "disk_space:C:" gives "C:", and "disk_space:unknown" gives "unknown".
        /// </summary>
        internal static string? GetDiskSpaceShortageDrive(string? patchLogPhase)
        {
            return patchLogPhase is not null &&
                patchLogPhase.StartsWith(DiskSpacePhasePrefix, StringComparison.Ordinal)
                ? patchLogPhase[DiskSpacePhasePrefix.Length..]
                : null;
        }

        /// <summary>
        /// Blank values become null. Other values are trimmed and upper-cased, so they compare
        /// directly with the CalculateMd5 output.
        /// </summary>
        private static string? NormalizeMd5(string? value)
        {
            return string.IsNullOrWhiteSpace(value)
                ? null
                : value.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Builds a non-blocking decision. By default it has NotChecked MD5 status, no hashes, and
        /// no user-retry offer.
        /// </summary>
        private static PatchRecoveryEvaluation Recovery(
            PatchRecoveryDecision decision,
            string code,
            PatchInstallerMd5Status md5Status = PatchInstallerMd5Status.NotChecked,
            string? expectedMd5 = null,
            string? actualMd5 = null,
            bool canOfferUserRetry = false)
        {
            return new PatchRecoveryEvaluation
            {
                Decision = decision,
                Code = code,
                Md5Status = md5Status,
                ExpectedMd5 = expectedMd5,
                ActualMd5 = actualMd5,
                CanOfferUserRetry = canOfferUserRetry,
            };
        }

        /// <summary>
        /// Builds a Blocked decision carrying a code, error text and whether a user retry may still
        /// be offered.
        /// </summary>
        private static PatchRecoveryEvaluation BlockRecovery(
            string code,
            string error,
            bool canOfferUserRetry)
        {
            return new PatchRecoveryEvaluation
            {
                Decision = PatchRecoveryDecision.Blocked,
                Code = code,
                Error = error,
                CanOfferUserRetry = canOfferUserRetry,
            };
        }

        /// <summary>
        /// Requires the full ".en" form, then parses the four numbers with the suffix removed.
        /// Version compares component by component, so "1.2.10.0.en" is newer than "1.2.9.0.en",
        /// although plain string order would say otherwise. A component too large for an int makes
        /// parsing fail.
        /// </summary>
        private static bool TryParseVersion(string? value, out Version version)
        {
            version = null!;
            if (string.IsNullOrWhiteSpace(value) || !VersionRegex.IsMatch(value.Trim()))
                return false;

            var trimmed = value.Trim();
            return Version.TryParse(trimmed[..^3], out version!);
        }

        /// <summary>
        /// Numeric equality, so "1.0.0.01.en" equals "1.0.0.1.en". If either side is null, blank or
        /// unparsable the result is false, even when both sides are identical.
        /// </summary>
        internal static bool VersionsEqual(string? left, string? right)
        {
            return TryParseVersion(left, out var leftVersion) &&
                TryParseVersion(right, out var rightVersion) &&
                leftVersion == rightVersion;
        }

        /// <summary>
        /// Looks up localized text in the current resource culture and falls back to the given
        /// English text when the key is missing.
        /// </summary>
        private static string GetResource(string key, string fallback)
            => Resources.ResourceManager.GetString(key, Resources.Culture) ?? fallback;

        /// <summary>
        /// Formats the localized template with the current culture, so numbers and dates inside
        /// arguments follow the user's settings.
        /// </summary>
        private static string FormatResource(
            string key,
            string fallback,
            params object[] arguments)
            => string.Format(
                CultureInfo.CurrentCulture,
                GetResource(key, fallback),
                arguments);

        private static PatchSafetyInspectionResult Safe()
        {
            return new PatchSafetyInspectionResult { Status = PatchSafetyStatus.Safe };
        }

        private static PatchChainValidationResult Invalid(string error)
        {
            return new PatchChainValidationResult { IsValid = false, Error = error };
        }
    }
}
