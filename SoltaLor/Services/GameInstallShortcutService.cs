/*
 * Creates and removes the game's desktop and Start Menu shortcuts on Windows, treating every
 * failure as optional: creation failures are written to the local install log and returned as
 * false instead of thrown. Public creation calls build a ShortcutTarget (executable, icon, log
 * suffix, display name) and hand it to the private CreateBestEffortAsync. That method resolves
 * each special folder, creates the Start Menu subfolder and calls the injected shortcut creator.
 * Removal methods read each existing shortcut's target, delete it only if it points into the
 * install folder or at its launcher, and then delete the Start Menu subfolder if it is left empty.
 * The OS check, folder lookup, directory creation and shortcut writing are injected through the
 * constructor so they can be replaced.
 */
using System.Runtime.Versioning;

namespace SoltaLor.Services;

internal sealed class GameInstallShortcutService
{
    internal const string ShortcutFileName = "Chronicles of Arcadia.lnk";
    internal const string ShortcutFolderName = "Chronicles of Arcadia";
    internal const string ShortcutDisplayName = "Chronicles of Arcadia";
    internal const string DevelopmentShortcutDisplayName = "Chronicles of Arcadia DEV";

    private readonly InstallLogClient _installLogClient;
    private readonly Func<bool> _isWindowsProvider;
    private readonly Func<Environment.SpecialFolder, string> _specialFolderPathProvider;
    private readonly Action<string> _directoryCreator;
    private readonly ShortcutCreator _shortcutCreator;

    public GameInstallShortcutService(
        InstallLogClient installLogClient,
        Func<bool>? isWindowsProvider = null,
        Func<Environment.SpecialFolder, string>? specialFolderPathProvider = null,
        Action<string>? directoryCreator = null,
        ShortcutCreator? shortcutCreator = null)
    {
        // Only the log client is required; every other dependency falls back to the real Windows
        // or file-system call.
        _installLogClient = installLogClient ?? throw new ArgumentNullException(nameof(installLogClient));
        _isWindowsProvider = isWindowsProvider ?? OperatingSystem.IsWindows;
        _specialFolderPathProvider = specialFolderPathProvider ?? Environment.GetFolderPath;
        _directoryCreator = directoryCreator ?? (path => Directory.CreateDirectory(path));
        _shortcutCreator = shortcutCreator ?? CreateShortcutWithoutAppUserModelId;
    }

    /// <summary>
    /// Shape of the shortcut writer: it returns true on success, otherwise false with the cause in
    /// failure, which may be null. TryCreateShortcutAsync turns a null cause into an IOException
    /// before logging.
    /// </summary>
    internal delegate bool ShortcutCreator(
        string shortcutPath,
        string targetPath,
        string workingDirectory,
        string iconPath,
        string description,
        out Exception? failure);

    /// <summary>
    /// A missing or blank folder is false and a configured dev server is true. Otherwise the folder
    /// counts as development when any client version candidate parses as a beta version. If reading
    /// versions throws, the error is written to the console and the folder is treated as not
    /// development.
    /// </summary>
    internal static bool IsDevelopmentClientFolder(
        string? gameFolder,
        Func<string, IEnumerable<string>>? clientVersionProvider = null)
    {
        if (string.IsNullOrWhiteSpace(gameFolder) || !Directory.Exists(gameFolder))
        {
            return false;
        }

        if (GameUninstallRegistrationService.IsDevServerConfigured(gameFolder))
        {
            return true;
        }

        try
        {
            // Null uses the launcher update service's version candidate reader.
            clientVersionProvider ??= LauncherUpdateService.GetClientVersionCandidates;
            return clientVersionProvider(gameFolder)
                .Any(version => LauncherUpdateService.IsBetaClientVersionCandidate(version, out _));
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[GameInstallShortcutService] client.exe version could not be read: {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Default shortcut writer; it passes no AppUserModelID, so the created shortcut carries none.
    /// </summary>
    private static bool CreateShortcutWithoutAppUserModelId(
        string shortcutPath,
        string targetPath,
        string workingDirectory,
        string iconPath,
        string description,
        out Exception? failure)
    {
        return WindowsShortcutService.TryCreate(
            shortcutPath,
            targetPath,
            workingDirectory,
            iconPath,
            description,
            appUserModelId: null,
            out failure);
    }

    /// <summary>
    /// Creates shortcuts that start client.exe in the target folder and use it as the icon. The
    /// development flag only changes the display name, and with it the .lnk file name: the normal
    /// name gives the same file as ShortcutFileName, while the development name adds a DEV suffix.
    /// Returns true only when every requested shortcut was made.
    /// </summary>
    public Task<bool> CreateBestEffortAsync(
        string targetPath,
        bool createDesktopShortcut,
        bool createStartMenuShortcut,
        InstallLogMode installLogMode,
        string source,
        bool developmentClient = false)
    {
        // A null target path becomes empty here, so Path.Combine yields just "client.exe" instead
        // of throwing.
        string clientPath = Path.Combine(targetPath ?? string.Empty, "client.exe");
        return CreateBestEffortAsync(
            targetPath,
            new ShortcutTarget(
                clientPath,
                clientPath,
                string.Empty,
                developmentClient ? DevelopmentShortcutDisplayName : ShortcutDisplayName),
            createDesktopShortcut,
            createStartMenuShortcut,
            installLogMode,
            source);
    }

    /// <summary>
    /// Creates shortcuts pointing at a launcher executable, with LauncherPlaceholder added to the
    /// log operation names so these failures can be told apart from client shortcut failures. A
    /// blank icon path falls back to the launcher itself. The method returns a plain Task, so
    /// callers do not see whether creation succeeded.
    /// </summary>
    public Task CreateLauncherPlaceholderBestEffortAsync(
        string targetPath,
        string launcherPath,
        string iconPath,
        bool createDesktopShortcut,
        bool createStartMenuShortcut,
        InstallLogMode installLogMode,
        string source)
    {
        return CreateBestEffortAsync(
            targetPath,
            new ShortcutTarget(
                launcherPath ?? string.Empty,
                string.IsNullOrWhiteSpace(iconPath) ? launcherPath ?? string.Empty : iconPath,
                "LauncherPlaceholder"),
            createDesktopShortcut,
            createStartMenuShortcut,
            installLogMode,
            source);
    }

    /// <summary>
    /// Removes the desktop and Start Menu shortcuts named ShortcutFileName whose target lies inside
    /// installPath, and returns how many were deleted, from 0 to 2. Off Windows, or with a blank
    /// path, nothing is touched. Shortcuts pointing anywhere else are left in place, and each
    /// deletion failure is only written to the console.
    /// </summary>
    internal int RemoveShortcutsForInstall(string installPath, Func<string, string?>? shortcutTargetReader = null)
    {
        if (!_isWindowsProvider() || string.IsNullOrWhiteSpace(installPath))
        {
            return 0;
        }

        // By default, a shortcut whose target cannot be read yields null, which
        // TryDeleteShortcutIfOwned treats as not owned.
        shortcutTargetReader ??= shortcutPath => WindowsShortcutService.TryGetTargetPath(shortcutPath, out var targetPath)
            ? targetPath
            : null;
        var removedCount = 0;

        // TryGetSpecialFolder returns empty instead of throwing, so an unresolvable desktop simply
        // skips this step.
        string desktopPath = TryGetSpecialFolder(Environment.SpecialFolder.Desktop);
        if (!string.IsNullOrWhiteSpace(desktopPath) && TryDeleteShortcutIfOwned(
                Path.Combine(desktopPath, ShortcutFileName),
                installPath,
                shortcutTargetReader))
        {
            removedCount++;
        }

        string startMenuPath = TryGetSpecialFolder(Environment.SpecialFolder.StartMenu);
        if (!string.IsNullOrWhiteSpace(startMenuPath))
        {
            string startMenuFolder = Path.Combine(startMenuPath, "Programs", "Chronicles of Arcadia");
            if (TryDeleteShortcutIfOwned(
                    Path.Combine(startMenuFolder, ShortcutFileName),
                    installPath,
                    shortcutTargetReader))
            {
                removedCount++;
            }

            // The subfolder is removed only when nothing at all is left in it, so any other file
            // there keeps it. A failed delete is written to the console and ignored.
            try
            {
                if (Directory.Exists(startMenuFolder) &&
                    !Directory.EnumerateFileSystemEntries(startMenuFolder).Any())
                {
                    Directory.Delete(startMenuFolder);
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine($"[GameInstallShortcutService] Start menu folder was kept: {exception.Message}");
            }
        }

        return removedCount;
    }

    /// <summary>
    /// For each location whose keep flag is false, deletes the ShortcutFileName shortcut only when
    /// its target resolves to exactly Launcher.exe in installPath, and returns the number deleted.
    /// Unlike RemoveShortcutsForInstall, a shortcut pointing at client.exe in the same folder is
    /// kept.
    /// </summary>
    internal int RemoveUnrequestedLauncherPlaceholders(
        string installPath,
        bool keepDesktopShortcut,
        bool keepStartMenuShortcut,
        Func<string, string?>? shortcutTargetReader = null)
    {
        if (!_isWindowsProvider() || string.IsNullOrWhiteSpace(installPath))
        {
            return 0;
        }

        shortcutTargetReader ??= shortcutPath => WindowsShortcutService.TryGetTargetPath(shortcutPath, out var targetPath)
            ? targetPath
            : null;
        string launcherPath = Path.Combine(installPath, "Launcher.exe");
        int removedCount = 0;

        // An empty path for a kept location makes the check below skip it without resolving the
        // folder.
        string desktopPath = keepDesktopShortcut
            ? string.Empty
            : TryGetSpecialFolder(Environment.SpecialFolder.Desktop);
        if (!string.IsNullOrWhiteSpace(desktopPath) && TryDeleteShortcutIfTargets(
                Path.Combine(desktopPath, ShortcutFileName),
                launcherPath,
                shortcutTargetReader))
        {
            removedCount++;
        }

        string startMenuPath = keepStartMenuShortcut
            ? string.Empty
            : TryGetSpecialFolder(Environment.SpecialFolder.StartMenu);
        if (!string.IsNullOrWhiteSpace(startMenuPath))
        {
            string startMenuFolder = Path.Combine(startMenuPath, "Programs", "Chronicles of Arcadia");
            if (TryDeleteShortcutIfTargets(
                    Path.Combine(startMenuFolder, ShortcutFileName),
                    launcherPath,
                    shortcutTargetReader))
            {
                removedCount++;
            }

            try
            {
                if (Directory.Exists(startMenuFolder) &&
                    !Directory.EnumerateFileSystemEntries(startMenuFolder).Any())
                {
                    Directory.Delete(startMenuFolder);
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine($"[GameInstallShortcutService] Start menu folder was kept: {exception.Message}");
            }
        }

        return removedCount;
    }

    /// <summary>
    /// Deletes the shortcut only when its target, after full-path normalization, equals
    /// expectedTargetPath ignoring case. A missing file, or an unreadable or different target,
    /// returns false. Any exception, including one from the reader or from an invalid path, is
    /// written to the console and yields false.
    /// </summary>
    private static bool TryDeleteShortcutIfTargets(
        string shortcutPath,
        string expectedTargetPath,
        Func<string, string?> shortcutTargetReader)
    {
        try
        {
            if (!File.Exists(shortcutPath))
            {
                return false;
            }

            string? targetPath = shortcutTargetReader(shortcutPath);
            if (string.IsNullOrWhiteSpace(targetPath) ||
                !string.Equals(
                    Path.GetFullPath(targetPath),
                    Path.GetFullPath(expectedTargetPath),
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            File.Delete(shortcutPath);
            return true;
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[GameInstallShortcutService] Shortcut '{shortcutPath}' was kept: {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Turns a throw or a null result from the folder provider into an empty string. Only the
    /// removal methods use it; the creation paths call the provider directly so they can log the
    /// exception.
    /// </summary>
    private string TryGetSpecialFolder(Environment.SpecialFolder folder)
    {
        try
        {
            return _specialFolderPathProvider(folder) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Like TryDeleteShortcutIfTargets, but it accepts any target inside installPath rather than
    /// one exact file.
    /// </summary>
    private static bool TryDeleteShortcutIfOwned(
        string shortcutPath,
        string installPath,
        Func<string, string?> shortcutTargetReader)
    {
        try
        {
            if (!File.Exists(shortcutPath))
            {
                return false;
            }

            string? targetPath = shortcutTargetReader(shortcutPath);
            if (string.IsNullOrWhiteSpace(targetPath) || !IsInsideDirectory(targetPath, installPath))
            {
                return false;
            }

            File.Delete(shortcutPath);
            return true;
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[GameInstallShortcutService] Shortcut '{shortcutPath}' was kept: {exception.Message}");
            return false;
        }
    }

    /// <summary>
    /// Appending a separator to the normalized directory stops prefix matches on sibling folders.
    /// For example, with directory C:\Games\App, the path C:\Games\App2\client.exe fails because
    /// the prefix checked is C:\Games\App\. The directory path itself does not count as inside, and
    /// the comparison ignores case.
    /// </summary>
    private static bool IsInsideDirectory(string path, string directory)
    {
        string fullPath = Path.GetFullPath(path);
        string fullDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)) + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(fullDirectory, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Describes what a shortcut starts and how it is labelled: OperationSuffix is appended to log
    /// operation names, and DisplayName becomes both the shortcut description and its file name.
    /// </summary>
    private readonly record struct ShortcutTarget(
        string ExecutablePath,
        string IconPath,
        string OperationSuffix,
        string DisplayName = ShortcutDisplayName)
    {
        public string FileName => $"{DisplayName}.lnk";
    }

    /// <summary>
    /// Runs the requested desktop and Start Menu creations in that order and ANDs their results, so
    /// a desktop failure does not stop the Start Menu attempt. If nothing is requested, or the OS
    /// is not Windows, it returns false without logging. Unexpected exceptions are logged under
    /// CreateShortcutWorkflow plus the suffix and also return false.
    /// </summary>
    private async Task<bool> CreateBestEffortAsync(
        string targetPath,
        ShortcutTarget shortcutTarget,
        bool createDesktopShortcut,
        bool createStartMenuShortcut,
        InstallLogMode installLogMode,
        string source)
    {
        try
        {
            if ((!createDesktopShortcut && !createStartMenuShortcut) || !_isWindowsProvider())
            {
                return false;
            }

            var allCreated = true;

            if (createDesktopShortcut)
            {
                allCreated &= await TryCreateDesktopShortcutAsync(
                        targetPath,
                        shortcutTarget,
                        installLogMode,
                        source)
                    .ConfigureAwait(false);
            }

            if (createStartMenuShortcut)
            {
                allCreated &= await TryCreateStartMenuShortcutAsync(
                        targetPath,
                        shortcutTarget,
                        installLogMode,
                        source)
                    .ConfigureAwait(false);
            }

            return allCreated;
        }
        catch (Exception exception)
        {
            await LogFailureAsync(
                    $"CreateShortcutWorkflow{shortcutTarget.OperationSuffix}",
                    string.Empty,
                    shortcutTarget.ExecutablePath,
                    targetPath,
                    exception,
                    installLogMode,
                    source)
                .ConfigureAwait(false);
            return false;
        }
    }

    /// <summary>
    /// Resolves the Desktop folder through the injected provider and logs a throw or a blank path
    /// as ResolveDesktopFolder before giving up. Otherwise it writes the shortcut under the
    /// target's FileName.
    /// </summary>
    private async Task<bool> TryCreateDesktopShortcutAsync(
        string targetPath,
        ShortcutTarget shortcutTarget,
        InstallLogMode installLogMode,
        string source)
    {
        string clientPath = shortcutTarget.ExecutablePath;
        string desktopPath;

        try
        {
            desktopPath = _specialFolderPathProvider(Environment.SpecialFolder.Desktop);
        }
        catch (Exception exception)
        {
            await LogFailureAsync(
                    "ResolveDesktopFolder",
                    string.Empty,
                    clientPath,
                    targetPath,
                    exception,
                    installLogMode,
                    source)
                .ConfigureAwait(false);
            return false;
        }

        if (string.IsNullOrWhiteSpace(desktopPath))
        {
            await LogFailureAsync(
                    "ResolveDesktopFolder",
                    string.Empty,
                    clientPath,
                    targetPath,
                    new DirectoryNotFoundException("Windows did not return a Desktop folder path."),
                    installLogMode,
                    source)
                .ConfigureAwait(false);
            return false;
        }

        var desktopShortcutPath = Path.Combine(desktopPath, shortcutTarget.FileName);
        return await TryCreateShortcutAsync(
                $"CreateDesktopShortcut{shortcutTarget.OperationSuffix}",
                desktopShortcutPath,
                shortcutTarget,
                targetPath,
                installLogMode,
                source)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Works like the desktop path, but first creates the game's subfolder under the Start Menu's
    /// Programs folder. A failure there is logged with that folder as the shortcut path.
    /// </summary>
    private async Task<bool> TryCreateStartMenuShortcutAsync(
        string targetPath,
        ShortcutTarget shortcutTarget,
        InstallLogMode installLogMode,
        string source)
    {
        string clientPath = shortcutTarget.ExecutablePath;
        string programsPath;
        string startMenuFolder;

        try
        {
            programsPath = _specialFolderPathProvider(Environment.SpecialFolder.StartMenu);
        }
        catch (Exception exception)
        {
            await LogFailureAsync(
                    "ResolveStartMenuFolder",
                    string.Empty,
                    clientPath,
                    targetPath,
                    exception,
                    installLogMode,
                    source)
                .ConfigureAwait(false);
            return false;
        }

        if (string.IsNullOrWhiteSpace(programsPath))
        {
            await LogFailureAsync(
                    "ResolveStartMenuFolder",
                    string.Empty,
                    clientPath,
                    targetPath,
                    new DirectoryNotFoundException("Windows did not return a Start Menu folder path."),
                    installLogMode,
                    source)
                .ConfigureAwait(false);
            return false;
        }

        startMenuFolder = Path.Combine(programsPath, "Programs", "Chronicles of Arcadia");

        try
        {
            _directoryCreator(startMenuFolder);
        }
        catch (Exception exception)
        {
            await LogFailureAsync(
                    "CreateStartMenuDirectory",
                    startMenuFolder,
                    clientPath,
                    targetPath,
                    exception,
                    installLogMode,
                    source)
                .ConfigureAwait(false);
            return false;
        }

        var startMenuShortcutPath = Path.Combine(startMenuFolder, shortcutTarget.FileName);
        return await TryCreateShortcutAsync(
                $"CreateStartMenuShortcut{shortcutTarget.OperationSuffix}",
                startMenuShortcutPath,
                shortcutTarget,
                targetPath,
                installLogMode,
                source)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Calls the shortcut creator with the install folder as the working directory and the display
    /// name as the description. A false result without a cause gets an IOException, so the log
    /// always has an exception type and HResult. Exceptions thrown by the creator are caught and
    /// logged the same way.
    /// </summary>
    private async Task<bool> TryCreateShortcutAsync(
        string operation,
        string shortcutPath,
        ShortcutTarget shortcutTarget,
        string targetPath,
        InstallLogMode installLogMode,
        string source)
    {
        string clientPath = shortcutTarget.ExecutablePath;

        Exception? failure = null;

        try
        {
            if (_shortcutCreator(
                    shortcutPath,
                    clientPath,
                    targetPath,
                    shortcutTarget.IconPath,
                    shortcutTarget.DisplayName,
                    out var creatorFailure))
            {
                return true;
            }

            failure = creatorFailure ??
                      new IOException("The Windows shortcut service returned failure without an exception.");
        }
        catch (Exception exception)
        {
            failure = exception;
        }

        await LogFailureAsync(
                operation,
                shortcutPath,
                clientPath,
                targetPath,
                failure,
                installLogMode,
                source)
            .ConfigureAwait(false);

        return false;
    }

    /// <summary>
    /// Always writes one detailed line using the Local log mode, recording a blank source as
    /// Launcher. If logging itself fails, both exceptions go to standard error, so no failure
    /// escapes this method.
    /// </summary>
    private async Task LogFailureAsync(
        string operation,
        string shortcutPath,
        string targetClientPath,
        string targetPath,
        Exception failure,
        InstallLogMode installLogMode,
        string source)
    {
        try
        {
            var message = $"Optional shortcut creation failed and was skipped. " +
                          $"Operation='{operation}'. ShortcutPath='{shortcutPath}'. TargetClientPath='{targetClientPath}'. TargetPath='{targetPath}'. " +
                          $"ExceptionType='{failure.GetType().FullName}'. HResult=0x{failure.HResult:X8}. " +
                          $"Error='{failure.Message}'. Exception='{failure}'.";

            await _installLogClient.LogAsync(
                    message,
                    "9",
                    string.IsNullOrWhiteSpace(source) ? "Launcher" : source,
                    InstallLogMode.Local,
                    CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception logFailure)
        {
            Console.Error.WriteLine(
                $"[GameInstallShortcutService] Shortcut failure could not be written to the install log. " +
                $"Operation='{operation}'. ShortcutPath='{shortcutPath}'. Failure='{failure}'. LogFailure='{logFailure}'.");
        }
    }
}
