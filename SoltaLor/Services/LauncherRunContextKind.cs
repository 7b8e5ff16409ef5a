/*
 * Distinguishes three launcher run contexts by directory: runtime game, bootstrap install, or
 * partial install.
 */
namespace SoltaLor.Services;

public enum LauncherRunContextKind
{
    RuntimeGameDirectory,
    BootstrapInstallDirectory,
    PartialInstallDirectory
}
