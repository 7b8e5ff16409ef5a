namespace SoltaLor.Services;

/// <summary>
/// What an addon request archive holds. Without addons there is no archive, and SourceDirectory
/// names the addon folder that was found empty (null when neither folder exists).
/// </summary>
internal sealed class AddonRequestArchiveResult
{
    /// <summary>
    /// Only the two factories call this, so HasAddons is false with a null ArchivePath in Empty and
    /// true with a path in Created.
    /// </summary>
    private AddonRequestArchiveResult(
        bool hasAddons,
        string? archivePath,
        string? sourceDirectory,
        int addonFolderCount,
        int fileCount,
        int officialAddonCount,
        int customAddonCount,
        int unclassifiedAddonCount)
    {
        HasAddons = hasAddons;
        ArchivePath = archivePath;
        SourceDirectory = sourceDirectory;
        AddonFolderCount = addonFolderCount;
        FileCount = fileCount;
        OfficialAddonCount = officialAddonCount;
        CustomAddonCount = customAddonCount;
        UnclassifiedAddonCount = unclassifiedAddonCount;
    }

    public bool HasAddons { get; }
    public string? ArchivePath { get; }
    public string? SourceDirectory { get; }
    public int AddonFolderCount { get; }
    public int FileCount { get; }
    public int OfficialAddonCount { get; }
    public int CustomAddonCount { get; }
    public int UnclassifiedAddonCount { get; }

    /// <summary>
    /// Every count is zero; the path may be null when no addon folder exists.
    /// </summary>
    public static AddonRequestArchiveResult Empty(string? sourceRelativePath) =>
        new(false, null, sourceRelativePath, 0, 0, 0, 0, 0);

    /// <summary>
    /// The category counts are stored as given; nothing checks that they add up to
    /// addonFolderCount.
    /// </summary>
    public static AddonRequestArchiveResult Created(
        string archivePath,
        string sourceRelativePath,
        int addonFolderCount,
        int fileCount,
        int officialAddonCount,
        int customAddonCount,
        int unclassifiedAddonCount) =>
        new(true, archivePath, sourceRelativePath, addonFolderCount, fileCount,
            officialAddonCount, customAddonCount, unclassifiedAddonCount);
}
