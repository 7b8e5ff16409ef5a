/*
 * Packs crash dumps into ZIP archives, counts today's crash archives to decide whether to suggest
 * an integrity report, and uploads crash archives, client logs and the patch log with retries.
 * CreateZipFromDmp bundles a dump with its same-named screenshots, the day's Client.log and
 * client.config.ini, then removes the originals. Queued files go out through UploadCrashFile,
 * which serves both crash archives and logs by choosing its endpoint from the file extension.
 * Upload history lives in two cache files: a JSON dictionary for client logs and a single
 * timestamp for the patch log. The Load methods read these caches and the Mark methods rewrite
 * them after each success. Flags such as _integrityReportSuggested, _isUploadingLogs and
 * _isUploadingPatchlog are checked and set here without a lock; only ZIP creation is serialized,
 * by _zipLock; Dispose cancels and releases the view model's background work once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia;
using ICSharpCode.SharpZipLib.Zip;
using SoltaLor.Services;
using SoltaLor.Views;

namespace SoltaLor.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Counts crash archives in the Crash folder that look like they belong to today. A file
        /// counts when its creation or write time is today, or when any file entry inside the
        /// archive is dated today. Archives named for a version two or more minor versions older
        /// than the current one are dropped before the date test. Returns 0 when the folder is
        /// missing or cannot be listed.
        /// </summary>
        private int GetTodayCrashCount()
        {
            var overallStopwatch = Stopwatch.StartNew();
            // The Crash folder sits next to the running executable; when the process path has no
            // directory, the app domain base directory is used instead.
            string crashFolderPath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory, "Crash");
            if (!Directory.Exists(crashFolderPath))
                return 0;

            DateTime todayDate = DateTime.Today;
            
            // Parse current version for comparison
            Version? currentVersion = null;
            // If the current version string cannot be parsed, currentVersion stays null, and the
            // version-based skipping below is turned off for every file.
            try {
                currentVersion = new Version(GetCleanVersion());
                Console.WriteLine($"[CrashCount] Current game version for crash validation: {currentVersion}");
            } catch (Exception ex) {
                Console.WriteLine("[CrashCount] Error parsing current version: " + ex.Message);
            }
            
            try
            {
                // Only archives directly in the Crash folder whose names start with "Client_" are
                // examined; subfolders are not searched.
                var crashFiles = Directory.GetFiles(crashFolderPath, "Client_*.zip");
                int validCount = 0;

                foreach (string file in crashFiles)
                {
                    try 
                    {
                        string fileName = Path.GetFileName(file);
                        
                        // Get file creation time
                        DateTime creationTime = File.GetCreationTime(file);
                        // DateTime.Today and these file times are both local, so "today" means the
                        // local calendar day.
                        bool createdToday = creationTime.Date == todayDate;
                        
                        // Get last write time (last modification)
                        DateTime lastWriteTime = File.GetLastWriteTime(file);
                        bool modifiedToday = lastWriteTime.Date == todayDate;
                        
                        // Check if the file's content metadata indicates it was created today
                        bool hasContentFromToday = false;
                        bool hasVeryNewFiles = false;
                        
                        // Examine the zip entries to check their dates - this can be more reliable
                        // to determine if the crash is actually from today
                        if (File.Exists(file))
                        {
                            try
                            {
                                // Entry dates come from the archive itself; AddFileToZip stamps
                                // every entry with the time of zipping, so an archive built today
                                // by CreateZipFromDmp reports today's content even for an older
                                // dump.
                                using var zipFile = new ZipFile(file);
                                foreach (ZipEntry entry in zipFile)
                                {
                                    if (entry.IsFile)
                                    {
                                        // Get the entry date
                                        DateTime entryDate = entry.DateTime;
                                        
                                        // If any file within the zip is from today, this is a valid today crash
                                        if (entryDate.Date == todayDate)
                                        {
                                            hasContentFromToday = true;
                                        }
                                        
                                        // A crash .dmp file dated today
                                        if (entry.Name.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase))
                                        {
                                            if (entryDate.Date == todayDate)
                                            {
                                                hasVeryNewFiles = true;
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Error inspecting ZIP contents: {ex.Message}");
                                // If we can't read the ZIP, fall back to basic date checking
                            }
                        }
                        
                        // Check if the crash is from an older version (more than 1 minor version back)
                        Version? crashVersion = null;
                        bool isVersionRelevant = false;
                        var versionMatch = Regex.Match(fileName, @"Client_(\d+\.\d+\.\d+\.\d+)");
                        if (versionMatch.Success) {
                            try {
                                // Worked example with current version 1.5: a crash from 1.3 has a
                                // minor gap of 2 and is skipped; 1.4 is kept but is not
                                // "relevant"; 0.9 is skipped because the major gap is 1. A crash
                                // from a newer major version gives a negative gap and is never
                                // skipped. Number parts too large for an int make the Version
                                // constructor throw, which the empty catch swallows.
                                crashVersion = new Version(versionMatch.Groups[1].Value);
                                if (currentVersion != null) {
                                    // Check if this is a recent version (same or close to current)
                                    isVersionRelevant = crashVersion.Major == currentVersion.Major && 
                                                      crashVersion.Minor == currentVersion.Minor;
                                    
                                    // Skip crashes from significantly older versions (more than 1 minor version back)
                                    if (currentVersion.Major - crashVersion.Major >= 1 || 
                                        (currentVersion.Major == crashVersion.Major && currentVersion.Minor - crashVersion.Minor >= 2)) {
                                        Console.WriteLine($"Skipping significantly older version: {crashVersion} vs current {currentVersion}");
                                        // This continue sits inside a try within the foreach, so
                                        // it just moves on to the next archive.
                                        continue;
                                    }
                                }
                            } catch {
                                // If version parsing fails, continue with other checks
                            }
                        }
                        
                        // Check file size - skip very small crashes that might be incomplete
                        FileInfo fileInfo = new FileInfo(file);
                        // Strictly more than 10,000 bytes; a file of exactly 10,000 bytes fails
                        // this test.
                        bool isValidSize = fileInfo.Length > 10000; // At least 10KB
                        
                        // Count the file if its timestamps or contents are from today
                        if (createdToday || modifiedToday || hasContentFromToday || 
                           (hasVeryNewFiles && isVersionRelevant && isValidSize))
                        {
                            // Any one of the date signals is enough on its own; size and version
                            // matter only together with a dump dated today.
                            validCount++;
                            Console.WriteLine($"[CrashCount] Valid crash from today: {fileName}");
                            Console.WriteLine($"  - Created: {createdToday} ({creationTime}), Modified: {modifiedToday} ({lastWriteTime})");
                            Console.WriteLine($"  - ZIP contents from today: {hasContentFromToday}, Recent .dmp: {hasVeryNewFiles}");
                            Console.WriteLine($"  - Version: {crashVersion} (Current: {currentVersion}), Size: {fileInfo.Length} bytes");
                        }
                        else
                        {
                            Console.WriteLine($"[CrashCount] Rejected: {fileName} (not from today)");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one archive, such as a file deleted mid-scan, excludes only
                        // that archive from the count.
                        Console.WriteLine($"[CrashCount] Error analyzing crash file {Path.GetFileName(file)}: {ex.Message}");
                        // Skip this file if there's an error
                        continue;
                    }
                }
                
                Console.WriteLine($"[CrashCount] Found {validCount} valid crash files from today in {overallStopwatch.ElapsedMilliseconds}ms");
                return validCount;
            }
            catch (Exception ex)
            {
                // Reached when the folder listing itself fails; the caller then sees zero crashes
                // and shows no dialog.
                Console.WriteLine($"[CrashCount] Error counting today's crash files after {overallStopwatch.ElapsedMilliseconds}ms: {ex.Message}");
                return 0;
            }
        }

        // Helper method to determine if a file is from today based on its timestamps
        private bool IsFileFromToday(string filePath)
        {
            try
            {
                DateTime todayDate = DateTime.Today;
                
                // Get all relevant timestamps
                DateTime creationTime = File.GetCreationTime(filePath);
                DateTime lastWriteTime = File.GetLastWriteTime(filePath);
                // Last access time counts too, so a file that was merely opened or read today is
                // also treated as being from today.
                DateTime lastAccessTime = File.GetLastAccessTime(filePath);
                
                // Check if any of these timestamps indicate the file is from today
                bool isFromToday = 
                    creationTime.Date == todayDate || 
                    lastWriteTime.Date == todayDate || 
                    lastAccessTime.Date == todayDate;
                
                return isFromToday;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error checking file age: {ex.Message}");
                // Any failure reading the timestamps, including a missing file, reports the file
                // as not from today.
                return false;
            }
        }

        /// <summary>
        /// Shows the crash report dialog once when three or more of today's crash archives are
        /// found. It does nothing if the dialog was already suggested or the user asked to hide it
        /// for today.
        /// </summary>
        private void CheckCrashThreshold()
        {
            // Set by this method and cleared by the hourly timer in InitializeCrashTracking when
            // the day changes, so the suggestion appears at most once per day.
            if (_integrityReportSuggested)
                return;

            // Check if user has chosen to suppress this dialog today
            if (CrashReportDialog.ShouldSuppressDialogToday())
            {
                Console.WriteLine("Crash report dialog suppressed based on user preference");
                return;
            }

            int crashCount = GetTodayCrashCount();
            // Threshold of three: two crash archives from today never trigger the dialog.
            if (crashCount >= 3)
            {
                // Set before presenting, so a later check that day returns early even if
                // presenting the dialog fails.
                _integrityReportSuggested = true;
                
                // A factory is passed rather than a dialog instance, together with the window
                // getter and a label string for presentation errors.
                LauncherDialogPresenter.Show(
                    () => new CrashReportDialog(),
                    GetCurrentWindow,
                    "CrashThresholdDialogPresentationError");
                
                Console.WriteLine($"Integrity report suggestion shown due to {crashCount} crashes today");
            }
        }

        /// <summary>
        /// Starts an hourly timer that clears _integrityReportSuggested once the local date moves
        /// past the day captured here. _crashTrackingInitialized makes repeat calls do nothing, so
        /// only one timer is started.
        /// </summary>
        internal void InitializeCrashTracking()
        {
            if (_crashTrackingInitialized)
            {
                Console.WriteLine("[InitializeCrashTracking] Already initialized, skipping");
                return;
            }

            // Hourly timer that resets the suggestion flag on a new day
            var crashCheckTimer = new System.Timers.Timer(TimeSpan.FromHours(1).TotalMilliseconds);
            // Captured by the Elapsed handler and updated there, so it always holds the last day
            // on which a reset happened.
            DateTime today = DateTime.Today;
            
            // System.Timers.Timer raises Elapsed on a thread pool thread, so the flag is written
            // off the UI thread.
            crashCheckTimer.Elapsed += (sender, e) =>
            {
                // Reset the suggestion flag if it's a new day
                if (DateTime.Today > today)
                {
                    _integrityReportSuggested = false;
                    // Moving the captured day forward makes the reset happen once per new day
                    // rather than on every later tick.
                    today = DateTime.Today;
                    Console.WriteLine("Reset crash report suggestion flag for new day");
                }
            };
            
            // The first tick comes one hour after start, so the reset can lag midnight by up to an
            // hour.
            crashCheckTimer.Start();
            
            // Mark this ViewModel as initialized
            _crashTrackingInitialized = true;
            Console.WriteLine("[InitializeCrashTracking] Crash tracking initialized");
        }

        /// <summary>
        /// Reports a file as locked when it cannot be opened for exclusive read-write access. A
        /// missing file also returns true, because FileNotFoundException derives from IOException.
        /// </summary>
        private bool IsFileLocked(string filePath)
        {
            try
            {
                // FileShare.None fails while any other handle is open on the file, such as the
                // crashing process still writing the dump.
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }

        /// <summary>
        /// Streams one file into the archive under entryName, reusing the caller's buffer across
        /// calls. The caller owns zipOutputStream and must finish the archive after the last entry.
        /// </summary>
        private static void AddFileToZip(ZipOutputStream zipOutputStream, string sourcePath, string entryName, byte[] buffer)
        {
            using (FileStream fileStream = File.OpenRead(sourcePath))
            {
                // Stamped with the current time, not the source file's time; GetTodayCrashCount
                // relies on entry dates when deciding if an archive is from today.
                var entry = new ZipEntry(entryName)
                {
                    DateTime = DateTime.Now,
                    IsUnicodeText = true
                };

                zipOutputStream.PutNextEntry(entry);

                try
                {
                    int bytesRead;
                    // Copies in chunks of the buffer's length, 4096 bytes from CreateZipFromDmp,
                    // until Read returns 0.
                    while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        zipOutputStream.Write(buffer, 0, bytesRead);
                    }
                }
                finally
                {
                    // Closing the entry in finally keeps the stream's entry state consistent even
                    // when a read fails; the exception still propagates to the caller.
                    zipOutputStream.CloseEntry();
                }
            }
        }

        /// <summary>
        /// Returns the launcher folder that holds a dump's Crash folder. For example,
        /// C:\Game\Crash\x.dmp gives C:\Game. A dump in a folder with any other name falls back to
        /// the executable's folder.
        /// </summary>
        private string GetLauncherBaseDirectoryForCrashFile(string dmpFilePath)
        {
            string crashDirectory = Path.GetDirectoryName(dmpFilePath);
            if (!string.IsNullOrEmpty(crashDirectory)
                && string.Equals(Path.GetFileName(crashDirectory), "Crash", StringComparison.OrdinalIgnoreCase))
            {
                string parentDirectory = Path.GetDirectoryName(crashDirectory);
                // A Crash folder at a drive root has no parent, so this check sends that case to
                // the fallback below.
                if (!string.IsNullOrEmpty(parentDirectory))
                {
                    return parentDirectory;
                }
            }

            return Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Picks the calendar day whose Client.log belongs to a dump, using the last write time and
        /// falling back to the creation time.
        /// </summary>
        private DateTime GetCrashLogDate(string dmpFilePath)
        {
            DateTime logDate = File.GetLastWriteTime(dmpFilePath);
            // Only an exact DateTime.MinValue triggers the creation-time fallback; the time of day
            // is dropped either way.
            if (logDate != DateTime.MinValue)
            {
                return logDate.Date;
            }

            return File.GetCreationTime(dmpFilePath).Date;
        }

        /// <summary>
        /// Returns the Client.log for the dump's day, or null when it is absent, empty or cannot be
        /// resolved. CreateZipFromDmp treats null as "no log to add".
        /// </summary>
        private string GetMatchingClientLogPath(string dmpFilePath)
        {
            try
            {
                DateTime logDate = GetCrashLogDate(dmpFilePath);
                string launcherBaseDirectory = GetLauncherBaseDirectoryForCrashFile(dmpFilePath);
                // Layout is Log, then a four-digit year folder, then a month-day folder such as
                // 03-07, then Client.log, under the launcher base directory.
                string clientLogPath = Path.Combine(
                    launcherBaseDirectory,
                    "Log",
                    logDate.ToString("yyyy"),
                    logDate.ToString("MM-dd"),
                    "Client.log");

                if (!File.Exists(clientLogPath))
                {
                    Console.WriteLine($"Matching Client.log not found for crash {Path.GetFileName(dmpFilePath)}: {clientLogPath}");
                    return null;
                }

                FileInfo fileInfo = new FileInfo(clientLogPath);
                // An empty log is treated like a missing one, so no zero-length entry ends up in
                // the archive.
                if (fileInfo.Length == 0)
                {
                    Console.WriteLine($"Matching Client.log is empty for crash {Path.GetFileName(dmpFilePath)}: {clientLogPath}");
                    return null;
                }

                return clientLogPath;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Unable to resolve matching Client.log for crash {Path.GetFileName(dmpFilePath)}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Builds a maximum-compression ZIP next to the dump with the same base name and returns
        /// its path. The dump and its screenshots are added first; the day's Client.log and
        /// client.config.ini are added when available. The dump and screenshots are deleted
        /// afterwards. On failure the partial archive is removed, the error is reported and
        /// rethrown.
        /// </summary>
        private string CreateZipFromDmp(string dmpFilePath)
        {
            // For example, Crash\Client_1.4.2.7.dmp becomes Crash\Client_1.4.2.7.zip.
            string zipFilePath = Path.ChangeExtension(dmpFilePath, ".zip");

            // Serializes ZIP creation, so two callers handling the same dump cannot both write the
            // archive.
            lock (_zipLock)
            {
                try
                {
                    // An existing archive is returned as is; in this case the dump and screenshots
                    // are left in place.
                    if (File.Exists(zipFilePath))
                    {
                        Console.WriteLine($"Zip file already exists: {zipFilePath}. Skipping creation.");
                        return zipFilePath;
                    }

                    // Up to 5 checks at 500 ms each, about 2.5 seconds in all, while another
                    // process still holds the dump.
                    int maxRetries = 5;
                    int retryDelay = 500;

                    for (int i = 0; i < maxRetries; i++)
                    {
                        if (!IsFileLocked(dmpFilePath))
                        {
                            break;
                        }

                        Console.WriteLine($"File is locked: {dmpFilePath}. Retrying in {retryDelay} ms... (Attempt {i + 1}/{maxRetries})");
                        // Blocks the calling thread while holding _zipLock, so other ZIP requests
                        // wait as well.
                        Task.Delay(retryDelay).Wait();
                    }

                    // The loop falls through after the last attempt, so a still-locked dump is
                    // zipped anyway and any open failure lands in the IOException handler below.
                    using (ZipOutputStream zipOutputStream = new ZipOutputStream(File.Create(zipFilePath)))
                    {
                        zipOutputStream.SetLevel(9);
                        byte[] buffer = new byte[4096];

                        // Failures on the dump or a screenshot are not caught locally; they abort
                        // the archive through the outer handlers.
                        AddFileToZip(zipOutputStream, dmpFilePath, Path.GetFileName(dmpFilePath), buffer);

                        string logFileDirectory = Path.GetDirectoryName(dmpFilePath);
                        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(dmpFilePath);

                        // Screenshots must share the dump's base name, for example x.jpg and x.bmp
                        // next to x.dmp.
                        foreach (string ext in new[] { ".jpg", ".bmp" })
                        {
                            string imageFilePath = Path.Combine(logFileDirectory, fileNameWithoutExtension + ext);

                            if (File.Exists(imageFilePath))
                            {
                                AddFileToZip(zipOutputStream, imageFilePath, Path.GetFileName(imageFilePath), buffer);
                            }
                        }

                        // The log and config are optional: a failure adding either one is only
                        // logged, and the archive is still completed.
                        string clientLogPath = GetMatchingClientLogPath(dmpFilePath);
                        if (!string.IsNullOrEmpty(clientLogPath))
                        {
                            try
                            {
                                // Stored under the fixed name Client.log, without the year and day
                                // folders.
                                AddFileToZip(zipOutputStream, clientLogPath, "Client.log", buffer);
                                Console.WriteLine($"Added matching Client.log to crash ZIP: {clientLogPath}");
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Unable to add matching Client.log to crash ZIP {Path.GetFileName(zipFilePath)}: {ex.Message}");
                            }
                        }

                        // The config is looked up in the same launcher base directory used for the
                        // log.
                        string configPath = Path.Combine(GetLauncherBaseDirectoryForCrashFile(dmpFilePath), "client.config.ini");
                        if (File.Exists(configPath))
                        {
                            try
                            {
                                AddFileToZip(zipOutputStream, configPath, "client.config.ini", buffer);
                                Console.WriteLine($"Added client.config.ini to crash ZIP: {configPath}");
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"Unable to add client.config.ini to crash ZIP {Path.GetFileName(zipFilePath)}: {ex.Message}");
                            }
                        }
                        else
                        {
                            Console.WriteLine($"client.config.ini not found for crash {Path.GetFileName(dmpFilePath)}: {configPath}");
                        }
                    }

                    // The archive is complete here because disposing the ZipOutputStream writes
                    // the end of the archive before the originals are deleted.
                    Console.WriteLine($"Created zip file: {zipFilePath}");

                    try
                    {
                        // Sources are deleted only after the archive is closed; if the dump delete
                        // throws, the screenshot deletes below are skipped.
                        File.Delete(dmpFilePath);
                        string logDir = Path.GetDirectoryName(dmpFilePath);
                        string baseName = Path.GetFileNameWithoutExtension(dmpFilePath);
                        foreach (string ext in new[] { ".jpg", ".bmp" })
                        {
                            string imgPath = Path.Combine(logDir, baseName + ext);
                            if (File.Exists(imgPath)) File.Delete(imgPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed delete is logged, and the archive path is still returned as a
                        // success.
                        Console.WriteLine($"Error deleting original crash files: {ex.Message}");
                    }
                }
                catch (IOException ex)
                {
                    Console.WriteLine($"IO error while creating zip: {ex.Message}");
                    // The archive is removed before rethrowing, so the existence check at the top
                    // does not later treat a partial archive as finished.
                    DeletePartialZip(zipFilePath);
                    // Waits for the error report while still holding _zipLock, then rethrows to
                    // the caller.
                    App.LogErrorAndUpload(ex, "CreateZipFromDmp_IOException").Wait();
                    throw;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"General error while creating zip: {ex.Message}");
                    DeletePartialZip(zipFilePath);
                    App.LogErrorAndUpload(ex, "CreateZipFromDmp_GeneralException").Wait();
                    throw;
                }
            }

            return zipFilePath;
        }

        /// <summary>
        /// Deletes an archive left by a failed build; its own errors are only logged, so the
        /// original exception is the one that propagates.
        /// </summary>
        private static void DeletePartialZip(string zipFilePath)
        {
            try
            {
                if (File.Exists(zipFilePath))
                {
                    File.Delete(zipFilePath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error deleting incomplete zip {zipFilePath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the public IPv4 address as a string, or null when none is available;
        /// UploadPatchlogFile treats null as "do not upload".
        /// </summary>
        public static async Task<string> GetIpv4()
        {
            return await PublicIpv4Service.GetValidPublicIpv4OrNullAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Posts one file as multipart form data and returns true only on a success status whose
        /// body contains a known success phrase. Failed attempts are retried with waits of 1 s,
        /// then 2 s, and so on, with none after the last. With maxRetries 3, that adds at most 3 s
        /// of waiting. A missing client address ends the call at once without retrying.
        /// </summary>
        private async Task<bool> UploadCrashFile(string filePath, int maxRetries = 3)
        {
            int attempt = 0;

            while (attempt < maxRetries)
            {
                try
                {
                    using (var formData = new MultipartFormDataContent())
                    {
                        // When no client address can be added, the upload is abandoned and false
                        // is returned on the first attempt.
                        if (!await PublicIpv4Service.TryAddClientIpv4Async(formData, "CRASH_OR_CLIENT_LOG").ConfigureAwait(false))
                        {
                            return false;
                        }

                        using (var fileStream = File.OpenRead(filePath))
                        {
                            // The StreamContent is owned by formData, which disposes it;
                            // fileStream is also closed by its own using at the end of each
                            // attempt.
                            var fileContent = new StreamContent(fileStream);
                            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                            formData.Add(fileContent, "file", Path.GetFileName(filePath));
                            
                            // Determine upload endpoint based on file type
                            bool isLogFile = filePath.EndsWith(".log", StringComparison.OrdinalIgnoreCase);
                            // Files ending in .log go to the client log endpoint; any other file,
                            // normally a crash archive, goes to the crash endpoint.
                            string uploadEndpoint = isLogFile ? "upload_client_log.php" : "upload_crashes.php";
                            
                            // Add additional metadata for log files
                            if (isLogFile)
                            {
                                // Log uploads carry extra fields; log_date is the upload day, not
                                // the day the log was written.
                                formData.Add(new StringContent("client_log"), "file_type");
                                formData.Add(new StringContent(DateTime.Today.ToString("yyyy-MM-dd")), "log_date");
                                formData.Add(new StringContent("YOUR_CLIENT_LOG_API_KEY"), "api_key");
                            }

                            var response = await NetworkService.Instance.PostAsync(
                                $"https://launcher.gamehost.example/{uploadEndpoint}",
                                formData).ConfigureAwait(false);

                            string responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                            if (response.IsSuccessStatusCode)
                            {
                                // A 2xx status alone is not enough: the body must contain one of
                                // these phrases, otherwise the attempt counts as failed and is
                                // retried.
                                bool isSuccess = responseContent.Contains("File uploaded successfully") || 
                                               responseContent.Contains("Log uploaded successfully");

                                if (isSuccess)
                                {
                                    // For crash files, delete the .dmp file after successful upload
                                    if (!isLogFile)
                                    {
                                        // Removes a dump with the archive's base name; File.Delete
                                        // does not throw when that file is already gone.
                                        string dmpFilePath = Path.ChangeExtension(filePath, ".dmp");
                                        try
                                        {
                                            File.Delete(dmpFilePath);
                                        }
                                        catch (Exception ex)
                                        {
                                            Console.WriteLine($"Failed to delete .dmp file {dmpFilePath}: {ex.Message}");
                                        }
                                    }
                                    
                                    return true;
                                }
                            }

                            Console.WriteLine($"Upload failed on attempt {attempt + 1}. Status: {response.StatusCode}");
                            Console.WriteLine("Response content: " + responseContent);

                            if (attempt < maxRetries - 1)
                            {
                                // The wait grows with each attempt: 1000 ms after the first, 2000
                                // ms after the second.
                                await Task.Delay(1000 * (attempt + 1)).ConfigureAwait(false);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions such as an unreadable file or a network failure take the same
                    // retry path as a rejected response.
                    Console.WriteLine($"Error during crash file upload (attempt {attempt + 1}): {ex.Message}");
                    if (attempt < maxRetries - 1)
                    {
                        await Task.Delay(1000 * (attempt + 1)).ConfigureAwait(false);
                    }
                }

                attempt++;
            }

            // Reached only after every attempt failed; maxRetries of 0 or less returns false
            // without trying.
            return false;
        }

        /// <summary>
        /// Sends at most five queued crash files per run, stopping at the first failure.
        /// _isUploading is set for the duration, but this method itself does not check it before
        /// starting.
        /// </summary>
        private async Task ProcessUploadQueue()
        {
            Console.WriteLine("ProcessUploadQueue started.");
            
            _isUploading = true;
            int uploadedCount = 0;

            // The cap counts only successful uploads, so a run ends after five successes or when
            // the queue is empty.
            while (uploadedCount < 5 && _crashFilesToUpload.TryDequeue(out string filePath))
            {
                try
                {
                    Console.WriteLine($"Attempting to upload file: {Path.GetFileName(filePath)}");
                    bool uploadSuccess = await UploadCrashFile(filePath);
                    
                    if (uploadSuccess)
                    {
                        uploadedCount++;
                    }
                    else
                    {
                        // The failed file goes to the back of the queue and the run stops, leaving
                        // it for a later run instead of retrying now.
                        _crashFilesToUpload.Enqueue(filePath);
                        Console.WriteLine($"Failed to upload {Path.GetFileName(filePath)}. Re-queued.");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // A file whose upload throws has already been dequeued and is not re-queued,
                    // so it is dropped from this queue.
                    Console.WriteLine($"Error during upload: {ex.Message}");
                }
            }

            Console.WriteLine($"ProcessUploadQueue finished. Uploaded {uploadedCount} files.");
            _isUploading = false;
        }

        /// <summary>
        /// Drains the client log queue, recording each log that uploads successfully. A second call
        /// while one is running returns at once.
        /// </summary>
        private async Task ProcessLogUploadQueue()
        {
            // Check and set are separate steps without a lock, so the guard holds only for calls
            // made on the same thread.
            if (_isUploadingLogs)
                return;

            _isUploadingLogs = true;

            try
            {
                while (_logFilesToUpload.TryDequeue(out string logPath))
                {
                    // A log that fails after its three attempts is not re-queued; it leaves the
                    // queue either way.
                    if (await UploadCrashFile(logPath, 3))
                    {
                        await MarkLogAsUploaded(logPath);
                    }
                }
            }
            finally
            {
                // Cleared in finally so an exception in the loop does not block later runs.
                _isUploadingLogs = false;
            }
        }

        /// <summary>
        /// Replaces any previous log-check timer with one that runs CheckClientLogsForUploadAsync
        /// every 15 minutes.
        /// </summary>
        private void StartLogUploadTimer()
        {
            _logUploadTimer?.Dispose();

            // The first check runs 15 minutes after start, not immediately. The callback is an
            // async lambda, so the timer does not wait for one check to finish before the next is
            // due.
            _logUploadTimer = new Timer(async _ =>
            {
                await CheckClientLogsForUploadAsync();
            }, null, TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(15));
        }

        /// <summary>
        /// Fills _lastUploadedLogs from the JSON cache file, replacing current entries only when
        /// the file deserializes to a dictionary. A missing or unreadable file leaves the entries
        /// as they are.
        /// </summary>
        private void LoadLogUploadCache()
        {
            try
            {
                if (File.Exists(_logUploadCacheFile))
                {
                    string cacheData = File.ReadAllText(_logUploadCacheFile);
                    var cache = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, DateTime>>(cacheData);
                    if (cache != null)
                    {
                        // Clearing happens only after a successful parse, so a corrupt cache never
                        // wipes entries already in memory.
                        _lastUploadedLogs.Clear();
                        foreach (var kvp in cache)
                        {
                            _lastUploadedLogs[kvp.Key] = kvp.Value;
                        }
                        Console.WriteLine($"Loaded {_lastUploadedLogs.Count} log upload cache entries");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error loading log upload cache: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the last patch log upload time from its cache file. An absent file or an
        /// unparsable date leaves _lastPatchlogUpload unchanged.
        /// </summary>
        private void LoadPatchlogUploadCache()
        {
            try
            {
                if (File.Exists(_patchlogCacheFile))
                {
                    string cacheData = File.ReadAllText(_patchlogCacheFile);
                    // The file holds the "yyyy-MM-dd HH:mm:ss" text written by
                    // MarkPatchlogAsUploaded, which TryParse reads back to the second.
                    if (DateTime.TryParse(cacheData, out DateTime lastUpload))
                    {
                        _lastPatchlogUpload = lastUpload;
                        Console.WriteLine($"[PATCHLOG] Loaded cache: last upload {_lastPatchlogUpload:yyyy-MM-dd HH:mm:ss}");
                    }
                    else
                    {
                        Console.WriteLine($"[PATCHLOG] Cache file exists but contains invalid date format");
                    }
                }
                else
                {
                    Console.WriteLine($"[PATCHLOG] No cache found - will upload on first run");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PATCHLOG] Error loading cache: {ex.Message}");
            }
        }

        /// <summary>
        /// Records a client log as uploaded under a key built from today's date and the file size,
        /// then rewrites the whole cache file. Errors are only logged.
        /// </summary>
        private async Task MarkLogAsUploaded(string logPath)
        {
            try
            {
                var fileInfo = new FileInfo(logPath);
                var today = DateTime.Today;
                // For a 52,340-byte log, the key is today's date in yyyy-MM-dd form followed by
                // _52340. The file name is not part of the key, so two logs of the same size on
                // one day share a key.
                var fileKey = $"{today:yyyy-MM-dd}_{fileInfo.Length}";
                
                _lastUploadedLogs[fileKey] = DateTime.Now;
                
                // The full dictionary is serialized on every call, so the file always mirrors the
                // in-memory entries.
                var cacheJson = Newtonsoft.Json.JsonConvert.SerializeObject(_lastUploadedLogs);
                await File.WriteAllTextAsync(_logUploadCacheFile, cacheJson);
                
                Console.WriteLine($"Marked log {Path.GetFileName(logPath)} as uploaded at {DateTime.Now:HH:mm:ss}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error marking log as uploaded: {ex.Message}");
            }
        }

        /// <summary>
        /// Uploads patchlog.txt from the executable's folder when it is non-empty and has changed
        /// since the last recorded upload. The upload time is recorded only after success.
        /// Overlapping calls return early through _isUploadingPatchlog, and every error is caught
        /// and logged.
        /// </summary>
        public async Task ProcessPatchlogAsync()
        {
            // Same unlocked guard pattern as ProcessLogUploadQueue; it is reset in finally.
            if (_isUploadingPatchlog)
                return;

            _isUploadingPatchlog = true;

            try
            {
                // Get the working directory (where patchlog.txt is located)
                string workingDir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory;
                string patchlogPath = Path.Combine(workingDir, "patchlog.txt");

                Console.WriteLine($"[PATCHLOG] Checking for patchlog at: {patchlogPath}");

                if (File.Exists(patchlogPath))
                {
                    var fileInfo = new FileInfo(patchlogPath);
                    Console.WriteLine($"[PATCHLOG] File exists, size: {fileInfo.Length} bytes, last modified: {fileInfo.LastWriteTime:yyyy-MM-dd HH:mm:ss}");

                    if (fileInfo.Length > 0)
                    {
                        // Check if file has changed since last upload
                        bool shouldUpload = _lastPatchlogUpload == DateTime.MinValue || fileInfo.LastWriteTime > _lastPatchlogUpload;
                        Console.WriteLine($"[PATCHLOG] Last upload: {(_lastPatchlogUpload == DateTime.MinValue ? "Never" : _lastPatchlogUpload.ToString("yyyy-MM-dd HH:mm:ss"))}");
                        Console.WriteLine($"[PATCHLOG] Should upload: {shouldUpload}");

                        // DateTime.MinValue means no upload has been recorded. Otherwise, a file
                        // last written at 10:05 uploads when the last upload was at 10:00, and is
                        // skipped when the last upload was at 10:10.
                        if (shouldUpload)
                        {
                            Console.WriteLine($"[PATCHLOG] File has changed, uploading: {patchlogPath}");
                            var uploadSuccess = await UploadPatchlogFile(patchlogPath, 3);

                            if (uploadSuccess)
                            {
                                // Only a confirmed upload moves the timestamp, so a failed upload
                                // is tried again on the next call.
                                await MarkPatchlogAsUploaded();
                            }
                        }
                        else
                        {
                            Console.WriteLine($"[PATCHLOG] File hasn't changed since last upload, skipping");
                        }
                    }
                    else
                    {
                        Console.WriteLine($"[PATCHLOG] File exists but is empty, skipping");
                    }
                }
                else
                {
                    Console.WriteLine($"[PATCHLOG] File does not exist, skipping");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PATCHLOG] Error processing patchlog: {ex.Message}");
            }
            finally
            {
                _isUploadingPatchlog = false;
            }
        }

        /// <summary>
        /// Posts patchlog.txt as plain text with the client address, a type tag, today's date and a
        /// key. It uses the same attempt count and 1 s, 2 s backoff as UploadCrashFile, but
        /// requires its own success phrase.
        /// </summary>
        private async Task<bool> UploadPatchlogFile(string filePath, int maxRetries = 3)
        {
            Console.WriteLine($"[PATCHLOG] Starting upload of {filePath}");
            int attempt = 0;

            while (attempt < maxRetries)
            {
                try
                {
                    Console.WriteLine($"[PATCHLOG] Upload attempt {attempt + 1}/{maxRetries}");
                    using (var formData = new MultipartFormDataContent())
                    {
                        // Add client IP address
                        string ipAddress = await GetIpv4().ConfigureAwait(false);
                        // The address is fetched again on each attempt; a null address stops at
                        // once without retrying.
                        if (ipAddress == null)
                        {
                            Console.WriteLine("[PATCHLOG] Public IPv4 unavailable; upload disabled.");
                            return false;
                        }
                        Console.WriteLine($"[PATCHLOG] Client IP: {ipAddress}");
                        formData.Add(new StringContent(ipAddress), "client_ipv4");
                        formData.Add(new StringContent("patchlog"), "file_type");
                        // upload_date is the local day of the upload, not the file's modification
                        // day.
                        formData.Add(new StringContent(DateTime.Today.ToString("yyyy-MM-dd")), "upload_date");
                        formData.Add(new StringContent("YOUR_PATCHLOG_API_KEY"), "api_key");

                        using (var fileStream = File.OpenRead(filePath))
                        {
                            var fileContent = new StreamContent(fileStream);
                            fileContent.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                            formData.Add(fileContent, "file", Path.GetFileName(filePath));

                            Console.WriteLine($"[PATCHLOG] Sending request to upload_patchlog.php");

                            var response = await NetworkService.Instance.PostAsync(
                                "https://launcher.gamehost.example/upload_patchlog.php",
                                formData).ConfigureAwait(false);

                            string responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            Console.WriteLine($"[PATCHLOG] Server response: {response.StatusCode}");
                            Console.WriteLine($"[PATCHLOG] Response content: {responseContent}");

                            // Both a success status and the phrase in the body are required;
                            // anything else falls through to the retry wait.
                            if (response.IsSuccessStatusCode && responseContent.Contains("Patchlog uploaded successfully"))
                            {
                                Console.WriteLine($"[PATCHLOG] Patchlog uploaded successfully");
                                return true;
                            }

                            Console.WriteLine($"[PATCHLOG] Upload failed on attempt {attempt + 1}. Status: {response.StatusCode}");

                            if (attempt < maxRetries - 1)
                            {
                                await Task.Delay(1000 * (attempt + 1)).ConfigureAwait(false);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[PATCHLOG] Exception during upload (attempt {attempt + 1}): {ex.Message}");
                    if (attempt < maxRetries - 1)
                    {
                        await Task.Delay(1000 * (attempt + 1)).ConfigureAwait(false);
                    }
                }

                attempt++;
            }

            Console.WriteLine($"[PATCHLOG] Failed to upload patchlog after {maxRetries} attempts");
            // Every attempt failed; ProcessPatchlogAsync then leaves the cache untouched.
            return false;
        }

        /// <summary>
        /// Stores the current time as the last patch log upload, in memory and in the cache file,
        /// to one-second precision.
        /// </summary>
        private async Task MarkPatchlogAsUploaded()
        {
            try
            {
                // The upload time is used, not the file's write time, so a file written during the
                // upload keeps a time earlier than this one and is skipped next time.
                _lastPatchlogUpload = DateTime.Now;
                await File.WriteAllTextAsync(_patchlogCacheFile, _lastPatchlogUpload.ToString("yyyy-MM-dd HH:mm:ss"));
                Console.WriteLine($"[PATCHLOG] Marked as uploaded at: {_lastPatchlogUpload:yyyy-MM-dd HH:mm:ss}");
                Console.WriteLine($"[PATCHLOG] Cache saved to: {_patchlogCacheFile}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PATCHLOG] Error marking as uploaded: {ex.Message}");
            }
        }

        /// <summary>
        /// Tears down the view model once: it unhooks the network event, cancels pending work,
        /// detaches and stops the background loops, disposes gates, watchers and timers, releases
        /// child view models and clears view history.
        /// </summary>
        public void Dispose()
        {
            // Interlocked.Exchange lets exactly one caller pass, even when several threads dispose
            // at the same time.
            if (Interlocked.Exchange(ref _disposeState, 1) != 0)
                return;

            Console.WriteLine("Disposing MainViewModel");
            // Unsubscribing first stops new network-change work from starting during teardown.
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            Interlocked.Exchange(ref _networkAvailabilityDebounceCts, null)?.Cancel();
            CancelActiveServerStatusProbe();
            Interlocked.Exchange(ref _retryCooldownCts, null)?.Cancel();
            // The lifetime source is cancelled now but disposed only at the very end, after all
            // other teardown.
            CancellationTokenSource lifetimeCts = Interlocked.Exchange(ref _lifetimeCts, null);
            lifetimeCts?.Cancel();

            // Detach the addon background work under its lock
            CancellationTokenSource addonBackgroundCts;
            Task addonBackgroundTask;
            // Locking on a null object would throw, so a missing sync object is treated as "no
            // background work".
            if (_addonBackgroundSync != null)
            {
                lock (_addonBackgroundSync)
                {
                    addonBackgroundCts = _addonBackgroundCts;
                    addonBackgroundTask = _addonBackgroundTask;
                    _addonBackgroundCts = null;
                    _addonBackgroundTask = null;
                }
            }
            else
            {
                addonBackgroundCts = null;
                addonBackgroundTask = null;
            }
            // Cancelled outside the lock, so cancellation callbacks never run while
            // _addonBackgroundSync is held.
            addonBackgroundCts?.Cancel();

            // Detach the server status loop under its lock
            CancellationTokenSource serverStatusLoopCts;
            Task serverStatusLoopTask;
            lock (_serverStatusLoopSync)
            {
                serverStatusLoopCts = _serverStatusLoopCts;
                serverStatusLoopTask = _serverStatusLoopTask;
                _serverStatusLoopCts = null;
                _serverStatusLoopTask = null;
            }
            // The loop's fields are cleared under the lock first, so nothing else can pick up the
            // source or task while they are stopped.
            CancelAndDisposeServerStatusLoop(serverStatusLoopCts, serverStatusLoopTask);

            // Swapping each gate to null before disposing means code reading the field afterwards
            // sees null instead of a disposed gate.
            Interlocked.Exchange(ref _updateOperationGate, null)?.Dispose();
            Interlocked.Exchange(ref _onlineReadinessGate, null)?.Dispose();
            Interlocked.Exchange(ref _serverStatusProbeGate, null)?.Dispose();
            _uploadSemaphore.Dispose();
            _crashFolderWatcher?.Dispose();
            _logUploadTimer?.Dispose();
            _gameClientSessionMonitor?.Dispose();
            _launcherRemoteRequestService?.Dispose();
            _launcherUpdateWatcher?.Dispose();

            if (_gameInstallViewModel is not null)
            {
                _gameInstallViewModel.PropertyChanged -= OnGameInstallViewModelPropertyChanged;
            }

            if (_addonsViewModel != null)
            {
                AddonsViewModel addonsViewModel = _addonsViewModel;
                addonsViewModel.RequiresUpdateCountChanged -= UpdateAddonsUpdateCount;
                _addonsViewModel = null;
                // The addon task detached above is passed along, so the addons view model is
                // disposed with that task in hand rather than while its work may still be running.
                DisposeAddonsViewModelAfterBackgroundTask(addonsViewModel, addonBackgroundTask);
            }

            if (_previousViewForModal is IDisposable previousView)
            {
                previousView.Dispose();
            }
            _previousViewForModal = null;
            // History is cleared after the previous modal view is disposed, so no disposed view
            // stays referenced here.
            viewHistory.Clear();
            lifetimeCts?.Dispose();
        }
    }
