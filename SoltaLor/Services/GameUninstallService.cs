/*
 * Uninstalls a single game install folder and leaves other installs on the machine alone. Prepare
 * checks the folder and builds a GameUninstallPlan, which is either a refusal or a decision on
 * whole-folder removal and which settings folder may be deleted or must be kept.
 * CloseBlockingProcessesAsync finds the processes running from that folder and closes or kills
 * them over up to three rounds. UninstallAsync then runs on a worker thread. It removes
 * registrations first, copies screenshots to Pictures, deletes the game entries with a shared
 * retry budget while reporting progress, and can also remove the settings folder and launcher
 * backups. Everything that could not be removed goes into the result's kept list, and
 * ScheduleSelfCleanup starts a hidden cmd.exe that deletes the running executable after this
 * process ends.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SoltaLor.Services;

/// <summary>
/// Uninstalls one specific install location. Other installs of the game on the same machine are
/// left alone.
/// </summary>
public sealed class GameUninstallService
{
    /// <summary>
    /// IsGameEntry counts this folder as game data. It is therefore deleted unless the copy to
    /// Pictures failed.
    /// </summary>
    internal const string ScreenshotsFolderName = "screenshots";

    /// <summary>
    /// This is the Win32 limited-query access right for OpenProcess. It is enough for
    /// QueryFullProcessImageNameW and needs less than full query rights.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;
    /// <summary>
    /// The Win32 access-denied code. CloseOrKillAsync compares it with
    /// Win32Exception.NativeErrorCode to spot processes it has no right to kill.
    /// </summary>
    private const int ErrorAccessDenied = 5;
    /// <summary>
    /// Each round is one find, close, then settle-wait cycle.
    /// </summary>
    private const int CloseRounds = 3;
    /// <summary>
    /// Retries are counted across every file of one RemoveGameFiles call. With the 250 ms delay,
    /// this caps the total sleeping at 20 × 250 = 5 seconds.
    /// </summary>
    private const int DeleteRetryBudget = 20;
    /// <summary>
    /// This suffix is appended to the settings folder name to form the backup folder name.
    /// RemoveSettingsBackups first strips it when the settings path already ends with it.
    /// </summary>
    private const string BackupFolderSuffix = " Backup";
    /// <summary>
    /// This subfolder of Documents also holds backup folders. RemoveBackupFolder removes it when it
    /// ends up empty.
    /// </summary>
    private const string RecoveryBackupsFolderName = "LauncherCoA Backups";
    /// <summary>
    /// These two variable names must match the !COA_UNINSTALL_EXE! and !COA_UNINSTALL_DIR! literals
    /// in BuildSelfCleanupArguments. Otherwise the cleanup command expands nothing.
    /// </summary>
    internal const string SelfCleanupExecutableVariable = "COA_UNINSTALL_EXE";
    internal const string SelfCleanupFolderVariable = "COA_UNINSTALL_DIR";

    /// <summary>
    /// Top-level folder names treated as game data when the folder is not removed as a whole.
    /// IsNestedInstallationOrWorkingCopy never treats these names as a nested install.
    /// </summary>
    private static readonly HashSet<string> GameDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".installer-cache", "basinmaps", "bp", "character", "cliluascript", "cliluascript-raw", "crash",
        "CrashRpt", "data", "environment", "fdb", "fonts", "interface", "item", "LauncherLogs", "Log",
        "Microsoft.VC80.CRT", "model", "motion", "music", "other", "scripts", "sound", "texture", "voice",
        "wdb", "zone"
    };

    /// <summary>
    /// File names in the install root treated as game files. They also serve as base names for the
    /// .old, .partial and .tmp scratch files in IsGameEntry.
    /// </summary>
    private static readonly HashSet<string> GameFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "DraviLix.exe", "DraviLix.patch.pending", "DraviLix.update.inf.backup",
        "av_libglesv2.dll", "client.config.ini", "Client.exe", "Client.exe.ini", "ClientCrashNotifier.exe",
        "ClientWer.dll", "CoA.ico", "concrt140.dll", "cpprest_2_10.dll", "D3DCompiler_43.dll", "D3DX9_43.dll",
        "devices.ini", "discord_game_sdk.dll", "FileIntegrityReport.txt", "fmod.dll", "intro.ico",
        "Launcher.exe", "LauncherUpdater.exe", "libcrypto-1_1-x64.dll", "libcurl-x64.dll",
        "libHarfBuzzSharp.dll", "libSkiaSharp.dll", "libssl-1_1-x64.dll", "libzstd.dll", "models.txt",
        "msvcp100.dll", "msvcp140.dll", "msvcr100.dll", "NVIDIA-DLSS-LICENSE.txt", "nvngx.dll",
        "nvngx_dlss.dll", "nvngx_dlssnr.dll", "nvtt.dll", "patchlog.before-install.txt", "patchlog.txt",
        "MelroTra.ini", "sound.ini", "update.inf", "vcruntime140.dll", "vcruntime140_1.dll",
        "vcruntime140_1d.dll", "xerces-c_3_1.dll", "xerces-c_3_1.dll.2.config", "zlib-ng2.dll"
    };

    /// <summary>
    /// When the settings folder is the install root itself, files with these extensions mark player
    /// settings that stay.
    /// </summary>
    private static readonly HashSet<string> PlayerSettingsFileExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".bsd", ".db", ".lua"
    };

    /// <summary>
    /// Compared without extension against Process.ProcessName, which has none, so "client.exe"
    /// matches a process named "Client".
    /// </summary>
    private static readonly string[] BlockingExecutableNames =
    [
        "client.exe", "Launcher.exe", "LauncherUpdater.exe", "ClientCrashNotifier.exe", "DraviLix.exe", "wbp.exe"
    ];

    /// <summary>
    /// A process running from this helper path counts as part of the install, even though its
    /// folder is not the install root.
    /// </summary>
    private static readonly string BattlegroundHelperRelativePath = Path.Combine("wdb", "battleground", "gvg", "wbp.exe");
    /// <summary>
    /// The pause between two delete attempts of a held file. Each pause uses up one unit of the
    /// shared retry budget.
    /// </summary>
    private static readonly TimeSpan DeleteRetryDelay = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// This is how long a process has to exit after CloseMainWindow before it is killed.
    /// </summary>
    private static readonly TimeSpan GracefulCloseTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The exit wait after Kill. Its result is not checked; the settle wait afterwards decides.
    /// </summary>
    private static readonly TimeSpan KillTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// After each close round, this is how long the install may still show running processes before
    /// the round counts as failed.
    /// </summary>
    private static readonly TimeSpan ExitSettleTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ExitPollInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Anchored to the whole name, with three shapes. The first is 14 to 18 digits, then
    /// _CoABackup, _CoABackup_damaged or _addons. The second is exactly 18 digits, then _CoAUpdate-
    /// or _CoAFirstStart- and digits, dots or dashes. The third is ChroniclesOfArcadiaBackup_
    /// followed by digits, underscores or dashes. Each ends in .zip, optionally followed by a dot,
    /// 32 hex digits and .tmp. So "123456789012345678_addons.zip" matches and "notes.zip" does not.
    /// </summary>
    private static readonly Regex LauncherBackupFilePattern = new(
        @"^(\d{14,18}_(CoABackup(_damaged)?|addons)|\d{18}_CoA(Update|FirstStart)-[0-9.\-]+|ChroniclesOfArcadiaBackup_[0-9_\-]+)\.zip(\.[0-9a-f]{32}\.tmp)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly InstallPathService _pathService;
    private readonly GameUninstallRegistrationService _registration;
    private readonly GameInstallLocationService _locationService;
    /// <summary>
    /// Resolves Documents, Pictures, UserProfile and LocalApplicationData. An empty result makes
    /// the dependent step skip or fail softly.
    /// </summary>
    private readonly Func<Environment.SpecialFolder, string> _specialFolderProvider;
    /// <summary>
    /// RemoveGameFiles skips the entry with this path, because a running executable cannot delete
    /// itself.
    /// </summary>
    private readonly Func<string> _currentProcessPathProvider;
    /// <summary>
    /// Removes shortcuts, autostart and the elevated task. It runs inside TryStep, so a failure
    /// here never stops the uninstall.
    /// </summary>
    private readonly Action<string> _removeWindowsIntegrations;
    /// <summary>
    /// Tells whether the install folder can be changed without administrator rights.
    /// NeedsFolderAccess uses it.
    /// </summary>
    private readonly Func<string, bool> _canChangeFolderProvider;

    /// <summary>
    /// Returns a zero handle on failure. GetProcessImagePath then falls back to Process.MainModule.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    /// <summary>
    /// The size is in characters. It goes in as the buffer capacity and comes back as the length
    /// written, without the terminating null.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(IntPtr process, int flags, StringBuilder exeName, ref int size);

    /// <summary>
    /// Releases the handle from OpenProcess. It is called in a finally block so no handle leaks
    /// when the query fails.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// The three services are required. Every optional delegate that is left null falls back to the
    /// real system call, so each external effect can be swapped out on its own.
    /// </summary>
    internal GameUninstallService(
        InstallPathService pathService,
        GameUninstallRegistrationService registration,
        GameInstallLocationService locationService,
        Func<Environment.SpecialFolder, string>? specialFolderProvider = null,
        Func<string>? currentProcessPathProvider = null,
        Action<string>? removeWindowsIntegrations = null,
        Func<string, bool>? canChangeFolderProvider = null)
    {
        _pathService = pathService ?? throw new ArgumentNullException(nameof(pathService));
        _registration = registration ?? throw new ArgumentNullException(nameof(registration));
        _locationService = locationService ?? throw new ArgumentNullException(nameof(locationService));
        // Environment.GetFolderPath returns an empty string for a folder that does not exist. The
        // callers treat that as "not available".
        _specialFolderProvider = specialFolderProvider ?? Environment.GetFolderPath;
        // An unknown process path becomes empty. IsSamePath then returns false, so no entry is
        // skipped as the running executable.
        _currentProcessPathProvider = currentProcessPathProvider
            ?? (() => Environment.ProcessPath ?? string.Empty);
        _removeWindowsIntegrations = removeWindowsIntegrations ?? RemoveWindowsIntegrations;
        // The default check comes from InstallPathService and only estimates whether a folder can
        // be changed without administrator rights.
        _canChangeFolderProvider = canChangeFolderProvider
            ?? InstallPathService.CanLikelyCreateWithoutAdministrator;
    }

    // Each step stands on its own so that one failure does not stop the others.
    private static void RemoveWindowsIntegrations(string installPath)
    {
        // A new shortcut service is built for each call, so this static method needs no instance
        // state.
        TryStep("shortcuts", () =>
            new GameInstallShortcutService(new InstallLogClient()).RemoveShortcutsForInstall(installPath));
        TryStep("autostart", () => AutostartService.RemoveIfPointsInto(installPath));
        // The task name is derived from this install's Launcher.exe path. Only the task belonging
        // to this folder is deleted.
        TryStep("elevated_task", () => ElevatedScheduledTaskService.TryDeleteTask(
            ElevatedScheduledTaskService.GetTaskName(Path.Combine(installPath, "Launcher.exe"))));
    }

    /// <summary>
    /// One InstallPathService instance is shared by this service and the registration service, so
    /// both normalize paths the same way.
    /// </summary>
    internal static GameUninstallService CreateDefault()
    {
        var pathService = new InstallPathService();
        return new GameUninstallService(
            pathService,
            new GameUninstallRegistrationService(pathService, new WindowsUninstallEntryStore()),
            new GameInstallLocationService());
    }

    /// <summary>
    /// Tells whether the launcher was started with the uninstall switch.
    /// </summary>
    public static bool IsUninstallCommandLine(string[] args)
    {
        // Null arguments give false. Only an exact switch matches, compared case-insensitively:
        // "--UNINSTALL" counts, "--uninstall=1" does not.
        return args != null
            && args.Any(arg => string.Equals(arg, "--uninstall", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Creates the named mutex that keeps a second uninstall dialog from opening. Returns null when
    /// the mutex is not available.
    /// </summary>
    internal static Mutex? TryAcquireDialogGuard(string name, out bool firstDialog)
    {
        try
        {
            // firstDialog comes back false when a mutex with this name already exists. Ownership
            // is only granted to the creator, and the caller must release and dispose the returned
            // mutex.
            return new Mutex(initiallyOwned: true, name: name, out firstDialog);
        }
        catch (Exception exception) when (exception is WaitHandleCannotBeOpenedException
                                              or UnauthorizedAccessException
                                              or IOException)
        {
            // Without the primitive the uninstallation must still work - only the guard is gone.
            Console.WriteLine("[Uninstall] Single-dialog guard unavailable: " + exception.GetType().Name);
            // Reporting "first" lets the uninstall dialog open even though a second instance can
            // no longer be detected.
            firstDialog = true;
            return null;
        }
    }

    /// <summary>
    /// The checks run in a fixed order: missing folder, unsafe location, development clone, then
    /// not a game folder. The first refusal returns a plan with both flags false and empty settings
    /// paths. Only when none applies is the settings location examined.
    /// </summary>
    internal GameUninstallPlan Prepare(string installPath)
    {
        string normalizedPath = _pathService.NormalizeInstallPath(installPath);

        // FolderMissing is the one refusal that Uninstall still acts on: it removes the stale
        // registrations.
        if (string.IsNullOrWhiteSpace(normalizedPath) || !Directory.Exists(normalizedPath))
        {
            return new GameUninstallPlan(normalizedPath, GameUninstallRefusal.FolderMissing, false, false, string.Empty, string.Empty);
        }

        // A full path without a trailing separator makes GetFileName return the last folder name.
        // The same form is used in every later comparison.
        normalizedPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(normalizedPath));

        // A drive root has an empty file name. So a path such as "C:\" is refused here even if it
        // holds game files.
        if (_pathService.IsTransientInstallRootLocation(normalizedPath)
            || _pathService.IsWindowsSystemLocation(normalizedPath)
            || string.IsNullOrWhiteSpace(Path.GetFileName(normalizedPath)))
        {
            return new GameUninstallPlan(normalizedPath, GameUninstallRefusal.UnsafeFolder, false, false, string.Empty, string.Empty);
        }

        // A development clone is never a product install and must never be removed.
        if (DevFilesCleanupService.IsGitDevEnvironment(normalizedPath))
        {
            return new GameUninstallPlan(normalizedPath, GameUninstallRefusal.DevelopmentFolder, false, false, string.Empty, string.Empty);
        }

        // The folder is refused only when all three artifact tests fail. A single leftover
        // artifact is enough to allow the uninstall.
        if (!GameInstallArtifacts.IsCompleteInstall(normalizedPath)
            && !GameInstallArtifacts.HasAnyInstallArtifact(normalizedPath)
            && !GameInstallArtifacts.HasValidInstallStateMarker(normalizedPath))
        {
            return new GameUninstallPlan(normalizedPath, GameUninstallRefusal.NotAGameFolder, false, false, string.Empty, string.Empty);
        }

        // Only a folder named exactly "Chronicles of Arcadia" (ignoring case) is removed as a
        // whole. A folder with any other name loses only the entries IsGameEntry recognises.
        bool standardInstall = string.Equals(
            Path.GetFileName(normalizedPath),
            "Chronicles of Arcadia",
            StringComparison.OrdinalIgnoreCase);

        string settingsPath = string.Empty;
        string protectedSettingsPath = string.Empty;

        // Any failure while resolving settings leaves both settings paths empty. The uninstall
        // still proceeds, with user data neither offered nor protected.
        try
        {
            string documentsPath = _specialFolderProvider(Environment.SpecialFolder.MyDocuments);
            string settingsFolder = GameInstallService.ResolveInterfaceSavePathForInstallPath(normalizedPath, documentsPath);

            // A settings folder inside the install, or the install root itself, is recorded as
            // protected and never offered for deletion.
            if (IsSameOrInside(settingsFolder, normalizedPath))
            {
                // Settings inside the install folder are kept, so the folder is not removed as a whole.
                protectedSettingsPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(settingsFolder));
                // Whole-folder removal is turned off here. Otherwise the protected settings would
                // go with the folder.
                standardInstall = false;
            }
            else if (GameInstallService.IsSafeInterfaceSettingsPathForDelete(settingsFolder, normalizedPath, documentsPath))
            {
                // The folder outside the install is offered for deletion only after
                // GameInstallService approves it against the install and Documents paths.
                settingsPath = settingsFolder;
            }
        }
        catch (Exception exception)
        {
            Console.WriteLine("[GameUninstall] Settings folder is not offered for removal: " + exception.Message);
        }

        // If any other registered install exists, user-data deletion is turned off, but the
        // settings path still goes into the plan.
        bool otherRegistrations = _registration.GetOtherRegisteredInstallPaths(normalizedPath).Count > 0;

        return new GameUninstallPlan(
            normalizedPath,
            GameUninstallRefusal.None,
            standardInstall,
            !otherRegistrations && !string.IsNullOrWhiteSpace(settingsPath),
            settingsPath,
            protectedSettingsPath);
    }

    internal bool NeedsFolderAccess(GameUninstallPlan plan)
    {
        // All four conditions must hold. Off Windows, or when the folder is already changeable, no
        // access grant is offered.
        return OperatingSystem.IsWindows()
            && plan.CanProceed
            && !_canChangeFolderProvider(plan.InstallPath)
            && InstallFolderAccessService.CanOfferAccessGrant(plan.InstallPath, _pathService);
    }

    /// <summary>
    /// Returns the live Process objects of this install, and the caller must dispose them. Every
    /// process that is not returned is disposed here.
    /// </summary>
    internal IReadOnlyList<Process> FindBlockingProcesses(string installPath)
    {
        List<Process> processes = [];
        // Normalized like the process folders below, so a trailing separator on the argument
        // cannot break the match.
        string normalizedPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installPath));
        string batchProcessPath = Path.Combine(normalizedPath, BattlegroundHelperRelativePath);
        // The launcher itself may be Launcher.exe from this folder. Leaving it out keeps it from
        // trying to close itself.
        int currentProcessId = Environment.ProcessId;

        foreach (Process process in Process.GetProcesses())
        {
            bool belongsToGame = false;

            try
            {
                // The cheap name check comes first. Only candidates by name pay for the image path
                // query.
                if (process.Id != currentProcessId && IsBlockingProcessName(process.ProcessName))
                {
                    string processPath = GetProcessImagePath(process);

                    if (!string.IsNullOrWhiteSpace(processPath))
                    {
                        string fullPath = Path.GetFullPath(processPath);
                        string processFolder = Path.GetDirectoryName(fullPath) ?? string.Empty;

                        // Only processes that really run from this folder (or the battleground
                        // helper) count. Other copies of the game keep their processes.
                        belongsToGame = IsSamePath(processFolder, normalizedPath)
                            || IsSamePath(fullPath, batchProcessPath);
                    }
                }
            }
            catch
            {
                // The process may disappear while it is being inspected.
            }

            // Each process object is either handed to the caller or disposed, never both.
            if (belongsToGame)
            {
                processes.Add(process);
            }
            else
            {
                process.Dispose();
            }
        }

        return processes;
    }

    // Patcher processes are recognised by their name prefix.
    private static bool IsBlockingProcessName(string processName)
    {
        // A name counts if it equals a listed executable without its extension, or starts with
        // "patch_", so "patch_01" qualifies.
        return BlockingExecutableNames.Any(name => string.Equals(
                Path.GetFileNameWithoutExtension(name), processName, StringComparison.OrdinalIgnoreCase))
            || processName.StartsWith("patch_", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Asks every process of the install to finish and kills those that do not. Returns whether
    /// nothing of the install is still running.
    /// </summary>
    internal async Task<bool> CloseBlockingProcessesAsync(string installPath)
    {
        // A new scan in each round also catches processes that started after an earlier round, for
        // example one started by the patcher.
        for (int round = 0; round < CloseRounds; round++)
        {
            IReadOnlyList<Process> processes = FindBlockingProcesses(installPath);

            if (processes.Count == 0)
            {
                return true;
            }

            bool[] closable;

            try
            {
                // All processes are closed at the same time, so the graceful timeouts overlap
                // instead of adding up. Each result is false only on access denied.
                closable = await Task.WhenAll(processes.Select(CloseOrKillAsync)).ConfigureAwait(false);
            }
            finally
            {
                // Disposal runs even if a close task throws. The exception still propagates after
                // the handles are released.
                foreach (Process process in processes)
                {
                    process.Dispose();
                }
            }

            // Success is decided by a fresh scan, not by the close results. A process that ignored
            // every step but later exited still counts.
            if (await WaitUntilNothingRunsAsync(installPath, ExitSettleTimeout).ConfigureAwait(false))
            {
                return true;
            }

            // Another round cannot help against a process this account is not allowed to kill, so
            // the method gives up at once.
            if (closable.Any(canClose => !canClose))
            {
                // A process from a higher-privileged account cannot be closed from here.
                return false;
            }
        }

        // With a zero timeout, WaitUntilNothingRunsAsync scans once and returns without waiting.
        return await WaitUntilNothingRunsAsync(installPath, TimeSpan.Zero).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false only when the process runs with higher rights and cannot be stopped from here.
    /// </summary>
    private static async Task<bool> CloseOrKillAsync(Process process)
    {
        // GameClientProcessService is told first, so it can treat the coming exit as requested.
        GameClientProcessService.NoteCloseRequested();

        try
        {
            // CloseMainWindow returns false for a process without a main window. Such processes go
            // straight to Kill.
            bool closeAccepted = !process.HasExited && process.CloseMainWindow();

            if (closeAccepted)
            {
                closeAccepted = await WaitForExitAsync(process, GracefulCloseTimeout).ConfigureAwait(false);
            }

            // A failed or timed-out graceful close falls through to the kill path, and so does any
            // exception thrown by the empty catch below.
            if (closeAccepted)
            {
                return true;
            }
        }
        catch
        {
        }

        try
        {
            if (!process.HasExited)
            {
                // Kill takes the whole process tree. Child processes such as a patcher started by
                // the launcher end too.
                process.Kill(entireProcessTree: true);
                // The wait result is not checked, so the method returns true even if the process
                // is still exiting.
                await WaitForExitAsync(process, KillTimeout).ConfigureAwait(false);
            }

            return true;
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorAccessDenied)
        {
            Console.WriteLine($"[GameUninstall] Process {process.Id} runs with higher rights and cannot be closed.");
            // Only this case returns false, which stops CloseBlockingProcessesAsync from trying
            // further rounds.
            return false;
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[GameUninstall] Process {process.Id} could not be closed: {exception.Message}");
            // Other failures, for example a process that exited during Kill, still count as
            // closable. The settle wait then checks the real state.
            return true;
        }
    }

    /// <summary>
    /// Returns true when the process exits within the timeout. Cancellation of the timeout token
    /// means it did not.
    /// </summary>
    private static async Task<bool> WaitForExitAsync(Process process, TimeSpan timeout)
    {
        using var timeoutSource = new CancellationTokenSource(timeout);

        try
        {
            await process.WaitForExitAsync(timeoutSource.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Scans at least once before checking the timeout. A zero timeout therefore means exactly one
    /// scan.
    /// </summary>
    private async Task<bool> WaitUntilNothingRunsAsync(string installPath, TimeSpan timeout)
    {
        Stopwatch elapsed = Stopwatch.StartNew();

        while (true)
        {
            IReadOnlyList<Process> processes = FindBlockingProcesses(installPath);

            if (processes.Count == 0)
            {
                return true;
            }

            // These process objects are only used for counting, so they are disposed right away in
            // each poll.
            foreach (Process process in processes)
            {
                process.Dispose();
            }

            if (elapsed.Elapsed >= timeout)
            {
                return false;
            }

            await Task.Delay(ExitPollInterval).ConfigureAwait(false);
        }
    }

    private static string GetProcessImagePath(Process process)
    {
        // Process.MainModule enumerates the modules of the process;
        // QueryFullProcessImageName answers with one cheap query.
        if (OperatingSystem.IsWindows())
        {
            // A zero handle, for example for a protected system process, skips to the MainModule
            // fallback.
            IntPtr handle = OpenProcess(ProcessQueryLimitedInformation, false, process.Id);

            if (handle != IntPtr.Zero)
            {
                try
                {
                    // The buffer holds 1024 characters. A longer image path makes the query fail
                    // and falls back to MainModule.
                    var buffer = new StringBuilder(1024);
                    int length = buffer.Capacity;

                    if (QueryFullProcessImageNameW(handle, 0, buffer, ref length))
                    {
                        // The returned length excludes the null terminator, so the string holds
                        // exactly the path.
                        return buffer.ToString(0, length);
                    }
                }
                finally
                {
                    CloseHandle(handle);
                }
            }
        }

        // Access denied is routine for processes the user is not allowed to inspect.
        return process.MainModule?.FileName ?? string.Empty;
    }

    internal Task<GameUninstallResult> UninstallAsync(
        GameUninstallPlan plan,
        bool deleteUserData,
        IProgress<double>? progress = null)
    {
        // The blocking file deletes, retry sleeps and progress reports run on the thread pool, not
        // on the caller's thread.
        return Task.Run(() => Uninstall(plan, deleteUserData, progress));
    }

    private GameUninstallResult Uninstall(GameUninstallPlan plan, bool deleteUserData, IProgress<double>? progress)
    {
        // A folder that vanished after Prepare only loses its registrations. There is nothing left
        // on disk to delete.
        if (plan.Refusal == GameUninstallRefusal.FolderMissing)
        {
            // The folder vanished while the window was open: just remove the stale registrations.
            RemoveRegistrations(plan.InstallPath);
            return new GameUninstallResult { Success = true };
        }

        if (!plan.CanProceed)
        {
            // The error text is the refusal's enum name, for example "UnsafeFolder".
            return new GameUninstallResult { Success = false, Error = plan.Refusal.ToString() };
        }

        string installPath = plan.InstallPath;
        // Settings are deleted only when the user asked for it and the plan allowed it. The plan
        // forbids it when other installs are registered.
        bool deleteSettings = deleteUserData && plan.CanDeleteUserData;

        // Registrations first and regardless of what happens to the files.
        RemoveRegistrations(installPath);

        // Screenshots are user content, not game data. If they cannot be copied, they stay.
        string screenshotsMovedTo = string.Empty;
        // Stays false when user data is deleted. The screenshots folder then goes with the game
        // files without a copy.
        bool keepScreenshotsFolder = false;

        if (!deleteSettings)
        {
            // Succeeding with nothing to copy and a successful copy both allow the folder to be
            // deleted. Only a failed copy keeps it in place.
            keepScreenshotsFolder = !TryCopyScreenshotsToPictures(installPath, out screenshotsMovedTo);
        }

        List<string> kept = [];
        // Entries that are not removed are appended to kept, which is returned in the result.
        RemoveGameFiles(installPath, plan.RemovesWholeFolder, keepScreenshotsFolder, plan.SettingsPathToKeep, kept, progress);

        if (deleteSettings)
        {
            // The Documents path is fetched again at this point and is the root that
            // RemoveUserData's safety check measures against.
            RemoveUserData(_specialFolderProvider(Environment.SpecialFolder.MyDocuments), plan.InterfaceSavePath, kept);
            // The settings backups live outside the game folder, next to the settings folder.
            RemoveSettingsBackups(installPath, plan.InterfaceSavePath, kept);
        }

        // RemoveGameFiles caps its reports at 0.99, so 1.0 is sent only here, after the settings
        // steps too.
        progress?.Report(1d);

        return new GameUninstallResult
        {
            Success = true,
            KeptEntries = kept,
            ScreenshotsMovedTo = screenshotsMovedTo
        };
    }

    /// <summary>
    /// Each of the three steps is wrapped on its own, so a failed Installed Apps entry removal
    /// still lets the shortcuts and saved location go.
    /// </summary>
    private void RemoveRegistrations(string installPath)
    {
        TryStep("installed_apps_entry", () => _registration.Unregister(installPath));
        TryStep("windows_integrations", () => _removeWindowsIntegrations(installPath));
        TryStep("saved_location", () => _locationService.ForgetInstallLocation(installPath));
    }

    /// <summary>
    /// Copies the screenshots to the Pictures library instead of deleting them. Existing files are
    /// never overwritten - duplicates are renamed like Windows does.
    /// </summary>
    private bool TryCopyScreenshotsToPictures(string installPath, out string destination)
    {
        // Stays empty unless every file was copied. A failure partway leaves copied files in
        // Pictures, but no destination is reported.
        destination = string.Empty;
        string screenshotsPath = Path.Combine(installPath, ScreenshotsFolderName);

        try
        {
            // A missing folder, or one holding only empty subfolders, counts as success. The
            // folder may then be deleted with the game files.
            if (!Directory.Exists(screenshotsPath)
                || !Directory.EnumerateFiles(screenshotsPath, "*", SearchOption.AllDirectories).Any())
            {
                // Nothing to keep.
                return true;
            }

            string picturesPath = _specialFolderProvider(Environment.SpecialFolder.MyPictures);

            if (string.IsNullOrWhiteSpace(picturesPath))
            {
                return false;
            }

            // Throws when the screenshots tree is not safe to touch recursively. The catch then
            // keeps the screenshots in the game folder.
            InstallPathSafety.EnsureSafeDirectoryTreeForRecursiveDelete(installPath, screenshotsPath);

            string destinationRoot = Path.Combine(picturesPath, "Chronicles of Arcadia");
            Directory.CreateDirectory(destinationRoot);

            // The listing is fully read before copying starts, so files created during the copy
            // are not included.
            foreach (string file in Directory.EnumerateFiles(screenshotsPath, "*", SearchOption.AllDirectories).ToList())
            {
                string relativePath = Path.GetRelativePath(screenshotsPath, file);
                // Subfolders are kept relative to the screenshots root, and name clashes get a
                // free "(n)" name.
                string target = GetFreeFilePath(Path.Combine(destinationRoot, relativePath));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // File.Copy without overwrite throws if the target appeared in the meantime. The
                // whole copy then counts as failed.
                File.Copy(file, target);
            }

            destination = destinationRoot;
            return true;
        }
        catch (Exception exception)
        {
            Console.WriteLine("[GameUninstall] Screenshots were kept in the game folder: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Works in two passes. First every top-level entry is sorted into kept or toDelete; then the
    /// chosen entries are deleted with a shared retry budget while progress is reported.
    /// </summary>
    private void RemoveGameFiles(
        string installPath,
        bool removesWholeFolder,
        bool keepScreenshotsFolder,
        string settingsPathToKeep,
        List<string> kept,
        IProgress<double>? progress)
    {
        string currentProcessPath = _currentProcessPathProvider();
        string screenshotsPath = Path.Combine(installPath, ScreenshotsFolderName);
        // True only when the settings folder is the install root itself. Player settings files in
        // the root then have to be spared.
        bool settingsInsideInstall = IsSamePath(settingsPathToKeep, installPath);

        // Only the top level is listed here. Folders are deleted recursively in the second pass.
        List<string> entries = Directory.EnumerateFileSystemEntries(installPath).ToList();
        List<string> toDelete = [];

        foreach (string entry in entries)
        {
            // The running executable cannot delete itself; the scheduled self-cleanup removes it later.
            if (IsSamePath(entry, currentProcessPath))
            {
                continue;
            }

            // In whole-folder mode every top-level entry is a candidate. Otherwise only names
            // IsGameEntry recognises are.
            bool ownFileOfInstallation = removesWholeFolder || IsGameEntry(entry);

            if (!ownFileOfInstallation)
            {
                kept.Add(entry);
                continue;
            }

            if (keepScreenshotsFolder && IsSamePath(entry, screenshotsPath))
            {
                kept.Add(entry);
                continue;
            }

            // A settings folder inside the install is never removed with the game files.
            if (!string.IsNullOrWhiteSpace(settingsPathToKeep) && IsSameOrInside(settingsPathToKeep, entry))
            {
                // The entry is kept when it is the settings folder or one of its parents, so a
                // game folder such as "interface" containing settings survives whole.
                kept.Add(entry);
                continue;
            }

            // A check that throws counts as a match. An unreadable entry is therefore kept rather
            // than deleted.
            if ((settingsInsideInstall && IsPlayerSettingsEntry(entry)) || IsNestedInstallationOrWorkingCopy(entry))
            {
                // Player settings stay when the settings live in the install root. A nested install
                // or a development working copy is never torn out as a "game file".
                kept.Add(entry);
                continue;
            }

            toDelete.Add(entry);
        }

        // Each folder counts its files and each plain file counts as one; the total is at least 1,
        // so the division below cannot be by zero. With a folder of 3 files and one loose file,
        // the total is 4 and progress goes 0.25, 0.5, 0.75, 0.99.
        long totalFiles = Math.Max(1L, toDelete.Sum(CountFiles));
        long deletedFiles = 0;
        // One retry budget is shared by all files.
        int retryBudget = DeleteRetryBudget;

        foreach (string entry in toDelete)
        {
            try
            {
                if (Directory.Exists(entry))
                {
                    // The safety check runs before anything is deleted. If it throws, the whole
                    // entry is kept untouched.
                    InstallPathSafety.EnsureSafeDirectoryTreeForRecursiveDelete(installPath, entry);

                    // The file listing is completed before deleting, so the enumeration does not
                    // run over a folder that is changing under it.
                    foreach (string file in Directory.EnumerateFiles(entry, "*", SearchOption.AllDirectories).ToList())
                    {
                        DeleteFile(file, ref retryBudget);
                        deletedFiles++;
                        progress?.Report(Math.Min(0.99, deletedFiles / (double)totalFiles));
                    }

                    // Removes whatever the file loop left, such as empty subfolders. A failure
                    // here adds the folder to kept even when its files are gone.
                    Directory.Delete(entry, recursive: true);
                }
                else
                {
                    // A single file is checked against the install root before the delete.
                    InstallPathSafety.EnsureSafePathForMutation(installPath, entry);
                    DeleteFile(entry, ref retryBudget);
                    deletedFiles++;
                    progress?.Report(Math.Min(0.99, deletedFiles / (double)totalFiles));
                }
            }
            catch (Exception exception)
            {
                // One protected or held file must not stop the cleanup of the rest.
                Console.WriteLine("[GameUninstall] '" + entry + "' was kept: " + exception.Message);
                // One failing entry is recorded and the loop moves on to the next one.
                kept.Add(entry);
            }
        }
    }

    /// <summary>
    /// Deletes the whole settings folder outside the install. A missing or empty path means there
    /// is nothing to do.
    /// </summary>
    private static void RemoveUserData(string documentsPath, string interfaceSavePath, List<string> kept)
    {
        if (string.IsNullOrWhiteSpace(interfaceSavePath) || !Directory.Exists(interfaceSavePath))
        {
            return;
        }

        try
        {
            // The settings folder must lie safely under the Documents path, or nothing is deleted
            // and the folder is kept.
            InstallPathSafety.EnsureSafeDirectoryTreeForRecursiveDelete(documentsPath, interfaceSavePath);
            Directory.Delete(interfaceSavePath, recursive: true);
        }
        catch (Exception exception)
        {
            Console.WriteLine("[GameUninstall] Settings folder was kept: " + exception.Message);
            kept.Add(interfaceSavePath);
        }
    }

    /// <summary>
    /// Settings export and recovery only create launcher-owned <c>.zip</c> backups whose names match
    /// this pattern; only such files are removed from the backup folders.
    /// </summary>
    internal static bool IsLauncherBackupFile(string fileName)
    {
        // Null becomes an empty string, which never matches.
        return LauncherBackupFilePattern.IsMatch(fileName ?? string.Empty);
    }

    /// <summary>
    /// Removes the launcher's backups of the settings of the install being uninstalled, from the
    /// <c>&lt;settings name&gt; Backup</c> folders in Documents and from the per-install backup folder.
    /// Nothing else is touched.
    /// </summary>
    private void RemoveSettingsBackups(string installPath, string interfaceSavePath, List<string> kept)
    {
        if (string.IsNullOrWhiteSpace(interfaceSavePath))
        {
            return;
        }

        // The name of the settings folder is the base. For a settings folder named "Foo", the
        // folders searched are called "Foo Backup".
        string installAndSettingsName = Path.GetFileName(Path.TrimEndingDirectorySeparator(interfaceSavePath));

        if (installAndSettingsName.EndsWith(BackupFolderSuffix, StringComparison.OrdinalIgnoreCase))
        {
            // A settings folder already named "Foo Backup" is reduced to "Foo", so the search does
            // not look for "Foo Backup Backup".
            installAndSettingsName = installAndSettingsName[..^BackupFolderSuffix.Length];
        }

        if (string.IsNullOrWhiteSpace(installAndSettingsName))
        {
            return;
        }

        // This name applies to every Documents location, both directly and inside the recovery
        // backups subfolder.
        string backupFolderName = installAndSettingsName + BackupFolderSuffix;
        List<(string RootPath, string BackupFolder)> locations = [];

        void AddDocumentsLocations(string documentsRoot)
        {
            if (string.IsNullOrWhiteSpace(documentsRoot))
            {
                return;
            }

            // Each location carries its own root. RemoveBackupFolder checks the backup folder
            // against that root before mutating anything.
            locations.Add((documentsRoot, Path.Combine(documentsRoot, backupFolderName)));
            locations.Add((documentsRoot, Path.Combine(documentsRoot, RecoveryBackupsFolderName, backupFolderName)));
        }

        AddDocumentsLocations(_specialFolderProvider(Environment.SpecialFolder.MyDocuments));

        string userProfile = _specialFolderProvider(Environment.SpecialFolder.UserProfile);

        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            // Added as well, because the Documents special folder can point somewhere other than
            // the profile's Documents folder.
            AddDocumentsLocations(Path.Combine(userProfile, "Documents"));
        }

        // Per-install backups live in LocalApplicationData\LauncherCoA\Backups\{instance key}.
        string localAppDataPath = _specialFolderProvider(Environment.SpecialFolder.LocalApplicationData);

        if (!string.IsNullOrWhiteSpace(localAppDataPath))
        {
            string instanceBackupsRoot = Path.Combine(localAppDataPath, "LauncherCoA", "Backups");
            // The instance key ties the backup folder to this install path, so backups of other
            // installs stay.
            locations.Add((instanceBackupsRoot,
                Path.Combine(instanceBackupsRoot, LauncherErrorReportPaths.GetInstanceKey(installPath))));
        }

        // Documents and %USERPROFILE%\Documents are usually the same folder; do not touch it twice.
        HashSet<string> processed = new(StringComparer.OrdinalIgnoreCase);

        foreach ((string rootPath, string backupFolder) in locations)
        {
            // Full paths are compared without regard to case. A location already handled through
            // another root is skipped.
            if (processed.Add(Path.GetFullPath(backupFolder)))
            {
                RemoveBackupFolder(rootPath, backupFolder, kept);
            }
        }
    }

    /// <summary>
    /// Deletes only launcher backup files at the top level of the folder, then removes the folder
    /// and an emptied recovery parent.
    /// </summary>
    private static void RemoveBackupFolder(string rootPath, string backupFolder, List<string> kept)
    {
        try
        {
            if (!Directory.Exists(backupFolder))
            {
                return;
            }

            // Throws when the folder is not safe under its root. The folder is then added to kept
            // and nothing in it is deleted.
            InstallPathSafety.EnsureSafePathForMutation(rootPath, backupFolder);

            // Subfolders and files whose names do not match the pattern are left alone. They keep
            // the folder from being removed.
            foreach (string file in Directory.EnumerateFiles(backupFolder, "*", SearchOption.TopDirectoryOnly)
                         .Where(file => IsLauncherBackupFile(Path.GetFileName(file)))
                         .ToList())
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception exception)
                {
                    Console.WriteLine("[GameUninstall] Backup '" + file + "' was kept: " + exception.Message);
                    kept.Add(file);
                }
            }

            // Never touch anything that is not a known settings backup. A folder with our files
            // and the player's own data left over is kept together with the data inside.
            DeleteIfEmpty(backupFolder);

            string parentPath = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(backupFolder)) ?? string.Empty;

            // The parent is removed only when it is the recovery backups folder. A Documents root
            // is never a candidate.
            if (string.Equals(Path.GetFileName(parentPath), RecoveryBackupsFolderName, StringComparison.OrdinalIgnoreCase))
            {
                DeleteIfEmpty(parentPath);
            }
        }
        catch (Exception exception)
        {
            Console.WriteLine("[GameUninstall] Backup folder '" + backupFolder + "' was kept: " + exception.Message);
            kept.Add(backupFolder);
        }
    }

    /// <summary>
    /// Only an empty folder is removed. Directory.Delete without recursion fails instead of
    /// deleting content.
    /// </summary>
    private static void DeleteIfEmpty(string folder)
    {
        if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
        {
            Directory.Delete(folder);
        }
    }

    // A nested install or a development working copy inside the install root is recognised by a
    // .git entry or by the game executables.
    private static bool IsNestedInstallationOrWorkingCopy(string entryPath)
    {
        try
        {
            // Plain files and known game folder names never count as nested installs. This keeps
            // the regular "data" or "wdb" folders deletable.
            if (!Directory.Exists(entryPath) || GameDirectoryNames.Contains(Path.GetFileName(entryPath)))
            {
                return false;
            }

            // A .git folder or .git file marks a working copy; client.exe or Launcher.exe marks a
            // game install.
            return Directory.Exists(Path.Combine(entryPath, ".git"))
                || File.Exists(Path.Combine(entryPath, ".git"))
                || File.Exists(Path.Combine(entryPath, "client.exe"))
                || File.Exists(Path.Combine(entryPath, "Launcher.exe"));
        }
        catch
        {
            // An error reading the folder counts as nested, so the entry is kept.
            return true;
        }
    }

    private static bool IsPlayerSettingsEntry(string entryPath)
    {
        try
        {
            // Only files directly in the folder are checked. A folder with a .lua file in its top
            // level is kept whole.
            if (Directory.Exists(entryPath))
            {
                // A folder that holds player settings is kept as a whole.
                return Directory.EnumerateFiles(entryPath).Any(IsPlayerSettingsFile);
            }

            return IsPlayerSettingsFile(entryPath);
        }
        catch
        {
            return true;
        }
    }

    private static bool IsPlayerSettingsFile(string filePath)
    {
        string fileName = Path.GetFileName(filePath);

        // For example "macros.lua" or "GameSettings.ini" counts, while "patchlog.txt" does not.
        return PlayerSettingsFileExtensions.Contains(Path.GetExtension(fileName))
            || string.Equals(fileName, "GameSettings.ini", StringComparison.OrdinalIgnoreCase);
    }

    // Game folders and files that the installer and patcher place in the install root.
    internal static bool IsGameEntry(string entryPath)
    {
        string name = Path.GetFileName(entryPath);

        // Folders qualify by known name, as the screenshots folder, or as a dungeon statistics
        // cache that GameInstallArtifacts recognises.
        if (Directory.Exists(entryPath))
        {
            return GameDirectoryNames.Contains(name)
                || string.Equals(name, ScreenshotsFolderName, StringComparison.OrdinalIgnoreCase)
                || GameInstallArtifacts.IsDungeonStatisticsCache(entryPath);
        }

        // A file qualifies by exact known name, as an old launcher artifact, or as an installer
        // temporary file.
        if (GameFileNames.Contains(name) || LauncherLogStorage.IsLegacyLauncherArtifact(name)
            || GameInstallService.IsInstallerTemporaryFile(entryPath))
        {
            return true;
        }

        // Patcher scratch files right behind a game file name (client.exe.old, *.partial, *.tmp).
        string[] temporarySuffixes = [".old", ".partial", ".tmp"];

        foreach (string suffix in temporarySuffixes)
        {
            // "client.exe.old" loses ".old", and the remainder "client.exe" is in GameFileNames
            // (compared without regard to case), so it is deleted. "notes.tmp" is not.
            if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
                && GameFileNames.Contains(name[..^suffix.Length]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A running executable cannot remove itself, so a hidden command deletes it after our own
    /// process has exited and then removes the install folder if it is empty. The paths are passed
    /// through environment variables.
    /// </summary>
    internal static void ScheduleSelfCleanup(string installPath, string executablePath)
    {
        // Does nothing off Windows, because the command relies on cmd.exe.
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(installPath) || string.IsNullOrWhiteSpace(executablePath))
        {
            return;
        }

        try
        {
            var startInfo = new ProcessStartInfo();
            startInfo.FileName = "cmd.exe";
            startInfo.Arguments = BuildSelfCleanupArguments();
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            // The temp folder is the working directory, so the command does not hold the install
            // folder open and rd can remove it.
            startInfo.WorkingDirectory = Path.GetTempPath();
            // The paths travel only in the child's environment and are expanded inside cmd, so no
            // path text is parsed as part of the command line.
            startInfo.Environment[SelfCleanupExecutableVariable] = executablePath;
            startInfo.Environment[SelfCleanupFolderVariable] = installPath;
            // The child is not waited for. Disposing only releases the local handle, and the
            // command keeps running after this process exits.
            Process.Start(startInfo)?.Dispose();
        }
        catch (Exception exception)
        {
            Console.WriteLine("[GameUninstall] Final cleanup could not be scheduled: " + exception.Message);
        }
    }

    // Retries deleting the executable for about a minute, then removes the folder if it is empty.
    // The paths come from environment variables, so no path is written into the command line.
    internal static string BuildSelfCleanupArguments()
    {
        // With delayed expansion, !VAR! is read each time the loop body runs. The quotes keep
        // paths with spaces in one argument.
        const string exe = @"""!COA_UNINSTALL_EXE!""";
        const string folder = @"""!COA_UNINSTALL_DIR!""";

        // /d skips AutoRun commands, /v:on turns on delayed expansion, and /c exits afterwards.
        // The loop tries up to 60 times, and ping -n 2 waits about a second between tries. Once
        // the executable is gone, rd without /s removes the folder only if it is empty, and the
        // loop ends.
        return "/d /v:on /c for /l %i in (1,1,60) do @("
            + $"del /f /q {exe} >nul 2>&1 & "
            + $"if not exist {exe} (rd {folder} >nul 2>&1 & exit /b 0) "
            + "else (ping -n 2 127.0.0.1 >nul))";
    }

    /// <summary>
    /// Counts for the progress total only. A folder that cannot be listed counts as one file, so
    /// progress still moves.
    /// </summary>
    private static long CountFiles(string entry)
    {
        try
        {
            return Directory.Exists(entry)
                ? Directory.EnumerateFiles(entry, "*", SearchOption.AllDirectories).LongCount()
                : 1L;
        }
        catch
        {
            return 1L;
        }
    }

    private static void DeleteFile(string path, ref int retryBudget)
    {
        // Throws if the file is already gone. The caller then adds the entry to kept.
        FileAttributes attributes = File.GetAttributes(path);

        if ((attributes & FileAttributes.ReadOnly) != 0)
        {
            // File.Delete fails on read-only files, so the flag is cleared first.
            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        }

        // A held file is retried as long as the shared retry budget lasts.
        while (true)
        {
            try
            {
                // Only IOException and UnauthorizedAccessException are retried, and only while
                // budget remains. Any other error, or the first error after the budget is spent,
                // goes to the caller.
                File.Delete(path);
                return;
            }
            catch (Exception exception) when ((exception is IOException || exception is UnauthorizedAccessException)
                                              && retryBudget > 0)
            {
                retryBudget--;
                Thread.Sleep(DeleteRetryDelay);
            }
        }
    }

    /// <summary>
    /// Returns the path if it is free. Otherwise it tries "name (2).ext", "name (3).ext" and so on,
    /// so an existing "shot.png" yields "shot (2).png".
    /// </summary>
    private static string GetFreeFilePath(string path)
    {
        if (!File.Exists(path))
        {
            return path;
        }

        string folder = Path.GetDirectoryName(path) ?? string.Empty;
        string baseName = Path.GetFileNameWithoutExtension(path);
        string extension = Path.GetExtension(path);

        for (int suffix = 2; ; suffix++)
        {
            string candidate = Path.Combine(folder, $"{baseName} ({suffix}){extension}");

            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }
    }

    private static bool IsSameOrInside(string path, string root)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        // A separator is added to both paths, so "C:\Game2" is not taken as inside "C:\Game" while
        // "C:\Game\data" is.
        string fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)) + Path.DirectorySeparatorChar;
        string fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;

        return fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares full paths without trailing separators and without regard to case. An empty or
    /// whitespace path never matches.
    /// </summary>
    private static bool IsSamePath(string first, string second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
        {
            return false;
        }

        return string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(first)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(second)),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Logs and swallows any exception, so a failed cleanup step never stops the ones after it.
    /// </summary>
    private static void TryStep(string step, Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            Console.WriteLine("[GameUninstall] Cleanup step '" + step + "' failed: " + exception.Message);
        }
    }

    private static void TryStep<T>(string step, Func<T> action)
    {
        // Lets steps whose delegate returns a value share the same logging. The returned value is
        // discarded.
        TryStep(step, () => { action(); });
    }
}
