/*
 * Holds the choices for one game install or reinstall handoff as an immutable object: the target
 * folder, game language, shortcut and launch flags, log mode, where the path came from and the
 * requested action. The constructor replaces blank inputs with defaults, so readers never see a
 * blank language code or a null log mode.
 */
namespace SoltaLor.Services;

public sealed class GameInstallOptions
{
    public GameInstallOptions(
        string targetPath,
        string gameLanguageCode = "eneu",
        bool createDesktopShortcut = true,
        bool createStartMenuShortcut = true,
        bool startInstalledLauncher = true,
        InstallLogMode? installLogMode = null,
        RequestedInstallPathSource requestedPathSource = RequestedInstallPathSource.Default,
        GameInstallHandoffAction action = GameInstallHandoffAction.Install,
        bool deleteInterfaceSettings = false)
    {
        TargetPath = targetPath;
        // A null, empty or whitespace-only code is replaced by the same default the parameter
        // declares, so passing "" or "  " behaves like leaving it out.
        GameLanguageCode = string.IsNullOrWhiteSpace(gameLanguageCode) ? "eneu" : gameLanguageCode;
        CreateDesktopShortcut = createDesktopShortcut;
        CreateStartMenuShortcut = createStartMenuShortcut;
        StartInstalledLauncher = startInstalledLauncher;
        // Null means the install log client's default mode.
        InstallLogMode = installLogMode ?? InstallLogClient.DefaultInstallLogMode;
        RequestedPathSource = requestedPathSource;
        Action = action;
        DeleteInterfaceSettings = deleteInterfaceSettings;
    }

    public string TargetPath { get; }
    public string GameLanguageCode { get; }
    public bool CreateDesktopShortcut { get; }
    public bool CreateStartMenuShortcut { get; }
    public bool StartInstalledLauncher { get; }
    public InstallLogMode InstallLogMode { get; }
    public RequestedInstallPathSource RequestedPathSource { get; }
    public GameInstallHandoffAction Action { get; }
    public bool DeleteInterfaceSettings { get; }
    public bool IsReinstall => Action == GameInstallHandoffAction.Reinstall;

    public static GameInstallOptions Default(string targetPath)
    {
        return new GameInstallOptions(targetPath);
    }
}
