/*
 * Lets a launcher without elevation give signed-in users write access to a game folder by starting
 * a second, elevated copy of itself. RequestAccessAsync starts the launcher's own executable
 * through the UAC "runas" verb, passing PrepareFolderArgument and the folder path, waits up to two
 * minutes, and turns the exit code into a result. In the elevated copy, TryRunFromCommandLine
 * recognises the argument, calls TryGrantUsersModify and reports 0, 2 or 3 back as the exit code.
 * Before the folder's access list is changed, ValidateGrantTarget rejects network paths, drive
 * roots, system and transient locations, and existing folders holding anything other than game
 * artifacts or a few known files.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace SoltaLor.Services;

public static class InstallFolderAccessService {
    public const string PrepareFolderArgument = "--prepare-install-folder";

    private const int ExitCodeGranted = 0;
    private const int ExitCodeInvalidRequest = 2;
    private const int ExitCodeFailed = 3;

    /// <summary>
    /// 1223 is the Win32 cancelled-operation code, which Process.Start raises when the user
    /// declines the elevation prompt.
    /// </summary>
    private const int ErrorCancelled = 1223;
    private static readonly TimeSpan HelperTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// A folder with no game data may still be granted if it holds nothing but these names,
    /// compared without regard to case.
    /// </summary>
    private static readonly string[] FreshTargetEntryNames = {
        "Launcher.exe", "MelroTra.ini", "CoA.ico",
        ".installer-cache", "Log", "LauncherLogs", "desktop.ini"
    };

    /// <summary>
    /// Returns false when the first argument is not the prepare command, so normal startup goes on.
    /// True means the command was handled and exitCode holds its result.
    /// </summary>
    public static bool TryRunFromCommandLine(string[] args, out int exitCode) {
        exitCode = ExitCodeGranted;
        if (args == null || args.Length == 0 || !string.Equals(args[0], PrepareFolderArgument, StringComparison.OrdinalIgnoreCase))
            return false;

        if (args.Length < 2 || string.IsNullOrWhiteSpace(args[1])) {
            exitCode = ExitCodeInvalidRequest;
            return true;
        }

        // ValidateGrantTarget and the path-safety check throw ArgumentException or
        // InstallPathSafetyException, so a rejected target reports 2, while any other failure
        // reports 3.
        exitCode = TryGrantUsersModify(args[1], out var grantFailure)
            ? ExitCodeGranted
            : grantFailure is ArgumentException or InstallPathSafetyException
                ? ExitCodeInvalidRequest
                : ExitCodeFailed;
        if (grantFailure != null)
            Console.Error.WriteLine($"[InstallFolderAccess] {grantFailure}");
        return true;
    }

    /// <summary>
    /// Offers the request only for local fixed drives. For example, a folder on a removable drive
    /// or a UNC share returns false, and so does any path that makes GetFullPath or DriveInfo
    /// throw.
    /// </summary>
    public static bool CanOfferAccessGrant(string? path, InstallPathService? pathService) {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(path) || pathService == null)
            return false;
        try {
            var full = Path.GetFullPath(path);
            if (full.StartsWith(@"\\", StringComparison.Ordinal)
                || pathService.IsWindowsSystemLocation(full)
                || pathService.IsTransientInstallRootLocation(full))
                return false;
            var root = Path.GetPathRoot(full);
            return !string.IsNullOrWhiteSpace(root)
                && new DriveInfo(root).DriveType == DriveType.Fixed;
        }
        catch {
            return false;
        }
    }

    public static async Task<FolderAccessGrantResult> RequestAccessAsync(string? path) {
        if (!OperatingSystem.IsWindows())
            return FolderAccessGrantResult.Unsupported;

        var launcherPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(launcherPath) || string.IsNullOrWhiteSpace(path))
            return FolderAccessGrantResult.Failed;

        try {
            var startInfo = new ProcessStartInfo {
                FileName = launcherPath,
                Arguments = $"{PrepareFolderArgument} \"{Path.TrimEndingDirectorySeparator(Path.GetFullPath(path!))}\"",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(launcherPath) ?? AppContext.BaseDirectory
            };
            using var process = Process.Start(startInfo);
            if (process == null)
                return FolderAccessGrantResult.Failed;
            var exited = process.WaitForExitAsync();
            // If the helper takes longer than HelperTimeout, the method returns Failed without
            // waiting for the helper to finish.
            if (await Task.WhenAny(exited, Task.Delay(HelperTimeout)).ConfigureAwait(false) != exited) {
                Console.WriteLine("[InstallFolderAccess] The folder access helper did not finish in time.");
                return FolderAccessGrantResult.Failed;
            }

            // The helper's exit codes 2 and 3 both become Failed here.
            return process.ExitCode == ExitCodeGranted
                ? FolderAccessGrantResult.Granted
                : FolderAccessGrantResult.Failed;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled) {
            return FolderAccessGrantResult.Cancelled;
        }
        catch (Exception ex) {
            Console.WriteLine($"[InstallFolderAccess] The folder access helper could not start: {ex.Message}");
            return FolderAccessGrantResult.Failed;
        }
    }


    /// <summary>
    /// Never throws. Any error is returned in failure together with false, and a missing folder is
    /// created before its access list is read.
    /// </summary>
    public static bool TryGrantUsersModify(string path, out Exception? failure) {
        failure = null;
        if (!OperatingSystem.IsWindows()) {
            failure = new PlatformNotSupportedException("Folder access can only be granted on Windows.");
            return false;
        }

        try {
            var directory = ValidateGrantTarget(path);

            Directory.CreateDirectory(directory);
            InstallPathSafety.EnsureSafePathForMutation(directory, directory);
            var info = new DirectoryInfo(directory);
            var security = info.GetAccessControl();
            var authenticatedUsers = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);

            // Authenticated Users covers standard and administrator accounts
            // without granting guests or anonymous logon.
            security.AddAccessRule(new FileSystemAccessRule(
                authenticatedUsers,
                FileSystemRights.ListDirectory
                    | FileSystemRights.CreateFiles
                    | FileSystemRights.AppendData
                    | FileSystemRights.ReadExtendedAttributes
                    | FileSystemRights.WriteExtendedAttributes
                    | FileSystemRights.ExecuteFile
                    | FileSystemRights.ReadAttributes
                    | FileSystemRights.WriteAttributes
                    | FileSystemRights.Delete
                    | FileSystemRights.ReadPermissions
                    | FileSystemRights.Synchronize,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            // AddAccessRule only changes the in-memory descriptor, and this call writes it to the
            // folder.
            info.SetAccessControl(security);
            return true;
        }
        catch (Exception ex) {
            failure = ex;
            return false;
        }
    }

    /// <summary>
    /// Rejects drive roots because trimming keeps the root separator: "C:\" stays "C:\" and its
    /// file name is empty. A folder that does not exist yet skips the content check.
    /// </summary>
    private static string ValidateGrantTarget(string path) {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("The game folder path is empty.", nameof(path));

        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var pathService = new InstallPathService();
        if (fullPath.StartsWith(@"\\", StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(Path.GetFileName(fullPath))
            || pathService.IsWindowsSystemLocation(fullPath)
            || pathService.IsTransientInstallRootLocation(fullPath))
            throw new ArgumentException($"Access is only granted to a game folder, not to '{fullPath}'.", nameof(path));

        if (Directory.Exists(fullPath) && !IsGameFolderOrFreshTarget(fullPath))
            throw new ArgumentException($"'{fullPath}' contains files that are not part of the game.", nameof(path));

        return fullPath;
    }

    /// <summary>
    /// Any one install or recovery marker is enough. Without one, every entry must be a known name
    /// or a statistics cache, so an empty folder passes.
    /// </summary>
    private static bool IsGameFolderOrFreshTarget(string fullPath) {
        if (GameInstallArtifacts.IsCompleteInstall(fullPath)
            || GameInstallArtifacts.HasGameDataPayload(fullPath)
            || GameInstallArtifacts.HasValidInstallStateMarker(fullPath)
            || InstallRuntimeGuard.HasInstallInProgressMarker(fullPath)
            || InstallRuntimeGuard.HasInstallRecovery(fullPath)
            || InstallRuntimeGuard.HasInstallCanceledMarker(fullPath)) {
            return true;
        }

        return Directory.EnumerateFileSystemEntries(fullPath).All(entry =>
            FreshTargetEntryNames.Contains(Path.GetFileName(entry), StringComparer.OrdinalIgnoreCase)
            || GameInstallArtifacts.IsDungeonStatisticsCache(entry));
    }

}
