/*
 * Classifies an install directory by what it contains: whether the client and game data are
 * present, whether anything install-related exists, and whether a folder meant for a fresh install
 * holds anything beyond known bootstrap, log, cache and launcher files. It also writes and checks
 * a JSON install-state marker inside a hidden installer cache folder; that marker later counts as
 * proof the folder belongs to this installer. Most checks swallow file system errors and return
 * false, so an unreadable item reads as absent. HasInstallerWorkingData does the opposite and
 * treats errors as data present.
 */
using System.Security.Cryptography;

namespace SoltaLor.Services;

public static class GameInstallArtifacts {
    public const string ClientExeName = "client.exe";
    public const string FdbFolderName = "fdb";
    public const string PackedDataFileName = "data.fdb";
    public const string InstallStateFileName = "install-state.json";
    public const string ProductName = "Chronicles of Arcadia";
    private const string InstallerCacheFolderName = ".installer-cache";
    private const string RuntimeLauncherFileName = "Launcher.exe";
    /// <summary>
    /// A non-empty folder of either name counts as a game payload even when no packed data exists.
    /// </summary>
    private static readonly string[] LooseDataFolderNames = ["data", "interface"];
    /// <summary>
    /// File names allowed inside the installer cache folder; each may also carry a ".tmp" suffix,
    /// which IsInstallerCacheMetadataFileName strips before matching.
    /// </summary>
    private static readonly string[] InstallerCacheMetadataFileNames =
    [
        InstallStateFileName,
        "launcher-handoff.json",
        "launcher-handoff.processing.json",
        "launcher-handoff.ready",
        "install-canceled.marker",
        "install-in-progress.marker",
        "install-recovery.json",
        "download-state.json",
    ];

    /// <summary>
    /// A complete install needs client.exe at the top level and a game payload, either packed .fdb
    /// data or a non-empty loose data folder.
    /// </summary>
    public static bool IsCompleteInstall(string directory) {
        if (!HasClientExecutable(directory)) {
            return false;
        }

        return HasGameDataPayload(directory);
    }

    public static bool HasClientExecutable(string directory) {
        if (string.IsNullOrWhiteSpace(directory)) {
            return false;
        }

        return File.Exists(Path.Combine(directory, ClientExeName));
    }

    /// <summary>
    /// Packed data is fdb/data.fdb, or failing that any *.fdb directly in the fdb folder;
    /// subfolders are not searched and enumeration errors give false.
    /// </summary>
    public static bool HasPackedGameData(string directory) {
        if (string.IsNullOrWhiteSpace(directory)) {
            return false;
        }

        try {
            string fdbDirectory = Path.Combine(directory, FdbFolderName);
            if (File.Exists(Path.Combine(fdbDirectory, PackedDataFileName))) {
                return true;
            }

            return Directory.Exists(fdbDirectory) && Directory.EnumerateFiles(
                fdbDirectory,
                "*.fdb",
                SearchOption.TopDirectoryOnly
            ).Any();
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Packed data is checked first; otherwise a non-empty "data" or "interface" folder is enough.
    /// </summary>
    public static bool HasGameDataPayload(string directory) {
        if (string.IsNullOrWhiteSpace(directory)) {
            return false;
        }

        if (HasPackedGameData(directory)) {
            return true;
        }

        try {
            foreach (string folderName in LooseDataFolderNames) {
                if (IsNonEmptyDirectory(Path.Combine(directory, folderName))) {
                    return true;
                }
            }
        } catch {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Broader than IsCompleteInstall: an update.inf file, an fdb folder even when empty, or
    /// leftover installer cache data also count, so a partial or interrupted install is still
    /// detected.
    /// </summary>
    public static bool HasAnyInstallArtifact(string directory) {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) {
            return false;
        }

        if (HasClientExecutable(directory) || HasGameDataPayload(directory)) {
            return true;
        }

        return File.Exists(Path.Combine(directory, "update.inf"))
               || Directory.Exists(Path.Combine(directory, FdbFolderName))
               || HasInstallerWorkingData(directory);
    }

    /// <summary>
    /// Returns the first entry that should stop a fresh install into this directory, or an empty
    /// string when there is none. It also returns an empty string when the directory is missing or
    /// already belongs to this installer.
    /// </summary>
    internal static string FindUnexpectedFreshInstallContent(
        string directory,
        string trustedLauncherPath,
        Func<string, bool>? trustedLauncherValidator = null,
        params string[] allowedEntries
    ) {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) {
            return string.Empty;
        }

        // The folder counts as installer-owned when it is a complete install. It also counts when
        // it has install artifacts or installer temp files together with verified installer state.
        // Either way no entry is reported.
        if (IsCompleteInstall(directory)
            || ((HasAnyInstallArtifact(directory) || HasInstallerOwnedTemporaryFile(directory))
                && HasVerifiedInstallerOwnedState(directory))) {
            return string.Empty;
        }

        // Checked once before the loop, so LauncherUpdater.exe and Launcher.exe.old are accepted
        // only beside a trusted Launcher.exe.
        string launcherPath = Path.Combine(directory, "Launcher.exe");
        bool hasTrustedRuntimeLauncher = File.Exists(launcherPath)
                                         && IsTrustedLauncherFile(
                                             launcherPath,
                                             trustedLauncherPath,
                                             trustedLauncherValidator
                                         );
        foreach (string entry in Directory.EnumerateFileSystemEntries(directory)) {
            // Allowed entries are matched by full path with trailing separators trimmed, so
            // "C:\Games\x\" and "C:\Games\x" match; case is ignored only on Windows.
            if (allowedEntries != null
                && allowedEntries.Any(allowed => PathsEqual(entry, allowed))) {
                continue;
            }

            string name = Path.GetFileName(entry);
            if (!IsExpectedFreshInstallBootstrapEntry(
                    entry,
                    name,
                    trustedLauncherPath,
                    trustedLauncherValidator,
                    hasTrustedRuntimeLauncher
                )) {
                // With several unexpected entries, enumeration order decides which one is
                // reported.
                return entry;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Installer ownership is shown by any one of the following: an installer temp file, a valid
    /// install-state marker, or a readable install recovery record. An in-progress or canceled
    /// marker that is a regular file also counts.
    /// </summary>
    private static bool HasVerifiedInstallerOwnedState(string directory) {
        if (HasInstallerOwnedTemporaryFile(directory)) {
            return true;
        }

        if (HasValidInstallStateMarker(directory)
            || InstallRuntimeGuard.TryReadInstallRecovery(directory, out _)) {
            return true;
        }

        return IsSafeRegularFile(
                   InstallRuntimeGuard.GetInstallInProgressMarkerPath(directory)
               )
               || IsSafeRegularFile(
                   InstallRuntimeGuard.GetInstallCanceledMarkerPath(directory)
               );
    }

    /// <summary>
    /// Only top-level *.tmp files are examined, and GameInstallService.IsInstallerTemporaryFile
    /// decides which of them belong to the installer.
    /// </summary>
    private static bool HasInstallerOwnedTemporaryFile(string directory) {
        try {
            return Directory.EnumerateFiles(directory, "*.tmp", SearchOption.TopDirectoryOnly)
                .Any(GameInstallService.IsInstallerTemporaryFile);
        } catch {
            return false;
        }
    }

    /// <summary>
    /// A missing path makes GetAttributes throw, giving false; a directory or reparse point (such
    /// as a symlink or junction) also gives false.
    /// </summary>
    private static bool IsSafeRegularFile(string path) {
        try {
            FileAttributes attributes = File.GetAttributes(path);
            return (attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint))
                   == 0;
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Reparse points are rejected outright. A directory must be a known cache or log folder with
    /// only expected contents. A file must match a fixed name list or a name test owned by another
    /// service. An entry whose attributes cannot be read is rejected.
    /// </summary>
    private static bool IsExpectedFreshInstallBootstrapEntry(
        string entryPath,
        string name,
        string trustedLauncherPath,
        Func<string, bool>? trustedLauncherValidator,
        bool hasTrustedRuntimeLauncher
    ) {
        FileAttributes attributes;
        try {
            attributes = File.GetAttributes(entryPath);
        } catch {
            return false;
        }

        // Rejected before any name check, so a link named like an expected folder or file is still
        // reported.
        if ((attributes & FileAttributes.ReparsePoint) != 0) {
            return false;
        }

        if ((attributes & FileAttributes.Directory) != 0) {
            if (string.Equals(name, InstallerCacheFolderName, StringComparison.OrdinalIgnoreCase)) {
                return IsExpectedInstallerCacheMetadata(entryPath);
            }

            if (string.Equals(
                    name,
                    "LauncherLogs",
                    StringComparison.OrdinalIgnoreCase
                )) {
                return IsExpectedLogDirectory(entryPath, allowLauncherSubfolders: false);
            }

            if (string.Equals(
                    name,
                    "Log",
                    StringComparison.OrdinalIgnoreCase
                )) {
                return IsExpectedLogDirectory(entryPath, allowLauncherSubfolders: true);
            }

            // Any other directory passes only if it is a "cache" folder holding nothing but
            // snapshot cache files.
            return IsDungeonStatisticsCache(entryPath);
        }

        // Launcher executables are accepted only when they match the trusted launcher by
        // validator, path or content hash.
        if (string.Equals(name, RuntimeLauncherFileName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "DraviLix.exe", StringComparison.OrdinalIgnoreCase)) {
            return IsTrustedLauncherFile(entryPath, trustedLauncherPath, trustedLauncherValidator);
        }

        // Remaining files pass by exact name, ignoring case, or by the name tests of
        // MelroTraIniService, RuntimeLauncherSynchronizer and LauncherLogStorage.
        return string.Equals(
                name,
                "MelroTra.ini",
                StringComparison.OrdinalIgnoreCase
            )
               || MelroTraIniService.IsTemporaryFileName(name)
               || string.Equals(name, GameIconFile.FileName, StringComparison.OrdinalIgnoreCase)
               || (hasTrustedRuntimeLauncher
                   && (string.Equals(
                           name,
                           "LauncherUpdater.exe",
                           StringComparison.OrdinalIgnoreCase
                       )
                       || string.Equals(
                           name,
                           "Launcher.exe.old",
                           StringComparison.OrdinalIgnoreCase
                       )))
               || RuntimeLauncherSynchronizer.IsHandoffLeftoverName(name)
               || string.Equals(
                   name,
                   "Launcher.exe.tmp",
                   StringComparison.OrdinalIgnoreCase
               )
               || string.Equals(
                   name,
                   "Launcher.exe.backup",
                   StringComparison.OrdinalIgnoreCase
               )
               || string.Equals(name, "desktop.ini", StringComparison.OrdinalIgnoreCase)
               || string.Equals(name, ".DS_Store", StringComparison.OrdinalIgnoreCase)
               || LauncherLogStorage.IsLegacyLauncherArtifact(name);
    }

    /// <summary>
    /// The cache folder may hold only a "download-cache" subfolder and metadata files. Any other
    /// folder, any reparse point or an enumeration error rejects it. The contents of download-cache
    /// are not inspected.
    /// </summary>
    private static bool IsExpectedInstallerCacheMetadata(string cacheDirectory) {
        try {
            foreach (string entry in Directory.EnumerateFileSystemEntries(cacheDirectory)) {
                FileAttributes attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0) {
                    return false;
                }

                string name = Path.GetFileName(entry);
                if ((attributes & FileAttributes.Directory) != 0) {
                    if (string.Equals(
                            name,
                            "download-cache",
                            StringComparison.OrdinalIgnoreCase
                        )) {
                        continue;
                    }

                    return false;
                }

                if (!IsInstallerCacheMetadataFileName(name)) {
                    return false;
                }
            }

            return true;
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Example: "download-state.json.tmp" is trimmed to "download-state.json" and matches;
    /// "notes.tmp" becomes "notes" and does not.
    /// </summary>
    private static bool IsInstallerCacheMetadataFileName(string name) {
        string baseName = name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
            ? name[..^".tmp".Length]
            : name;
        return InstallerCacheMetadataFileNames.Any(
            fileName => string.Equals(baseName, fileName, StringComparison.OrdinalIgnoreCase)
        );
    }

    /// <summary>
    /// The folder must be named "cache" and be a real directory, and it may contain only regular
    /// files that the snapshot service recognises by name. An empty "cache" folder passes.
    /// </summary>
    internal static bool IsDungeonStatisticsCache(string cacheDirectory) {
        try {
            // Masking both flags and comparing with Directory alone rejects a plain file and a
            // linked directory in one test.
            if (!string.Equals(
                    Path.GetFileName(cacheDirectory),
                    "cache",
                    StringComparison.OrdinalIgnoreCase
                )
                || (File.GetAttributes(cacheDirectory) & (FileAttributes.Directory
                   | FileAttributes.ReparsePoint)) != FileAttributes.Directory) {
                return false;
            }

            foreach (string entry in Directory.EnumerateFileSystemEntries(cacheDirectory)) {
                if ((File.GetAttributes(entry) & (FileAttributes.Directory
                   | FileAttributes.ReparsePoint)) != 0
                    || !DungeonStatisticsSnapshotService.IsSnapshotCacheFileName(
                        Path.GetFileName(entry)
                    )) {
                    return false;
                }
            }

            return true;
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Only .log, .txt, .zip and .dmp files are allowed. When allowLauncherSubfolders is true,
    /// folders named after the last segment of the launcher or updater log path are also allowed.
    /// Those folders are checked recursively without that allowance, so nesting stops after one
    /// level.
    /// </summary>
    private static bool IsExpectedLogDirectory(string logDirectory, bool allowLauncherSubfolders) {
        try {
            foreach (string entry in Directory.EnumerateFileSystemEntries(logDirectory)) {
                FileAttributes attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0) {
                    return false;
                }

                if ((attributes & FileAttributes.Directory) != 0) {
                    string name = Path.GetFileName(entry);
                    if (allowLauncherSubfolders
                        && (string.Equals(
                                name,
                                Path.GetFileName(LauncherLogStorage.DirectoryRelativePath),
                                StringComparison.OrdinalIgnoreCase
                            )
                            || string.Equals(
                                name,
                                Path.GetFileName(LauncherLogStorage.UpdaterDirectoryRelativePath),
                                StringComparison.OrdinalIgnoreCase
                            ))
                        && IsExpectedLogDirectory(entry, allowLauncherSubfolders: false)) {
                        continue;
                    }

                    return false;
                }

                string extension = Path.GetExtension(entry);
                if (!string.Equals(extension, ".log", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(extension, ".dmp", StringComparison.OrdinalIgnoreCase)) {
                    return false;
                }
            }

            return true;
        } catch {
            return false;
        }
    }

    /// <summary>
    /// A validator that returns true trusts the file at once and one that throws rejects it, while
    /// false falls through to the path and hash comparison against trustedLauncherPath.
    /// </summary>
    private static bool IsTrustedLauncherFile(
        string launcherPath,
        string trustedLauncherPath,
        Func<string, bool>? trustedLauncherValidator
    ) {
        if (trustedLauncherValidator != null) {
            try {
                if (trustedLauncherValidator(launcherPath)) {
                    return true;
                }
            } catch {
                return false;
            }
        }

        if (string.IsNullOrWhiteSpace(trustedLauncherPath)
            || !File.Exists(trustedLauncherPath)) {
            return false;
        }

        try {
            // The trusted file itself is accepted without reading it.
            if (PathsEqual(launcherPath, trustedLauncherPath)) {
                return true;
            }

            FileInfo launcherInfo = new(launcherPath);
            FileInfo trustedInfo = new(trustedLauncherPath);
            // Different lengths rule out a match without hashing either file.
            if (launcherInfo.Length != trustedInfo.Length) {
                return false;
            }

            using FileStream launcherStream = File.OpenRead(launcherPath);
            using FileStream trustedStream = File.OpenRead(trustedLauncherPath);
            byte[] launcherHash = SHA256.HashData(launcherStream);
            byte[] trustedHash = SHA256.HashData(trustedStream);
            // Compares the two 32-byte SHA-256 digests in constant time.
            return CryptographicOperations.FixedTimeEquals(launcherHash, trustedHash);
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Example: "C:\Game\" and "c:\game" are equal on Windows after full-path resolution, trimming
    /// and case-insensitive comparison, but not elsewhere where case matters; a path that cannot be
    /// resolved gives false.
    /// </summary>
    private static bool PathsEqual(string firstPath, string secondPath) {
        try {
            string first = Path.TrimEndingDirectorySeparator(Path.GetFullPath(firstPath));
            string second = Path.TrimEndingDirectorySeparator(Path.GetFullPath(secondPath));
            return string.Equals(
                first,
                second,
                OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal
            );
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Any cache entry other than the install-state and three launcher-handoff files counts as
    /// leftover installer data.
    /// </summary>
    private static bool HasInstallerWorkingData(string directory) {
        string cacheDirectory = Path.Combine(directory, InstallerCacheFolderName);
        if (!Directory.Exists(cacheDirectory)) {
            return false;
        }

        try {
            InstallPathSafety.EnsureSafePathForMutation(directory, cacheDirectory);
            foreach (string entry in Directory.EnumerateFileSystemEntries(cacheDirectory)) {
                // Subdirectories such as download-cache fail File.Exists, so they always count as
                // working data.
                if (File.Exists(entry)) {
                    string entryName = Path.GetFileName(entry);
                    if (string.Equals(entryName, InstallStateFileName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(
                            entryName,
                            "launcher-handoff.json",
                            StringComparison.OrdinalIgnoreCase
                        )
                        || string.Equals(
                            entryName,
                            "launcher-handoff.processing.json",
                            StringComparison.OrdinalIgnoreCase
                        )
                        || string.Equals(
                            entryName,
                            "launcher-handoff.ready",
                            StringComparison.OrdinalIgnoreCase
                        )) {
                        continue;
                    }
                }

                return true;
            }

            return false;
        } catch {
            // Errors, including a failed safety check, count as working data present, so an
            // unreadable cache is not taken for an empty one.
            return true;
        }
    }

    public static string GetInstallStateMarkerPath(string directory) {
        if (string.IsNullOrWhiteSpace(directory)) {
            return string.Empty;
        }

        return Path.Combine(directory, InstallerCacheFolderName, InstallStateFileName);
    }

    /// <summary>
    /// Does nothing for a missing directory. Otherwise it writes the marker as indented JSON
    /// through DurableFile, defaulting the launcher path to Launcher.exe in the install directory,
    /// then tries to hide the cache folder.
    /// </summary>
    public static void WriteInstallStateMarker(string directory, string runtimeLauncherPath) {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) {
            return;
        }

        string markerPath = GetInstallStateMarkerPath(directory);
        InstallPathSafety.EnsureSafePathForMutation(directory, markerPath);
        Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
        // The path is checked before and after the cache folder is created and again before
        // writing. DurableFile also gets a callback that runs the same check on the path it is
        // given.
        InstallPathSafety.EnsureSafePathForMutation(directory, markerPath);
        GameInstallStateMarker marker = new() {
            Product = ProductName,
            InstalledAtUtc = DateTime.UtcNow,
            RuntimeLauncherPath = string.IsNullOrWhiteSpace(runtimeLauncherPath)
                ? Path.Combine(directory, RuntimeLauncherFileName)
                : runtimeLauncherPath,
            InstalledByLauncher = true,
        };
        InstallPathSafety.EnsureSafePathForMutation(directory, markerPath);
        DurableFile.WriteAllText(
            markerPath,
            Newtonsoft.Json.JsonConvert.SerializeObject(
                marker,
                Newtonsoft.Json.Formatting.Indented
            ),
            path => InstallPathSafety.EnsureSafePathForMutation(directory, path)
        );
        TryHideInstallerCacheFolder(directory);
    }

    /// <summary>
    /// Acts only on Windows, and only on an existing folder that is neither a link nor already
    /// hidden; a failure is logged and the folder stays visible.
    /// </summary>
    internal static void TryHideInstallerCacheFolder(string directory) {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(directory)) {
            return;
        }

        try {
            DirectoryInfo cacheDirectory = new(Path.Combine(
                directory,
                InstallerCacheFolderName
            ));
            if (cacheDirectory.Exists
                && (cacheDirectory.Attributes & FileAttributes.ReparsePoint) == 0
                && (cacheDirectory.Attributes & FileAttributes.Hidden) == 0) {
                cacheDirectory.Attributes |= FileAttributes.Hidden;
            }
        } catch (Exception e) {
            Console.WriteLine(
                $"[GameInstallArtifacts] Installer cache folder stays visible: {e.Message}"
            );
        }
    }

    /// <summary>
    /// A marker is valid only when it deserialises, has InstalledByLauncher set, names this product
    /// and records a non-blank launcher path.
    /// </summary>
    public static bool HasValidInstallStateMarker(string directory) {
        if (string.IsNullOrWhiteSpace(directory)) {
            return false;
        }

        string markerPath = GetInstallStateMarkerPath(directory);
        try {
            InstallPathSafety.EnsureSafePathForMutation(directory, markerPath);
            if (!File.Exists(markerPath)) {
                return false;
            }

            GameInstallStateMarker? marker = Newtonsoft.Json.JsonConvert
                .DeserializeObject<GameInstallStateMarker>(File.ReadAllText(markerPath));
            if (marker == null
                || !marker.InstalledByLauncher
                || !string.Equals(marker.Product, ProductName, StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(marker.RuntimeLauncherPath)) {
                return false;
            }

            // Example: directory "D:\CoA\" trims to "D:\CoA", and a launcher at
            // "D:\CoA\Launcher.exe" has parent "D:\CoA", so they match. A launcher in "D:\Other"
            // does not. The comparison ignores case on every platform.
            string expectedRoot = Path.GetFullPath(directory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string runtimeRoot = Path.GetDirectoryName(Path
                    .GetFullPath(marker.RuntimeLauncherPath)) ?? string.Empty;
            runtimeRoot = runtimeRoot.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar
            );
            return string.Equals(expectedRoot, runtimeRoot, StringComparison.OrdinalIgnoreCase);
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Any entry, file or folder, makes the directory non-empty; a missing or unreadable one gives
    /// false.
    /// </summary>
    private static bool IsNonEmptyDirectory(string directory) {
        try {
            return Directory.Exists(directory)
                   && Directory.EnumerateFileSystemEntries(directory).Any();
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Shape of the JSON marker; under Newtonsoft's default settings the property names are the
    /// JSON keys.
    /// </summary>
    private sealed class GameInstallStateMarker {
        public string? Product { get; set; }
        public DateTime InstalledAtUtc { get; set; }
        public string? RuntimeLauncherPath { get; set; }
        public bool InstalledByLauncher { get; set; }
    }
}
