/*
 * Creates, checks, rotates and restores zip backups of the game's settings folder, and builds a
 * settings zip for error reports. The source comes from an ini file beside the executable or a
 * Documents default, with a OneDrive-to-local rewrite when missing; archives go to the first
 * destination folder that passes a write probe. Each backup is written to a unique .tmp file, read
 * back in full, then moved into place, and one static gate serializes backups and settings-folder
 * locks. Daily archives with newly unsound SaveVariables files get a damaged name and their own
 * retention; versioned backups before updates or first starts are capped per kind.
 */
using System.Globalization;
using Polly;
using Polly.Retry;
using ICSharpCode.SharpZipLib.Zip;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.SharpZipLib.Checksum;

namespace SoltaLor.Services
{
    /// <summary>
    /// Instance state (LastCreatedBackupPath, LastBackupDamage and the unwritable-folder map) is
    /// written by backup runs while they hold the static gate. The public constructor uses the real
    /// folders, clock and error reporter.
    /// </summary>
    public class BackupService
    {
        /// <summary>
        /// Static and sized one, so backup creation in every BackupService instance, and any holder
        /// of LockSettingsFolderAsync or TryLockSettingsFolderAsync, runs one at a time.
        /// SemaphoreSlim is not reentrant: code that holds the lock and then awaits a method
        /// waiting on this gate never proceeds.
        /// </summary>
        private static readonly SemaphoreSlim _backupGate = new SemaphoreSlim(1, 1);
        // Toggle this to true to enable detailed backup debugging
        private static readonly bool ENABLE_BACKUP_DEBUG = false;
        /// <summary>
        /// Matched case-insensitively as file-name prefixes, not full names, by
        /// IsPrivateSettingsReportEntry. A file starting with one of these, in any subfolder, is
        /// left out of the report archive. Normal backups still contain it, because
        /// CompressFolderWithBuffering does not consult this list.
        /// </summary>
        private static readonly string[] PrivateSettingsReportFilePrefixes =
        {
            // Account authentication material: credentials are not build
            // diagnostics, so they stay in the local private backup only.
            "authdata",
            // Chat/whisper bodies and raw chat-log exports.
            "Channel",
            // User-authored whisper threads.
            "SaveVariables-WhisperManager",
            // Contacts, notes and other local collaboration/social history.
            "SaveVariables-ArcadiaMessenger",
            // Shared launcher/addon bug log; the launcher bundles its redacted
            // launcher.log separately.
            "BBS_LOG"
        };
        /// <summary>
        /// Matches the names WriteSettingsArchive gives its temporaries: the final .zip name, a
        /// dot, a Guid in "N" format (32 hex digits) and .tmp. Because it is anchored at the end
        /// and needs ".zip.", other .tmp files such as the write probes never match.
        /// </summary>
        private static readonly Regex TemporaryArchiveName = new Regex(
            "\\.zip\\.[0-9a-f]{32}\\.tmp$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// A temporary younger than this may belong to a backup another process is still writing,
        /// so DeleteStaleTemporaryArchives leaves it alone. Age is the injected clock minus the
        /// file's last write time.
        /// </summary>
        private static readonly TimeSpan StaleTemporaryArchiveAge = TimeSpan.FromMinutes(15);

        // Searches for write-probe identities without also matching unrelated hexadecimal fragments.
        private static readonly Regex WriteProbeId = new(@"(?<=launcher-backup-write-test-)[0-9a-f]{32}", RegexOptions.CultureInvariant);

        /// <summary>
        /// Ordinal, case-sensitive suffix placed after the 18-digit timestamp of current daily
        /// archives; it is also the default suffix of CreateBackupAsync, MaintainBackupLimit and
        /// GetLatestBackup.
        /// </summary>
        internal const string DailyBackupSuffix = "_CoABackup";

        /// <summary>
        /// Given to a daily archive whose settings files were judged damaged. It does not end with
        /// DailyBackupSuffix, so the "*_CoABackup.zip" search in EnumerateBackupsBySuffix skips it,
        /// while TryParseDailyBackupName accepts it with damaged set.
        /// </summary>
        internal const string DamagedDailyBackupSuffix = "_CoABackup_damaged";

        // Older launcher builds wrote prefixed names without a suffix; they
        // still count as daily backups.
        private const string LegacyDailyBackupPrefix = "ChroniclesOfArcadiaBackup_";

        // Damaged archives are an exception to normal rotation: keep the three
        // newest so every problem day can be inspected regardless of how often
        // the launcher ran afterwards, without accumulating them indefinitely.
        internal const int DamagedBackupsKept = 3;

        // A file already damaged in this many backups after the last good one
        // is no longer reported as newly damaged.
        private const int DamageStrikeLimit = 2;

        // Refusing to archive files the game writes into a settings folder
        // bounds backup time and size no matter what an addon stores there.
        private const long MaxBackedUpFileBytes = 100L * 1024 * 1024;

        // Update and first-start backups are single operations, not a
        // rotating stream: keep the two newest of each kind.
        internal const int VersionedBackupsKeptPerKind = 2;

        /// <summary>
        /// Final path of the archive written by the latest CreateBackupCore or
        /// EnsureVersionedBackupCore run. Both reset it to null first, so it stays null after a
        /// failure, a missing, empty or oversized source, or a covered or reused versioned backup.
        /// ReportBackupRotationProblems reads it to name the folder new backups go to.
        /// </summary>
        public string LastCreatedBackupPath { get; private set; }

        /// <summary>
        /// Damage found in the latest daily archive, or null when none was found or the check
        /// failed. CreateBackupIfSettingsDamagedAsync also clears it before its live-folder check,
        /// so a run that finds nothing to back up leaves it null.
        /// </summary>
        internal SettingsBackupDamage LastBackupDamage { get; private set; }

        /// <summary>
        /// One parsed daily archive. Time is decoded from the name, or DateTime.MinValue when the
        /// stamp does not parse, which sorts the file as oldest; Damaged comes from the damaged
        /// suffix.
        /// </summary>
        internal readonly record struct DailyBackupFile(string Path, DateTime Time, bool Damaged);

        // Files reduced to unusable saved variables while current SaveVariables exist.
        internal sealed record SettingsBackupDamage(
            int Empty,
            int NulBytes,
            int Truncated,
            int Unreadable,
            int CorruptMarkers,
            bool FirstStrike,
            string KeptBackupPath,
            DateTime KeptBackupTime);

        /// <summary>
        /// Settings state of one archive or of the live folder. Keys are cleaned relative entry
        /// names with forward slashes, so live files and archive entries compare directly, and they
        /// ignore case.
        /// </summary>
        private sealed class SettingsSnapshot
        {
            /// <summary>
            /// Classification of each settings file that was read; a name missing here means the
            /// file was absent or was not asked for.
            /// </summary>
            internal Dictionary<string, SaveVariablesState> Files { get; } =
                new(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Corrupt markers by entry name with byte length and CRC-32, the same pair a zip entry
            /// header stores, so a live marker can be matched to an archived one without extracting
            /// it.
            /// </summary>
            internal Dictionary<string, (long Size, long Crc)> CorruptMarkers { get; } =
                new(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Passes null for every dependency, so the service reads the real settings folder, uses
        /// the default destination list, writes zips itself, uses local time, probes folders with
        /// EnsureDirectoryWritable and reports through App.LogErrorAndUpload.
        /// </summary>
        public BackupService() : this(null, null, null, null, null, null)
        {
        }
        /// <summary>
        /// Trimmed paths of destinations that failed the write probe during the latest
        /// ResolveWritableBackupFolderPath call, with the exception. The rotation methods keep old
        /// backups in these folders instead of deleting them and include the exception in the
        /// report. The map is cleared at the start of each resolve, so it only reflects the most
        /// recent archive write on this instance.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, System.Exception> _unwritableBackupFolders = new(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each argument replaces one dependency: the source folder, the destination list, the
        /// archive writer (given source path, temporary path and token), the clock, the write probe
        /// and the error reporter. A null clock, probe or reporter falls back to the defaults
        /// below; a null folder, list or writer makes the methods compute or write them themselves.
        /// </summary>
        internal BackupService(
            Func<string> interfaceSavePathOverride,
            Func<IReadOnlyList<string>> backupFolderPathsOverride,
            Action<string, string, CancellationToken> backupWriterOverride,
            Func<DateTime> now,
            Action<string> ensureDirectoryWritable = null,
            Func<Exception, string, Task> reportError = null)
        {
            _interfaceSavePathOverride = interfaceSavePathOverride;
            _backupFolderPathsOverride = backupFolderPathsOverride;
            _backupWriterOverride = backupWriterOverride;
            // Local time, matching the local timestamps written into backup names and parsed back
            // from them.
            _now = now ?? (() => DateTime.Now);
            _ensureDirectoryWritable = ensureDirectoryWritable ?? EnsureDirectoryWritable;
            // Reports are started with Task.Run and not awaited, so the reporter runs on the
            // thread pool after the calling method has moved on.
            _reportError = reportError ?? App.LogErrorAndUpload;
        }
        private readonly Func<string> _interfaceSavePathOverride;
        private readonly Func<IReadOnlyList<string>> _backupFolderPathsOverride;
        private readonly Action<string, string, CancellationToken> _backupWriterOverride;
        private readonly Func<DateTime> _now;
        private readonly Action<string> _ensureDirectoryWritable;
        private readonly Func<Exception, string, Task> _reportError;
        /// <summary>
        /// Does nothing while the debug flag is off. Otherwise appends a timestamped entry, with
        /// exception type, message, stack trace and the first inner exception, to a per-day log and
        /// echoes the message to the console; a failure while logging is only written to the
        /// console, so logging never breaks a backup.
        /// </summary>
        private void WriteDebugLog(string message, Exception ex = null)
        {
            if (!ENABLE_BACKUP_DEBUG)
                return;

            try
            {
                // 带时间戳的日志
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                // The file name carries the day, so each day's debug output goes to its own log.
                string logPath = LauncherLogStorage.ResolveLogPath($"BackupDebug_{DateTime.Now:yyyyMMdd}.log");

                string logMessage = $"[{timestamp}] {message}";

                if (ex != null)
                {
                    logMessage += $"\nException: {ex.GetType().Name}: {ex.Message}\nStackTrace: {ex.StackTrace}";

                    if (ex.InnerException != null)
                    {
                        logMessage += $"\nInner Exception: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}";
                    }
                }

                logMessage += "\n";

                File.AppendAllText(logPath, logMessage);

                // 同时也输出到控制台
                Console.WriteLine($"[BACKUP DEBUG] {message}");
            }
            catch (Exception logEx)
            {
                Console.WriteLine($"Failed to write debug log: {logEx.Message}");
            }
        }
        /// <summary>
        /// Gets the interface save path from the MelroTra.ini config file or uses
        /// the default path if not set.
        /// </summary>
        public string GetInterfaceSavePath()
        {
            // An override skips the ini file, the " Backup" trimming and the OneDrive fallback;
            // only full-path normalization is applied.
            if (_interfaceSavePathOverride != null)
            {
                return Path.GetFullPath(_interfaceSavePathOverride());
            }

            WriteDebugLog("Getting interface save path");

            // Get config file path, which should be in the same directory as the executable
            // rather than in the script directory
            string iniFilePath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory, "MelroTra.ini");

            // Get default game save path
            string documentsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Chronicles of Arcadia");

            WriteDebugLog($"Config file path: {iniFilePath}");
            WriteDebugLog($"Default path: {documentsPath}");

            // Try to read from config file
            string interfacePath = documentsPath; // Default to this if we can't read from config

            try
            {
                WriteDebugLog("Reading config file");
                // Any failure from here on, a missing ini file included, lands in the catch below
                // and leaves the Documents default in place.
                string[] lines = File.ReadAllLines(iniFilePath);
                WriteDebugLog($"Config file has {lines.Length} lines");

                // Only the first matching line is used, and the key must begin the line exactly,
                // with no leading spaces.
                var interfaceSaveLine = lines.FirstOrDefault(line => line.StartsWith("InterfaceSavePath"));

                if (interfaceSaveLine != null)
                {
                    WriteDebugLog($"Found InterfaceSavePath line: {interfaceSaveLine}");
                    // Takes the text between the first '=' and any second one and trims it. A line
                    // with no '=' makes the index throw, which the catch turns into the Documents
                    // default.
                    string extractedPath = interfaceSaveLine.Split('=')[1].Trim();
                    WriteDebugLog($"Extracted path from config: '{extractedPath}'");

                    if (string.IsNullOrEmpty(extractedPath))
                    {
                        // If no path specified in config, use default game save path
                        WriteDebugLog("Config path is empty, using default");
                        interfacePath = documentsPath;
                    }
                    else if (!Path.IsPathRooted(extractedPath))
                    {
                        // If path is relative, prepend Documents path
                        string fullPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), extractedPath);
                        WriteDebugLog($"Config path is relative, converted to: {fullPath}");
                        // Example: a relative value "Game\Settings" becomes
                        // "<Documents>\Game\Settings".
                        interfacePath = fullPath;
                    }
                    else
                    {
                        // Path is absolute, use as is
                        WriteDebugLog($"Using absolute path from config: {extractedPath}");
                        interfacePath = extractedPath;
                    }
                }
                else
                {
                    // No InterfaceSavePath line found in config, use default
                    WriteDebugLog("No InterfaceSavePath line found in config, using default");
                    interfacePath = documentsPath;
                }
            }
            catch (Exception ex)
            {
                WriteDebugLog("Error reading config file", ex);
                Console.WriteLine($"Error reading config: {ex.Message}");
                // If any error occurs reading the config, use default documents path
                interfacePath = documentsPath;
            }

            // CRITICAL: Always use base interface path - do NOT append " Backup"
            // This is the source folder for backup, not the destination
            // Some configs may accidentally point to a "Chronicles of Arcadia Backup" folder which would
            // result in creating "Chronicles of Arcadia Backup Backup". Normalize that.
            if (interfacePath.EndsWith(" Backup", StringComparison.OrdinalIgnoreCase))
            {
                WriteDebugLog($"Interface path ends with 'Backup'. Normalizing to base folder: {interfacePath}");
                // Example: "D:\Games\Saves Backup" becomes "D:\Games\Saves"; only one trailing "
                // Backup" is removed, and the check ignores case.
                interfacePath = interfacePath.Substring(0, interfacePath.Length - " Backup".Length);
            }

            // If the interface path does not exist, try alternative OneDrive documents path
            try
            {
                // The alternative replaces the path only when it differs and exists; otherwise the
                // missing path is returned unchanged and each caller decides what a missing source
                // means.
                if (!Directory.Exists(interfacePath))
                {
                    string altPath = TryAlternativeOneDrivePath(interfacePath);
                    if (altPath != interfacePath && Directory.Exists(altPath))
                    {
                        WriteDebugLog($"Using alternative existing interface path: {altPath}");
                        interfacePath = altPath;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteDebugLog("Error while validating interface save path existence", ex);
            }

            WriteDebugLog($"Final interface save path (source): {interfacePath}");
            return interfacePath; // Return the base interface path for backup source
        }
        
        /// <summary>
        /// Try alternative path for OneDrive Documents folder
        /// </summary>
        private string TryAlternativeOneDrivePath(string originalPath, Exception originalException = null)
        {
            // If the original path points to OneDrive, try the standard Documents folder
            if (originalPath.Contains("OneDrive"))
            {
                // Rewrites a path under a OneDrive folder to the matching path under the user
                // profile's Documents folder, trying three patterns in turn. A path without
                // "OneDrive", or an exception during the rewrite, returns the input unchanged. The
                // result is not checked for existence here; callers compare it with the input and
                // test Directory.Exists themselves.
                try
                {
                    // Get the standard Documents folder path
                    string standardDocsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
                    
                    // Replace the Documents portion of the path with the standard path
                    string newPath = originalPath;
                    
                    // If the path contains OneDrive\Documents pattern
                    if (originalPath.Contains("OneDrive\\Documents") || originalPath.Contains("OneDrive/Documents"))
                    {
                        newPath = originalPath
                            .Replace("OneDrive\\Documents", "Documents")
                            .Replace("OneDrive/Documents", "Documents");
                    }
                    // If it contains OneDrive but not specifically Documents
                    else if (originalPath.Contains("OneDrive - "))
                    {
                        // Find the OneDrive path pattern and replace with standard Documents path
                        int oneDriveIndex = originalPath.IndexOf("OneDrive - ");
                        if (oneDriveIndex >= 0)
                        {
                            // Get the part after OneDrive - XXX
                            int pathAfterOneDrive = originalPath.IndexOfAny(new[] { '\\', '/' }, oneDriveIndex);
                            if (pathAfterOneDrive >= 0)
                            {
                                // Find the next separator after OneDrive - XXX
                                pathAfterOneDrive = originalPath.IndexOfAny(new[] { '\\', '/' }, pathAfterOneDrive + 1);
                                if (pathAfterOneDrive >= 0)
                                {
                                    // The rest is the path we need to preserve
                                    string pathRemainder = originalPath.Substring(pathAfterOneDrive);
                                    newPath = Path.Combine(standardDocsPath, pathRemainder.TrimStart('\\', '/'));
                                }
                            }
                        }
                    }
                    // Simple replacement of OneDrive with Documents if the above methods didn't work
                    else if (originalPath.Contains("OneDrive"))
                    {
                        // This is a simpler approach that might work in most cases
                        // Replace the OneDrive part of the path with the standard Documents path
                        int onedriveIndex = originalPath.IndexOf("OneDrive");
                        if (onedriveIndex >= 0)
                        {
                            // Find the next separator after OneDrive
                            int nextSepIndex = originalPath.IndexOfAny(new[] { '\\', '/' }, onedriveIndex + 8);
                            if (nextSepIndex >= 0)
                            {
                                // The rest is the path we need to preserve
                                string pathRemainder = originalPath.Substring(nextSepIndex);
                                newPath = Path.Combine(standardDocsPath, pathRemainder.TrimStart('\\', '/'));
                            }
                            else
                            {
                                // If no further separator, just replace OneDrive with Documents
                                newPath = originalPath.Replace("OneDrive", "Documents");
                            }
                        }
                    }
                    
                    // The conversion message is printed even when no pattern applied and newPath
                    // equals the input.
                    if (originalException != null)
                    {
                        Console.WriteLine($"Original path error ({originalException.Message}). Converting OneDrive path: {originalPath} to {newPath}");
                    }
                    else
                    {
                        Console.WriteLine($"Converting OneDrive path: {originalPath} to {newPath}");
                    }
                    
                    return newPath;
                }
                catch (Exception convEx)
                {
                    Console.WriteLine($"Error converting OneDrive path: {convEx.Message}");
                }
            }
            
            // If we couldn't convert the path, return the original
            return originalPath;
        }

        /// <summary>
        /// Gets the backup folder path in MyDocuments with proper OneDrive handling.
        /// </summary>
        public string GetBackupFolderPath()
        {
            // Derives the primary destination from the source folder's own name, trimmed of
            // trailing separators so GetFileName does not return an empty string: a source
            // "<any>\Game" gives "<Documents>\Game Backup", so this destination lies in Documents
            // even when the source lives elsewhere. The source is resolved afresh on every call,
            // ini file included.
            WriteDebugLog("Getting backup folder path");

            // Get the source interface path first
            string interfaceSavePath = GetInterfaceSavePath();
            string documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            WriteDebugLog($"Interface save path: {interfaceSavePath}");
            WriteDebugLog($"Documents path: {documentsPath}");

            // Get folder name from interface path, not documents path
            string folderName = Path.GetFileName(interfaceSavePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

            // If the folder name already contains "Backup", remove it to prevent duplication
            if (folderName.EndsWith(" Backup", StringComparison.OrdinalIgnoreCase))
            {
                folderName = folderName.Substring(0, folderName.Length - " Backup".Length);
            }

            // Define primary backup path based on folder name and Documents folder
            string backupPath = Path.Combine(documentsPath, folderName + " Backup");
            WriteDebugLog($"Base backup path candidate: {backupPath}");

            // Handle potential OneDrive path issues
            if (backupPath.Contains("OneDrive"))
            {
                // Unlike the source path, the converted destination is used without checking that
                // it exists; the write probe in ResolveWritableBackupFolderPath creates it when
                // needed.
                WriteDebugLog("Detected OneDrive in backup path, attempting conversion");
                string convertedPath = TryAlternativeOneDrivePath(backupPath);
                WriteDebugLog($"OneDrive conversion result: {convertedPath}");
                
                // Only use converted path if it's different
                if (!string.Equals(convertedPath, backupPath, StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine($"Converting OneDrive backup path: {backupPath} -> {convertedPath}");
                    backupPath = convertedPath;
                }
            }

            WriteDebugLog($"Final backup folder path: {backupPath}");
            return backupPath;
        }

        /// <summary>
        /// Third destination, under LocalApplicationData rather than Documents, in a subfolder
        /// named by LauncherErrorReportPaths.GetInstanceKey for the log storage base directory.
        /// </summary>
        public string GetFallbackBackupFolderPath()
        {
            string instanceKey = LauncherErrorReportPaths.GetInstanceKey(LauncherLogStorage.BaseDirectory);
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LauncherCoA", "Backups", instanceKey);
        }

        /// <summary>
        /// Second destination: a "LauncherCoA Backups" folder beside the primary one, holding a
        /// subfolder of the same name, so "&lt;Documents&gt;\Game Backup" gives
        /// "&lt;Documents&gt;\LauncherCoA Backups\Game Backup". It inherits any OneDrive rewrite
        /// made for the primary path.
        /// </summary>
        public string GetDocumentsRecoveryBackupFolderPath()
        {
            string primaryBackupPath = GetBackupFolderPath();
            string documentsPath = Path.GetDirectoryName(primaryBackupPath)
                ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string folderName = Path.GetFileName(primaryBackupPath.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

            return Path.Combine(documentsPath, "LauncherCoA Backups", folderName);
        }

        /// <summary>
        /// Returns the override list, or the primary, Documents recovery and LocalAppData folders,
        /// each made absolute. ResolveWritableBackupFolderPath tries them by position and
        /// DescribeBackupFolderRole names them by position. Each call recomputes the paths, which
        /// includes reading the ini file again.
        /// </summary>
        public IReadOnlyList<string> GetBackupFolderPaths()
        {
            // Duplicate folders would make retention prune the same tree twice and double daily-backup gaps.
            return (_backupFolderPathsOverride?.Invoke() ?? new[]
                {
                    GetBackupFolderPath(),
                    GetDocumentsRecoveryBackupFolderPath(),
                    GetFallbackBackupFolderPath()
                })
                .Select(Path.GetFullPath)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Yields the matching top-level files of each destination folder in turn; a missing folder
        /// adds nothing. The iterator is lazy, so a folder is only listed when the caller reaches
        /// it, and a listing error in one folder is printed and skipped.
        /// </summary>
        public IEnumerable<string> EnumerateBackupFiles(string searchPattern = "*.zip")
        {
            foreach (string folderPath in GetBackupFolderPaths())
            {
                string[] files;
                try
                {
                    // The folder is listed in full inside the try because a yield cannot sit in a
                    // try block that has a catch; the yields below only run once the listing has
                    // succeeded.
                    files = Directory.Exists(folderPath)
                        ? Directory.GetFiles(folderPath, searchPattern, SearchOption.TopDirectoryOnly)
                        : [];
                }
                catch (Exception ex)
                {
                    // One unreadable source (e.g. OneDrive metadata) must not hide every usable backup in the others.
                    Console.WriteLine($"Unable to enumerate backup directory '{folderPath}': {ex.Message}");
                    continue;
                }

                foreach (string file in files)
                    yield return file;
            }
        }

        /// <summary>
        /// Recognizes the damaged, plain and legacy daily name shapes by ordinal match and returns
        /// true for each, even when the timestamp part does not parse, in which case time is
        /// DateTime.MinValue. Any other zip returns false. For the legacy shape the timestamp is
        /// whatever follows the prefix.
        /// </summary>
        internal static bool TryParseDailyBackupName(string path, out DateTime time, out bool damaged)
        {
            string fileName = Path.GetFileNameWithoutExtension(path);
            damaged = false;
            string timestamp;

            if (fileName.EndsWith(DamagedDailyBackupSuffix, StringComparison.Ordinal))
            {
                damaged = true;
                // Range slicing drops the suffix, so "<18 digits>_CoABackup_damaged" leaves only
                // the 18-digit stamp.
                timestamp = fileName[..^DamagedDailyBackupSuffix.Length];
            }
            else if (fileName.EndsWith(DailyBackupSuffix, StringComparison.Ordinal))
            {
                timestamp = fileName[..^DailyBackupSuffix.Length];
            }
            else if (fileName.StartsWith(LegacyDailyBackupPrefix, StringComparison.Ordinal))
            {
                timestamp = fileName[LegacyDailyBackupPrefix.Length..];
            }
            else
            {
                time = DateTime.MinValue;
                return false;
            }

            time = ParseBackupTimestamp(timestamp);
            return true;
        }

        // Current backups carry ten-thousandths of a second; older ones stop at seconds.
        private static DateTime ParseBackupTimestamp(string timestamp)
        {
            // The 18-digit format is tried first; a 14-digit stamp fails it and matches the
            // second. Anything else, including a stamp with extra text, gives DateTime.MinValue
            // rather than an exception.
            foreach (string format in new[] { "yyyyMMddHHmmssffff", "yyyyMMddHHmmss" })
            {
                if (DateTime.TryParseExact(timestamp, format, CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out DateTime time))
                    return time;
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Gathers daily archives, damaged ones included, from every destination, drops other zips
        /// and sorts newest first by parsed time. Index 0 is therefore the newest daily archive of
        /// either kind, and names with unparsable stamps come last.
        /// </summary>
        private List<DailyBackupFile> EnumerateDailyBackups()
        {
            return EnumerateBackupFiles("*.zip")
                .Select(path => TryParseDailyBackupName(path, out DateTime time, out bool damaged)
                    ? new DailyBackupFile(path, time, damaged)
                    : (DailyBackupFile?)null)
                .OfType<DailyBackupFile>()
                .OrderByDescending(backup => backup.Time)
                .ToList();
        }

        /// <summary>
        /// True when any destination holds a daily archive from today, damaged or not, or a
        /// legacy-named one dated today.
        /// </summary>
        public bool BackupExistsToday()
        {
            return DailyBackupExistsToday(damagedOnly: false);
        }

        /// <summary>
        /// True only for a current-format damaged archive dated today.
        /// </summary>
        public bool DamagedBackupExistsToday()
        {
            return DailyBackupExistsToday(damagedOnly: true);
        }

        /// <summary>
        /// Uses today's yyyyMMdd from the injected clock as a name prefix. Any listing or clock
        /// error is reported in the background and answered with false, which callers cannot tell
        /// apart from no backup today.
        /// </summary>
        private bool DailyBackupExistsToday(bool damagedOnly)
        {
            string todayDate;

            try
            {
                todayDate = _now().ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                return EnumerateBackupFiles("*.zip").Any(file =>
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    bool currentFormatToday = name.StartsWith(todayDate, StringComparison.Ordinal);

                    if (damagedOnly)
                        return currentFormatToday && name.EndsWith(DamagedDailyBackupSuffix, StringComparison.Ordinal);

                    // A current-format name needs both the date prefix and a daily suffix, so
                    // today's archives with other suffixes do not count; the legacy shape needs
                    // the prefix followed directly by today's date.
                    return (currentFormatToday
                            && (name.EndsWith(DailyBackupSuffix, StringComparison.Ordinal)
                                || name.EndsWith(DamagedDailyBackupSuffix, StringComparison.Ordinal)))
                        || name.StartsWith(LegacyDailyBackupPrefix + todayDate, StringComparison.Ordinal);
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error checking for today's backup: {ex.Message}");
                Task.Run(() => App.LogErrorAndUpload(ex, "BackupExistsTodayError"));
                return false;
            }
        }

        // Private SaveVariables-only entries and raw account auth data are excluded from the shareable report archive.
        internal static bool IsPrivateSettingsReportEntry(string entryName)
        {
            // Only the last path segment is tested, after backslashes become slashes:
            // "Acct/SaveVariables-WhisperManager.lua" is private, while a folder named "Channel"
            // does not hide the files inside it.
            string normalizedPath = entryName.Replace('\\', '/');
            string fileName = normalizedPath[(normalizedPath.LastIndexOf('/') + 1)..];
            return PrivateSettingsReportFilePrefixes.Any(prefix =>
                fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Recursively adds a folder to the report zip, its files before its subfolders, streaming
        /// each file through an 8 KB buffer. Archives by extension, private entries and files over
        /// MaxBackedUpFileBytes are skipped. Any other error on a file or subfolder is printed and
        /// that item skipped, so cancellation is the only exception that leaves this method.
        /// </summary>
        internal void CompressFolderForSettingsReport(
            string path,
            ZipOutputStream zipStream,
            int folderOffset,
            CancellationToken cancellationToken)
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                byte[] buffer = new byte[8192];

                // First add files in the current directory
                foreach (string file in Directory.GetFiles(path))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        FileInfo fileInfo = new FileInfo(file);
                        string extension = fileInfo.Extension.ToLowerInvariant();

                        // The archive itself shouldn't be compressed, nor should any other archives
                        if (extension == ".zip" || extension == ".rar" || extension == ".7z")
                        {
                            Console.WriteLine($"Skipping archive file: {file}");
                            continue;
                        }

                        // folderOffset removes the root folder and its separator, and CleanName
                        // turns the rest into a relative zip name with forward slashes, the form
                        // IsPrivateSettingsReportEntry expects.
                        string entryName = ZipEntry.CleanName(file.Substring(folderOffset));
                        // Private files are dropped before the size check, so they are never
                        // opened.
                        if (IsPrivateSettingsReportEntry(entryName))
                        {
                            continue;
                        }

                        // Skip very large files to prevent memory issues
                        if (fileInfo.Length > MaxBackedUpFileBytes)
                        {
                            Console.WriteLine($"Skipping large file: {file} ({fileInfo.Length / 1024 / 1024} MB)");
                            continue;
                        }

                        using (FileStream fsInput = File.OpenRead(file))
                        {
                            ZipEntry newEntry = new ZipEntry(entryName);
                            // The entry keeps the file's last write time rather than the time the
                            // report was made.
                            newEntry.DateTime = fileInfo.LastWriteTime;
                            newEntry.Size = fileInfo.Length;

                            zipStream.PutNextEntry(newEntry);

                            int sourceBytes;
                            // Cancellation is checked per 8 KB chunk, so a large file can be
                            // abandoned midway; the caller's finally block then deletes the
                            // partial report zip.
                            while ((sourceBytes = fsInput.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                zipStream.Write(buffer, 0, sourceBytes);
                            }

                            zipStream.CloseEntry();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error processing file {file} for settings archive: {ex.Message}. Skipping this file.");
                        // Continue with other files instead of failing completely
                    }
                }

                // Then process subdirectories
                foreach (string directory in Directory.GetDirectories(path))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        CompressFolderForSettingsReport(directory, zipStream, folderOffset, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error compressing folder {directory}: {ex.Message}");
                        // Continue with other directories instead of failing completely
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in CompressFolderForSettingsReport: {ex.Message}");
                // Don't rethrow - we want this to be a best-effort operation
            }
        }

        /// <summary>
        /// Waits for the static gate, so it queues behind any other backup or settings-folder lock;
        /// cancelling while waiting throws before anything is written. Returns the result of
        /// CreateBackupCore.
        /// </summary>
        public async Task<bool> CreateBackupAsync(string suffix = "_CoABackup", CancellationToken cancellationToken = default)
        {
            await _backupGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Task.Run keeps the synchronous file and zip work off the caller's thread, and
                // the finally block releases the gate even when that work throws or is cancelled.
                return await Task.Run(() => CreateBackupCore(suffix, cancellationToken), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _backupGate.Release();
            }
        }

        /// <summary>
        /// Takes a daily backup only when SettingsDamagedSinceNewestBackup finds settings files
        /// newly damaged since the newest daily archive. The check and the write run under one hold
        /// of the gate, so no other backup can land between them.
        /// </summary>
        internal async Task<bool> CreateBackupIfSettingsDamagedAsync(CancellationToken cancellationToken = default)
        {
            await _backupGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await Task.Run(() =>
                {
                    // Cleared here too, because when the check finds nothing CreateBackupCore
                    // never runs to clear it.
                    LastBackupDamage = null;
                    return SettingsDamagedSinceNewestBackup(cancellationToken)
                        && CreateBackupCore(DailyBackupSuffix, cancellationToken);
                }, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _backupGate.Release();
            }
        }

        /// <summary>
        /// Runs the source check, archive write, optional damage assessment, damage report and
        /// rotation in that order; rotation comes last so the new archive counts toward the limit,
        /// which is 5 for the addon suffix and 10 otherwise. Returns false for a missing or
        /// oversized source or any failure (reported in the background), true on success or, for
        /// the addon suffix only, on an empty source. Cancellation propagates.
        /// </summary>
        private bool CreateBackupCore(string suffix, CancellationToken cancellationToken)
        {
            LastCreatedBackupPath = null;
            LastBackupDamage = null;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                WriteDebugLog($"=== BACKUP CREATION STARTED === Suffix: '{suffix}'");

                // The path the inspection settled on, possibly the OneDrive alternative, is the
                // one archived below.
                switch (InspectSettingsSource(cancellationToken, out string interfaceSavePath))
                {
                    case SettingsSourceState.Missing:
                        Console.WriteLine("Source folder does not exist. No backup created.");
                        return false;
                    case SettingsSourceState.Empty:
                        // Addon backups are still meaningful in a fresh install; whole-settings backups are not.
                        return suffix == "_addons";
                    case SettingsSourceState.TooLarge:
                        Console.WriteLine("Backup folder is too large (>500MB), skipping backup.");
                        return false;
                }

                SettingsBackupDamage damage = null;
                // The name is timestamp, suffix and .zip. For the daily suffix the callback runs
                // after validation and before the move, so a damaged archive moves straight to its
                // damaged name and never appears under the plain daily name.
                string newZipFilePath = WriteSettingsArchive(interfaceSavePath, timestamp => timestamp + suffix + ".zip", cancellationToken,
                    // Name the new archive only after its contents prove undamaged; appending here avoids a rename pass.
                    suffix == DailyBackupSuffix
                        ? (temporaryZipPath, finalZipPath) =>
                        {
                            // damage is captured by the lambda and read after WriteSettingsArchive
                            // returns; it stays null for other suffixes or when the assessment
                            // itself fails.
                            damage = AssessNewDailyArchive(temporaryZipPath, finalZipPath, interfaceSavePath, cancellationToken);
                            return damage == null ? finalZipPath : DamagedArchivePath(finalZipPath);
                        }
                        : null);
                LastCreatedBackupPath = newZipFilePath;
                LastBackupDamage = damage;
                // Only the first damaged archive after a good backup is reported, so later damaged
                // days of the same problem stay silent.
                if (damage?.FirstStrike == true)
                    ReportSettingsDamage(damage);

                // Use appropriate backup limit based on type
                MaintainBackupLimit(suffix, suffix == "_addons" ? 5 : 10);
                Console.WriteLine($"Backup successfully created at: {newZipFilePath}");
                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                WriteDebugLog("Backup creation failed", ex);
                Console.WriteLine($"Failed to create backup: {ex.Message}");
                Task.Run(() => App.LogErrorAndUpload(ex, "BackupCreationError"));
                return false;
            }
        }

        // Classifies the settings files in the fresh archive; a live settings
        // file the archive lacks counts as unreadable.
        private SettingsBackupDamage AssessNewDailyArchive(string temporaryZipPath, string finalZipPath,
            string interfaceSavePath, CancellationToken cancellationToken)
        {
            // Reads every settings file and marker from the new temporary archive, then adds each
            // live settings file missing from it as Unreadable; TryAdd leaves archived entries
            // alone. A settings file the writer skipped therefore counts as lost from this backup.
            // Any failure is reported and returns null, so the archive keeps its plain name.
            try
            {
                var created = ReadArchivedSettings(temporaryZipPath, namesToClassify: null, cancellationToken);
                foreach (var file in EnumerateLiveSettingsFiles(interfaceSavePath, corruptMarkers: false))
                    created.Files.TryAdd(file.Name, SaveVariablesState.Unreadable);
                // Parsing the intended final name yields this archive's 18-digit time, which
                // AssessDamage uses to pick the good backup older than it.
                TryParseDailyBackupName(finalZipPath, out DateTime time, out _);
                return AssessDamage(created, time, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                WriteDebugLog("Could not check the new backup for damaged settings files", ex);
                Task.Run(() => _reportError(ex, "SettingsBackupCheckError"));
                return null;
            }
        }

        // Checks the live settings folder against the daily backups: only
        // settings files written after the newest backup are classified, and
        // all corrupt markers are compared by size and CRC.
        private bool SettingsDamagedSinceNewestBackup(CancellationToken cancellationToken)
        {
            // Returns false, not an error, when the source is not Ready, no daily archive exists,
            // or the check throws; only cancellation escapes.
            try
            {
                if (InspectSettingsSource(cancellationToken, out string interfaceSavePath)
                    != SettingsSourceState.Ready)
                    return false;

                var backups = EnumerateDailyBackups();
                if (backups.Count == 0)
                    return false;

                var current = new SettingsSnapshot();
                foreach (var (name, path) in EnumerateLiveSettingsFiles(interfaceSavePath, corruptMarkers: false))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Files last written at or before the newest daily archive's time, damaged or
                    // not, are skipped, so only writes made since that archive are classified.
                    if (File.GetLastWriteTime(path) <= backups[0].Time)
                        continue;
                    current.Files[name] = ClassifyLiveSettingsFile(path);
                }

                foreach (var (markerName, path) in EnumerateLiveSettingsFiles(interfaceSavePath, corruptMarkers: true))
                {
                    try
                    {
                        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                            FileShare.Read | FileShare.Write | FileShare.Delete);
                        // Sharing Write and Delete lets the game keep the marker open; the CRC
                        // covers the whole marker so it can be compared with the CRC stored for
                        // archived markers.
                        current.CorruptMarkers[markerName] = (stream.Length, ComputeCrc32(stream, cancellationToken));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                    {
                        // Skip unreadable markers.
                    }
                }

                // DateTime.MaxValue makes AssessDamage treat the newest good archive as the kept
                // one; here only whether any damage was found matters.
                return AssessDamage(current, DateTime.MaxValue, cancellationToken) != null;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                WriteDebugLog("Could not check the settings folder for damaged files", ex);
                return false;
            }
        }

        // Compares the current state with the newest good backup and the damaged
        // backups taken after it. A file counts only if it was sound in the good
        // backup and has not already been damaged in DamageStrikeLimit later backups;
        // a corrupt marker counts only if no earlier backup holds the same one.
        private SettingsBackupDamage AssessDamage(SettingsSnapshot current, DateTime time, CancellationToken cancellationToken)
        {
            // backups is newest first, so goodIndex is the newest undamaged archive and each
            // archive before it is damaged. Returns null when no good archive exists, nothing is
            // unsound and no markers are present, the good archive cannot be read, or every
            // finding is filtered out below.
            var backups = EnumerateDailyBackups();
            int goodIndex = backups.FindIndex(backup => !backup.Damaged);
            if (goodIndex < 0)
                return null;
            var reference = backups[goodIndex];

            var namesToCheck = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, state) in current.Files)
                if (state != SaveVariablesState.Sound)
                    namesToCheck.Add(name);
            foreach (string marker in current.CorruptMarkers.Keys)
                if (SaveVariablesFileCheck.TryGetCorruptMarkerTarget(marker, out string name))
                    namesToCheck.Add(name);
            if (namesToCheck.Count == 0)
                return null; // everything sound and no corrupt markers

            SettingsSnapshot previous;
            try
            {
                // Only the suspect names are classified in the good archive, so other settings
                // files in it are not decompressed.
                previous = ReadArchivedSettings(reference.Path, namesToCheck, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                WriteDebugLog($"Could not read the last good backup {reference.Path}", ex);
                return null;
            }

            // The damaged archives newer than the good one, each read for the same names.
            // Take(goodIndex) already yields only damaged archives; the time filter also drops any
            // with the same timestamp as the good one. An unreadable damaged archive becomes an
            // empty snapshot, which counts as a strike for every name.
            var damagedSince = backups.Take(goodIndex)
                .Where(backup => backup.Time > reference.Time)
                .Select(backup =>
                {
                    try
                    {
                        return ReadArchivedSettings(backup.Path, namesToCheck, cancellationToken);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // A corrupt archive must not end the count of damaged days;
                        // treat its settings as empty, which counts as damaged.
                        WriteDebugLog($"Could not read damaged backup {backup.Path}", ex);
                        return new SettingsSnapshot();
                    }
                })
                .ToList();

            // A damaged archive is a strike against a file when the file is missing from it,
            // unsound in it, or the archive holds that file's corrupt marker. Example: a file bad
            // in two damaged archives since the good one has 2 strikes, reaches DamageStrikeLimit,
            // and is no longer counted.
            int Strikes(string name) => damagedSince.Count(snapshot =>
                !snapshot.Files.TryGetValue(name, out var state)
                || state != SaveVariablesState.Sound
                || snapshot.CorruptMarkers.ContainsKey(SaveVariablesFileCheck.CorruptMarkerFor(name)));

            int empty = 0, nulBytes = 0, truncated = 0, unreadable = 0, corruptMarkers = 0;
            foreach (var (name, state) in current.Files)
            {
                // A file counts only if it is unsound now, was present and sound in the good
                // archive, and has fewer than two strikes; a file that appeared after the good
                // archive is never counted.
                if (state == SaveVariablesState.Sound
                    || !previous.Files.TryGetValue(name, out var previousState)
                    || previousState != SaveVariablesState.Sound
                    || Strikes(name) >= DamageStrikeLimit)
                    continue;
                switch (state)
                {
                    case SaveVariablesState.Empty: empty++; break;
                    case SaveVariablesState.NulBytes: nulBytes++; break;
                    case SaveVariablesState.Truncated: truncated++; break;
                    // Any other non-sound state, Unreadable included, is counted as unreadable.
                    default: unreadable++; break;
                }
            }

            foreach (var marker in current.CorruptMarkers)
            {
                if (!SaveVariablesFileCheck.TryGetCorruptMarkerTarget(marker.Key, out string id))
                    continue;
                // A marker counts only when its exact size and CRC appear neither in the good
                // archive nor in any later damaged one, and its target file has fewer than two
                // strikes; markers whose target name cannot be derived are ignored.
                if (HoldsSameCorruptMarker(previous, marker)
                    || damagedSince.Any(snapshot => HoldsSameCorruptMarker(snapshot, marker))
                    || Strikes(id) >= DamageStrikeLimit)
                    continue;
                corruptMarkers++;
            }

            if (empty + nulBytes + truncated + unreadable + corruptMarkers == 0)
                return null;

            // The kept archive is the newest good one older than time: for a new archive that is
            // the good archive before it, and with DateTime.MaxValue it is the newest good
            // archive.
            int goodDayIndex = backups.FindIndex(backup => !backup.Damaged && backup.Time < time);
            var keptBy = goodDayIndex >= 0 ? backups[goodDayIndex] : reference;
            // FirstStrike is true when no damaged archive lies between the good one and now, so
            // only the first damaged day triggers a report. A kept archive whose name had no
            // parsable time reports the file's last write time instead of DateTime.MinValue.
            return new SettingsBackupDamage(
                empty, nulBytes, truncated, unreadable, corruptMarkers,
                FirstStrike: damagedSince.Count == 0,
                KeptBackupPath: keptBy.Path,
                KeptBackupTime: keptBy.Time == DateTime.MinValue
                    ? File.GetLastWriteTime(keptBy.Path)
                    : keptBy.Time);
        }

        /// <summary>
        /// Same marker only when name, byte length and CRC all match; a marker differing in length
        /// or CRC counts as a different one.
        /// </summary>
        private static bool HoldsSameCorruptMarker(
            SettingsSnapshot snapshot,
            KeyValuePair<string, (long Size, long Crc)> marker)
        {
            return snapshot.CorruptMarkers.TryGetValue(marker.Key, out var value)
                && value.Size == marker.Value.Size
                && value.Crc == marker.Value.Crc;
        }

        // Streams the whole file so any change to a marker changes its CRC.
        private static long ComputeCrc32(Stream stream, CancellationToken cancellationToken)
        {
            // Uses the zip library's CRC-32, the algorithm behind the Crc a zip entry stores, so
            // live and archived markers can be compared. Reads in 80 KB chunks and checks
            // cancellation between them.
            var crc = new Crc32();
            var buffer = new byte[81920];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                crc.Update(new ArraySegment<byte>(buffer, 0, read));
            }
            return crc.Value;
        }

        // Records corrupt markers by size and CRC; settings files are classified
        // only when requested (all of them when no names are given).
        private static SettingsSnapshot ReadArchivedSettings(
            string archivePath,
            IReadOnlySet<string> namesToClassify,
            CancellationToken cancellationToken)
        {
            // Opens the archive by path and walks its file entries once. A corrupt-marker name is
            // recorded from the entry header without decompressing; a settings file is
            // decompressed and classified when namesToClassify is null or contains it. Errors
            // opening the archive propagate; a settings entry that fails to decompress is recorded
            // as Unreadable.
            var snapshot = new SettingsSnapshot();
            using var archive = new ZipFile(archivePath);
            foreach (ZipEntry entry in archive)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!entry.IsFile)
                    continue;
                if (SaveVariablesFileCheck.TryGetCorruptMarkerTarget(entry.Name, out _))
                    snapshot.CorruptMarkers[entry.Name] = (entry.Size, entry.Crc);
                else if (SaveVariablesFileCheck.IsSettingsFileEntry(entry.Name))
                {
                    if (namesToClassify == null || namesToClassify.Contains(entry.Name))
                        snapshot.Files[entry.Name] = ClassifyArchivedSettingsFile(archive, entry);
                }
            }
            return snapshot;
        }

        /// <summary>
        /// Any failure while decompressing, other than cancellation, classifies the entry as
        /// Unreadable instead of failing the whole snapshot.
        /// </summary>
        private static SaveVariablesState ClassifyArchivedSettingsFile(ZipFile archive, ZipEntry entry)
        {
            try
            {
                using var stream = archive.GetInputStream(entry);
                return ClassifySettingsStream(stream);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                return SaveVariablesState.Unreadable;
            }
        }

        /// <summary>
        /// Opened with full sharing so a file the game holds open can still be read; IO, access and
        /// security errors map to Unreadable and other exceptions propagate.
        /// </summary>
        private static SaveVariablesState ClassifyLiveSettingsFile(string path)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                return ClassifySettingsStream(stream);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                return SaveVariablesState.Unreadable;
            }
        }

        /// <summary>
        /// Buffers the whole file for SaveVariablesFileCheck.Classify. A stream longer than
        /// MaxBackedUpFileBytes is answered Sound without classification, matching the writer,
        /// which skips such files. GetBuffer avoids a copy, and the span is cut to the written
        /// length because the buffer is usually larger.
        /// </summary>
        private static SaveVariablesState ClassifySettingsStream(Stream stream)
        {
            using var data = new MemoryStream();
            byte[] buffer = new byte[81920];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                data.Write(buffer, 0, read);
                if (data.Length > MaxBackedUpFileBytes)
                    return SaveVariablesState.Sound;
            }
            return SaveVariablesFileCheck.Classify(data.GetBuffer().AsSpan(0, (int)data.Length));
        }

        /// <summary>
        /// Yields settings files, or corrupt markers when corruptMarkers is set, from the source
        /// folder and its direct subfolders only, as pairs of cleaned relative name and full path.
        /// Candidates come from the "SaveVariables*" pattern and are filtered by
        /// SaveVariablesFileCheck; files over MaxBackedUpFileBytes are left out so the live view
        /// matches what the writer archives.
        /// </summary>
        private static IEnumerable<(string Name, string Path)> EnumerateLiveSettingsFiles(
            string interfaceSavePath,
            bool corruptMarkers)
        {
            int folderOffset = GetFolderOffset(interfaceSavePath);
            var folders = new List<string> { interfaceSavePath };
            // A failure to list subfolders leaves just the root to scan.
            try { folders.AddRange(Directory.EnumerateDirectories(interfaceSavePath)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }

            // Each folder is enumerated fully before yielding, since a yield
            // cannot stand inside a try block that has a catch clause.
            foreach (string folder in folders)
            {
                var matches = new List<(string Name, string Path)>();
                try
                {
                    foreach (string file in Directory.EnumerateFiles(folder, "SaveVariables*", SearchOption.TopDirectoryOnly))
                    {
                        string name = ZipEntry.CleanName(file.Substring(folderOffset));
                        bool wanted = corruptMarkers
                            ? SaveVariablesFileCheck.TryGetCorruptMarkerTarget(name, out _)
                            : SaveVariablesFileCheck.IsSettingsFileEntry(name);
                        // A file removed between listing and FileInfo makes Length throw; the
                        // catch ends that folder's scan, and matches found before it are still
                        // yielded.
                        if (wanted && new FileInfo(file).Length <= MaxBackedUpFileBytes)
                            matches.Add((name, file));
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }

                foreach (var match in matches)
                    yield return match;
            }
        }

        /// <summary>
        /// Swaps the trailing "_CoABackup.zip" for "_CoABackup_damaged.zip"; the input must end
        /// with that daily suffix, which holds because only daily runs install the callback that
        /// calls this.
        /// </summary>
        private static string DamagedArchivePath(string zipFilePath)
        {
            return zipFilePath[..^(DailyBackupSuffix + ".zip").Length] + DamagedDailyBackupSuffix + ".zip";
        }

        /// <summary>
        /// Sends one background report per first strike, with the per-kind counts in the exception
        /// message.
        /// </summary>
        private void ReportSettingsDamage(SettingsBackupDamage damage)
        {
            var error = new System.IO.InvalidDataException(
                "Settings backup holds damaged SaveVariables files; the last good backup is kept."
                + $" empty={damage.Empty} nul_bytes={damage.NulBytes} truncated={damage.Truncated}"
                + $" unreadable={damage.Unreadable} corrupt_markers={damage.CorruptMarkers}");
            Task.Run(() => _reportError(error, "SettingsBackupDamaged"));
        }

        /// <summary>
        /// Resolves the source and classifies it: Missing when neither it nor its OneDrive
        /// alternative exists, Empty when it has no entries, TooLarge above 500 MiB (524,288,000
        /// bytes) in total, else Ready. A size that cannot be computed comes back as 0 and so
        /// passes as Ready.
        /// </summary>
        private SettingsSourceState InspectSettingsSource(CancellationToken cancellationToken,
            out string interfaceSavePath)
        {
            interfaceSavePath = GetInterfaceSavePath();
            if (!Directory.Exists(interfaceSavePath))
            {
                string alternatePath = TryAlternativeOneDrivePath(interfaceSavePath);
                if (string.Equals(alternatePath, interfaceSavePath, StringComparison.OrdinalIgnoreCase)
                    || !Directory.Exists(alternatePath))
                {
                    return SettingsSourceState.Missing;
                }

                interfaceSavePath = alternatePath;
            }

            // Enumerate lazily: a large addon folder may otherwise spend time materializing entries only to pick one.
            cancellationToken.ThrowIfCancellationRequested();
            bool hasContent = false;
            foreach (string ignored in Directory.EnumerateFileSystemEntries(interfaceSavePath))
            {
                cancellationToken.ThrowIfCancellationRequested();
                hasContent = true;
                break;
            }
            if (!hasContent)
                return SettingsSourceState.Empty;
            if (GetDirectorySize(interfaceSavePath, cancellationToken) > 500L * 1024 * 1024)
                return SettingsSourceState.TooLarge;

            return SettingsSourceState.Ready;
        }

        /// <summary>
        /// Writes an archive of the source folder and returns its final path. It resolves a
        /// writable destination, purges stale temporaries, names the archive from an 18-digit local
        /// timestamp, writes a temporary beside it, checks it with ValidateZipFile, lets
        /// finalPathForArchive pick the final name, then moves it into place. On any failure or
        /// cancellation the finally block deletes the temporary and the exception propagates.
        /// </summary>
        private string WriteSettingsArchive(
            string interfaceSavePath,
            Func<string, string> fileNameForTimestamp,
            CancellationToken cancellationToken,
            Func<string, string, string> finalPathForArchive = null)
        {
            string temporaryZipPath = null;
            try
            {
                string backupFolderPath = ResolveWritableBackupFolderPath();
                // Runs after the destination is resolved and before this run's temporary exists,
                // so it can only remove older leftovers.
                DeleteStaleTemporaryArchives();
                // Ten-thousandths of a second give two backups within one second different names;
                // this is the format ParseBackupTimestamp tries first.
                string timestamp = _now().ToString("yyyyMMddHHmmssffff", CultureInfo.InvariantCulture);
                string newZipFilePath = Path.Combine(backupFolderPath, fileNameForTimestamp(timestamp));
                // Write to a collision-resistant .tmp path first so startup cleanup cannot mistake it for a finished backup.
                temporaryZipPath = newZipFilePath + $".{Guid.NewGuid():N}.tmp";

                // An override writer must leave a complete zip at the temporary path; it is
                // validated and moved like one built here.
                if (_backupWriterOverride != null)
                {
                    _backupWriterOverride(interfaceSavePath, temporaryZipPath, cancellationToken);
                }
                else
                {
                    // CreateNew fails instead of overwriting an existing file, and the using
                    // blocks close the zip before validation reads it back.
                    using (var fsOut = new FileStream(temporaryZipPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    using (var zipStream = new ZipOutputStream(fsOut))
                    {
                        // Level 3 on the library's 0 to 9 scale.
                        zipStream.SetLevel(3);

                        // Calculate folder offset to remove path duplication
                        int folderOffset = GetFolderOffset(interfaceSavePath);

                        // Use compression with file size limits
                        CompressFolderWithBuffering(interfaceSavePath, zipStream, folderOffset, cancellationToken);
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();
                // Validation reads every entry back, so an archive that cannot be read in full
                // never reaches its final name.
                var validation = ValidateZipFile(temporaryZipPath);
                if (!validation.isValid)
                {
                    throw new InvalidDataException($"Created backup archive failed validation: {validation.message}");
                }

                if (finalPathForArchive != null)
                {
                    newZipFilePath = finalPathForArchive(temporaryZipPath, newZipFilePath);
                }

                cancellationToken.ThrowIfCancellationRequested();
                // File.Move without overwrite throws if the final name already exists; clearing
                // temporaryZipPath afterwards tells the finally block the file was moved.
                File.Move(temporaryZipPath, newZipFilePath);
                temporaryZipPath = null;
                return newZipFilePath;
            }
            finally
            {
                if (!string.IsNullOrEmpty(temporaryZipPath))
                {
                    try { File.Delete(temporaryZipPath); }
                    catch (Exception ex) { WriteDebugLog("Failed to delete incomplete backup file", ex); }
                }
            }
        }

        /// <summary>
        /// In each destination, deletes only .tmp files whose names match TemporaryArchiveName and
        /// whose last write is at least 15 minutes old by the injected clock. An IO, access or
        /// security error ends the scan of that folder only.
        /// </summary>
        private void DeleteStaleTemporaryArchives()
        {
            foreach (string backupPath in GetBackupFolderPaths())
            {
                try
                {
                    if (!Directory.Exists(backupPath))
                        continue;

                    // Only launcher-owned archive temporaries older than the safety window are deleted.
                    foreach (string file in Directory.EnumerateFiles(backupPath, "*.tmp", SearchOption.TopDirectoryOnly))
                    {
                        var fi = new FileInfo(file);
                        if (TemporaryArchiveName.IsMatch(fi.Name) &&
                            _now() - fi.LastWriteTime >= StaleTemporaryArchiveAge)
                        {
                            fi.Delete();
                            Console.WriteLine($"Deleted leftover temporary backup file: {fi.Name}");
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    WriteDebugLog($"Could not delete leftover temporary backup files in {backupPath}", ex);
                }
            }
        }

        /// <summary>
        /// Example: "C:\S" has length 4, giving offset 5, so "C:\S\a.lua".Substring(5) is "a.lua";
        /// a path already ending in the directory separator adds nothing.
        /// </summary>
        private static int GetFolderOffset(string folderPath)
        {
            return folderPath.Length + (!folderPath.EndsWith(Path.DirectorySeparatorChar) ? 1 : 0);
        }

        /// <summary>
        /// Waits on the same gate as the backup methods, with no timeout or token, and returns a
        /// handle whose Dispose releases it once; no backup starts until the handle is disposed.
        /// </summary>
        internal static async Task<IDisposable> LockSettingsFolderAsync()
        {
            await _backupGate.WaitAsync().ConfigureAwait(false);
            return new SettingsFolderLock();
        }

        // Waits at most the given time for the settings folder; returns null if it stays locked.
        internal static async Task<IDisposable> TryLockSettingsFolderAsync(TimeSpan limit)
        {
            // On timeout returns null and holds nothing, so the caller must check for null before
            // disposing.
            return await _backupGate.WaitAsync(limit).ConfigureAwait(false) ? new SettingsFolderLock() : null;
        }

        /// <summary>
        /// Backs up the settings for an update from fromVersion to toVersion; an unchanged earlier
        /// update backup may be reused instead of writing a new one.
        /// </summary>
        internal Task<VersionedBackupResult> EnsurePreUpdateBackupAsync(
            Version fromVersion,
            Version toVersion,
            CancellationToken cancellationToken = default)
        {
            return RunVersionedBackupAsync(
                VersionedBackupKind.BeforeUpdate, fromVersion, toVersion, cancellationToken);
        }

        /// <summary>
        /// A first-start backup covers a single version, so both ends of the range are the same.
        /// </summary>
        internal Task<VersionedBackupResult> EnsureFirstStartBackupAsync(
            Version version,
            CancellationToken cancellationToken = default)
        {
            return RunVersionedBackupAsync(
                VersionedBackupKind.FirstStart, version, version, cancellationToken);
        }

        /// <summary>
        /// First-start backups look for a covering archive before taking the gate, so the common
        /// case never waits on a running backup; EnsureVersionedBackupCore repeats the check under
        /// the gate. Update backups always take the gate.
        /// </summary>
        private async Task<VersionedBackupResult> RunVersionedBackupAsync(
            VersionedBackupKind kind,
            Version fromVersion,
            Version toVersion,
            CancellationToken cancellationToken)
        {
            if (kind == VersionedBackupKind.FirstStart)
            {
                // Common path: the version is already covered and no archive is created.
                string covering = await Task.Run(
                    () => FindCoveringBackup(EnumerateVersionedBackups(), toVersion),
                    cancellationToken).ConfigureAwait(false);
                if (covering != null)
                    return new VersionedBackupResult(VersionedBackupOutcome.Covered, covering);
            }

            // Waited with the token, so cancelling while queued throws without holding the gate.
            await _backupGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await Task.Run(
                    () => EnsureVersionedBackupCore(kind, fromVersion, toVersion, cancellationToken),
                    cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _backupGate.Release();
            }
        }

        /// <summary>
        /// Returns Covered, NoSource, Empty, TooLarge, Reused, Created or Failed. Every exception
        /// except cancellation, including a backwards version range, is wrapped with the range in
        /// its message, reported in the background, and returns Failed.
        /// </summary>
        private VersionedBackupResult EnsureVersionedBackupCore(
            VersionedBackupKind kind,
            Version fromVersion,
            Version toVersion,
            CancellationToken cancellationToken)
        {
            LastCreatedBackupPath = null;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // CompareTo greater than zero means fromVersion is newer than toVersion; such a
                // range is rejected before anything is read.
                if (fromVersion.CompareTo(toVersion) > 0)
                    throw new ArgumentException($"Versioned backup range {fromVersion} -> {toVersion} goes backwards.");

                // The list is taken once under the gate and serves both the covering check and the
                // reuse decision.
                var existing = EnumerateVersionedBackups();
                if (kind == VersionedBackupKind.FirstStart)
                {
                    // Re-check under the backup lock: a concurrent launcher
                    // may have archived this version while we were racing.
                    string covering = FindCoveringBackup(existing, toVersion);
                    if (covering != null)
                        return new VersionedBackupResult(VersionedBackupOutcome.Covered, covering);
                }

                switch (InspectSettingsSource(cancellationToken, out string interfaceSavePath))
                {
                    case SettingsSourceState.Missing:
                        return new VersionedBackupResult(VersionedBackupOutcome.NoSource, null);
                    case SettingsSourceState.Empty:
                        return new VersionedBackupResult(VersionedBackupOutcome.Empty, null);
                    case SettingsSourceState.TooLarge:
                        Console.WriteLine("Settings folder is too large (>500MB), skipping versioned backup.");
                        return new VersionedBackupResult(VersionedBackupOutcome.TooLarge, null);
                }

                // An earlier update backup is reused (and retargeted to the new
                // version) only if its archive still matches the settings folder.
                if (kind == VersionedBackupKind.BeforeUpdate)
                {
                    string reused = TryReuseUpdateBackup(
                        existing, fromVersion, toVersion, interfaceSavePath, cancellationToken);
                    if (reused != null)
                    {
                        Console.WriteLine($"Settings unchanged since update backup, reusing: {reused}");
                        return new VersionedBackupResult(VersionedBackupOutcome.Reused, reused);
                    }
                }

                // Versioned archives get no damage check and no damaged name;
                // VersionedBackupName.FormatFileName builds the name from kind, timestamp and
                // range.
                string newZipFilePath = WriteSettingsArchive(interfaceSavePath,
                    timestamp => VersionedBackupName.FormatFileName(kind, timestamp, fromVersion, toVersion),
                    cancellationToken);
                LastCreatedBackupPath = newZipFilePath;
                // Rotation runs with the new path protected, so it can never delete the archive it
                // was just given.
                MaintainVersionedBackupLimit(newZipFilePath);
                Console.WriteLine($"Versioned backup created at: {newZipFilePath}");
                return new VersionedBackupResult(VersionedBackupOutcome.Created, newZipFilePath);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                WriteDebugLog("Versioned backup failed", ex);
                Console.WriteLine($"Failed to create versioned backup: {ex.Message}");
                string context = kind == VersionedBackupKind.BeforeUpdate
                    ? $"before update {fromVersion} -> {toVersion}"
                    : $"before first start of {toVersion}";
                var report = new InvalidOperationException("Could not back up the game settings " + context + ".", ex);
                string reportType = kind == VersionedBackupKind.BeforeUpdate
                    ? "PreUpdateBackupError"
                    : "FirstStartBackupError";
                Task.Run(() => _reportError(report, reportType));
                return new VersionedBackupResult(VersionedBackupOutcome.Failed, null);
            }
        }

        /// <summary>
        /// Collects archives from every destination whose names VersionedBackupName.TryParse
        /// accepts, in folder listing order, unsorted.
        /// </summary>
        private List<(VersionedBackupName Name, string Path)> EnumerateVersionedBackups()
        {
            var backups = new List<(VersionedBackupName Name, string Path)>();
            foreach (string file in EnumerateBackupFiles("*.zip"))
            {
                if (VersionedBackupName.TryParse(file, out var parsed))
                    backups.Add((parsed, file));
            }
            return backups;
        }

        /// <summary>
        /// Returns the path of the first archive whose name covers the version, in listing order;
        /// with none, the default tuple yields a null path.
        /// </summary>
        private static string FindCoveringBackup(
            IEnumerable<(VersionedBackupName Name, string Path)> backups,
            Version version)
        {
            return backups.FirstOrDefault(backup => backup.Name.Covers(version)).Path;
        }

        /// <summary>
        /// Sorts by target version, then source version, then timestamp, then path, all descending,
        /// so the first item is the newest and ties are broken by path.
        /// </summary>
        private static IOrderedEnumerable<(VersionedBackupName Name, string Path)> NewestFirst(
            IEnumerable<(VersionedBackupName Name, string Path)> backups)
        {
            return backups
                .OrderByDescending(backup => backup.Name.ToVersion)
                .ThenByDescending(backup => backup.Name.FromVersion)
                .ThenByDescending(backup => backup.Name.Timestamp)
                .ThenByDescending(backup => backup.Path, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the single newest update archive is a candidate; it must cover fromVersion and
        /// match the folder file by file. A candidate already reaching toVersion or beyond is
        /// returned as is; otherwise it is renamed to end at toVersion, keeping its timestamp text
        /// and start version. Returns null when no candidate qualifies or the rename fails.
        /// </summary>
        private string TryReuseUpdateBackup(
            List<(VersionedBackupName Name, string Path)> existing,
            Version fromVersion,
            Version toVersion,
            string interfaceSavePath,
            CancellationToken cancellationToken)
        {
            var candidate = NewestFirst(existing.Where(backup =>
                backup.Name.Kind == VersionedBackupKind.BeforeUpdate)).FirstOrDefault();
            // A default tuple has a null Name, meaning no update archive exists at all.
            if (candidate.Name == null
                || !candidate.Name.Covers(fromVersion)
                || !ArchiveMatchesFolder(candidate.Path, interfaceSavePath, cancellationToken))
            {
                return null;
            }

            // Re-aim the content provably equal to the interrupted run; its timestamp slot preserves rotation order.
            if (toVersion.CompareTo(candidate.Name.ToVersion) <= 0)
                return candidate.Path;

            // Example: an archive for range A to B, reused for an update to a newer C, becomes A
            // to C in the same folder with the same timestamp text.
            string retargetedPath = Path.Combine(
                Path.GetDirectoryName(candidate.Path) ?? string.Empty,
                VersionedBackupName.FormatFileName(
                    VersionedBackupKind.BeforeUpdate,
                    candidate.Name.TimestampText,
                    candidate.Name.FromVersion,
                    toVersion));
            try
            {
                File.Move(candidate.Path, retargetedPath);
                return retargetedPath;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // A held-open file simply falls back to making a second backup.
                WriteDebugLog($"Could not rename update backup {candidate.Path}", ex);
                return null;
            }
        }

        /// <summary>
        /// Maps every file under the folder, recursively and up to MaxBackedUpFileBytes, by the
        /// cleaned relative name the writer uses. Each file entry in the archive must be in the map
        /// with equal size and a write time within two seconds, and the archive matches only if
        /// every mapped file was matched. Any error reading either side means no match.
        /// </summary>
        private bool ArchiveMatchesFolder(string archivePath, string folderPath, CancellationToken cancellationToken)
        {
            try
            {
                // Every file within the size cap must appear in the archive with
                // the same size and write time, and nothing else may be archived.
                var folderEntries = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
                int folderOffset = GetFolderOffset(folderPath);
                foreach (string folderFile in Directory.EnumerateFiles(folderPath, "*", SearchOption.AllDirectories))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var info = new FileInfo(folderFile);
                    if (info.Length > MaxBackedUpFileBytes)
                        continue;
                    folderEntries[ZipEntry.CleanName(folderFile.Substring(folderOffset))] = info;
                }

                using var archive = new ZipFile(archivePath);
                int matched = 0;
                foreach (ZipEntry entry in archive)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!entry.IsFile)
                        continue;
                    // ZIP timestamps have a two-second resolution.
                    if (!folderEntries.TryGetValue(entry.Name, out var folderInfo)
                        || entry.Size != folderInfo.Length
                        || Math.Abs((entry.DateTime - folderInfo.LastWriteTime).TotalSeconds) > 2)
                    {
                        return false;
                    }
                    matched++;
                }
                // A folder file absent from the archive leaves matched below the map's count: 10
                // mapped files and 9 matching entries give false.
                return matched == folderEntries.Count;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                WriteDebugLog($"Could not compare update backup {archivePath} with the settings folder", ex);
                return false;
            }
        }

        /// <summary>
        /// Per kind, keeps the VersionedBackupsKeptPerKind newest archives counting keepPath, which
        /// is never deleted. Example: four update archives including keepPath give keepCount 1, so
        /// the newest other one stays and two are deleted. Archives in folders that failed this
        /// run's write probe are kept and reported, failed deletions are reported, and any other
        /// error is reported and swallowed.
        /// </summary>
        private void MaintainVersionedBackupLimit(string keepPath)
        {
            try
            {
                var deletionFailures = new List<string>();
                var keptInUnwritableFolders = new List<FileInfo>();

                foreach (var kindGroup in EnumerateVersionedBackups().GroupBy(backup => backup.Name.Kind))
                {
                    var newestFirst = NewestFirst(kindGroup).ToList();
                    bool keptPathIsKnown = newestFirst.Any(backup =>
                        string.Equals(backup.Path, keepPath, StringComparison.OrdinalIgnoreCase));
                    // When keepPath is not among the parsed archives of this kind, both slots go
                    // to the newest others.
                    int keepCount = VersionedBackupsKeptPerKind - (keptPathIsKnown ? 1 : 0);

                    // Protect the caller's backup even when the host clock put it outside the parsed retention slice.
                    foreach (var stale in newestFirst
                        .Where(backup => !string.Equals(backup.Path, keepPath, StringComparison.OrdinalIgnoreCase))
                        .Skip(keepCount))
                    {
                        var file = new FileInfo(stale.Path);
                        if (_unwritableBackupFolders.ContainsKey(file.DirectoryName ?? string.Empty))
                        {
                            keptInUnwritableFolders.Add(file);
                            continue;
                        }

                        if (RetryPolicies.DeleteFileWithRetry(file.FullName, out var deleteError, 3))
                            Console.WriteLine($"Deleted old versioned backup: {file.Name}");
                        else
                            deletionFailures.Add(DescribeUndeletableBackup(file, deleteError));
                    }
                }

                ReportBackupRotationProblems(
                    VersionedBackupsKeptPerKind,
                    deletionFailures,
                    keptInUnwritableFolders);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in MaintainVersionedBackupLimit: {ex.Message}");
                Task.Run(() => _reportError(ex, "MaintainVersionedBackupLimitError"));
            }
        }

        /// <summary>
        /// Tries the destinations in order with the write probe and returns the first that passes,
        /// printing when a later one is used. Each failing folder is stored under its path without
        /// a trailing separator, the form FileInfo.DirectoryName gives, so rotation can find it.
        /// Errors other than IO, access or security errors propagate; when all fail, an
        /// UnauthorizedAccessException wraps the last failure.
        /// </summary>
        private string ResolveWritableBackupFolderPath()
        {
            Exception lastWriteFailure = null;
            _unwritableBackupFolders.Clear();
            var destinations = GetBackupFolderPaths();
            for (int index = 0; index < destinations.Count; index++)
            {
                string directory = destinations[index];
                try
                {
                    _ensureDirectoryWritable(directory);
                    // Positions 1 and 2 are the Documents recovery and LocalAppData folders in the
                    // default list from GetBackupFolderPaths.
                    if (index == 1)
                        Console.WriteLine($"Primary backup directory is unavailable; using Documents recovery directory: {directory}");
                    else if (index > 1)
                        Console.WriteLine($"Documents backup directories are unavailable; using LocalAppData fallback: {directory}");
                    return directory;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    lastWriteFailure = ex;
                    _unwritableBackupFolders[Path.TrimEndingDirectorySeparator(directory)] = ex;
                    WriteDebugLog($"Backup destination is not writable: {directory}", ex);
                }
            }

            throw new UnauthorizedAccessException(
                "Neither the primary nor fallback backup directory is writable.",
                lastWriteFailure);
        }

        /// <summary>
        /// Creates the folder if needed, writes one byte to a fresh probe file, renames it and
        /// deletes it; any failing step throws to the caller. The finally block removes whichever
        /// probe name is left without masking that exception.
        /// </summary>
        private static void EnsureDirectoryWritable(string directoryPath)
        {
            Directory.CreateDirectory(directoryPath);

            string token = Guid.NewGuid().ToString("N");
            string temporaryPath = Path.Combine(directoryPath, $".launcher-backup-write-test-{token}.tmp");
            string readyPath = Path.Combine(directoryPath, $".launcher-backup-write-test-{token}.ready");
            try
            {
                // With a one-byte buffer the write reaches the file system by the Flush rather
                // than staying in a managed buffer.
                using (var stream = new FileStream(
                           temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                           bufferSize: 1, FileOptions.None))
                {
                    // Actually writing a byte proves the folder accepts new data.
                    stream.WriteByte(0);
                    stream.Flush();
                }

                // Rename and delete must both succeed: users have backup
                // folders that permit creation but prohibit one or neither.
                File.Move(temporaryPath, readyPath);
                File.Delete(readyPath);
            }
            finally
            {
                TryDeleteWriteProbe(temporaryPath);
                TryDeleteWriteProbe(readyPath);
            }
        }

        private static void TryDeleteWriteProbe(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // Any stale probe is zero bytes and has a high-entropy, app-
                // prefixed name; it must not hide the original write error.
            }
        }

        /// <summary>
        /// Recursively writes a folder into the backup zip, files before subfolders. Each file is
        /// read fully into memory with full sharing, so files the game keeps open are still copied,
        /// and is skipped if it is or becomes larger than MaxBackedUpFileBytes. A failure on one
        /// file or subfolder is printed and skipped, a failure listing this folder ends it quietly,
        /// and only cancellation propagates. Unlike the report variant, archives and private files
        /// are included.
        /// </summary>
        private void CompressFolderWithBuffering(string path, ZipOutputStream zipStream, int folderOffset, CancellationToken cancellationToken)
        {
            WriteDebugLog($"Starting compression of folder: {path}");
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Create a buffer for reading files in chunks
                byte[] buffer = new byte[8192];
                WriteDebugLog("Created 8KB buffer for file processing");

                // First add files in the current directory
                foreach (string file in Directory.EnumerateFiles(path))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    WriteDebugLog($"Processing file: {Path.GetFileName(file)}");
                    try
                    {
                        var fileInfo = new FileInfo(file);
                        WriteDebugLog($"File size: {fileInfo.Length} bytes ({fileInfo.Length / 1024} KB)");

                        // Skip very large files to prevent memory issues (>100MB)
                        if (fileInfo.Length > MaxBackedUpFileBytes)
                        {
                            WriteDebugLog($"Skipping large file (>100MB): {file}");
                            Console.WriteLine($"Skipping large file: {file} ({fileInfo.Length / 1024 / 1024} MB)");
                            continue;
                        }

                        WriteDebugLog($"Opening file for reading: {file}");
                        byte[] fileBytes;
                        // Reading into memory first makes the entry size the count of bytes
                        // actually read, even if the file changes length after it was listed; the
                        // buffer's initial capacity is the listed length, capped so the cast to
                        // int cannot overflow.
                        using (var sourceFile = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                        using (var memoryStream = new MemoryStream((int)Math.Min(fileInfo.Length, MaxBackedUpFileBytes)))
                        {
                            int sourceBytes;
                            while ((sourceBytes = sourceFile.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                memoryStream.Write(buffer, 0, sourceBytes);

                                // Safety check in case the file size changed during reading
                                if (memoryStream.Length > MaxBackedUpFileBytes)
                                {
                                    // File grew too big during reading, stop early
                                    break;
                                }
                            }

                            // After the early break the array holds slightly more than the cap,
                            // which the next check rejects.
                            fileBytes = memoryStream.ToArray();
                        }

                        // Final safety check - skip if file grew beyond 100MB during reading
                        if (fileBytes.Length > MaxBackedUpFileBytes)
                        {
                            WriteDebugLog($"Skipping file that grew past 100MB while reading: {file}");
                            continue;
                        }

                        string entryName = file.Substring(folderOffset);
                        // Remove any potential path traversal
                        entryName = ZipEntry.CleanName(entryName);
                        WriteDebugLog($"ZIP entry name: {entryName}");

                        // The entry keeps the file's last write time, which ArchiveMatchesFolder
                        // later compares with the live file within two seconds.
                        var zipEntry = new ZipEntry(entryName)
                        {
                            DateTime = fileInfo.LastWriteTime,
                            Size = fileBytes.Length
                        };

                        WriteDebugLog($"Adding ZIP entry: {entryName}");
                        zipStream.PutNextEntry(zipEntry);
                        zipStream.Write(fileBytes, 0, fileBytes.Length);
                        zipStream.CloseEntry();
                        WriteDebugLog($"Successfully added file to ZIP: {entryName}");
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        WriteDebugLog($"Error processing file {file}", ex);
                        Console.WriteLine($"Error processing file {file} for backup: {ex.Message}. Skipping this file.");
                        // Continue with other files instead of failing completely
                    }
                }

                // Then process subdirectories
                foreach (string directory in Directory.EnumerateDirectories(path))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    WriteDebugLog($"Processing subdirectory: {Path.GetFileName(directory)}");
                    try
                    {
                        // Recursive call to process subdirectory
                        CompressFolderWithBuffering(directory, zipStream, folderOffset, cancellationToken);
                        WriteDebugLog($"Successfully processed subdirectory: {Path.GetFileName(directory)}");
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        WriteDebugLog($"Error compressing folder {directory}", ex);
                        Console.WriteLine($"Error compressing folder {directory}: {ex.Message}");
                        // Continue with other directories instead of failing completely
                    }
                }

                WriteDebugLog($"Completed compression of folder: {path}");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                WriteDebugLog($"Error in CompressFolderWithBuffering for path: {path}", ex);
                Console.WriteLine($"Error in CompressFolderWithBuffering: {ex.Message}");
                // Don't rethrow - we want this to be a best-effort operation
            }
        }

        // Gets the size of a directory and its contents.
        private long GetDirectorySize(string folderPath, CancellationToken cancellationToken)
        {
            // Wraps the path for the recursive overload; the path itself is not checked here.
            DirectoryInfo directoryInfo = new DirectoryInfo(folderPath);
            return GetDirectorySize(directoryInfo, cancellationToken);
        }

        /// <summary>
        /// Same total without a way to cancel.
        /// </summary>
        private long GetDirectorySize(string folderPath)
        {
            return GetDirectorySize(folderPath, CancellationToken.None);
        }

        // Gets the size of a directory and its contents.
        private long GetDirectorySize(DirectoryInfo directoryInfo, CancellationToken cancellationToken)
        {
            // Adds the lengths of this folder's files and, recursively, of each subfolder. A
            // non-cancellation error at one level returns 0 for that level and discards what it
            // had summed, while the parent keeps summing its other subfolders. Example: a root
            // with 10 bytes of files and an unreadable subfolder totals 10.
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                long size = 0;

                // Add file sizes
                foreach (FileInfo file in directoryInfo.EnumerateFiles())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    size += file.Length;
                }

                // Add directory sizes
                foreach (DirectoryInfo subdirectory in directoryInfo.EnumerateDirectories())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    size += GetDirectorySize(subdirectory, cancellationToken);
                }

                return size;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error calculating directory size: {ex.Message}");
                return 0; // Return 0 if we can't calculate the size
            }
        }

        // Compresses a folder and its contents into a ZIP file.
        private void CompressFolder(string path, ZipOutputStream zipStream, int folderOffset)
        {
            // Same as CompressFolderWithBuffering without a way to cancel.
            CompressFolderWithBuffering(path, zipStream, folderOffset, CancellationToken.None);
        }

        // Maintains a limit on the number of backups
        public void MaintainBackupLimit(string suffix = "_CoABackup", int limit = 10)
        {
            // Deletes old backups of one kind across all destinations. The daily suffix uses
            // SelectDailyBackupsToDelete, damaged archives included; any other suffix keeps the
            // newest limit archives by parsed name time and deletes the rest. Each deletion goes
            // through RetryPolicies.DeleteFileWithRetry, passing 3; files in folders that failed
            // the latest write probe are kept. Problems are reported afterwards, and an unexpected
            // error is reported and swallowed.
            try
            {
                // Daily backups rotate with the damaged-archive rules; other
                // kinds simply keep the newest ones up to the limit.
                var toDelete = (suffix == DailyBackupSuffix
                        ? SelectDailyBackupsToDelete(EnumerateDailyBackups(), limit)
                        : EnumerateBackupsBySuffix(suffix).Skip(limit).Select(fi => fi.FullName))
                    .ToList();
                var deletionFailures = new List<string>();
                var keptInUnwritableFolders = new List<FileInfo>();

                foreach (var file in toDelete.Select(path => new FileInfo(path)).ToList())
                {
                    // Files in a folder that failed the write test are kept and reported.
                    if (_unwritableBackupFolders.ContainsKey(file.DirectoryName ?? string.Empty))
                    {
                        keptInUnwritableFolders.Add(file);
                        continue;
                    }

                    if (RetryPolicies.DeleteFileWithRetry(file.FullName, out var deleteError, 3))
                        Console.WriteLine($"Deleted old backup: {file.Name}");
                    else
                    {
                        Console.WriteLine($"Failed to delete old backup {file.Name} after all retries");
                        deletionFailures.Add(DescribeUndeletableBackup(file, deleteError));
                    }
                }

                ReportBackupRotationProblems(limit, deletionFailures, keptInUnwritableFolders);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in MaintainBackupLimit: {ex.Message}");
                Task.Run(() => App.LogErrorAndUpload(ex, "MaintainBackupLimitError"));
            }
        }

        // A strike day stays in the retention queue where it was detected, with
        // the three newest damaged archives and the good backup each of them
        // displaced added beyond the limit.
        internal static List<string> SelectDailyBackupsToDelete(
            IReadOnlyList<DailyBackupFile> newestFirst, int limit)
        {
            // Keeps the newest limit good archives, then for each of the three newest damaged
            // archives keeps it and the newest good archive older than it, and deletes everything
            // else, older damaged archives included. Example with limit 2 and newest first G5, G4,
            // D3, G2, G1: G5 and G4 stay by the limit, D3 stays and brings G2 with it, so only G1
            // is deleted.
            var goodBackups = newestFirst.Where(backup => !backup.Damaged).ToList();
            var kept = new HashSet<string>(
                goodBackups.Take(limit).Select(backup => backup.Path), StringComparer.OrdinalIgnoreCase);
            foreach (var damaged in newestFirst.Where(backup => backup.Damaged).Take(DamagedBackupsKept))
            {
                kept.Add(damaged.Path);
                // FindIndex on the newest-first good list gives the newest good archive older than
                // the damaged one; when there is none, nothing extra is kept.
                int displaced = goodBackups.FindIndex(backup => backup.Time < damaged.Time);
                if (displaced >= 0)
                    kept.Add(goodBackups[displaced].Path);
            }

            return newestFirst.Where(backup => !kept.Contains(backup.Path)).Select(backup => backup.Path).ToList();
        }

        /// <summary>
        /// Lists archives with the given suffix, newest first. The glob uses the suffix as given,
        /// the filter checks the name ends with it minus leading underscores, and the sort parses
        /// the text before "_" plus that remainder; names that do not end so, or whose stamp does
        /// not parse, sort last at DateTime.MinValue.
        /// </summary>
        private IEnumerable<FileInfo> EnumerateBackupsBySuffix(string suffix)
        {
            string nameSuffix = "_" + suffix.TrimStart('_');

            return EnumerateBackupFiles($"*{suffix}.zip")
                .Select(filePath => new FileInfo(filePath))
                .Where(fi => Path.GetFileNameWithoutExtension(fi.Name).EndsWith(suffix.TrimStart('_')))
                .OrderByDescending(fi =>
                {
                    string fileName = Path.GetFileNameWithoutExtension(fi.Name);
                    if (!fileName.EndsWith(nameSuffix))
                        return DateTime.MinValue;
                    string timestamp = fileName[..^nameSuffix.Length];
                    return ParseBackupTimestamp(timestamp);
                });
        }

        /// <summary>
        /// Sends up to two background reports, one for failed deletions and one for archives kept
        /// in unwritable folders, each naming the folder of LastCreatedBackupPath and its role, or
        /// "unknown" when no archive was written. Nothing is sent when both lists are empty. The
        /// second report groups kept files by folder and adds each folder's probe exception, with
        /// the probe's hex id replaced by WriteProbeId.
        /// </summary>
        private void ReportBackupRotationProblems(
            int limit, List<string> deletionFailures, List<FileInfo> keptInUnwritableFolders)
        {
            if (deletionFailures.Count == 0 && keptInUnwritableFolders.Count == 0)
                return;

            string destination = Path.GetDirectoryName(LastCreatedBackupPath ?? string.Empty);
            string currentDestination = string.IsNullOrEmpty(destination)
                ? "new_backups_folder=unknown"
                : $"new_backups_folder={destination} role={DescribeBackupFolderRole(destination)}";

            if (deletionFailures.Count > 0)
            {
                var details = new StringBuilder()
                    .Append($"Could not delete {deletionFailures.Count} old backup(s) beyond the limit of {limit}; they stay on disk.")
                    .AppendLine().Append(currentDestination);
                foreach (string failure in deletionFailures)
                    details.AppendLine().Append(failure);
                var error = new IOException(details.ToString());
                Task.Run(() => _reportError(error, "MaintainBackupLimitDeletionError"));
            }

            if (keptInUnwritableFolders.Count > 0)
            {
                var details = new StringBuilder()
                    .Append($"Kept {keptInUnwritableFolders.Count} old backup(s) beyond the limit of {limit} because their folder failed the launcher's write test; new backups go to another folder.")
                    .AppendLine().Append(currentDestination);
                foreach (var folder in keptInUnwritableFolders.GroupBy(file => file.DirectoryName, StringComparer.OrdinalIgnoreCase))
                {
                    // Each key here was found in _unwritableBackupFolders before its file was
                    // added, so the lookup succeeds while the map is unchanged.
                    var error = _unwritableBackupFolders[folder.Key];
                    details.AppendLine().Append($"folder={folder.Key} role={DescribeBackupFolderRole(folder.Key)} kept_files={folder.Count()} write_test={error.GetType().Name} {LauncherErrorReportService.DescribeHResult(error.HResult)} message={WriteProbeId.Replace(error.Message, "<id>")}");
                }
                var error2 = new UnauthorizedAccessException(details.ToString());
                Task.Run(() => _reportError(error2, "BackupFolderNotWritable"));
            }
        }

        /// <summary>
        /// Builds one line: path, folder role, error type and HResult text, the file's current
        /// attributes and size after a refresh (or that it is gone, or why that could not be read),
        /// then the error message.
        /// </summary>
        private string DescribeUndeletableBackup(FileInfo file, Exception error)
        {
            var details = new StringBuilder()
                .Append("file=").Append(file.FullName)
                .Append(" role=").Append(DescribeBackupFolderRole(file.DirectoryName));
            details.Append(error == null
                ? " error=unknown"
                : $" error={error.GetType().Name} {LauncherErrorReportService.DescribeHResult(error.HResult)}");
            try
            {
                file.Refresh();
                details.Append(file.Exists
                    ? $" attributes={file.Attributes} size={file.Length}"
                    : " file_exists=False");
            }
            catch (Exception stateError)
            {
                details.Append(" file_state_error=").Append(stateError.GetType().Name);
            }
            if (error != null)
                details.Append(" message=").Append(error.Message);
            return details.ToString();
        }

        /// <summary>
        /// Maps a folder to its position in GetBackupFolderPaths, compared case-insensitively
        /// without a trailing separator; the argument is expected without one, as
        /// FileInfo.DirectoryName and Path.GetDirectoryName give it. Folders outside the list are
        /// "unknown".
        /// </summary>
        private string DescribeBackupFolderRole(string directory)
        {
            var destinations = GetBackupFolderPaths();
            for (int index = 0; index < destinations.Count; index++)
            {
                if (string.Equals(Path.TrimEndingDirectorySeparator(destinations[index]), directory,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return index switch
                    {
                        0 => "primary",
                        1 => "documents_recovery",
                        2 => "local_fallback",
                        _ => $"folder_{index}"
                    };
                }
            }
            return "unknown";
        }

        /// <summary>
        /// For the daily suffix returns the newest daily archive in any destination, a damaged one
        /// included; otherwise the newest by the suffix rules. Null when there is none or listing
        /// fails.
        /// </summary>
        public string GetLatestBackup(string suffix = "_CoABackup")
        {
            try
            {
                return suffix == DailyBackupSuffix
                    ? EnumerateDailyBackups().Select(backup => backup.Path).FirstOrDefault()
                    : EnumerateBackupsBySuffix(suffix).FirstOrDefault()?.FullName;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error getting latest backup: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Validates the archive fully and checks that every entry resolves inside the settings
        /// folder before touching it, then deletes the folder's top-level files and subfolders,
        /// printing those it cannot remove, and extracts every entry over what remains. It does not
        /// take the backup gate. Returns false for a missing or invalid archive, an entry outside
        /// the folder, or any exception, which may come after the folder was already cleared.
        /// </summary>
        public bool RestoreBackup(string backupFilePath)
        {
            try
            {
                // Check if backup file exists
                if (!File.Exists(backupFilePath))
                {
                    Console.WriteLine($"Backup file not found: {backupFilePath}");
                    return false;
                }

                // Get interface save path
                string interfaceSavePath = GetInterfaceSavePath();

                // Create directory if it doesn't exist
                if (!Directory.Exists(interfaceSavePath))
                {
                    // The source is resolved as for a backup, so a restore writes where backups
                    // read from; when it does not exist it is created.
                    Directory.CreateDirectory(interfaceSavePath);
                }

                // Extract zip file
                Console.WriteLine($"Restoring backup from: {backupFilePath}");

                // Test the ZIP file before attempting to extract
                var validation = ValidateZipFile(backupFilePath);
                if (!validation.isValid)
                {
                    Console.WriteLine($"Invalid backup file: {validation.message}");
                    return false;
                }

                using (FileStream fsInput = File.OpenRead(backupFilePath))
                using (ZipFile zipFile = new ZipFile(fsInput))
                {
                    // Validate everything before touching the current settings folder.
                    foreach (ZipEntry entry in zipFile)
                    {
                        if (!TryResolveExtractionPath(interfaceSavePath, entry.Name, out _))
                        {
                            Console.WriteLine($"Invalid backup entry outside settings directory: {entry.Name}");
                            return false;
                        }
                    }
                    // Clear existing content first
                    try
                    {
                        // Collects items that could not be deleted
                        var existingItems = new List<string>();

                        // Try to delete existing files
                        foreach (string existingFile in Directory.GetFiles(interfaceSavePath))
                        {
                            try
                            {
                                File.Delete(existingFile);
                            }
                            catch (Exception ex)
                            {
                                existingItems.Add($"File {Path.GetFileName(existingFile)}: {ex.Message}");
                            }
                        }

                        // Try to delete existing directories
                        foreach (string existingDir in Directory.GetDirectories(interfaceSavePath))
                        {
                            try
                            {
                                Directory.Delete(existingDir, true);
                            }
                            catch (Exception ex)
                            {
                                existingItems.Add($"Directory {Path.GetFileName(existingDir)}: {ex.Message}");
                            }
                        }

                        // If there were any issues with existing content
                        if (existingItems.Any())
                        {
                            Console.WriteLine($"Some files/folders could not be deleted: {string.Join(", ", existingItems)}");
                            // Continue anyway - files will be overwritten
                        }
                    }
                    catch (Exception cleanupEx)
                    {
                        Console.WriteLine($"Error clearing existing content: {cleanupEx.Message}");
                        // Continue anyway - we'll try to overwrite files
                    }

                    // Extract each entry
                    foreach (ZipEntry entry in zipFile)
                    {
                        // Checked again to obtain the path to write; the earlier pass over the
                        // same entries makes this throw unexpected.
                        if (!TryResolveExtractionPath(interfaceSavePath, entry.Name, out string fullPath))
                        {
                            throw new InvalidDataException($"Backup entry '{entry.Name}' resolves outside the settings directory.");
                        }

                        // Create directory if needed
                        string directoryPath = Path.GetDirectoryName(fullPath);
                        if (!string.IsNullOrEmpty(directoryPath))
                        {
                            Directory.CreateDirectory(directoryPath);
                        }

                        // Directory entries only create their folder above; file entries replace
                        // any file of the same name.
                        if (!entry.IsDirectory)
                        {
                            using (Stream entryStream = zipFile.GetInputStream(entry))
                            using (FileStream fileWriter = File.Create(fullPath))
                            {
                                entryStream.CopyTo(fileWriter);
                            }
                        }
                    }
                }

                Console.WriteLine("Backup restored successfully.");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error restoring backup: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Resolves entryName under destinationDirectory and accepts it only if the full path
        /// starts with the folder plus a separator, ignoring case on Windows only. Example: folder
        /// "C:\S" with entry "..\x.lua" gives "C:\x.lua", rejected; the added separator also
        /// rejects a sibling such as "C:\Sx\a.lua". Blank inputs return false.
        /// </summary>
        internal static bool TryResolveExtractionPath(string destinationDirectory, string entryName, out string fullPath)
        {
            fullPath = string.Empty;
            if (string.IsNullOrWhiteSpace(destinationDirectory) || string.IsNullOrWhiteSpace(entryName))
                return false;

            string destinationRoot = Path.GetFullPath(destinationDirectory);
            if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar))
                destinationRoot += Path.DirectorySeparatorChar;

            fullPath = Path.GetFullPath(Path.Combine(destinationRoot, entryName));
            var comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            return fullPath.StartsWith(destinationRoot, comparison);
        }

        /// <summary>
        /// Opens the archive, runs the library's archive test with data checking, then decompresses
        /// every file entry to its end. The first failure is returned as false with a message; an
        /// archive that cannot be opened gives the open error. When every entry reads, returns true
        /// with an empty message.
        /// </summary>
        private (bool isValid, string message) ValidateZipFile(string filePath)
        {
            try
            {
                using (FileStream fsInput = File.OpenRead(filePath))
                using (ZipFile zipFile = new ZipFile(fsInput))
                {
                    // Test if we can read the basic zip structure
                    if (!zipFile.TestArchive(true))
                    {
                        return (false, "Basic ZIP structure test failed");
                    }

                    // Try to read each entry to verify integrity
                    foreach (ZipEntry entry in zipFile)
                    {
                        try
                        {
                            // Read every file entry in full
                            if (entry.IsFile)
                            {
                                using (Stream testStream = zipFile.GetInputStream(entry))
                                {
                                    byte[] testBuffer = new byte[4096];
                                    while (testStream.Read(testBuffer, 0, testBuffer.Length) > 0)
                                    {
                                        // Keep reading to test full entry
                                    }
                                }
                            }
                        }
                        catch (Exception entryEx)
                        {
                            return (false, $"Failed to read entry '{entry.Name}': {entryEx.Message}");
                        }
                    }

                    return (true, "");
                }
            }
            catch (Exception ex)
            {
                return (false, $"Failed to open ZIP file: {ex.Message}");
            }
        }

        /// <summary>
        /// A file that does not exist counts as deleted and returns true; only an exception from
        /// the delete returns false.
        /// </summary>
        public bool DeleteBackup(string backupFilePath)
        {
            try
            {
                if (File.Exists(backupFilePath))
                {
                    File.Delete(backupFilePath);
                    Console.WriteLine($"Deleted backup: {backupFilePath}");
                    return true;
                }

                return true; // File doesn't exist, so "deletion" is successful
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting backup: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Visits the settings folder and its direct subfolders and counts the folders where
        /// SaveVariables.lua was deleted; a folder lacking either SaveVariables.lua or
        /// SaveVariables-Default.lua is left alone. A missing folder, after trying the OneDrive
        /// alternative, returns 0, as does any unexpected error, which is also reported.
        /// </summary>
        public int CleanupSaveVariables()
        {
            try
            {
                string interfaceSavePath = GetInterfaceSavePath();
                int itemsCleaned = 0;
                
                // Validate path exists
                if (!Directory.Exists(interfaceSavePath))
                {
                    // Try alternative OneDrive path if it contains OneDrive
                    if (interfaceSavePath.Contains("OneDrive"))
                    {
                        string newPath = TryAlternativeOneDrivePath(interfaceSavePath);
                        if (newPath != interfaceSavePath && Directory.Exists(newPath))
                        {
                            interfaceSavePath = newPath;
                        }
                        else
                        {
                            Console.WriteLine("Interface save path does not exist. Skipping SaveVariables cleanup.");
                            return 0;
                        }
                    }
                    else
                    {
                        Console.WriteLine("Interface save path does not exist. Skipping SaveVariables cleanup.");
                        return 0;
                    }
                }
                
                // First, handle the cleanup in the main folder
                try
                {
                    if (ProcessFolderForSaveVariables(interfaceSavePath))
                    {
                        itemsCleaned++;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error processing main folder: {ex.Message}");
                    // Continue to subfolders
                }

                // Then handle subfolders
                try
                {
                    string[] subdirectories = Directory.GetDirectories(interfaceSavePath);
                    foreach (var directory in subdirectories)
                    {
                        try
                        {
                            if (ProcessFolderForSaveVariables(directory))
                            {
                                itemsCleaned++;
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Error processing folder {directory}: {ex.Message}");
                            // Continue with other folders
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error getting subdirectories: {ex.Message}");
                    // Main cleanup may have been done
                }
                
                Console.WriteLine($"SaveVariables cleanup completed. Cleaned up {itemsCleaned} files.");
                return itemsCleaned;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error during SaveVariables cleanup: {ex.Message}");
                Task.Run(() => App.LogErrorAndUpload(ex, "SaveVariablesCleanupError"));
                // Return 0 to indicate nothing was cleaned but the process should continue
                return 0;
            }
        }

        private bool ProcessFolderForSaveVariables(string folderPath)
        {
            try
            {
                // Deletion requires the default file beside SaveVariables.lua; otherwise the
                // folder is skipped.
                string saveVariablesPath = Path.Combine(folderPath, "SaveVariables.lua");
                string saveVariablesDefaultPath = Path.Combine(folderPath, "SaveVariables-Default.lua");
                
                // Skip if either file doesn't exist
                if (!File.Exists(saveVariablesPath) || !File.Exists(saveVariablesDefaultPath))
                {
                    return false;
                }
                
                // Use a policy for better handling locked files
                var policy = Policy
                    .Handle<IOException>()
                    .Or<UnauthorizedAccessException>()
                    .WaitAndRetry(
                        retryCount: 3,
                        sleepDurationProvider: retryAttempt => 
                            TimeSpan.FromMilliseconds(200 * Math.Pow(2, retryAttempt - 1)) +
                            TimeSpan.FromMilliseconds(new Random().Next(50)),
                        onRetry: (exception, timespan, retryCount, context) =>
                        {
                            Console.WriteLine($"Attempt {retryCount} to delete file {saveVariablesPath} failed: {exception.Message}. Retrying in {timespan.TotalMilliseconds}ms...");
                        });
                
                try
                {
                    policy.Execute(() => {
                        File.Delete(saveVariablesPath);
                    });
                    Console.WriteLine($"Deleted SaveVariables.lua in {folderPath}");
                    return true;
                }
                catch (Exception exAfterRetries)
                {
                    Console.WriteLine($"Could not delete file {saveVariablesPath} after multiple attempts: {exAfterRetries.Message}");
                    // Continue with other folders, don't throw
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error processing folder {folderPath}: {ex.Message}");
                // Allow other folders to be processed
                return false;
            }
        }

        /// <summary>
        /// Cleans up SaveVariables-[AddonFolder] files to solve addon configuration issues.
        /// This method should be called after updating any addon.
        /// </summary>
        /// <returns>Number of items cleaned (successful operations)</returns>
        public int CleanupAddonSaveVariables(string addonName)
        {
            // Same pattern as CleanupSaveVariables for SaveVariables-<addonName>.lua, with no
            // condition on other files; addonName goes straight into the file name and the report
            // category.
            try
            {
                string interfaceSavePath = GetInterfaceSavePath();
                int itemsCleaned = 0;

                // Validate path exists
                if (!Directory.Exists(interfaceSavePath))
                {
                    // Try alternative OneDrive path if it contains OneDrive
                    if (interfaceSavePath.Contains("OneDrive"))
                    {
                        string newPath = TryAlternativeOneDrivePath(interfaceSavePath);
                        if (newPath != interfaceSavePath && Directory.Exists(newPath))
                        {
                            interfaceSavePath = newPath;
                        }
                        else
                        {
                            Console.WriteLine($"Interface save path does not exist. Skipping {addonName} SaveVariables cleanup.");
                            return 0;
                        }
                    }
                    else
                    {
                        Console.WriteLine($"Interface save path does not exist. Skipping {addonName} SaveVariables cleanup.");
                        return 0;
                    }
                }

                // First, handle the cleanup in the main folder
                try
                {
                    if (ProcessFolderForAddonSaveVariables(interfaceSavePath, addonName))
                    {
                        itemsCleaned++;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error processing main folder for addon {addonName}: {ex.Message}");
                    // Continue to subfolders
                }
                
                // Then handle subfolders
                try
                {
                    string[] subdirectories = Directory.GetDirectories(interfaceSavePath);
                    foreach (var directory in subdirectories)
                    {
                        try
                        {
                            if (ProcessFolderForAddonSaveVariables(directory, addonName))
                            {
                                itemsCleaned++;
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Error processing folder {directory} for addon {addonName}: {ex.Message}");
                            // Continue with other folders
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error getting subdirectories: {ex.Message}");
                    // Main cleanup may have been done
                }
                
                Console.WriteLine($"{addonName} SaveVariables cleanup completed. Cleaned up {itemsCleaned} files.");
                return itemsCleaned;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error during {addonName} SaveVariables cleanup: {ex.Message}");
                Task.Run(() => App.LogErrorAndUpload(ex, $"{addonName}SaveVariablesCleanupError"));
                // Return 0 to indicate nothing was cleaned but the process should continue
                return 0;
            }
        }

        /// <summary>
        /// Deletes the addon's file with the same retry schedule; returns false when the file is
        /// absent or could not be deleted.
        /// </summary>
        private bool ProcessFolderForAddonSaveVariables(string folderPath, string addonName)
        {
            try
            {
                string saveVariablesAddonPath = Path.Combine(folderPath, $"SaveVariables-{addonName}.lua");
                
                if (File.Exists(saveVariablesAddonPath))
                {
                    // Use a policy for better handling locked files
                    var policy = Policy
                        .Handle<IOException>()
                        .Or<UnauthorizedAccessException>()
                        .WaitAndRetry(
                            retryCount: 3,
                            sleepDurationProvider: retryAttempt => 
                                TimeSpan.FromMilliseconds(200 * Math.Pow(2, retryAttempt - 1)) +
                                TimeSpan.FromMilliseconds(new Random().Next(50)),
                            onRetry: (exception, timespan, retryCount, context) =>
                            {
                                Console.WriteLine($"Attempt {retryCount} to delete file {saveVariablesAddonPath} failed: {exception.Message}. Retrying in {timespan.TotalMilliseconds}ms...");
                            });
                    
                    try
                    {
                        policy.Execute(() => {
                            File.Delete(saveVariablesAddonPath);
                        });
                        Console.WriteLine($"Deleted {Path.GetFileName(saveVariablesAddonPath)} in {folderPath}");
                        return true;
                    }
                    catch (Exception exAfterRetries)
                    {
                        Console.WriteLine($"Could not delete file {saveVariablesAddonPath} after multiple attempts: {exAfterRetries.Message}");
                        // Continue with other folders, don't throw
                        return false;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error processing folder {folderPath} for addon {addonName}: {ex.Message}");
                // Allow other folders to be processed
                return false;
            }
        }

        /// <summary>
        /// Same as the cancellable overload without a way to cancel.
        /// </summary>
        public (string archivePath, long folderSize) CreateSettingsArchiveForReport()
        {
            return CreateSettingsArchiveForReport(CancellationToken.None);
        }

        /// <summary>
        /// Builds a settings zip for error reports in the executable's folder. Returns null with 0
        /// when the folder is missing, empty or on any error; null with the folder size when the
        /// folder exceeds 50 MiB or the archive exceeds 5 MiB; otherwise the archive path and size.
        /// The caller owns the returned file; a failed or cancelled run deletes its partial archive
        /// in the finally block.
        /// </summary>
        public (string archivePath, long folderSize) CreateSettingsArchiveForReport(CancellationToken cancellationToken)
        {
            string settingsArchivePath = null;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                string interfaceSavePath = GetInterfaceSavePath();
                
                // Validate path exists
                string originalPath = null;
                if (!Directory.Exists(interfaceSavePath))
                {
                    // Try alternative OneDrive path if it contains OneDrive
                    if (interfaceSavePath.Contains("OneDrive"))
                    {
                        originalPath = TryAlternativeOneDrivePath(interfaceSavePath);
                        if (originalPath != interfaceSavePath && Directory.Exists(originalPath))
                        {
                            interfaceSavePath = originalPath;
                        }
                        else
                        {
                            Console.WriteLine("Interface save path does not exist for settings archive.");
                            return (null, 0);
                        }
                    }
                    else
                    {
                        Console.WriteLine("Interface save path does not exist for settings archive.");
                        return (null, 0);
                    }
                }
                
                // Check if folder exists and has content
                bool hasContent = false;
                foreach (string ignored in Directory.EnumerateFileSystemEntries(interfaceSavePath))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    hasContent = true;
                    break;
                }
                    
                if (!hasContent)
                {
                    Console.WriteLine("Interface save path is empty - no settings archive created.");
                    return (null, 0);
                }

                // Check folder size first to avoid empty archives
                long folderSize = 0;
                try 
                {
                    folderSize = GetDirectorySize(interfaceSavePath, cancellationToken);
                    Console.WriteLine($"Settings folder size: {folderSize / 1024 / 1024} MB");
                    
                    // Skip archive creation for very large folders to prevent memory issues
                    if (folderSize > 50 * 1024 * 1024) // 50MB limit
                    {
                        Console.WriteLine("Settings folder is too large (>50MB), skipping archive creation");
                        return (null, folderSize);
                    }
                }
                catch (Exception sizeEx)
                {
                    // A size error leaves folderSize at 0 and the archive is still attempted.
                    Console.WriteLine($"Error checking settings folder size: {sizeEx.Message}");
                }

                // Create settings archive in working directory with a unique name
                string appPath = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
                // The name is "SettingsBackup_", a 14-digit local timestamp and 8 hex digits of a
                // new Guid, so two reports in the same second get different names.
                string timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                string guid = Guid.NewGuid().ToString("N").Substring(0, 8);
                string settingsArchiveName = $"SettingsBackup_{timestamp}_{guid}.zip";
                settingsArchivePath = Path.Combine(appPath, settingsArchiveName);

                Console.WriteLine($"Creating settings archive at: {settingsArchivePath}");

                // Use a more robust compression approach with error handling
                using (var fsOut = File.Create(settingsArchivePath))
                using (var zipStream = new ZipOutputStream(fsOut))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    zipStream.SetLevel(3); // Fast compression

                    // Calculate folder offset to remove path duplication
                    int folderOffset = GetFolderOffset(interfaceSavePath);
                    
                    // Use the improved compression method that handles files better
                    CompressFolderForSettingsReport(interfaceSavePath, zipStream, folderOffset, cancellationToken);
                }

                cancellationToken.ThrowIfCancellationRequested();
                // Verify the archive was created and isn't too large
                var fileInfo = new FileInfo(settingsArchivePath);
                // 5 MiB is 5,242,880 bytes; a larger archive is deleted here and the folder size
                // is still returned.
                if (fileInfo.Length > 5 * 1024 * 1024) // 5MB limit
                {
                    Console.WriteLine($"Settings archive is too large ({fileInfo.Length / 1024 / 1024} MB), deleting and returning folder size");
                    try 
                    {
                        File.Delete(settingsArchivePath);
                    }
                    catch (Exception delEx)
                    {
                        Console.WriteLine($"Error deleting oversized archive: {delEx.Message}");
                    }
                    return (null, folderSize);
                }

                Console.WriteLine($"Settings archive created successfully: {fileInfo.Length / 1024} KB");
                string successfulArchivePath = settingsArchivePath;
                // Clearing the local hands the file to the caller, so the finally block keeps it.
                settingsArchivePath = null;
                return (successfulArchivePath, folderSize);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error creating settings archive: {ex.Message}");
                return (null, 0);
            }
            finally
            {
                if (!string.IsNullOrEmpty(settingsArchivePath))
                {
                    try { File.Delete(settingsArchivePath); }
                    catch (Exception ex) { Console.WriteLine($"Error cleaning up incomplete settings archive: {ex.Message}"); }
                }
            }
        }

        /// <summary>
        /// Handle returned by LockSettingsFolderAsync and TryLockSettingsFolderAsync; disposing it
        /// releases the static gate.
        /// </summary>
        private sealed class SettingsFolderLock : IDisposable
        {
            private int _released;

            public void Dispose()
            {
                // Exchange lets only the first Dispose release, so disposing twice cannot free a
                // slot someone else now holds.
                if (Interlocked.Exchange(ref _released, 1) == 0)
                    _backupGate.Release();
            }
        }

        /// <summary>
        /// Result of InspectSettingsSource; Ready is the only state in which an archive is written
        /// or the live folder is checked for damage.
        /// </summary>
        private enum SettingsSourceState
        {
            Ready,
            Missing,
            Empty,
            TooLarge
        }

    }
}
