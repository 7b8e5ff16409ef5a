namespace SoltaLor.Services;

using System.IO;

/// <summary>
/// Classifies the folder a launcher process starts from.
/// </summary>
public static class LauncherRunContextService
{
    /// <summary>
    /// Classifies the current launcher executable directory.
    /// </summary>
    public static LauncherRunContext DetectCurrent()
    {
        var executablePath = Environment.ProcessPath;
        // ProcessPath can be null. GetDirectoryName then returns null, so the base directory is
        // used instead.
        var launcherDirectory = Path.GetDirectoryName(executablePath) ?? AppContext.BaseDirectory;
        return Detect(launcherDirectory);
    }

    /// <summary>
    /// Classifies a explicit launcher folder without trusting the process path.
    /// </summary>
    public static LauncherRunContext Detect(string launcherDirectory)
    {
        // A blank argument falls back to the application base directory, not the current working
        // directory.
        if (string.IsNullOrWhiteSpace(launcherDirectory))
        {
            launcherDirectory = AppContext.BaseDirectory;
        }

        // A folder that does not exist is treated as an empty bootstrap folder, not as an error.
        if (!Directory.Exists(launcherDirectory))
        {
            return new LauncherRunContext(
                LauncherRunContextKind.BootstrapInstallDirectory,
                launcherDirectory
            );
        }

        // Any install marker or recovery state wins over completeness checks, so an interrupted
        // install is never reported as a runnable game folder.
        if (
            InstallRuntimeGuard.HasInstallCanceledMarker(launcherDirectory)
            || InstallRuntimeGuard.HasInstallInProgressMarker(launcherDirectory)
            || InstallRuntimeGuard.HasInstallRecovery(launcherDirectory)
        )
        {
            return new LauncherRunContext(
                LauncherRunContextKind.PartialInstallDirectory,
                launcherDirectory
            );
        }

        // Complete artifacts alone are not enough; packed data, installer state or the keybind ini
        // must also be present before the folder counts as a runtime folder.
        if (
            GameInstallArtifacts.IsCompleteInstall(launcherDirectory)
            && HasGameFolderEvidence(launcherDirectory)
        )
        {
            return new LauncherRunContext(
                LauncherRunContextKind.RuntimeGameDirectory,
                launcherDirectory
            );
        }

        // Artifacts without a complete install make the folder partial, and a partial folder keeps
        // the wizard role.
        if (GameInstallArtifacts.HasAnyInstallArtifact(launcherDirectory))
        {
            return new LauncherRunContext(
                LauncherRunContextKind.PartialInstallDirectory,
                launcherDirectory
            );
        }

        return new LauncherRunContext(
            LauncherRunContextKind.BootstrapInstallDirectory,
            launcherDirectory
        );
    }

    /// <summary>
    /// True when the folder is not a complete runtime install (bootstrap, prepared,
    /// or authentic partial). Partial/prepared folders keep the wizard role.
    /// </summary>
    public static bool IsBootstrapRole(string launcherDirectory)
    {
        if (Detect(launcherDirectory).IsRuntimeGameDirectory)
        {
            return false;
        }

        // A folder with installer state is never in the bootstrap role, even when it is classified
        // as partial or bootstrap.
        return !HasLauncherInstallState(launcherDirectory);
    }

    /// <summary>
    /// True for a bootstrap folder that has no game content at all
    /// (no prepared install and no maintenance-time packed data).
    /// </summary>
    public static bool IsFolderWithoutGame(string launcherDirectory)
    {
        if (!IsBootstrapRole(launcherDirectory))
        {
            return false;
        }

        // Reached only for bootstrap-role folders; a leftover client with its ini counts as game
        // content here.
        return !GameInstallArtifacts.HasPackedGameData(launcherDirectory)
            && !IsBrokenGameFolder(launcherDirectory);
    }

    private static bool IsBrokenGameFolder(string launcherDirectory)
    {
        // Remnant of a complete install whose state and cached packs are gone:
        // the client and its keybinds, but no data. Maintenance cannot reinstall it.
        return GameInstallArtifacts.HasClientExecutable(launcherDirectory)
            && File.Exists(Path.Combine(launcherDirectory, "MelroTra.ini"));
    }

    /// <summary>
    /// True when the process itself starts from a bootstrap folder that has no game content.
    /// </summary>
    public static bool IsRunningFromFolderWithoutGame()
    {
        var executablePath = Environment.ProcessPath;
        var launcherDirectory = Path.GetDirectoryName(executablePath) ?? AppContext.BaseDirectory;
        return IsFolderWithoutGame(launcherDirectory);
    }

    private static bool HasGameFolderEvidence(string launcherDirectory)
    {
        return GameInstallArtifacts.HasPackedGameData(launcherDirectory)
            || HasLauncherInstallState(launcherDirectory)
            || File.Exists(Path.Combine(launcherDirectory, "MelroTra.ini"));
    }

    public static bool HasLauncherInstallState(string launcherDirectory)
    {
        try
        {
            var installState = new DirectoryInfo(
                Path.Combine(Path.GetFullPath(launcherDirectory), ".installer-cache")
            );
            // A reparse point such as a junction or symlink is not accepted as installer state.
            // Any I/O or path error counts as no state.
            return installState.Exists
                && (installState.Attributes & FileAttributes.ReparsePoint) == 0;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
