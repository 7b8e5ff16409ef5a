/*
 * Manages launcher error logs on disk: password-protected zip archives whose text entries are read
 * and rewritten, plus date-based pruning of those archives and of plain logs. LauncherErrorArchive
 * rewrites an archive in four steps: it loads every existing entry into memory, merges in the
 * updates, writes a uniquely named temporary file beside the archive and swaps that file into
 * place. An error during writing therefore leaves the previous archive intact. Temporary and
 * backup files left behind by an interrupted swap have a name shape that
 * CleanupStaleTemporaryFiles matches later. LauncherErrorLogRetention reads report dates from file
 * names, removes files past the retention window and then caps how many archives remain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;

#nullable enable

namespace SoltaLor.Services
{
    /// <summary>
    /// Bookkeeping for queued and completed uploads; Clone gives an independent copy, so edits made
    /// through one holder do not show up in another.
    /// </summary>
    internal sealed class LauncherErrorUploadState
    {
        public List<LauncherPendingErrorReport> PendingReports { get; set; } = new();

        /// <summary>
        /// Keys compare case-insensitively; Clone passes the same comparer because a copied
        /// dictionary would otherwise fall back to case-sensitive keys.
        /// </summary>
        public Dictionary<string, string> UploadedSha256ByFile { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);

        public string? LastSuccessfulSha256 { get; set; }

        public DateTimeOffset? LastSuccessfulUploadUtc { get; set; }

        internal LauncherErrorUploadState Clone()
        {
            // The list and the dictionary are rebuilt and each pending report is cloned, so
            // adding, removing or editing entries in the copy leaves this instance untouched.
            return new LauncherErrorUploadState
            {
                PendingReports = PendingReports
                    .Select(report => report.Clone())
                    .ToList(),
                UploadedSha256ByFile = new Dictionary<string, string>(
                    UploadedSha256ByFile,
                    StringComparer.OrdinalIgnoreCase),
                LastSuccessfulSha256 = LastSuccessfulSha256,
                LastSuccessfulUploadUtc = LastSuccessfulUploadUtc
            };
        }
    }

    internal sealed class LauncherPendingErrorReport
    {
        public string FileName { get; set; } = string.Empty;

        public string LogDate { get; set; } = string.Empty;

        public string Sha256 { get; set; } = string.Empty;

        public DateTimeOffset FirstQueuedUtc { get; set; }

        public int FailureCount { get; set; }

        public DateTimeOffset NextAttemptUtc { get; set; }

        /// <summary>
        /// Copies all six properties; they are strings and value types, so the copy shares nothing
        /// mutable with the original.
        /// </summary>
        internal LauncherPendingErrorReport Clone()
        {
            return new LauncherPendingErrorReport
            {
                FileName = FileName,
                LogDate = LogDate,
                Sha256 = Sha256,
                FirstQueuedUtc = FirstQueuedUtc,
                FailureCount = FailureCount,
                NextAttemptUtc = NextAttemptUtc
            };
        }
    }

    internal static class LauncherErrorReportPaths
    {
        /// <summary>
        /// Produces a 64-character lowercase hex SHA-256 of the normalized full path. Trailing
        /// separators are dropped and the text is upper-cased with the invariant culture, so a
        /// relative path, a path with a trailing slash and one differing only in letter case all
        /// give the same key for the same folder.
        /// </summary>
        internal static string GetInstanceKey(string baseDirectory)
        {
            var normalizedPath = Path.GetFullPath(baseDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .ToUpperInvariant();
            var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalizedPath));
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        /// <summary>
        /// Accepts exactly 32 characters, each a digit or a lowercase letter a to f; uppercase hex
        /// and any other length are rejected.
        /// </summary>
        internal static bool IsValidInstanceId(string value)
        {
            return value.Length == 32 && value.All(character =>
                character is >= '0' and <= '9' or >= 'a' and <= 'f');
        }
    }

    internal static class LauncherErrorArchive
    {
        /// <summary>
        /// Only top-level files matching the pattern that contain ".tmp" or end in ".backup" are
        /// candidates, which is the shape WriteAtomically gives its temporary and backup files when
        /// the archive name starts with error_launcher_. Files written at or after the cutoff are
        /// kept.
        /// </summary>
        internal static void CleanupStaleTemporaryFiles(
            string directoryPath,
            DateTimeOffset olderThanUtc)
        {
            if (!Directory.Exists(directoryPath))
            {
                return;
            }

            // An enumeration error is logged and ends the pass; failures on single files are
            // swallowed by TryDelete, so one locked file does not stop the rest.
            try
            {
                var directory = new DirectoryInfo(directoryPath);
                foreach (var file in directory.GetFiles(
                    ".error_launcher_*",
                    SearchOption.TopDirectoryOnly)
                    .Where(file => file.Name.Contains(".tmp", StringComparison.OrdinalIgnoreCase) ||
                        file.Name.EndsWith(".backup", StringComparison.OrdinalIgnoreCase)))
                {
                    if (file.LastWriteTimeUtc >= olderThanUtc.UtcDateTime)
                    {
                        continue;
                    }

                    TryDelete(file.FullName);
                }
            }
            catch (Exception error)
            {
                Console.WriteLine(
                    $"[LAUNCHER_ERROR_REPORT] Unable to clean stale temporary files: {error.Message}");
            }
        }

        /// <summary>
        /// Returns an empty string both when the archive file is absent and when it has no such
        /// entry, so callers cannot tell the two cases apart. ReadWrite sharing lets the file be
        /// read while another handle has it open for writing.
        /// </summary>
        internal static string ReadEntry(string archivePath, string entryName, string password)
        {
            if (!File.Exists(archivePath))
            {
                return string.Empty;
            }

            using var fileStream = File.Open(archivePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var zipFile = new ZipFile(fileStream);
            zipFile.Password = password;
            var entry = zipFile.GetEntry(entryName);
            if (entry == null)
            {
                return string.Empty;
            }

            using var entryStream = zipFile.GetInputStream(entry);
            // BOM detection lets entries that carry a byte-order mark decode correctly;
            // WriteAtomically itself writes entries without one.
            using var reader = new StreamReader(entryStream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Convenience overload for one entry; it delegates to the dictionary form, so every other
        /// entry already in the archive is preserved.
        /// </summary>
        internal static void WriteAtomically(
            string archivePath,
            string entryName,
            string content,
            string password)
        {
            WriteAtomically(
                archivePath,
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    [entryName] = content
                },
                password);
        }

        /// <summary>
        /// Rewrites the whole archive: all existing content is loaded as text, updates overwrite
        /// matching names, and every entry is written to a new file. An exception while writing
        /// leaves the original archive unchanged, since only the finished temporary file is swapped
        /// in.
        /// </summary>
        internal static void WriteAtomically(
            string archivePath,
            IReadOnlyDictionary<string, string> updatedEntries,
            string password)
        {
            var directory = Path.GetDirectoryName(archivePath)!;
            Directory.CreateDirectory(directory);

            // The leading dot and a fresh GUID give a name that FileMode.CreateNew will not
            // collide with, and that CleanupStaleTemporaryFiles can recognize if the file is left
            // behind.
            var temporaryPath = Path.Combine(
                directory,
                $".{Path.GetFileName(archivePath)}.{Guid.NewGuid():N}.tmp");
            var backupPath = temporaryPath + ".backup";
            var currentEntries = ReadAllTextEntries(archivePath, password);
            foreach (var (rawEntryName, content) in updatedEntries)
            {
                // Update names are normalized with CleanName before merging so they match stored
                // entry names; because the dictionary is case-insensitive, a name differing only
                // in case replaces the existing value.
                var entryName = ZipEntry.CleanName(rawEntryName);
                currentEntries[entryName] = content;
            }

            try
            {
                using (var fileStream = new FileStream(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None))
                using (var zipStream = new ZipOutputStream(fileStream))
                {
                    // Compression level 3 on the 0 to 9 deflate scale; the password applies to
                    // every entry written after it is set.
                    zipStream.SetLevel(3);
                    zipStream.Password = password;

                    // Entries are written in case-insensitive name order, so the same set of
                    // entries is always stored in the same order.
                    foreach (var (entryName, content) in currentEntries
                        .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        var entry = new ZipEntry(ZipEntry.CleanName(entryName));
                        zipStream.PutNextEntry(entry);
                        // Text is stored as UTF-8 without a byte-order mark.
                        var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(content);
                        zipStream.Write(bytes, 0, bytes.Length);
                        zipStream.CloseEntry();
                    }
                }

                if (File.Exists(archivePath))
                {
                    try
                    {
                        // Replace swaps the finished file in and keeps the old archive at
                        // backupPath; where the platform lacks it, an overwriting move is used
                        // instead.
                        File.Replace(temporaryPath, archivePath, backupPath, ignoreMetadataErrors: true);
                    }
                    catch (PlatformNotSupportedException)
                    {
                        File.Move(temporaryPath, archivePath, overwrite: true);
                    }
                }
                else
                {
                    // A new archive needs only a plain move.
                    File.Move(temporaryPath, archivePath);
                }
            }
            finally
            {
                // After a successful swap the temporary file no longer exists, so these calls only
                // clean up after failures or remove the backup; their errors are ignored so they
                // cannot mask an exception from the write.
                TryDelete(temporaryPath);
                TryDelete(backupPath);
            }
        }

        private static Dictionary<string, string> ReadAllTextEntries(string archivePath, string password)
        {
            // Keys are case-insensitive, so if the archive holds two entries differing only in
            // case, the one read later wins. A missing archive yields an empty dictionary, so a
            // first write simply creates the entries.
            var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(archivePath))
            {
                return entries;
            }

            using var fileStream = File.Open(archivePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var zipFile = new ZipFile(fileStream)
            {
                Password = password
            };

            foreach (ZipEntry entry in zipFile)
            {
                // Directory entries are skipped; every file entry is decoded as UTF-8 text.
                if (!entry.IsFile)
                {
                    continue;
                }

                using var entryStream = zipFile.GetInputStream(entry);
                using var reader = new StreamReader(
                    entryStream,
                    Encoding.UTF8,
                    detectEncodingFromByteOrderMarks: true);
                entries[entry.Name] = reader.ReadToEnd();
            }

            return entries;
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns 64 lowercase hex characters; ReadWrite
        /// sharing allows hashing a file that is still open elsewhere.
        /// </summary>
        internal static string CalculateSha256(string filePath)
        {
            using var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }

        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }
    }

    internal static class LauncherErrorLogRetention
    {
        private const string ArchivePrefix = "error_launcher_";

        /// <summary>
        /// Deletes dated .zip and .log files older than the retention window, then trims archives
        /// by count. Retention is truncated to whole days and compared by calendar date. For
        /// example, with 7.5 days cutoffDate is seven days before localToday, so a report named for
        /// eight days ago is deleted and one named for seven days ago is kept. Files with no date
        /// in their name are judged instead by last write time against utcNow minus the full
        /// retention.
        /// </summary>
        internal static void Cleanup(
            string directoryPath,
            DateTime localToday,
            DateTimeOffset utcNow,
            TimeSpan retention,
            int maximumArchives)
        {
            if (!Directory.Exists(directoryPath))
            {
                return;
            }

            var cutoffDate = localToday.Date.AddDays(-(int)retention.TotalDays);
            var fallbackCutoffUtc = utcNow - retention;
            FileInfo[] files;
            try
            {
                files = new DirectoryInfo(directoryPath)
                    .GetFiles("error_launcher_*", SearchOption.TopDirectoryOnly)
                    .Where(file => file.Extension.Equals(".zip", StringComparison.OrdinalIgnoreCase) ||
                        file.Extension.Equals(".log", StringComparison.OrdinalIgnoreCase))
                    .ToArray();
            }
            catch (Exception error)
            {
                // A failed enumeration is logged and ends the pass, skipping the count trim as
                // well.
                Console.WriteLine($"[LAUNCHER_ERROR_REPORT] Unable to enumerate retained logs: {error.Message}");
                return;
            }

            foreach (var file in files)
            {
                var shouldDelete = TryGetRetainedReportDate(file.Name, out var reportDate)
                    ? reportDate.Date < cutoffDate
                    : file.LastWriteTimeUtc < fallbackCutoffUtc.UtcDateTime;
                if (shouldDelete)
                {
                    TryDelete(file);
                }
            }

            TrimArchives(directoryPath, maximumArchives);
        }

        /// <summary>
        /// Keeps the newest maximumArchives archives, ordered by the date in their name and then by
        /// last write time, and deletes the rest. The filter admits only names with a readable
        /// date, so GetArchiveSortDate always uses that date here. A zero or negative maximum
        /// deletes every matching archive.
        /// </summary>
        internal static void TrimArchives(string directoryPath, int maximumArchives)
        {
            if (!Directory.Exists(directoryPath))
            {
                return;
            }

            try
            {
                var archives = new DirectoryInfo(directoryPath)
                    .GetFiles("error_launcher_*.zip", SearchOption.TopDirectoryOnly)
                    .Where(file => IsRetainedLauncherErrorArchiveName(file.Name))
                    .OrderByDescending(GetArchiveSortDate)
                    .ThenByDescending(file => file.LastWriteTimeUtc)
                    .ToArray();
                foreach (var file in archives.Skip(Math.Max(0, maximumArchives)))
                {
                    TryDelete(file);
                }
            }
            catch (Exception error)
            {
                Console.WriteLine($"[LAUNCHER_ERROR_REPORT] Unable to trim launcher archives: {error.Message}");
            }
        }

        /// <summary>
        /// Only the canonical dated form qualifies; a name with a .legacy- marker fails because its
        /// text after the prefix does not parse as a date.
        /// </summary>
        internal static bool IsLauncherErrorArchiveName(string fileName)
        {
            return fileName.StartsWith(ArchivePrefix, StringComparison.OrdinalIgnoreCase) &&
                   fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) &&
                   TryGetReportDate(fileName, out _);
        }

        private static bool IsRetainedLauncherErrorArchiveName(string fileName)
        {
            return fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) &&
                   TryGetRetainedReportDate(fileName, out _);
        }

        /// <summary>
        /// Parses the text between the prefix and the extension with the exact format yyyy-MM-dd,
        /// so any extra characters make it fail; the parsed value has an unspecified DateTimeKind.
        /// </summary>
        internal static bool TryGetReportDate(string fileName, out DateTime reportDate)
        {
            reportDate = default;
            var extension = Path.GetExtension(fileName);
            if (!extension.Equals(".zip", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".log", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var baseName = Path.GetFileNameWithoutExtension(fileName);
            if (!baseName.StartsWith(ArchivePrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var rawDate = baseName[ArchivePrefix.Length..];
            return DateTime.TryParseExact(
                rawDate,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out reportDate);
        }

        /// <summary>
        /// Also accepts names with a ".legacy-" marker by cutting the base name at the first marker
        /// and re-checking the canonical form, so error_launcher_yyyy-MM-dd.legacy-2.zip is dated
        /// like error_launcher_yyyy-MM-dd.zip.
        /// </summary>
        private static bool TryGetRetainedReportDate(string fileName, out DateTime reportDate)
        {
            if (TryGetReportDate(fileName, out reportDate))
            {
                return true;
            }

            reportDate = default;
            var extension = Path.GetExtension(fileName);
            if (!extension.Equals(".zip", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".log", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var baseName = Path.GetFileNameWithoutExtension(fileName);
            var marker = baseName.IndexOf(".legacy-", StringComparison.OrdinalIgnoreCase);
            if (marker < 0)
            {
                return false;
            }

            var canonicalName = baseName[..marker] + extension;
            return TryGetReportDate(canonicalName, out reportDate);
        }

        /// <summary>
        /// Undated names fall back to last write time; TrimArchives never reaches that branch
        /// because its filter admits only dated names.
        /// </summary>
        private static DateTime GetArchiveSortDate(FileInfo file)
        {
            return TryGetRetainedReportDate(file.Name, out var reportDate)
                ? reportDate
                : file.LastWriteTimeUtc;
        }

        /// <summary>
        /// Each failure is logged and swallowed, so one undeletable file does not stop the loop.
        /// </summary>
        private static void TryDelete(FileInfo file)
        {
            try
            {
                file.Delete();
            }
            catch (Exception error)
            {
                Console.WriteLine(
                    $"[LAUNCHER_ERROR_REPORT] Unable to delete '{file.Name}': {error.Message}");
            }
        }
    }
}
