using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace SoltaLor.Services;

/// <summary>
/// Outcome of asking for folder access; Unsupported differs from Failed as no request was possible.
/// </summary>
public enum FolderAccessGrantResult
{
    Granted,
    Cancelled,
    Failed,
    Unsupported,
}
