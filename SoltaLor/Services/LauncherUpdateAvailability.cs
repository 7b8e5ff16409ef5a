namespace SoltaLor.Services;

/// <summary>
/// Result of a launcher update check; Version is the server version when an update is available.
/// </summary>
internal sealed record LauncherUpdateAvailability(bool UpdateAvailable, string? Version);
