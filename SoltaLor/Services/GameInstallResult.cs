/*
 * Describes the outcome of an install as an immutable result that can only be built through three
 * factories: plain success, success with a warning, or failure. Success results always carry the
 * Installed state and no failure kind. Failures carry no launcher path, report the launcher as not
 * started, and pass the error text through the actionable formatter.
 */
namespace SoltaLor.Services;

public sealed class GameInstallResult
{
    private GameInstallResult(
        bool success,
        string installPath,
        string launcherPath,
        bool installedLauncherStarted,
        string error,
        GameInstallationState state,
        GameInstallFailureKind failureKind,
        string failedPath,
        string warning)
    {
        Success = success;
        InstallPath = installPath;
        LauncherPath = launcherPath;
        InstalledLauncherStarted = installedLauncherStarted;
        Error = error;
        State = state;
        FailureKind = failureKind;
        // A null failed path or warning becomes an empty string, so callers can test them with
        // string methods without null checks, and HasWarning relies on this.
        FailedPath = failedPath ?? string.Empty;
        Warning = warning ?? string.Empty;
    }

    public bool Success { get; }
    public string InstallPath { get; }
    public string LauncherPath { get; }
    public bool InstalledLauncherStarted { get; }
    public string Error { get; }
    public GameInstallationState State { get; }
    public GameInstallFailureKind FailureKind { get; }
    public string FailedPath { get; }
    public string Warning { get; }
    public bool HasWarning => !string.IsNullOrWhiteSpace(Warning);

    public static GameInstallResult Completed(string installPath, string launcherPath, bool installedLauncherStarted)
    {
        return new GameInstallResult(
            true,
            installPath,
            launcherPath,
            installedLauncherStarted,
            string.Empty,
            GameInstallationState.Installed,
            GameInstallFailureKind.None,
            string.Empty,
            string.Empty);
    }

    public static GameInstallResult CompletedWithWarning(
        string installPath,
        string launcherPath,
        bool installedLauncherStarted,
        string warning)
    {
        return new GameInstallResult(
            true,
            installPath,
            launcherPath,
            installedLauncherStarted,
            string.Empty,
            GameInstallationState.Installed,
            GameInstallFailureKind.None,
            string.Empty,
            warning);
    }

    public static GameInstallResult Failed(
        string installPath,
        string error,
        GameInstallationState state = GameInstallationState.InstallFailed,
        GameInstallFailureKind failureKind = GameInstallFailureKind.UnknownFileOperation,
        string? failedPath = null)
    {
        // The defaults describe an unclassified file-operation failure during install, and callers
        // pass a specific state, kind and path when they have one. The error is stored after
        // formatting, not as given.
        return new GameInstallResult(
            false,
            installPath,
            string.Empty,
            false,
            GameInstallErrorFormatter.FormatActionable(error),
            state,
            failureKind,
            failedPath,
            string.Empty);
    }
}
