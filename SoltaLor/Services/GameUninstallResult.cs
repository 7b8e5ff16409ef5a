namespace SoltaLor.Services;

internal sealed class GameUninstallResult
{
    internal bool Success { get; init; }
    internal string? Error { get; init; }
    /// <summary>
    /// Entries left in place, for example files still in use or not part of the game.
    /// </summary>
    internal IReadOnlyList<string> KeptEntries { get; init; } = [];
    internal string ScreenshotsMovedTo { get; init; } = string.Empty;
}
