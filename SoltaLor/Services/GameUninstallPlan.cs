namespace SoltaLor.Services;

/// <summary>
/// What an uninstall of one folder will do. A refused plan carries empty paths and flags.
/// </summary>
internal sealed record GameUninstallPlan(
    string InstallPath,
    GameUninstallRefusal Refusal,
    bool RemovesWholeFolder,
    bool CanDeleteUserData,
    string InterfaceSavePath,
    string SettingsPathToKeep)
{
    internal bool CanProceed => Refusal == GameUninstallRefusal.None;
}
