namespace SoltaLor.Services;

/// <summary>
/// Records where the install folder was found; None means no location is known yet.
/// </summary>
public enum GameInstallLocationSource
{
    None,
    Saved,
    Default,
    Detected,
}

public enum GameInstallLocationStatus
{
    NotInstalled,
    Installed,
    InstalledMissingLauncher,
    RepairNeeded,
    InstallCanceled,
}
