namespace SoltaLor.Services;

/// <summary>
/// Describes what kind of folder the launcher currently runs from.
/// </summary>
public sealed class LauncherRunContext
{
    public LauncherRunContext(LauncherRunContextKind kind, string launcherDirectory)
    {
        Kind = kind;
        LauncherDirectory = launcherDirectory;
    }

    public LauncherRunContextKind Kind { get; }

    public string LauncherDirectory { get; }

    /// <summary>
    /// Exactly one of these two flags is true for any Kind.
    /// </summary>
    public bool IsRuntimeGameDirectory => Kind == LauncherRunContextKind.RuntimeGameDirectory;

    public bool IsBootstrapLike => Kind != LauncherRunContextKind.RuntimeGameDirectory;
}
