namespace SoltaLor.Services;

/// <summary>
/// Overall install state shown to the user, kept apart from the finer-grained phase and stage
/// progress.
/// </summary>
public enum GameInstallationState
{
    NotInstalled,
    Installing,
    Installed,
    RepairNeeded,
    InstallFailed,
    InstallCanceled,
}

public enum GameInstallPhase
{
    Preparing,
    Download,
    Install,
    Completed,
    Failed,
}

/// <summary>
/// Finer steps inside an install; Completed and Failed are terminal and end progress reporting.
/// </summary>
public enum GameInstallStage
{
    Preparing,
    FetchingManifest,
    ValidatingPath,
    Downloading,
    Verifying,
    Extracting,
    Finalizing,
    Completed,
    Failed,
}

/// <summary>
/// Cause of a failed install, with None used when nothing failed.
/// </summary>
public enum GameInstallFailureKind
{
    None,
    InsufficientDiskSpace,
    SourceArchiveUnavailable,
    DestinationUnavailable,
    FileLocked,
    AccessDenied,
    DestinationReadOnly,
    FileSystemLimit,
    InvalidArchive,
    ManifestUnavailable,
    DownloadUnavailable,
    UnknownFileOperation,
    DownloadInterrupted,
}

public enum GameInstallHandoffAction
{
    None,
    Install,
    Repair,
    Continue,
    OpenExisting,
    Reinstall,
}
