/*
 * Gathers the addon folders found directly under the application's Interface/Addons directory, or
 * under Interface/Addons_disabled when the first is absent, sorts each into Official, Custom or
 * Unclassified, and writes them into a uniquely named ZIP in a temporary directory along with a
 * JSON manifest. CreateArchiveAsync drives the flow: it resolves the source directory, loads
 * folder names from module-cache history files once per call, classifies each folder through
 * ClassifyAsync, then streams each folder tree into the archive under its category prefix. Path
 * checks reject reparse points, paths that leave the addon folder, and entry names with empty, dot
 * or backslash segments. A failure after the archive file is created deletes the partial file and
 * rethrows.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SoltaLor.Services;

/// <summary>
/// Builds temporary ZIP bundles of the installed addon folders.
/// </summary>
internal sealed class AddonRequestArchiveService
{
    /// <summary>
    /// Forward-slash forms are reported in the manifest and result on every OS; the real lookups
    /// rebuild these paths with Path.Combine.
    /// </summary>
    private const string ActiveAddonsRelativePath = "Interface/Addons";
    private const string DisabledAddonsRelativePath = "Interface/Addons_disabled";
    /// <summary>
    /// These three names serve as both the top-level ZIP folders and the manifest category values,
    /// and CreateArchiveAsync counts addons by comparing against them.
    /// </summary>
    private const string OfficialArchiveDirectory = "Official";
    private const string CustomArchiveDirectory = "Custom";
    private const string UnclassifiedArchiveDirectory = "Unclassified";
    /// <summary>
    /// A folder whose marker file is larger than this byte limit is not read at all and falls
    /// through to the module-cache check.
    /// </summary>
    private const string LauncherVersionMarkerFileName = "version.txt";
    private const long MaxLauncherVersionMarkerBytes = 64;
    /// <summary>
    /// Written as the first entry of every created archive.
    /// </summary>
    private const string ManifestEntryName = "addons_manifest.json";

    private readonly string _appDirectory;
    private readonly string _tempDirectory;
    /// <summary>
    /// Injected clock, so the timestamp in the file name and manifest can be fixed.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Opens each addon file for copying; the public constructors pass File.OpenRead.
    /// </summary>
    private readonly Func<string, Stream> _openRead;
    private readonly string _moduleCacheDirectory;
    /// <summary>
    /// Launcher snapshot keyed by exact folder name; it wins over the version marker and the module
    /// cache in ClassifyAsync.
    /// </summary>
    private readonly IReadOnlyDictionary<string, AddonFolderClassification> _folderClassifications;

    /// <summary>
    /// Runs with an empty snapshot, so only built-in names, version markers and the module cache
    /// can mark a folder Official, and no folder becomes Custom.
    /// </summary>
    public AddonRequestArchiveService(string appDirectory)
        : this(appDirectory, null)
    {
    }

    /// <summary>
    /// Uses the system temp path, the real UTC clock, File.OpenRead and a module cache under
    /// LocalApplicationData/LauncherCoA/Cache/Addons_cache.
    /// </summary>
    public AddonRequestArchiveService(
        string appDirectory,
        IReadOnlyDictionary<string, AddonFolderClassification>? folderClassifications)
        : this(
            appDirectory,
            Path.GetTempPath(),
            () => DateTimeOffset.UtcNow,
            File.OpenRead,
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LauncherCoA",
                "Cache",
                "Addons_cache"),
            folderClassifications)
    {
    }

    /// <summary>
    /// When moduleCacheDirectory is null, a missing_addon_cache folder under the temp directory is
    /// used, and an absent folder just yields an empty official set.
    /// </summary>
    internal AddonRequestArchiveService(
        string appDirectory,
        string tempDirectory,
        Func<DateTimeOffset> utcNow,
        Func<string, Stream>? openRead = null,
        string? moduleCacheDirectory = null,
        IReadOnlyDictionary<string, AddonFolderClassification>? folderClassifications = null)
    {
        if (string.IsNullOrWhiteSpace(appDirectory))
        {
            throw new ArgumentException("Application directory is required.", nameof(appDirectory));
        }

        if (string.IsNullOrWhiteSpace(tempDirectory))
        {
            throw new ArgumentException("Temporary directory is required.", nameof(tempDirectory));
        }

        // Normalized to absolute paths so the later relative-path and descendant checks compare
        // like with like.
        _appDirectory = Path.GetFullPath(appDirectory);
        _tempDirectory = Path.GetFullPath(tempDirectory);
        _utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
        _openRead = openRead ?? File.OpenRead;
        _moduleCacheDirectory = moduleCacheDirectory
                                ?? Path.Combine(_tempDirectory, "missing_addon_cache");
        // Copies the caller's map with case-insensitive keys on Windows to match its file system;
        // two keys differing only in case make this copy throw there.
        _folderClassifications = new Dictionary<string, AddonFolderClassification>(
            folderClassifications ?? new Dictionary<string, AddonFolderClassification>(),
            OperatingSystem.IsWindows()
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns Empty(null) when neither addon directory exists and Empty(relativePath) when the
    /// chosen one has no subfolders; otherwise it returns Created with the archive path and counts.
    /// </summary>
    public async Task<AddonRequestArchiveResult> CreateArchiveAsync(
        string? characterName,
        CancellationToken cancellationToken = default)
    {
        var (sourceDirectory, sourceRelativePath) = ResolveSourceDirectory();
        if (sourceDirectory is null || sourceRelativePath is null)
        {
            return AddonRequestArchiveResult.Empty(null);
        }

        string[] addonDirectories = Directory.GetDirectories(sourceDirectory, "*", SearchOption.TopDirectoryOnly);
        // Ordinal sorting keeps the manifest and archive order stable, and the loop at 187 relies
        // on addons[i] matching addonDirectories[i].
        Array.Sort(addonDirectories, StringComparer.Ordinal);
        if (addonDirectories.Length == 0)
        {
            return AddonRequestArchiveResult.Empty(sourceRelativePath);
        }

        IReadOnlySet<string> knownOfficialFolders = LoadKnownOfficialFolders();
        var addons = new List<AddonArchiveManifestEntry>(addonDirectories.Length);
        foreach (string addonDirectory in addonDirectories)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Top-level folders are checked here, before the try block, so a reparse point fails
            // the call before any archive file exists.
            EnsureNotReparsePoint(addonDirectory);
            AddonClassification classification = await ClassifyAsync(
                addonDirectory,
                _folderClassifications,
                knownOfficialFolders,
                cancellationToken).ConfigureAwait(false);
            addons.Add(new AddonArchiveManifestEntry
            {
                Folder = Path.GetFileName(addonDirectory),
                Category = GetArchiveDirectory(classification.Category),
                Classification = classification.Reason
            });
        }

        int officialAddonCount = addons.Count(
            addon => addon.Category == OfficialArchiveDirectory);
        int customAddonCount = addons.Count(
            addon => addon.Category == CustomArchiveDirectory);
        // Unclassified is the remainder; for example 5 folders with 2 Official and 1 Custom give 2
        // Unclassified.
        int unclassifiedAddonCount = addons.Count - officialAddonCount - customAddonCount;
        // One timestamp is taken so the file name and the manifest agree.
        DateTimeOffset generatedAtUtc = _utcNow().ToUniversalTime();
        Directory.CreateDirectory(_tempDirectory);
        // Keeps only ASCII letters, digits, underscore and hyphen; for example "Jöhn Doe!" becomes
        // "JhnDoe", and null or all-stripped input becomes "Unknown".
        string safeCharacterName = Regex.Replace(characterName ?? string.Empty, "[^a-zA-Z0-9_-]", string.Empty);
        if (string.IsNullOrEmpty(safeCharacterName))
        {
            safeCharacterName = "Unknown";
        }

        // The second-resolution timestamp plus a 32-hex-digit GUID keeps names distinct across
        // calls with the same character name.
        string archivePath = Path.Combine(
            _tempDirectory,
            $"Addons_{safeCharacterName}_{generatedAtUtc:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.zip");

        try
        {
            int fileCount = 0;
            // CreateNew throws rather than overwrite an existing file, and the failure is routed
            // to the catch that deletes the partial archive.
            await using (var archiveStream = new FileStream(
                             archivePath,
                             FileMode.CreateNew,
                             FileAccess.ReadWrite,
                             FileShare.None,
                             bufferSize: 81920,
                             options: FileOptions.Asynchronous))
            using (var archive = new ZipArchive(archiveStream, ZipArchiveMode.Create, leaveOpen: false))
            {
                var manifest = new AddonsArchiveManifest
                {
                    GeneratedAtUtc = generatedAtUtc,
                    SourceDirectory = sourceRelativePath,
                    AddonFolderCount = addons.Count,
                    OfficialAddonCount = officialAddonCount,
                    CustomAddonCount = customAddonCount,
                    UnclassifiedAddonCount = unclassifiedAddonCount,
                    Addons = addons
                };
                ZipArchiveEntry manifestEntry = archive.CreateEntry(
                    ManifestEntryName,
                    CompressionLevel.Optimal);
                // The manifest stream is disposed before any other entry is created, because a
                // ZipArchive in Create mode allows only one open entry stream at a time.
                await using (Stream manifestStream = manifestEntry.Open())
                {
                    await JsonSerializer.SerializeAsync(
                        manifestStream,
                        manifest,
                        cancellationToken: cancellationToken).ConfigureAwait(false);
                }

                // Category folder entries are added only for categories that have at least one
                // addon.
                if (officialAddonCount > 0)
                {
                    archive.CreateEntry($"{OfficialArchiveDirectory}/");
                }

                if (customAddonCount > 0)
                {
                    archive.CreateEntry($"{CustomArchiveDirectory}/");
                }

                if (unclassifiedAddonCount > 0)
                {
                    archive.CreateEntry($"{UnclassifiedArchiveDirectory}/");
                }

                for (int index = 0; index < addonDirectories.Length; index++)
                {
                    // The category comes from the manifest entry at the same index, so each folder
                    // lands under the folder named in the manifest.
                    fileCount += await AddAddonDirectoryAsync(
                        archive,
                        addonDirectories[index],
                        addons[index].Category,
                        cancellationToken).ConfigureAwait(false);
                }
            }

            // Reached only after the using blocks dispose the archive, so the ZIP central
            // directory is written before the path is handed back.
            return AddonRequestArchiveResult.Created(
                archivePath,
                sourceRelativePath,
                addons.Count,
                fileCount,
                officialAddonCount,
                customAddonCount,
                unclassifiedAddonCount);
        }
        catch
        {
            // Any failure, including cancellation, removes the incomplete ZIP before the exception
            // propagates.
            TryDeletePartialArchive(archivePath);
            throw;
        }
    }

    /// <summary>
    /// The active folder wins whenever it exists, even if empty; the disabled folder is consulted
    /// only when the active one is missing.
    /// </summary>
    private (string? SourceDirectory, string? SourceRelativePath) ResolveSourceDirectory()
    {
        string activeDirectory = Path.Combine(
            _appDirectory,
            "Interface",
            "Addons");
        if (Directory.Exists(activeDirectory))
        {
            return (activeDirectory, ActiveAddonsRelativePath);
        }

        string disabledDirectory = Path.Combine(
            _appDirectory,
            "Interface",
            "Addons_disabled");
        return Directory.Exists(disabledDirectory)
            ? (disabledDirectory, DisabledAddonsRelativePath)
            : (null, null);
    }

    /// <summary>
    /// Checks run in order: built-in folder names, the launcher snapshot, a positive version
    /// marker, the module-cache set, then Unclassified; the first match supplies the reason string
    /// stored in the manifest.
    /// </summary>
    private static async Task<AddonClassification> ClassifyAsync(
        string addonDirectory,
        IReadOnlyDictionary<string, AddonFolderClassification> folderClassifications,
        IReadOnlySet<string> knownOfficialFolders,
        CancellationToken cancellationToken)
    {
        string addonFolderName = Path.GetFileName(addonDirectory);
        // A name this helper reports as non-custom is Official even if the snapshot lists it as
        // Custom.
        if (DevFilesCleanupService.IsNonCustomAddonName(addonFolderName))
        {
            return new AddonClassification(
                AddonArchiveCategory.Official,
                "built_in_addon_folder");
        }

        // The launcher's current folder snapshot takes precedence over the
        // CurseForge module cache, so a Custom folder is not reclassified
        // merely because the cache mentions the same folder name.
        if (folderClassifications.TryGetValue(addonFolderName, out AddonFolderClassification recordedClassification))
        {
            // Any recorded value other than Official is reported as Custom.
            return recordedClassification == AddonFolderClassification.Official
                ? new AddonClassification(
                    AddonArchiveCategory.Official,
                    "launcher_snapshot_official")
                : new AddonClassification(
                    AddonArchiveCategory.Custom,
                    "launcher_snapshot_custom");
        }

        string markerPath = Path.Combine(addonDirectory, LauncherVersionMarkerFileName);
        if (File.Exists(markerPath))
        {
            var marker = new FileInfo(markerPath);
            if (marker.Length <= MaxLauncherVersionMarkerBytes)
            {
                // Trimming lets "3\n" parse as 3, while NumberStyles.None rejects signs, decimals
                // and separators, so "-1", "1.0", "0" or an overflowing number all fall through.
                string markerValue = (await File.ReadAllTextAsync(
                    markerPath,
                    cancellationToken).ConfigureAwait(false)).Trim();
                if (int.TryParse(
                        markerValue,
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out int markerVersion)
                    && markerVersion > 0)
                {
                    return new AddonClassification(
                        AddonArchiveCategory.Official,
                        "launcher_version_marker");
                }
            }
        }

        // Only an exact name match counts, case-insensitive on Windows.
        return knownOfficialFolders.Contains(addonFolderName)
            ? new AddonClassification(
                AddonArchiveCategory.Official,
                "curseforge_module_cache")
            : new AddonClassification(
                AddonArchiveCategory.Unclassified,
                "insufficient_local_metadata");
    }

    /// <summary>
    /// Reads every modules_history_*.json in the cache folder and collects the strings under
    /// FileHistory[].Modules[]; for example {"FileHistory":[{"Modules":["A","B"]}]} adds A and B.
    /// </summary>
    private IReadOnlySet<string> LoadKnownOfficialFolders()
    {
        var folders = new HashSet<string>(
            OperatingSystem.IsWindows()
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal);
        // A missing cache folder just yields an empty set, so no folder can be classified through
        // the cache.
        if (!Directory.Exists(_moduleCacheDirectory))
        {
            return folders;
        }

        try
        {
            foreach (string historyPath in Directory.GetFiles(
                         _moduleCacheDirectory,
                         "modules_history_*.json",
                         SearchOption.TopDirectoryOnly))
            {
                try
                {
                    using JsonDocument document = JsonDocument.Parse(File.ReadAllText(historyPath));
                    // Files with an unexpected shape are skipped rather than failing the whole
                    // archive.
                    if (document.RootElement.ValueKind != JsonValueKind.Object
                        || !document.RootElement.TryGetProperty("FileHistory", out JsonElement fileHistory)
                        || fileHistory.ValueKind != JsonValueKind.Array)
                    {
                        continue;
                    }

                    foreach (JsonElement addonEntry in fileHistory.EnumerateArray())
                    {
                        if (addonEntry.ValueKind != JsonValueKind.Object
                            || !addonEntry.TryGetProperty("Modules", out JsonElement modules)
                            || modules.ValueKind != JsonValueKind.Array)
                        {
                            continue;
                        }

                        foreach (JsonElement module in modules.EnumerateArray())
                        {
                            if (module.ValueKind != JsonValueKind.String)
                            {
                                continue;
                            }

                            string? moduleName = module.GetString();
                            if (!string.IsNullOrWhiteSpace(moduleName))
                            {
                                // Names are trimmed before storing, and blank strings are ignored.
                                folders.Add(moduleName.Trim());
                            }
                        }
                    }
                }
                catch (JsonException)
                {
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        // The inner catches skip one unreadable or malformed file, while the outer ones cover
        // failure to list the folder and keep whatever was gathered.
        return folders;
    }

    /// <summary>
    /// Any value other than Official or Custom maps to the Unclassified folder.
    /// </summary>
    private static string GetArchiveDirectory(AddonArchiveCategory category) => category switch
    {
        AddonArchiveCategory.Official => OfficialArchiveDirectory,
        AddonArchiveCategory.Custom => CustomArchiveDirectory,
        _ => UnclassifiedArchiveDirectory
    };

    /// <summary>
    /// Walks the tree depth-first with an explicit stack, adding a directory entry for every folder
    /// including the root, then its files, and returns the number of files copied.
    /// </summary>
    private async Task<int> AddAddonDirectoryAsync(
        ZipArchive archive,
        string addonDirectory,
        string category,
        CancellationToken cancellationToken)
    {
        string addonFolderName = Path.GetFileName(addonDirectory);
        var pendingDirectories = new Stack<string>();
        pendingDirectories.Push(addonDirectory);
        int fileCount = 0;

        while (pendingDirectories.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string currentDirectory = pendingDirectories.Pop();
            // Every directory popped is checked to be inside the addon folder and not a reparse
            // point before anything from it is written.
            EnsureDescendant(addonDirectory, currentDirectory);
            EnsureNotReparsePoint(currentDirectory);

            // The addon root yields ".", which maps to null so its entry is just
            // "Category/Folder/".
            string relativeDirectory = Path.GetRelativePath(addonDirectory, currentDirectory);
            string directoryEntryName = BuildArchiveEntryName(
                category,
                addonFolderName,
                relativeDirectory == "." ? null : relativeDirectory,
                isDirectory: true);
            archive.CreateEntry(directoryEntryName);

            string[] files = Directory.GetFiles(currentDirectory, "*", SearchOption.TopDirectoryOnly);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                EnsureDescendant(addonDirectory, file);
                EnsureNotReparsePoint(file);

                string relativeFile = Path.GetRelativePath(addonDirectory, file);
                string fileEntryName = BuildArchiveEntryName(
                    category,
                    addonFolderName,
                    relativeFile,
                    isDirectory: false);
                ZipArchiveEntry entry = archive.CreateEntry(fileEntryName, CompressionLevel.Optimal);
                // Both streams are disposed at the end of each iteration, before the next entry is
                // created, as Create mode requires.
                await using Stream entryStream = entry.Open();
                await using Stream sourceStream = _openRead(file);
                await sourceStream.CopyToAsync(entryStream, cancellationToken).ConfigureAwait(false);
                fileCount++;
            }

            string[] subdirectories = Directory.GetDirectories(currentDirectory, "*", SearchOption.TopDirectoryOnly);
            Array.Sort(subdirectories, StringComparer.Ordinal);
            // Pushing in reverse makes the stack pop subfolders in ascending ordinal order, so the
            // walk is deterministic.
            for (int index = subdirectories.Length - 1; index >= 0; index--)
            {
                pendingDirectories.Push(subdirectories[index]);
            }
        }

        return fileCount;
    }

    /// <summary>
    /// For example Custom, MyAddon and "Media\icon.tga" on Windows give
    /// "Custom/MyAddon/Media/icon.tga"; directories get a trailing slash.
    /// </summary>
    private static string BuildArchiveEntryName(
        string category,
        string addonFolderName,
        string? relativePath,
        bool isDirectory)
    {
        string normalizedRelativePath = string.IsNullOrEmpty(relativePath)
            ? string.Empty
            : "/" + relativePath.Replace(Path.DirectorySeparatorChar, '/');
        string entryName = $"{category}/{addonFolderName}{normalizedRelativePath}";

        // On non-Windows systems a backslash in a file name is not converted and would be read as
        // a separator on extraction, so such names are rejected.
        if (entryName.Contains('\\'))
        {
            throw new InvalidDataException(
                $"Addon path cannot be represented safely in a ZIP archive: {entryName}");
        }

        // Empty segments catch doubled or trailing slashes, and "." or ".." segments catch path
        // traversal.
        foreach (string segment in entryName.Split('/'))
        {
            if (segment == "." || segment == ".." || segment == string.Empty)
            {
                throw new InvalidDataException($"Unsafe addon ZIP entry path: {entryName}");
            }
        }

        return isDirectory ? $"{entryName}/" : entryName;
    }

    private static void EnsureDescendant(string rootDirectory, string path)
    {
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDirectory));
        string fullPath = Path.GetFullPath(path);
        StringComparison comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // The trailing separator stops a sibling such as "Foo2" from matching the root "Foo" by
        // prefix alone.
        string rootPrefix = root + Path.DirectorySeparatorChar;

        if (!fullPath.StartsWith(rootPrefix, comparison)
            && !string.Equals(fullPath, root, comparison))
        {
            throw new InvalidDataException($"Addon path is outside the selected addon directory: {path}");
        }
    }

    /// <summary>
    /// Throws IOException for any symlink or junction, on directories and files alike.
    /// </summary>
    private static void EnsureNotReparsePoint(string path)
    {
        FileAttributes attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException(
                $"Symbolic links and reparse points are not supported in addon requests: {path}");
        }
    }

    /// <summary>
    /// Best-effort cleanup; a deletion error is swallowed so the caller sees the real failure.
    /// </summary>
    private static void TryDeletePartialArchive(string archivePath)
    {
        try
        {
            if (File.Exists(archivePath))
            {
                File.Delete(archivePath);
            }
        }
        catch
        {
            // Preserve the original archive-creation failure.
        }
    }

    private enum AddonArchiveCategory
    {
        Official,
        Custom,
        Unclassified
    }

    /// <summary>
    /// Category chooses the ZIP folder; Reason is the machine-readable explanation written to the
    /// manifest.
    /// </summary>
    private sealed record AddonClassification(
        AddonArchiveCategory Category,
        string Reason);

    /// <summary>
    /// Root object of addons_manifest.json; snake_case names are fixed by the attributes, and
    /// schema_version defaults to 1.
    /// </summary>
    private sealed class AddonsArchiveManifest
    {
        [JsonPropertyName("schema_version")]
        public int SchemaVersion { get; init; } = 1;

        [JsonPropertyName("generated_at_utc")]
        public DateTimeOffset GeneratedAtUtc { get; init; }

        [JsonPropertyName("source_directory")]
        public string SourceDirectory { get; init; } = string.Empty;

        [JsonPropertyName("addon_folder_count")]
        public int AddonFolderCount { get; init; }

        [JsonPropertyName("official_addon_count")]
        public int OfficialAddonCount { get; init; }

        [JsonPropertyName("custom_addon_count")]
        public int CustomAddonCount { get; init; }

        [JsonPropertyName("unclassified_addon_count")]
        public int UnclassifiedAddonCount { get; init; }

        /// <summary>
        /// Plain-language description of the ClassifyAsync order for readers of the manifest.
        /// </summary>
        [JsonPropertyName("classification_rule")]
        public string ClassificationRule { get; init; } =
            "Official and Custom first use the launcher's current exact folder snapshot. Official can also use a launcher version marker or an exact CurseForge module-cache match. Folders without conclusive metadata are Unclassified.";

        [JsonPropertyName("addons")]
        public IReadOnlyList<AddonArchiveManifestEntry> Addons { get; init; }
            = Array.Empty<AddonArchiveManifestEntry>();
    }

    /// <summary>
    /// One per top-level addon folder, in the same ordinal order as the archive.
    /// </summary>
    private sealed class AddonArchiveManifestEntry
    {
        [JsonPropertyName("folder")]
        public string Folder { get; init; } = string.Empty;

        [JsonPropertyName("category")]
        public string Category { get; init; } = string.Empty;

        [JsonPropertyName("classification")]
        public string Classification { get; init; } = string.Empty;
    }
}
