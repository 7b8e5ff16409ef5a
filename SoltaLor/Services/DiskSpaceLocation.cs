using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Threading;
using SoltaLor.ViewModels;

namespace SoltaLor.Services;

/// <summary>
/// Which drive a space check refers to; None means no check failed.
/// </summary>
public enum DiskSpaceLocation
{
    None,
    InstallTarget,
    DownloadCache,
}
