/*
 * Brings the launcher in a target folder up to date with a source launcher, and tracks the result
 * so the swap can later be committed or undone. Prepare checks the source and target paths,
 * whether the target is running, its version identity and its hash. Only when a copy is needed
 * does it write a temporary file, verify its hash, and swap it in, keeping a backup of any old
 * file. The returned RuntimeLauncherPreparation carries the temporary, backup and target paths,
 * which Commit or Rollback use afterwards. RuntimeLauncherIdentity extracts version and build
 * numbers for comparison, and RuntimeLauncherProcessHandle wraps a started launcher process or a
 * fixed answer in its place.
 */
namespace SoltaLor.Services;

using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using SoltaLor.Assets.Resources;

internal sealed class RuntimeLauncherSynchronizer
{
    private readonly Func<string, RuntimeLauncherIdentity> _identityProvider;
    private readonly Func<string, string> _hashProvider;
    private readonly Func<string, bool> _runningProvider;

    /// <summary>
    /// Each provider is optional, and a null one falls back to the real file-version reader,
    /// SHA-256 hashing or running-process check, so callers can substitute any of the three without
    /// touching the others.
    /// </summary>
    internal RuntimeLauncherSynchronizer(
        Func<string, RuntimeLauncherIdentity>? identityProvider = null,
        Func<string, string>? hashProvider = null,
        Func<string, bool>? runningProvider = null)
    {
        _identityProvider = identityProvider ?? ReadIdentity;
        _hashProvider = hashProvider ?? CalculateSha256;
        _runningProvider = runningProvider ?? InstallRuntimeGuard.IsOtherProcessRunningFromPath;
    }

    /// <summary>
    /// Returns Unchanged when the target can stay as it is, Changed after a successful swap, and
    /// Failed with a localized message otherwise. Every failure branch logs a diagnostic first.
    /// reuseRunningTarget turns "target is in use" from an error into an Unchanged result.
    /// </summary>
    internal RuntimeLauncherPreparation Prepare(
        string sourcePath,
        string targetPath,
        InstallHandoffDiagnosticWriter? diagnosticWriter = null,
        bool reuseRunningTarget = false)
    {
        // A missing or blank source fails before the target folder is checked at all.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            LogDiagnostic(diagnosticWriter, "locate_bootstrap_launcher", targetPath, details: $"BootstrapPath='{sourcePath}'.");
            return RuntimeLauncherPreparation.Failed(GetResourceString(
                "GameInstallHandoffPreparationFailed",
                "The launcher could not prepare the selected folder. Close the game and other launcher windows, check folder access, and try again."));
        }

        try
        {
            // The target's parent folder is the root passed to the mutation check, so any
            // exception it throws is mapped to the "unsafe path" message instead of the general
            // one.
            InstallPathSafety.EnsureSafePathForMutation(
                Path.GetDirectoryName(Path.GetFullPath(targetPath)) ?? string.Empty,
                targetPath);
        }
        catch (Exception exception)
        {
            LogDiagnostic(diagnosticWriter, "validate_runtime_launcher_target", targetPath, exception, $"BootstrapPath='{sourcePath}'.");
            return RuntimeLauncherPreparation.Failed(GetResourceString(
                "GameInstallHandoffUnsafePath",
                "The selected folder cannot be used safely. Choose another folder and try again."));
        }

        // Source and target resolve to the same file, so copying would overwrite the file with
        // itself; success depends only on the file existing.
        if (PathsEqual(sourcePath, targetPath))
        {
            if (File.Exists(targetPath))
            {
                return RuntimeLauncherPreparation.Unchanged(targetPath);
            }

            LogDiagnostic(diagnosticWriter, "locate_runtime_launcher_in_current_folder", targetPath, details: $"BootstrapPath='{sourcePath}'.");
            return RuntimeLauncherPreparation.Failed(GetResourceString(
                "GameInstallHandoffPreparationFailed",
                "The launcher could not prepare the selected folder. Close the game and other launcher windows, check folder access, and try again."));
        }

        // When the target is absent, all version and hash checks are skipped and the code goes
        // straight to the copy with CreatedTarget set.
        bool targetExists = File.Exists(targetPath);
        string? sourceHash = null;
        if (targetExists)
        {
            bool targetRunning;
            try
            {
                targetRunning = _runningProvider(targetPath);
            }
            catch (Exception exception)
            {
                LogDiagnostic(diagnosticWriter, "check_runtime_launcher_in_use", targetPath, exception, $"BootstrapPath='{sourcePath}'.");
                return RuntimeLauncherPreparation.Failed(GetResourceString(
                    "GameInstallHandoffPreparationFailed",
                    "The launcher could not prepare the selected folder. Close the game and other launcher windows, check folder access, and try again."));
            }

            // A running target cannot be replaced; the in-use check runs before any file content
            // is read.
            if (targetRunning)
            {
                if (reuseRunningTarget)
                {
                    LogDiagnostic(diagnosticWriter, "reuse_running_runtime_launcher", targetPath, details: "The target launcher is already running and is reused unchanged.");
                    return RuntimeLauncherPreparation.Unchanged(targetPath);
                }

                LogDiagnostic(diagnosticWriter, "check_runtime_launcher_in_use", targetPath, details: "Another launcher process is using the target file.");
                return RuntimeLauncherPreparation.Failed(GetResourceString(
                    "GameInstallLauncherRunning",
                    "Close the other launcher instance in this folder before continuing installation."));
            }

            int versionOrder;
            try
            {
                // Both identities are read inside one try, so a throwing identity provider on
                // either side fails the preparation instead of being taken as "no version".
                versionOrder = CompareIdentities(
                    _identityProvider(sourcePath),
                    _identityProvider(targetPath));
            }
            catch (Exception exception)
            {
                LogDiagnostic(diagnosticWriter, "compare_runtime_launcher_versions", targetPath, exception, $"BootstrapPath='{sourcePath}'.");
                return RuntimeLauncherPreparation.Failed(GetResourceString(
                    "GameInstallHandoffPreparationFailed",
                    "The launcher could not prepare the selected folder. Close the game and other launcher windows, check folder access, and try again."));
            }

            // A negative order means the target is newer. Example: source 1.2.0 build 5 against
            // target 1.2.0 build 7 gives -1, and the newer target is kept.
            if (versionOrder < 0)
            {
                return RuntimeLauncherPreparation.Unchanged(targetPath);
            }

            // Equal identities, including two files without readable versions, fall back to a byte
            // comparison by hash; only a hash mismatch continues to the copy.
            if (versionOrder == 0)
            {
                try
                {
                    // The source hash is kept so the copy step below does not hash the source a
                    // second time.
                    sourceHash = _hashProvider(sourcePath);
                    if (HashesEqual(sourceHash, _hashProvider(targetPath)))
                    {
                        return RuntimeLauncherPreparation.Unchanged(targetPath);
                    }
                }
                catch (Exception exception)
                {
                    LogDiagnostic(diagnosticWriter, "verify_runtime_launcher_files", targetPath, exception, $"BootstrapPath='{sourcePath}'.");
                    return RuntimeLauncherPreparation.Failed(GetResourceString(
                        "GameInstallHandoffPreparationFailed",
                        "The launcher could not prepare the selected folder. Close the game and other launcher windows, check folder access, and try again."));
                }
            }
        }

        // The "N" format gives 32 hex digits, so when the target is named Launcher.exe these names
        // match HandoffLeftoverNamePattern and CleanupHandoffLeftovers can find them after an
        // interrupted run.
        string operationId = Guid.NewGuid().ToString("N");
        string temporaryPath = targetPath + ".handoff-" + operationId + ".tmp";
        // No backup path is used when there is no old file to keep; Rollback then relies on
        // CreatedTarget.
        string backupPath = targetExists
            ? targetPath + ".handoff-" + operationId + ".bak"
            : string.Empty;
        // The Changed result is built before any file is touched, so the catch below can pass it
        // to Rollback with the exact paths in use.
        RuntimeLauncherPreparation preparation = RuntimeLauncherPreparation.Changed(
            targetPath,
            temporaryPath,
            backupPath,
            !targetExists,
            sourcePath,
            diagnosticWriter);

        try
        {
            sourceHash ??= _hashProvider(sourcePath);
            CopyToTemporaryFile(sourcePath, temporaryPath);
            // The temporary copy is hashed again and compared with the source hash, so a short or
            // altered copy never replaces the target.
            if (!HashesEqual(sourceHash, _hashProvider(temporaryPath)))
            {
                throw new IOException("The copied launcher hash does not match the running launcher.");
            }

            if (targetExists)
            {
                ReplaceWithBackup(temporaryPath, targetPath, backupPath);
            }
            else
            {
                File.Move(temporaryPath, targetPath);
            }

            // Runs only after the new file is in place; it never fails the preparation.
            RemoveDownloadMark(targetPath);

            return preparation;
        }
        catch (Exception exception)
        {
            // Rollback removes the temporary file and restores the backup or deletes a newly
            // created target, depending on how far the swap got.
            Rollback(preparation);
            LogDiagnostic(diagnosticWriter, "copy_runtime_launcher", targetPath, exception, $"BootstrapPath='{sourcePath}'; TemporaryPath='{temporaryPath}'; BackupPath='{backupPath}'.");
            return RuntimeLauncherPreparation.Failed(GetResourceString(
                "GameInstallHandoffPreparationFailed",
                "The launcher could not prepare the selected folder. Close the game and other launcher windows, check folder access, and try again."));
        }
    }

    /// <summary>
    /// CreateNew makes the copy throw if a file with the temporary name already exists.
    /// WriteThrough and the final disk flush push the bytes to storage before the hash check and
    /// the swap. FileShare.Delete lets other processes rename or delete the source while it is
    /// being read.
    /// </summary>
    private static void CopyToTemporaryFile(string sourcePath, string temporaryPath)
    {
        using FileStream source = new(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Delete,
            bufferSize: 81920);
        using FileStream target = new(
            temporaryPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            FileOptions.WriteThrough);
        source.CopyTo(target, bufferSize: 81920);
        target.Flush(flushToDisk: true);
    }

    private static void RemoveDownloadMark(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            // On Windows the download marker is an alternate data stream, reached by appending its
            // stream name after a colon to the file path.
            string markPath = path + ":Zone.Identifier";
            if (File.Exists(markPath))
            {
                File.Delete(markPath);
            }
        }
        catch (Exception exception)
        {
            // Failure is only printed; the launcher is already in place.
            Console.WriteLine("[INSTALL_HANDOFF] Download mark stays on '" + path + "': " + exception.Message);
        }
    }

    private static readonly Regex HandoffLeftoverNamePattern = new(
        @"^Launcher\.exe\.handoff-[0-9a-fA-F]{32}\.(tmp|bak)$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Second, exact filter on top of the looser wildcard in CleanupHandoffLeftovers. Example:
    /// "Launcher.exe.handoff-abc.tmp" matches the wildcard but is rejected here because it lacks 32
    /// hex digits.
    /// </summary>
    internal static bool IsHandoffLeftoverName(string fileName)
    {
        return !string.IsNullOrEmpty(fileName) && HandoffLeftoverNamePattern.IsMatch(fileName);
    }

    /// <summary>
    /// Returns how many leftovers were deleted. A file that fails the path check or cannot be
    /// deleted is printed and skipped, and an enumeration failure ends the scan with the count so
    /// far.
    /// </summary>
    internal static int CleanupHandoffLeftovers(string launcherDirectory)
    {
        int removed = 0;
        try
        {
            foreach (string path in Directory.EnumerateFiles(launcherDirectory, "Launcher.exe.handoff-*", SearchOption.TopDirectoryOnly))
            {
                if (!IsHandoffLeftoverName(Path.GetFileName(path)))
                {
                    continue;
                }

                try
                {
                    InstallPathSafety.EnsureSafePathForMutation(launcherDirectory, path);
                    File.Delete(path);
                    removed++;
                }
                catch (Exception exception)
                {
                    Console.WriteLine("[INSTALL_HANDOFF] Could not remove leftover '" + Path.GetFileName(path) + "': " + exception.Message);
                }
            }
        }
        catch (Exception exception)
        {
            Console.WriteLine("[INSTALL_HANDOFF] Could not look for handoff leftovers: " + exception.Message);
        }

        return removed;
    }

    internal bool IsTrustedLauncherForHandoff(string sourcePath, string targetPath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath)
            || string.IsNullOrWhiteSpace(targetPath)
            || !File.Exists(sourcePath)
            || !File.Exists(targetPath))
        {
            return false;
        }

        // The same file needs no identity or hash reads.
        if (PathsEqual(sourcePath, targetPath))
        {
            return true;
        }

        try
        {
            RuntimeLauncherIdentity sourceIdentity = _identityProvider(sourcePath);
            RuntimeLauncherIdentity targetIdentity = _identityProvider(targetPath);
            if (sourceIdentity.Version != null && targetIdentity.Version != null)
            {
                return true;
            }

            // Reached when at least one side has no readable version; the files then count as
            // matching only when their hashes are equal, and any read error yields false.
            return HashesEqual(_hashProvider(sourcePath), _hashProvider(targetPath));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// After a successful swap the temporary file is normally gone already, so in practice this
    /// removes the backup; blank paths from Unchanged or Failed results are skipped by TryDelete.
    /// </summary>
    internal static void Commit(RuntimeLauncherPreparation preparation)
    {
        TryDelete(preparation?.TemporaryPath, preparation, "remove_runtime_launcher_temporary_file");
        TryDelete(preparation?.BackupPath, preparation, "remove_runtime_launcher_backup_after_commit");
    }

    /// <summary>
    /// Unchanged and Failed results changed nothing, so they report success without touching files.
    /// The return value is false only when there was neither a backup to restore nor a newly
    /// created target to remove, or when restoring threw.
    /// </summary>
    internal static bool Rollback(RuntimeLauncherPreparation? preparation)
    {
        if (preparation is null || !preparation.ChangedLauncher)
        {
            return true;
        }

        TryDelete(preparation.TemporaryPath, preparation, "remove_runtime_launcher_temporary_file_during_rollback");
        bool restored = false;
        try
        {
            if (!string.IsNullOrWhiteSpace(preparation.BackupPath)
                && File.Exists(preparation.BackupPath))
            {
                // The backup holds the old launcher, and moving it over the target puts that
                // launcher back.
                ReplaceWithoutBackup(preparation.BackupPath, preparation.LauncherPath);
                restored = true;
            }
            else if (preparation.CreatedTarget)
            {
                TryDelete(preparation.LauncherPath, preparation, "remove_created_runtime_launcher_during_rollback");
                restored = true;
            }
        }
        catch (Exception exception)
        {
            LogDiagnostic(preparation.DiagnosticWriter, "restore_previous_runtime_launcher", preparation.LauncherPath, exception, $"BootstrapPath='{preparation.SourcePath}'; BackupPath='{preparation.BackupPath}'.");
        }

        if (restored)
        {
            // After a restore by move the backup is normally already gone; this clears it when the
            // created-target branch ran or a copy was left behind.
            TryDelete(preparation.BackupPath, preparation, "remove_runtime_launcher_backup_after_rollback");
        }

        return restored;
    }

    /// <summary>
    /// Tries three ways in turn. First it uses an atomic File.Replace. Then it copies the target to
    /// the backup and moves the source over it. Last it moves the target aside and moves the source
    /// in.
    /// </summary>
    private static void ReplaceWithBackup(string sourcePath, string targetPath, string backupPath)
    {
        try
        {
            File.Replace(sourcePath, targetPath, backupPath, ignoreMetadataErrors: true);
            return;
        }
        catch (PlatformNotSupportedException)
        {
        }
        catch (IOException)
        {
        }

        try
        {
            if (File.Exists(targetPath))
            {
                try
                {
                    File.Copy(targetPath, backupPath, overwrite: true);
                }
                catch
                {
                    // A partial backup copy is removed, so Rollback cannot later restore a broken
                    // file.
                    TryDeleteQuietly(backupPath);
                    throw;
                }
            }

            File.Move(sourcePath, targetPath, overwrite: true);
            return;
        }
        catch (Exception exception) when ((exception is IOException or UnauthorizedAccessException)
            && File.Exists(targetPath)
            && File.Exists(sourcePath))
        {
        }

        File.Move(targetPath, backupPath, overwrite: true);
        try
        {
            File.Move(sourcePath, targetPath);
        }
        catch
        {
            // Moves the old launcher back only when the target slot is empty, so a target that did
            // arrive is never overwritten.
            if (!File.Exists(targetPath) && File.Exists(backupPath))
            {
                File.Move(backupPath, targetPath);
            }

            throw;
        }
    }

    private static void TryDeleteQuietly(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Used by Rollback to put the backup back. When the target is missing a plain move is enough,
    /// and File.Replace failures fall back to an overwriting move.
    /// </summary>
    private static void ReplaceWithoutBackup(string sourcePath, string targetPath)
    {
        if (!File.Exists(targetPath))
        {
            File.Move(sourcePath, targetPath);
            return;
        }

        try
        {
            File.Replace(sourcePath, targetPath, destinationBackupFileName: null, ignoreMetadataErrors: true);
        }
        catch (PlatformNotSupportedException)
        {
            File.Move(sourcePath, targetPath, overwrite: true);
        }
        catch (IOException)
        {
            File.Move(sourcePath, targetPath, overwrite: true);
        }
    }

    /// <summary>
    /// Returns a positive value when the source should replace the target. Versions are compared
    /// first. With equal versions, a build number beats a missing one: source 1.2.0 build 3 against
    /// target 1.2.0 with no build gives 1. A version beats no version, and two missing versions
    /// give 0.
    /// </summary>
    private static int CompareIdentities(RuntimeLauncherIdentity source, RuntimeLauncherIdentity target)
    {
        if (source.Version != null && target.Version != null)
        {
            int versionComparison = source.Version.CompareTo(target.Version);
            if (versionComparison is not 0)
            {
                return versionComparison;
            }

            return source.Build.HasValue && target.Build.HasValue
                ? source.Build.Value.CompareTo(target.Build.Value)
                : source.Build.HasValue == target.Build.HasValue
                    ? 0
                    : source.Build.HasValue ? 1 : -1;
        }

        return source.Version == null
            ? target.Version == null ? 0 : -1
            : 1;
    }

    /// <summary>
    /// Files whose product name differs from the expected one, or whose version info cannot be
    /// read, get the default identity with neither version nor build, which CompareIdentities ranks
    /// lowest.
    /// </summary>
    private static RuntimeLauncherIdentity ReadIdentity(string path)
    {
        try
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            return string.Equals(info.ProductName, "Chronicles of DraviLix", StringComparison.OrdinalIgnoreCase)
                ? RuntimeLauncherIdentity.Parse(info.FileVersion, info.ProductVersion)
                : default;
        }
        catch
        {
            return default;
        }
    }

    private static string CalculateSha256(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // Produces uppercase hex, which is why HashesEqual ignores case.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static bool HashesEqual(string? first, string? second)
    {
        return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Full paths are compared after trailing separators are trimmed, ignoring case only on
    /// Windows. A path that cannot be resolved makes the pair count as different instead of
    /// throwing.
    /// </summary>
    private static bool PathsEqual(string first, string second)
    {
        try
        {
            StringComparison comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            return string.Equals(
                Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                comparison);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Blank or missing paths are ignored. A failed delete is logged against the preparation's
    /// paths and is not thrown.
    /// </summary>
    private static void TryDelete(string? path, RuntimeLauncherPreparation? preparation, string operation)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch (Exception exception)
        {
            LogDiagnostic(preparation?.DiagnosticWriter, operation, path, exception, $"LauncherPath='{preparation?.LauncherPath}'; BootstrapPath='{preparation?.SourcePath}'.");
        }
    }

    private static void LogDiagnostic(
        InstallHandoffDiagnosticWriter? diagnosticWriter,
        string operation,
        string path,
        Exception? exception = null,
        string? details = null)
    {
        InstallHandoffDiagnostics.Report(diagnosticWriter, operation, path, nameof(RuntimeLauncherSynchronizer), exception, details);
    }

    /// <summary>
    /// The English text is used when the resource manager has no entry for the key in the current
    /// culture.
    /// </summary>
    private static string GetResourceString(string key, string fallback)
    {
        return Resources.ResourceManager.GetString(key, Resources.Culture) ?? fallback;
    }
}

/// <summary>
/// Version and build number of a launcher file. Either may be null, and the default value has both
/// null.
/// </summary>
internal readonly struct RuntimeLauncherIdentity(Version? version, long? build)
{
    private static readonly Regex VersionPattern = new(
        @"(?<version>\d+(?:\.\d+){1,3})",
        RegexOptions.CultureInvariant);

    private static readonly Regex BuildPattern = new(
        @"\+build(?<build>\d+)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    internal Version? Version { get; } = version;
    internal long? Build { get; } = build;

    /// <summary>
    /// The product version is preferred, and the build suffix is read only from it. Example:
    /// product version "2.3.1+build42" gives version 2.3.1 and build 42. A product version with no
    /// dotted number falls back to the file version.
    /// </summary>
    internal static RuntimeLauncherIdentity Parse(string? fileVersion, string? productVersion)
    {
        Version? version = ParseVersion(productVersion) ?? ParseVersion(fileVersion);
        Match buildMatch = BuildPattern.Match(productVersion ?? string.Empty);
        long? build = buildMatch.Success && long.TryParse(buildMatch.Groups["build"].Value, out long value)
            ? value
            : null;
        return new RuntimeLauncherIdentity(version, build);
    }

    /// <summary>
    /// The pattern needs two to four dot-separated numbers, so "7" alone yields null, while
    /// "v1.4-beta" yields 1.4.
    /// </summary>
    private static Version? ParseVersion(string? value)
    {
        Match match = VersionPattern.Match(value ?? string.Empty);
        return match.Success && Version.TryParse(match.Groups["version"].Value, out Version? version)
            ? version
            : null;
    }
}

/// <summary>
/// Result of Prepare. ChangedLauncher is true only for results from Changed, and Rollback uses that
/// flag to decide whether any file needs restoring. Null strings are stored as empty strings.
/// </summary>
internal sealed class RuntimeLauncherPreparation
{
    private RuntimeLauncherPreparation(
        bool success,
        string launcherPath,
        string temporaryPath,
        string backupPath,
        bool changedLauncher,
        bool createdTarget,
        string error,
        string sourcePath,
        InstallHandoffDiagnosticWriter? diagnosticWriter)
    {
        Success = success;
        LauncherPath = launcherPath ?? string.Empty;
        TemporaryPath = temporaryPath ?? string.Empty;
        BackupPath = backupPath ?? string.Empty;
        ChangedLauncher = changedLauncher;
        CreatedTarget = createdTarget;
        Error = error ?? string.Empty;
        SourcePath = sourcePath ?? string.Empty;
        DiagnosticWriter = diagnosticWriter;
    }

    internal bool Success { get; }
    internal string LauncherPath { get; }
    internal string TemporaryPath { get; }
    internal string BackupPath { get; }
    internal bool ChangedLauncher { get; }
    internal bool CreatedTarget { get; }
    internal string Error { get; }
    internal string SourcePath { get; }
    internal InstallHandoffDiagnosticWriter? DiagnosticWriter { get; }

    internal static RuntimeLauncherPreparation Failed(string error)
    {
        return new RuntimeLauncherPreparation(false, string.Empty, string.Empty, string.Empty, false, false, error, string.Empty, null);
    }

    internal static RuntimeLauncherPreparation Unchanged(string launcherPath)
    {
        return new RuntimeLauncherPreparation(true, launcherPath, string.Empty, string.Empty, false, false, string.Empty, string.Empty, null);
    }

    internal static RuntimeLauncherPreparation Changed(
        string launcherPath,
        string temporaryPath,
        string backupPath,
        bool createdTarget,
        string sourcePath,
        InstallHandoffDiagnosticWriter? diagnosticWriter)
    {
        return new RuntimeLauncherPreparation(true, launcherPath, temporaryPath, backupPath, true, createdTarget, string.Empty, sourcePath, diagnosticWriter);
    }
}

/// <summary>
/// Wraps either a real launcher process or fixed answers without one. When a process is wrapped,
/// Dispose releases it.
/// </summary>
internal sealed class RuntimeLauncherProcessHandle : IDisposable
{
    private readonly Process? _process;
    private readonly Func<bool>? _hasExitedProvider;
    private readonly Func<TimeSpan, bool>? _terminateProvider;

    private RuntimeLauncherProcessHandle(
        Process? process,
        Func<bool>? hasExitedProvider,
        Func<TimeSpan, bool>? terminateProvider)
    {
        _process = process;
        _hasExitedProvider = hasExitedProvider;
        _terminateProvider = terminateProvider;
    }

    /// <summary>
    /// Windows call that permits the given process to bring its own window to the foreground.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool AllowSetForegroundWindow(int processId);

    internal static RuntimeLauncherProcessHandle? FromProcess(Process? process)
    {
        return process is null ? null : new RuntimeLauncherProcessHandle(process, null, null);
    }

    /// <summary>
    /// Handle with no process that reports "not exited"; TryTerminate delegates to the given
    /// function, or returns false when none is given.
    /// </summary>
    internal static RuntimeLauncherProcessHandle AssumeRunning(Func<TimeSpan, bool>? terminateProvider = null)
    {
        return new RuntimeLauncherProcessHandle(null, () => false, terminateProvider);
    }

    internal static RuntimeLauncherProcessHandle AssumeExited()
    {
        return new RuntimeLauncherProcessHandle(null, () => true, null);
    }

    internal void AllowSetForeground()
    {
        if (_process is null || !OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            AllowSetForegroundWindow(_process.Id);
        }
        catch (Exception exception)
        {
            Console.WriteLine("[INSTALL_HANDOFF] Could not allow the launcher to take the foreground: " + exception.Message);
        }
    }

    /// <summary>
    /// A provider's answer wins over the process. Without either a provider or a process the result
    /// is false, and a process whose state cannot be read is also reported as still running.
    /// </summary>
    internal bool HasExited
    {
        get
        {
            if (_hasExitedProvider is not null)
            {
                return _hasExitedProvider();
            }

            try
            {
                return _process?.HasExited == true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// A handle without a process never reports an error exit.
    /// </summary>
    internal bool HasExitedWithError
    {
        get
        {
            if (_process is null)
            {
                return false;
            }

            try
            {
                return _process.HasExited && _process.ExitCode != 0;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Returns true when the launcher is known to have exited. A zero or negative timeout makes the
    /// wait only poll once after Kill. Example: a timeout of 2.5 seconds waits up to 2500 ms.
    /// </summary>
    internal bool TryTerminate(
        TimeSpan waitTimeout,
        InstallHandoffDiagnosticWriter? diagnosticWriter = null,
        string? launcherPath = null)
    {
        if (HasExited)
        {
            return true;
        }

        try
        {
            if (_terminateProvider is not null)
            {
                return _terminateProvider(waitTimeout);
            }

            if (_process is null)
            {
                return false;
            }

            _process.Kill();
            int waitMilliseconds = waitTimeout > TimeSpan.Zero
                ? (int)Math.Min(waitTimeout.TotalMilliseconds, int.MaxValue)
                : 0;
            return _process.WaitForExit(waitMilliseconds);
        }
        catch (InvalidOperationException exception)
        {
            // The exception may come from a process that ended on its own, so the exit state is
            // read again; only a process still running is logged.
            bool exited = HasExited;
            if (!exited)
            {
                InstallHandoffDiagnostics.Report(diagnosticWriter, "terminate_runtime_launcher", string.IsNullOrWhiteSpace(launcherPath) ? TryGetProcessPath() : launcherPath, nameof(RuntimeLauncherProcessHandle), exception, "The process did not report that it had exited after InvalidOperationException.");
            }

            return exited;
        }
        catch (Exception exception)
        {
            InstallHandoffDiagnostics.Report(diagnosticWriter, "terminate_runtime_launcher", string.IsNullOrWhiteSpace(launcherPath) ? TryGetProcessPath() : launcherPath, nameof(RuntimeLauncherProcessHandle), exception);
            return HasExited;
        }
    }

    private string TryGetProcessPath()
    {
        try
        {
            // Used only as a log path when the caller passed none.
            return _process?.StartInfo?.FileName ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    public void Dispose()
    {
        _process?.Dispose();
    }
}
