/*
 * Reads and writes the launcher's INI settings file, which sits next to the executable. Reads come
 * in two forms. The plain path uses the parser's default settings. The lenient path (SafeReadIni)
 * decodes as strict UTF-8, checks or patches unclosed section headers, rewrites '#' comments to
 * ';' and parses with duplicates allowed. Writes go to a uniquely named temp file in the target's
 * folder and are then moved over the target, all inside ExecuteSynchronized. That method holds a
 * process-wide lock and then a named mutex so that threads and other processes take turns. A write
 * is refused when it would create a new file in a launcher folder that has no game.
 */
using IniParser;
using IniParser.Model;
using IniParser.Model.Configuration;
using IniParser.Parser;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SoltaLor.Services
{
    /// <summary>
    /// Reads and writes MelroTra.ini; every write goes through one in-process lock plus a named
    /// cross-process mutex.
    /// </summary>
    public static class MelroTraIniService
    {
        /// <summary>
        /// Throws on invalid byte sequences instead of substituting U+FFFD, so a file that is not
        /// valid UTF-8 fails the read rather than loading garbled values.
        /// </summary>
        private static readonly System.Text.Encoding StrictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
        private static readonly Encoding Utf8WithoutBom = new UTF8Encoding(false);
        /// <summary>
        /// Serializes threads of this process before any of them waits on the mutex, so only one
        /// thread at a time contends for the cross-process lock.
        /// </summary>
        private static readonly object SettingsFileLock = new object();
        /// <summary>
        /// Created without initial ownership; the name makes every process that opens it share one
        /// lock.
        /// </summary>
        private static readonly Mutex CrossProcessSettingsMutex = new(false, SettingsMutexName);
        /// <summary>
        /// Matches the names SafeReplaceFile gives its temp files for MelroTra.ini, e.g.
        /// ".MelroTra.ini.1234.&lt;32 hex digits&gt;.tmp": a dot, the target name, the process id,
        /// then a Guid in "N" format (32 hex digits).
        /// </summary>
        private static readonly Regex TemporaryFileNamePattern = new(
            @"^\.MelroTra\.ini\.\d+\.[0-9a-fA-F]{32}\.tmp$",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private const string SettingsMutexName = "SoltaLor_MelroTraIni_Settings";

        // Возможно IniData содержит ошибки: [LoginSites]
        // site.ru_ads=Left "PartnerUrl" : "ref=ru_ads",
        // что вызывает ошибки при парсинге ini файла
        // решение: использовать SafeReadIni
        public static IniData? SafeReadIni(string filePath, bool autoFixMalformedHeaders = false)
        {
            try
            {
                Console.WriteLine($"[MelroTraIniService] Attempting safe read of: {filePath}");

                if (!File.Exists(filePath))
                {
                    Console.WriteLine($"[MelroTraIniService] File does not exist: {filePath}");
                    return null;
                }

                var parser = new FileIniDataParser();
                parser.Parser.Configuration.CommentString = ";";
                parser.Parser.Configuration.AllowDuplicateKeys = true;
                parser.Parser.Configuration.AllowDuplicateSections = true;
                // Any line the parser cannot understand still throws; that is caught by the outer
                // catch and turned into null.
                parser.Parser.Configuration.SkipInvalidLines = false;

                // Read the file lines
                string[] lines;
                try
                {
                    lines = File.ReadAllLines(filePath, StrictUtf8);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[MelroTraIniService] File read failed: {ex.Message}");
                    return null;
                }

                Console.WriteLine($"[MelroTraIniService] Read {lines.Length} lines from file");

                // First, check for malformed headers
                for (int i = 0; i < lines.Length; i++)
                {
                    var line = lines[i];
                    var trimmed = line.Trim();
                    // A header counts as malformed when its trimmed text starts with '[' but does
                    // not end with ']', e.g. "[LoginSites" becomes "[LoginSites]" when auto-fix is
                    // on.
                    if (trimmed.StartsWith("[") && !trimmed.EndsWith("]"))
                    {
                        Console.WriteLine($"[MelroTraIniService] Found malformed section header on line {i + 1}: {trimmed}");
                        if (autoFixMalformedHeaders)
                        {
                            // Apply header fix in memory
                            lines[i] = line.Replace(trimmed, trimmed + "]");
                            Console.WriteLine($"[MelroTraIniService] Auto-fixed malformed header: {trimmed} -> {trimmed}]");
                        }
                        else
                        {
                            Console.WriteLine($"[MelroTraIniService] Malformed header detected, returning null for caller to handle");
                            return null; // Let caller handle malformed headers
                        }
                    }
                }

                // Sanitize lines to convert lenient comment styles (e.g., leading '#') into ';'
                var sanitizedLines = lines
                    .Select((line, index) =>
                    {
                        // Drops a U+FEFF left at the start of the first line, so the first section
                        // header is not hidden behind an invisible character.
                        if (index == 0 && line.Length > 0 && line[0] == '\uFEFF')
                            line = line.Substring(1);

                        var trimmedLine = line.TrimStart();
                        if (trimmedLine.StartsWith("#"))
                        {
                            // Keeps the original indentation and swaps only the '#', e.g. "  #
                            // note" becomes "  ; note", which the ';' CommentString then
                            // recognises.
                            var leading = line.Length - trimmedLine.Length;
                            return new string(line.Take(leading).ToArray()) + ";" + trimmedLine.Substring(1);
                        }
                        return line;
                    })
                    .ToArray();

                var text = string.Join(Environment.NewLine, sanitizedLines);
                Console.WriteLine($"[MelroTraIniService] Sanitized content length: {text.Length}");

                // The lines are re-joined and parsed from memory, so the file on disk is never
                // changed by the read, even when headers were patched.
                using var ms = new MemoryStream(Encoding.UTF8.GetBytes(text));
                using var reader = new StreamReader(ms, Encoding.UTF8);
                var iniData = parser.ReadData(reader);

                Console.WriteLine($"[MelroTraIniService] Successfully parsed {iniData.Sections.Count} sections");
                return iniData;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MelroTraIniService] Safe read failed: {ex.Message}");
                return null;
            }
        }

        // Helper method that tries normal parsing first, then safe parsing
        public static IniData? ReadWithFallback(string filePath, bool autoFixMalformedHeaders = false)
        {
            try
            {
                // Try normal parsing first
                var parser = new FileIniDataParser();
                // Any exception here, such as a strict-decoding failure or the default parser
                // rejecting duplicates or bad lines, sends the read to the lenient path.
                var result = parser.ReadFile(filePath, StrictUtf8);
                Console.WriteLine($"[MelroTraIniService] Normal parsing succeeded for: {filePath}");
                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MelroTraIniService] Normal parsing failed: {ex.Message}, trying lenient parsing");
                // Fall back to lenient parsing
                return SafeReadIni(filePath, autoFixMalformedHeaders);
            }
        }

        public static string GetMelroTraIniPath()
        {
            // Uses the executable's folder, not the working directory; AppContext.BaseDirectory is
            // used only when the process path is unavailable.
            var launcherDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
            return Path.Combine(launcherDir, "MelroTra.ini");
        }

        /// <summary>
        /// Writes INI data via a sibling temp file, UTF-8 without BOM and replaces the target.
        /// A lock and a cross-process mutex keep writers from racing on the target file.
        /// </summary>
        public static bool SafeWriteIni(string filePath, IniData data)
        {
            return SafeReplaceFile(filePath, tempFilePath =>
            {
                var parser = new FileIniDataParser();
                parser.WriteFile(tempFilePath, data, Utf8WithoutBom);
            });
        }

        internal static bool SafeWriteAllLines(string filePath, IEnumerable<string> lines)
        {
            // Goes through the same temp-file-and-move path and the same locks as SafeWriteIni.
            return SafeReplaceFile(filePath, tempFilePath => File.WriteAllLines(tempFilePath, lines));
        }
        
        internal static string[] ReadAllLinesStrict(string filePath)
        {
            // Throws on invalid UTF-8 instead of returning replaced characters.
            return File.ReadAllLines(filePath, StrictUtf8);
        }

        /// <summary>
        /// Returns true only after the temp file has been moved over the target. A refused create,
        /// a lock timeout or any I/O error returns false and leaves the target untouched.
        /// </summary>
        private static bool SafeReplaceFile(string filePath, Action<string> writeTempFile)
        {
            string? tempFilePath = null;
            if (WouldCreateFileBesideSetupFile(filePath, LauncherLogStorage.BaseDirectory))
            {
                Console.WriteLine($"[MelroTraIniService] Not creating '{filePath}': the launcher runs outside a game folder and keeps no files there.");
                return false;
            }

            try
            {
                return ExecuteSynchronized(() =>
                {
                    var directory = Path.GetDirectoryName(filePath) ?? AppContext.BaseDirectory;
                    var targetName = Path.GetFileName(filePath);
                    // The temp file is created in the target's own folder so the following move
                    // stays within one directory; the process id and a new Guid keep concurrent
                    // writers from colliding.
                    tempFilePath = Path.Combine(directory,
                        $".{targetName}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp");

                    writeTempFile(tempFilePath);
                    File.Move(tempFilePath, filePath, overwrite: true);

                    // Clearing the path after a successful move stops the finally block from
                    // trying to delete a name that no longer exists.
                    tempFilePath = null;
                    Console.WriteLine($"[MelroTraIniService] Successfully wrote to: {filePath}");
                    return true;
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[MelroTraIniService] Write failed: {ex.Message}");
                return false;
            }
            finally
            {
                // Removes a leftover temp file if writing or moving failed; errors from that
                // delete are ignored so they cannot hide the original failure.
                if (!string.IsNullOrEmpty(tempFilePath))
                {
                    try { File.Delete(tempFilePath); } catch { }
                }
            }
        }

        /// <summary>
        /// MelroTra.ini is the settings file, safe to *read* from a folder that isn't the game's -
        /// but creating it in the launcher's own folder when that folder holds no game would litter
        /// a folder the user never meant to install into. Existing files are always written.
        /// </summary>
        internal static bool WouldCreateFileBesideSetupFile(string filePath, string launcherDirectory)
        {
            // Returns true only when the file does not exist, its folder equals the launcher
            // folder (case-insensitive, trailing separator ignored) and that folder has no game;
            // any exception gives false, so the write goes ahead.
            try
            {
                var targetDirectory = Path.GetDirectoryName(Path.GetFullPath(filePath)) ?? string.Empty;
                if (File.Exists(filePath) || !string.Equals(
                        Path.TrimEndingDirectorySeparator(targetDirectory),
                        Path.TrimEndingDirectorySeparator(Path.GetFullPath(launcherDirectory)),
                        StringComparison.OrdinalIgnoreCase))
                    return false;

                return LauncherRunContextService.IsFolderWithoutGame(targetDirectory);
            }
            catch (Exception) { return false; }
        }

        internal static bool IsTemporaryFileName(string fileName)
        {
            // Null or empty names are never treated as temp files.
            return !string.IsNullOrEmpty(fileName) && TemporaryFileNamePattern.IsMatch(fileName);
        }

        internal static void ExecuteSynchronized(Action action)
        {
            ExecuteSynchronized(() =>
            {
                action();
                return true;
            });
        }

        /// <summary>
        /// The in-process lock is taken first and the mutex second, with a wait of up to 10
        /// seconds; a timeout throws TimeoutException instead of running the action.
        /// </summary>
        internal static T ExecuteSynchronized<T>(Func<T> action)
        {
            lock (SettingsFileLock)
            {
                var hasCrossProcessLock = false;
                try
                {
                    try
                    {
                        hasCrossProcessLock = CrossProcessSettingsMutex.WaitOne(TimeSpan.FromSeconds(10));
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex still passes ownership to this thread, so the work
                        // proceeds and the mutex is released normally afterwards.
                        hasCrossProcessLock = true;
                    }

                    if (!hasCrossProcessLock)
                    {
                        throw new TimeoutException("Timed out waiting for the MelroTra.ini settings lock.");
                    }

                    return action();
                }
                finally
                {
                    if (hasCrossProcessLock)
                    {
                        // Released only when acquired; the action runs synchronously inside the
                        // lock, so the release happens on the thread that owns the mutex.
                        CrossProcessSettingsMutex.ReleaseMutex();
                    }
                }
            }
        }
    }
}
