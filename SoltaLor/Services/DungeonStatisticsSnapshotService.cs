using System.Text.RegularExpressions;

namespace SoltaLor.Services;

/// <summary>
/// Names of the dungeon statistics snapshots kept in the launcher's "cache" folder, e.g.
/// "dungeon-statistics.json" or "dungeon-statistics-eu.json" and their ".tmp" twins.
/// </summary>
internal static class DungeonStatisticsSnapshotService
{
    private static readonly Regex SnapshotCacheFileNamePattern = new(
        @"^dungeon-statistics(-[A-Za-z0-9_.]+)?\.json(\.tmp)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal static bool IsSnapshotCacheFileName(string fileName)
    {
        return !string.IsNullOrEmpty(fileName) && SnapshotCacheFileNamePattern.IsMatch(fileName);
    }
}
