/*
 * Holds a resolved game install location: the install path, the launcher path, a status and the
 * source that produced the resolution. Null paths are replaced by empty strings at construction,
 * so consumers never need null checks on them.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace SoltaLor.Services
{
    public sealed class GameInstallLocationResolution
    {
        public GameInstallLocationResolution(
            string installPath,
            string launcherPath,
            GameInstallLocationStatus status,
            GameInstallLocationSource source)
        {
            InstallPath = installPath ?? string.Empty;
            LauncherPath = launcherPath ?? string.Empty;
            Status = status;
            Source = source;
        }

        public string InstallPath { get; }
        public string LauncherPath { get; }
        public GameInstallLocationStatus Status { get; }
        public GameInstallLocationSource Source { get; }
    }
}
