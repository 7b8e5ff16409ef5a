/*
 * Downloads patch files with progress reporting and stall detection, then installs them one by one
 * into the game directory. InstallUpdates builds an InstallationContext and calls
 * InstallSingleUpdate for each file. That method copies the temporary download over the
 * destination and calls ProcessUpdateFile, which runs the patcher, checks the update.inf version,
 * completes the pending patch record and reports progress. The shared _updateErrorOccurred flag
 * lets only the first failure show a dialog; later failures are only logged. Exceptions and exit
 * codes are mapped to an InstallationFailureKind, which picks the user message, whether manual
 * patches are offered and which diagnostics fields are filled in.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Text;
using Avalonia.Threading;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics;
using System.Linq;
using Avalonia.Controls;
using SoltaLor.Assets.Resources;
using System.Collections.Concurrent;
using SoltaLor.Services;
using Avalonia;
using System.Text.Json;

namespace SoltaLor.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Streams the response body into tempFile and reports currentProgress + resumeBaseBytes +
        /// bytes read this call, together with a bytes-per-second speed. With append true the data
        /// is added to an existing partial file, and resumeBaseBytes should hold that file's
        /// earlier length so the reported total stays continuous. It throws DownloadStallException
        /// when a single read blocks for the whole threshold or when speed stays low for that long,
        /// and EndOfStreamException when fewer bytes arrive than Content-Length announced.
        /// </summary>
        private async Task DownloadFileWithProgress(HttpResponseMessage response, string tempFile, long currentProgress,
    Action<long, long> progressCallback, bool enableStallDetection = true, int stallSecondsThreshold = 60, long slowSpeedThresholdBytesPerSec = 1024, Action? onStallHint = null,
    bool append = false, long resumeBaseBytes = 0)
        {
            // The 8 KB read buffer matches the FileStream buffer below, so each loop iteration
            // handles at most 8192 bytes.
            var buffer = new byte[8192];
            long totalBytesRead = 0;
            // -1 means the server sent no Content-Length, and the completeness check after the
            // loop is then skipped.
            long totalBytes = response.Content.Headers.ContentLength ?? -1L;
            var lastProgressTime = DateTime.Now;
            long bytesReadSinceLastUpdate = 0;
            long speed = 0;

            // Check if this is an EXE file that needs additional validation
            bool isExeFile = tempFile.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
            // Collects up to the first 256 bytes of an .exe download so they can be checked before
            // they are written; it stays null for every other file type.
            List<byte>? headerBytes = isExeFile ? new List<byte>(256) : null;

            // Stall detection uses the elapsed time of slow reporting windows, and a
            // single read that blocks for the whole threshold also counts as a stall.
            // Outside of tests the threshold is never shorter than the retry cooldown.
            TimeSpan slowAccumulated = TimeSpan.Zero;
            TimeSpan stallThreshold = TimeSpan.FromSeconds(TestDisableExeValidation ? stallSecondsThreshold : Math.Max(DefaultRetryCooldownSeconds, stallSecondsThreshold));

            // Creates the target folder if it is missing, so FileMode.Create or Append cannot fail
            // on a missing directory.
            Directory.CreateDirectory(Path.GetDirectoryName(tempFile)!);

            using var contentStream = await response.Content.ReadAsStreamAsync(LifetimeToken);
            // FileShare.None keeps other readers out while bytes are written, which is why the
            // stream is disposed before the file is deleted or read again.
            using var fileStream = new FileStream(
    tempFile,
    append ? FileMode.Append : FileMode.Create,
    FileAccess.Write,
    FileShare.None,
    bufferSize: 8192,
    useAsync: true);

            int bytesRead;

            while (true)
            {
                // A new linked source is created for each read, so the CancelAfter timer covers
                // one read only and restarts after every chunk that arrives.
                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(LifetimeToken);
                if (enableStallDetection)
                    readCts.CancelAfter(stallThreshold);

                try
                {
                    // A cancel from LifetimeToken itself does not match the filter below and
                    // propagates as OperationCanceledException, not as a stall.
                    bytesRead = await contentStream.ReadAsync(buffer.AsMemory(0, buffer.Length), readCts.Token);
                }
                catch (OperationCanceledException) when (!LifetimeToken.IsCancellationRequested)
                {
                    // The linked token fired on its own timeout, not a user cancel:
                    // the read stalled for the full threshold.
                    onStallHint?.Invoke();
                    throw new DownloadStallException($"No patch bytes received for {stallThreshold.TotalSeconds:0} seconds");
                }

                // ReadAsync returning 0 marks the end of the response body.
                if (bytesRead <= 0)
                    break;

                // The in-stream header check only runs on a fresh download; when appending, the
                // first bytes of this response are not the start of the file. The check after the
                // loop covers that case by reading the finished file from disk.
                if (isExeFile && !TestDisableExeValidation && !append && totalBytesRead < 256 && headerBytes != null)
                {
                    // Takes only enough of this chunk to fill the 256-byte header. For example,
                    // with 200 bytes already collected and 8192 read, 56 bytes are added.
                    var headerBytesToAdd = Math.Min(bytesRead, 256 - headerBytes.Count);
                    headerBytes.AddRange(buffer.Take(headerBytesToAdd));

                    // The HTML and MZ checks wait for at least 20 bytes, and they run again on
                    // each later chunk while fewer than 256 bytes have been counted.
                    if (headerBytes.Count >= 20)
                    {
                        // Lowercasing lets the markers below match any case, so an HTML error page
                        // served in place of the executable is caught before any of it is written.
                        var headerText = Encoding.ASCII.GetString(headerBytes.ToArray()).ToLower();
                        if (!TestDisableExeValidation)
                        {
                        if (headerText.Contains("<!doctype html") || headerText.Contains("<html") ||
                            headerText.Contains("<?xml") || headerText.Contains("<head") ||
                            headerText.Contains("<body"))
                        {
                            // The file must be closed before File.Delete, because the open
                            // FileShare.None handle would block the delete. The rejected chunk has
                            // not been written yet.
                            await fileStream.DisposeAsync();
                            File.Delete(tempFile);
                            throw new Exception("HTML content detected in executable file download");
                        }
                    }

                        // Check for valid EXE header (MZ signature) as well
                        if (isExeFile && !TestDisableExeValidation && headerBytes.Count >= 2)
                        {
                        // Executables begin with the two bytes 0x4D 0x5A; any other start rejects
                        // the download at once.
                        if (headerBytes[0] != 0x4D || headerBytes[1] != 0x5A) // "MZ"
                        {
                            await fileStream.DisposeAsync();
                            File.Delete(tempFile);
                            throw new Exception("Invalid executable file format (missing MZ header)");
                        }
                    }
                }
                }

                // The chunk is written only after it passed the header checks above.
                await fileStream.WriteAsync(buffer, 0, bytesRead);
                totalBytesRead += bytesRead;
                bytesReadSinceLastUpdate += bytesRead;

                // Speed is computed only when a read returns at least 500 ms after the last
                // report, so a window can be longer than 500 ms when reads are slow.
                var timeSinceLastUpdate = DateTime.Now - lastProgressTime;
                if (timeSinceLastUpdate.TotalMilliseconds >= 500)
                {
                    // Bytes of the window divided by its length. For example, 600,000 bytes over
                    // 0.6 s gives a speed of 1,000,000 bytes per second.
                    speed = (long)(bytesReadSinceLastUpdate / timeSinceLastUpdate.TotalSeconds);
                    lastProgressTime = DateTime.Now;
                    bytesReadSinceLastUpdate = 0;

                    // The reported position adds the bytes from earlier files (currentProgress)
                    // and an earlier partial download (resumeBaseBytes) to this call's bytes.
                    progressCallback(currentProgress + resumeBaseBytes + totalBytesRead, speed);

                    if (enableStallDetection)
                    {
                        // Accumulate the elapsed time of this reporting window while
                        // below the speed threshold; any faster report resets it. Only
                        // a continuous slow period of the stall threshold counts as a stall.
                        if (speed <= slowSpeedThresholdBytesPerSec)
                        {
                            // Adds the real window length, not a fixed 500 ms. With a 60 s
                            // threshold and windows of about 0.5 s at 500 B/s against the default
                            // 1024 B/s limit, the stall is raised after about 120 slow windows in
                            // a row.
                            slowAccumulated += timeSinceLastUpdate;
                            if (slowAccumulated >= stallThreshold)
                            {
                                onStallHint?.Invoke();
                                throw new DownloadStallException("Download speed near zero for a prolonged period");
                            }
                        }
                        else
                        {
                            // One window above the limit restarts the count, so short dips in
                            // speed never add up to a stall.
                            slowAccumulated = TimeSpan.Zero;
                        }
                    }
                }
            }

            // Check for download completeness
            if (totalBytes >= 0 && totalBytesRead != totalBytes)
            {
                // A connection that closes early without an error ends the loop normally; this
                // check turns that short body into an error. The partial file is left in place.
                throw new EndOfStreamException(
                    $"Patch response ended early. Expected {totalBytes} bytes, received {totalBytesRead}.");
            }

            // The download stream holds the file with FileShare.None; it is closed before the
            // header is read again. The using declaration disposes it a second time, which is allowed.
            await fileStream.DisposeAsync();

            // For EXE files, perform additional validation
            if (isExeFile && !TestDisableExeValidation && File.Exists(tempFile))
            {
                // Re-reads the first four bytes from disk, so resumed (appended) files are also
                // checked for the MZ start.
                try
                {
                    var headerBuffer = new byte[4];
                    int headerBytesRead;
                    using (var validateStream = new FileStream(tempFile, FileMode.Open, FileAccess.Read,
                        FileShare.Read, bufferSize: headerBuffer.Length, FileOptions.SequentialScan))
                    {
                        // A single Read is enough here; fewer than 2 bytes, for example from an
                        // empty file, fails the check below.
                        headerBytesRead = validateStream.Read(headerBuffer, 0, headerBuffer.Length);
                    }

                    // The exception thrown here is caught by the catch below, which logs again,
                    // deletes the file if it still exists and rethrows it.
                    if (headerBytesRead < 2 || headerBuffer[0] != 0x4D || headerBuffer[1] != 0x5A)
                    {
                        Console.WriteLine("Invalid executable file detected (missing MZ header)");
                        File.Delete(tempFile);
                        throw new Exception("Invalid executable file format");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error validating executable file: {ex.Message}");
                    if (File.Exists(tempFile))
                        File.Delete(tempFile);
                    // The bare throw keeps the original exception type and stack for the caller's
                    // failure mapping.
                    throw;
                }
            }

            // Final progress update
            progressCallback(currentProgress + resumeBaseBytes + totalBytesRead, speed);
            // The last progress call sends the final byte count even when the last window was
            // shorter than 500 ms.
            Console.WriteLine($"Download completed: {totalBytesRead} bytes read");
        }

        /// <summary>
        /// Deletes the files whose names start with "temp_" from the top level of the directory
        /// only. Each failed delete is logged and the loop goes on; a missing or unreadable
        /// directory is logged by the outer catch, so the method never throws.
        /// </summary>
        private void CleanupTempFiles(string directory)
        {
            try
            {
                foreach (var file in Directory.GetFiles(directory, "temp_*"))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error deleting temp file {file}: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error during temp files cleanup: {ex.Message}");
            }
        }

        // Helper method to check which processes are locking a file
        private List<Process> GetProcessesLockingFile(string filePath)
        {
            // Returns the processes whose executable path contains the file's name, as reported by
            // WMI Win32_Process. The match is a substring test on the path, not a check of open
            // handles. An empty list is returned on any WMI failure.
            var result = new List<Process>();

            try
            {
                // Get all processes
                using var searcher = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_Process");

                // The collection and the searcher are disposed when the method returns, which
                // frees the WMI resources.
                using var objects = searcher.Get();
                foreach (ManagementObject obj in objects)
                {
                    try
                    {
                        // ExecutablePath can be null for processes the caller may not inspect;
                        // those give an empty string and are skipped.
                        var path = obj["ExecutablePath"]?.ToString() ?? "";
                        if (!string.IsNullOrEmpty(path) && path.Contains(Path.GetFileName(filePath)))
                        {
                            int processId = Convert.ToInt32(obj["ProcessId"]);
                            // GetProcessById throws if the process has already exited, and the
                            // per-process catch then skips it.
                            result.Add(Process.GetProcessById(processId));
                        }
                    }
                    catch
                    {
                        // Ignore errors with specific processes
                    }
                }
            }
            catch
            {
                // Ignore errors in general
            }

            return result;
        }

        /// <summary>
        /// Overload without checksums: the dictionary is empty, so ProcessUpdateFile throws
        /// InvalidDataException for every file because no persisted MD5 is found.
        /// </summary>
        private Task InstallUpdates(List<string> filesToDownload)
        {
            return InstallUpdates(filesToDownload,
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Installs the files in list order, because each patch expects the version the previous
        /// one produced. After cleanup, FinalizeInstallation runs only when no failure set
        /// _updateErrorOccurred. Any exception is rethrown after at most one error dialog.
        /// </summary>
        private async Task InstallUpdates(List<string> filesToDownload,
            IReadOnlyDictionary<string, string> expectedMd5ByFile)
        {
            try
            {
                // Uses the folder of the running executable and falls back to
                // AppContext.BaseDirectory when no process path is available.
                var directory = Path.GetDirectoryName(Environment.ProcessPath)
                    ?? AppContext.BaseDirectory;

                // Group related values to reduce parameter count
                var installationContext = new InstallationContext
                {
                    Directory = directory,
                    // Target version at which the CRC32 check applies
                    TargetVersion = new Version("11.1.1.5002"),
                    ProcessedFiles = new HashSet<string>(),
                    TotalFiles = filesToDownload.Count,
                    ExpectedMd5ByFile = expectedMd5ByFile
                };

                // For a single update, use a simpler message format
                if (filesToDownload.Count == 1)
                {
                    // With a single file the button shows the general updating text, and the
                    // progress runs from 0 to 1.
                    _playButtonManager.SetState(PlayButtonState.Installing, Resources.UpdatingGame, null, false, "InstallUpdates");
                    _playButtonManager.UpdateDownloadProgress(0, 1);
                    // Index 0 and TotalFiles 1 make ProcessUpdateFile report 100% once this file
                    // is done.
                    await InstallSingleUpdate(filesToDownload[0], 0, installationContext);
                    // Clean up update files after single file installation
                    await CleanupUpdateFiles(filesToDownload, directory);
                    // InstallSingleUpdate sets _updateErrorOccurred before it rethrows, so
                    // normally this is reached only after success. The check still keeps
                    // finalization from running after an error that was shown earlier.
                    if (!_updateErrorOccurred)
                    {
                        await FinalizeInstallation(directory);
                    }
                }
                else
                {
                    // For multiple updates, use the existing progress reporting
                    _playButtonManager.UpdateDownloadProgress(0, filesToDownload.Count);
                    for (int i = 0; i < filesToDownload.Count; i++)
                    {
                        // Percentage of files already finished before this one. For example, i = 1
                        // of 4 files gives 25, and the label shows file 2 of 4.
                        int percentComplete = (int)(((double)i / filesToDownload.Count) * 100);
                        _playButtonManager.SetState(PlayButtonState.Installing, string.Format(Resources.UpdatingPatch, percentComplete, i + 1, filesToDownload.Count), null, false, "InstallUpdates");
                        _playButtonManager.UpdateDownloadProgress(i, filesToDownload.Count);

                        await InstallSingleUpdate(filesToDownload[i], i, installationContext);
                    }

                    _playButtonManager.UpdateDownloadProgress(filesToDownload.Count, filesToDownload.Count);
                    _playButtonManager.SetState(PlayButtonState.Installing, string.Format(Resources.UpdatingPatchFinal, filesToDownload.Count, filesToDownload.Count), null, false, "InstallUpdates");
                    // The short pause keeps the final 'all patches done' text on screen before
                    // cleanup and finalization start.
                    await Task.Delay(500);
                    // Clean up update files after multiple file installation
                    await CleanupUpdateFiles(filesToDownload, directory);
                    if (!_updateErrorOccurred)
                    {
                        await FinalizeInstallation(directory);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only show error message if no error has been shown yet
                if (!_updateErrorOccurred)
                {
                    // HandleInstallationError runs only when no earlier step has shown a dialog,
                    // so the user sees a single error per run.
                    await HandleInstallationError(ex);
                }
                // Rethrows even after the dialog, so the caller also sees the failure.
                throw;
            }
        }

        // Install a single update
        private async Task InstallSingleUpdate(string file, int fileIndex, InstallationContext context)
        {
            // The file name is replaced by the resolved name, and that name is used for MD5
            // lookup, version checks and the pending patch record.
            PatchFilePaths patchPaths = PatchUpdateSafeguard.ResolvePatchFilePaths(context.Directory, file);
            file = patchPaths.FileName;
            string destinationFile = patchPaths.DestinationPath;
            string tempFile = patchPaths.TemporaryPath;

            // Check if this file has already been processed
            if (context.ProcessedFiles.Contains(destinationFile))
            {
                // ProcessedFiles is keyed by destination path, so a duplicate entry in the list is
                // installed only once per context.
                Console.WriteLine($"File {file} was already processed, skipping...");
                return;
            }

            try
            {
                // Check if we're handling a temp file
                if (File.Exists(tempFile))
                {
                    // A finished download in the temp path replaces the destination. The existing
                    // destination is deleted first, and Copy also overwrites.
                    Console.WriteLine($"Found temp file {tempFile}, will use it for installation");
                    // Copy the temp file to replace the destination file
                    try
                    {
                        if (File.Exists(destinationFile))
                        {
                            File.Delete(destinationFile);
                        }

                        // Copy rather than Move keeps the temp file, which CleanupUpdateFiles
                        // removes afterwards.
                        File.Copy(tempFile, destinationFile, true);
                        Console.WriteLine($"Copied temp file to {destinationFile}");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error copying temp file to destination: {ex.Message}");
                        throw;
                    }
                }
                else
                {
                    // With no temp file the destination is used as it is; if it is missing as
                    // well, ProcessUpdateFile fails on SetAttributes with a missing-file error.
                    Console.WriteLine($"Warning: Temp file {tempFile} doesn't exist");
                }

                // The copy and the patcher run share one catch, so a copy failure also gets the
                // pending patch recovery handling below.
                await ProcessUpdateFile(file, destinationFile, fileIndex, context);
            }
            catch (Exception ex)
            {
                // The first failure of the run claims the flag and shows a dialog; later failures
                // of the same run only log.
                if (!_updateErrorOccurred)
                {
                    // The flag is set before any dialog is awaited, so a second failure cannot
                    // show a dialog too.
                    _updateErrorOccurred = true;
                    // When this file is the pending patch, show the patch recovery
                    // dialog (or the missing packages notice) instead of the generic error.
                    if (PatchUpdateSafeguard.TryReadPendingPatch(context.Directory, out var executionPending, out _)
                        && executionPending != null
                        && string.Equals(executionPending.FileName, file, StringComparison.OrdinalIgnoreCase))
                    {
                        // The packages notice takes priority when client packages listed in the
                        // pending record are missing, because running the patch again would not
                        // help.
                        var executionMissingPackages = PatchUpdateSafeguard.GetMissingClientPackages(
                            context.Directory, executionPending);
                        if (executionMissingPackages.Count > 0)
                        {
                            await ShowPatchPackagesMissingAsync(context.Directory, executionPending,
                                TryReadUpdateInfVersion(context.Directory), executionMissingPackages);
                        }
                        else
                        {
                            // The checksum passed in with this install is used first; the one
                            // stored in the pending record is the fallback.
                            var recoveryExpected = context.ExpectedMd5ByFile.TryGetValue(file, out var persistedMd5)
                                ? persistedMd5
                                : executionPending.ExpectedMd5;
                            string? recoveryObserved = null;
                            // The observed MD5 of the destination is optional; if it cannot be
                            // computed it stays null and the dialog is still shown.
                            if (File.Exists(destinationFile))
                            {
                                try { recoveryObserved = PatchUpdateSafeguard.CalculateMd5(destinationFile); }
                                catch { }
                            }

                            // A SecuritySoftwareBlocked failure selects its own reason code and is
                            // passed as a flag. The retry flag is true while the pending record's
                            // AttemptCount is below 3.
                            var sessionBlocked = GetInstallationFailureKind(ex) == InstallationFailureKind.SecuritySoftwareBlocked;
                            await ShowPatchRecoveryFailureAsync(
                                executionPending,
                                TryReadUpdateInfVersion(context.Directory),
                                sessionBlocked ? "security_software_blocked" : "installation_retry_failed",
                                ex.Message,
                                executionPending.AttemptCount < 3,
                                recoveryExpected,
                                recoveryObserved,
                                sessionBlocked);
                        }
                    }
                    else
                    {
                        // Files that are not the pending patch get the generic update file error
                        // dialog.
                        await HandleUpdateFileError(file, ex);
                    }
                }
                else
                {
                    // Error already handled, just log it
                    Console.WriteLine($"Suppressing duplicate error for {file}: {ex.Message}");
                }
                // Rethrows after the dialog, so InstallUpdates stops the loop and does not
                // finalize.
                throw;
            }
        }

        // Process the downloaded patch file
        private async Task ProcessUpdateFile(string file, string destinationFile, int fileIndex, InstallationContext context)
        {
            // Clears read-only and other attributes on the destination before it is validated and
            // executed; it throws FileNotFoundException if the destination is missing.
            File.SetAttributes(destinationFile, FileAttributes.Normal);

            // Run the patch process
            if (!context.ExpectedMd5ByFile.TryGetValue(file, out var expectedMd5))
            {
                // A patch is never run without a persisted checksum; the MD5 is required by
                // RunUpdateProcess.
                throw new InvalidDataException($"Patch {file} has no persisted MD5 checksum.");
            }

            // Each step below runs only after the one before it succeeded. If a check throws, the
            // pending patch stays open and the file is not marked as processed, so recovery can
            // treat it as unfinished.
            await RunUpdateProcess(file, destinationFile, context.Directory, expectedMd5);

            // The expected update.inf target is a deterministic patch property.
            // Reject a wrong target before completing the pending patch.
            ValidateInstalledPatchVersion(file, context.Directory);

            // The pending record is completed only after the installed version matches the patch
            // target.
            PatchUpdateSafeguard.CompletePendingPatch(context.Directory, file);

            // Mark as processed only after every post-install validation passed.
            context.ProcessedFiles.Add(destinationFile);

            // Check version and update context if needed
            await CheckVersionAndPerformCrc32(context);

            // Update the progress bar for this completed file
            int percentComplete = (int)(((double)(fileIndex + 1) / context.TotalFiles) * 100);
            // Reports this file as finished. For example, with fileIndex 1 of 4 files the label
            // shows 50% and file 2 of 4.
            _playButtonManager.SetState(PlayButtonState.Installing, string.Format(Resources.UpdatingPatch, percentComplete, fileIndex + 1, context.TotalFiles), null, false, "ProcessUpdateFile");
            _playButtonManager.UpdateDownloadProgress(fileIndex + 1, context.TotalFiles);
        }

        /// <summary>
        /// Reads the version that the patch name says it produces and compares it with version.ini
        /// inside update.inf. It throws InvalidDataException when the name holds no target version,
        /// or when the installed value differs or is missing, which the message reports as
        /// "missing".
        /// </summary>
        private void ValidateInstalledPatchVersion(string patchFileName, string directory)
        {
            if (!PatchUpdateSafeguard.TryGetPatchTargetVersion(patchFileName, out var expectedVersion))
            {
                throw new InvalidDataException(
                    $"Patch filename {patchFileName} has no valid target version.");
            }

            // update.inf is read as an archive, and version.ini is the entry holding the version.
            var installedVersion = ExtractVersionFromZip(Path.Combine(directory, "update.inf"), "version.ini");
            if (!PatchUpdateSafeguard.VersionsEqual(installedVersion, expectedVersion))
            {
                throw new InvalidDataException(
                    $"Patch {patchFileName} finished without setting update.inf to {expectedVersion}. " +
                    $"Current value: {installedVersion ?? "missing"}.");
            }
        }

        /// <summary>
        /// Before a patch runs, this checks the source version in the patch name against the
        /// current update.inf value. A name without a source version, a mismatch or a missing value
        /// throws InvalidDataException.
        /// </summary>
        private void ValidatePatchSourceVersion(string patchFileName, string directory)
        {
            if (!PatchUpdateSafeguard.TryGetPatchSourceVersion(patchFileName, out var expectedVersion))
            {
                throw new InvalidDataException(
                    $"Patch filename {patchFileName} has no valid source version.");
            }

            var currentVersion = ExtractVersionFromZip(Path.Combine(directory, "update.inf"), "version.ini");
            if (!PatchUpdateSafeguard.VersionsEqual(currentVersion, expectedVersion))
            {
                throw new InvalidDataException(
                    $"Patch {patchFileName} cannot start because update.inf is not {expectedVersion}. " +
                    $"Current value: {currentVersion ?? "missing"}.");
            }
        }

        // Check version for CRC32 verification
        private async Task CheckVersionAndPerformCrc32(InstallationContext context)
        {
            try
            {
                // The client version is read after every patch. A string that Version cannot parse
                // throws, and the catch below only logs it, so a failed check never stops the
                // installation.
                Version currentClientVersion = new Version(GetCleanVersion());

                // Check if we've reached or passed the target version for CRC32 check
                if (currentClientVersion >= context.TargetVersion && !context.ReachedTargetVersion)
                {
                    // ReachedTargetVersion is set once, the first time the version reaches or
                    // passes the target. Later patches do not run the check again.
                    context.ReachedTargetVersion = true;

                    // Only perform CRC32 check if we've reached exactly the target version
                    if (currentClientVersion == context.TargetVersion && !context.Crc32CheckPerformed)
                    {
                        // The texture CRC32 check runs only if that first version is exactly the
                        // target. If one patch moves from below the target to above it, no check
                        // runs.
                        await CheckTexture0FdbCrc32();
                        context.Crc32CheckPerformed = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the version read or from the CRC32 check are logged and swallowed.
                Console.WriteLine($"Error in CheckVersionAndPerformCrc32: {ex.Message}");
            }
        }

        /// <summary>
        /// Validation must finish before the patcher is started, so a file that fails validation is
        /// never run.
        /// </summary>
        private async Task RunUpdateProcess(string file, string destinationFile, string directory, string expectedMd5)
        {
            // Validate update file before execution
            await ValidateUpdateFile(file, destinationFile);

            // Execute and wait for the update process to complete
            await ExecuteUpdateProcess(file, destinationFile, directory, expectedMd5);
        }

        // Get friendly error message based on exit code
        private string GetInstallationErrorMessage(int exitCode)
        {
            // Maps patcher exit codes to localized text, with the English text as the fallback.
            // 577, 1260 and ApplicationControlBlockedErrorCode share the application control
            // message, and unknown codes are shown with the number filled in.
            return exitCode switch
            {
                2 => GetLocalizedString("InstallationExitInstallerMissing", "Installation failed - installer file not found. The update package may be missing or corrupted.\n\nRecommended solution:\n• Wait for the launcher to automatically re-download the update\n• Ensure sufficient disk space is available"),
                3 => GetLocalizedString("InstallationExitInsufficientPermissions", "Installation failed due to insufficient permissions. Your Windows account is not allowed to change the game files.\n\nRecommended solutions:\n• Click \"Fix game folder access\" below and confirm the Windows prompt once\n• Alternatively, install the game in C:\\Games\\Chronicles of Arcadia, where no administrator rights are needed"),
                5 => GetLocalizedString("InstallationExitTargetFilesBlocked", "Installation failed - access to target files is blocked. Game files may be currently in use or protected.\n\nRecommended solution:\n• Close the game completely if it's running\n• Check if any antivirus software is scanning the game directory"),
                1223 => GetLocalizedString("InstallationExitUacCancelled", "Installation cancelled - User Account Control (UAC) prompt was declined. Administrator privileges are required.\n\nRecommended solution:\n• Click 'Yes' when Windows asks for permission\n• Alternatively, start the launcher as administrator to bypass UAC prompts"),
                577 or 1260 or ApplicationControlBlockedErrorCode => GetApplicationControlBlockedUserMessage(),
                _ => string.Format(CultureInfo.CurrentCulture, GetLocalizedString("InstallationExitUnexpectedFormat", "Installation failed with an unexpected error (code: {0}). This error code is not currently mapped to a specific solution.\n\nRecommended solution:\n• Note the error code and retry the installation\n• If this error persists, contact our support team and reference error code {0}"), exitCode),
            };
        }

        /// <summary>
        /// Walks the exception and its inner exceptions from the outside in and returns the first
        /// kind that matches. The order of the tests decides ties: a typed
        /// InstallationFailureException wins over its HResult. A Win32Exception always ends the
        /// walk, even with Unknown.
        /// </summary>
        private static InstallationFailureKind GetInstallationFailureKind(Exception exception)
        {
            // For example, an outer exception with an UnauthorizedAccessException inside gives
            // AccessDenied, unless the outer one matched an earlier test first.
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (current is InstallationFailureException typedFailure)
                    return typedFailure.Kind;

                if (IsApplicationControlBlockedHResult(current.HResult))
                    return InstallationFailureKind.ApplicationControlBlocked;

                if (current is FileNotFoundException or DirectoryNotFoundException)
                    return InstallationFailureKind.MissingFile;

                if (current is UnauthorizedAccessException)
                    return InstallationFailureKind.AccessDenied;

                // The application control codes are tested first, so 577 and 1260 never reach the
                // switch below.
                if (current is Win32Exception win32Exception)
                {
                    if (IsApplicationControlBlockedErrorCode(win32Exception.NativeErrorCode))
                        return InstallationFailureKind.ApplicationControlBlocked;

                    // Among Win32 native codes, 3 counts as a missing file, while the exit-code
                    // overload below counts exit code 3 as access denied, matching the permissions
                    // text in GetInstallationErrorMessage.
                    return win32Exception.NativeErrorCode switch
                    {
                        2 or 3 => InstallationFailureKind.MissingFile,
                        5 or 740 => InstallationFailureKind.AccessDenied,
                        1223 => InstallationFailureKind.UacCancelled,
                        _ => InstallationFailureKind.Unknown,
                    };
                }

                if (current is TimeoutException)
                    return InstallationFailureKind.Timeout;
            }

            return InstallationFailureKind.Unknown;
        }

        /// <summary>
        /// Same kinds for patcher exit codes; these map in line with GetInstallationErrorMessage,
        /// and any code it does not list gives Unknown.
        /// </summary>
        private static InstallationFailureKind GetInstallationFailureKind(int exitCode)
        {
            if (IsApplicationControlBlockedErrorCode(exitCode))
                return InstallationFailureKind.ApplicationControlBlocked;

            return exitCode switch
            {
                2 => InstallationFailureKind.MissingFile,
                3 or 5 => InstallationFailureKind.AccessDenied,
                1223 => InstallationFailureKind.UacCancelled,
                _ => InstallationFailureKind.Unknown,
            };
        }

        /// <summary>
        /// These three codes also select the application control text in
        /// GetInstallationErrorMessage, so the kind and the message agree.
        /// </summary>
        private static bool IsApplicationControlBlockedErrorCode(int errorCode) =>
            errorCode is ApplicationControlBlockedErrorCode or 577 or 1260;

        /// <summary>
        /// Tested on each exception in the chain, so an HResult of any wrapper also counts as
        /// application control blocked.
        /// </summary>
        private static bool IsApplicationControlBlockedHResult(int hResult) =>
            hResult == ApplicationControlBlockedHResult ||
            hResult == AccessDisabledByPolicyHResult ||
            hResult == InvalidImageHashHResult;

        private static bool IsFileInUse(IOException exception)
        {
            // Only the low 16 bits of the HResult hold the native code compared below.
            var nativeCode = exception.HResult & 0xFFFF;
            return nativeCode is 32 or 33;
        }

        /// <summary>
        /// Turns an exception into user text through its failure kind. Kinds with no text of their
        /// own, such as Unknown, get the generic message.
        /// </summary>
        private string BuildUpdateFileErrorMessage(Exception ex)
        {
            var failureKind = GetInstallationFailureKind(ex);
            if (failureKind == InstallationFailureKind.MissingFile)
            {
                return GetLocalizedString(
                    "UpdateInstallMissingUserMessage",
                    "A required update file is missing. Try the update again so the launcher can download a fresh copy. If the file disappears again, check whether security software quarantined it.");
            }

            if (failureKind == InstallationFailureKind.Timeout)
            {
                return GetLocalizedString(
                    "UpdateInstallTimeoutUserMessage",
                    "The update took too long and was stopped safely. Close the game and any patcher window, wait a moment, then try again. Restart Windows if the installer remains stuck.");
            }

            if (failureKind == InstallationFailureKind.AccessDenied ||
                failureKind == InstallationFailureKind.UacCancelled)
            {
                return GetLocalizedString(
                    "UpdateInstallAccessDeniedUserMessage",
                    "The launcher does not have permission to update the game files. Close the game, choose Run as Administrator below, and approve the Windows permission prompt.");
            }

            if (failureKind == InstallationFailureKind.ApplicationControlBlocked)
            {
                return GetApplicationControlBlockedUserMessage();
            }

            if (failureKind == InstallationFailureKind.SecuritySoftwareBlocked)
            {
                return GetSecuritySoftwareBlockedUserMessage();
            }

            if (failureKind == InstallationFailureKind.ProcessStuck)
            {
                return GetLocalizedString(
                    "UpdateInstallProcessStuckUserMessage",
                    "The update installer did not close correctly. Close the game and try again. If it remains stuck, restart Windows before retrying.");
            }

            return GetLocalizedString(
                "UpdateInstallGenericUserMessage",
                "The launcher could not install the update. Close the game and try again. If the problem continues, contact support.");
        }

        /// <summary>
        /// This text sends the user to the manual patch download that OffersManualPatches enables
        /// for this kind.
        /// </summary>
        private static string GetApplicationControlBlockedUserMessage()
        {
            return GetLocalizedString(
                "UpdateInstallApplicationControlBlockedUserMessage",
                "Windows blocked the update installer because it could not verify or allow this file. Restart the launcher and try once more. If it is blocked again, use Download manual patches below, install the required patches in order, and then reopen the launcher. If Windows also blocks the manual patch, contact support and send the launcher error report.");
        }

        /// <summary>
        /// Used for SecuritySoftwareBlocked, the other kind that offers manual patches.
        /// </summary>
        private static string GetSecuritySoftwareBlockedUserMessage()
        {
            return GetLocalizedString(
                "UpdateInstallSecuritySoftwareBlockedUserMessage",
                "The update installer was stopped or locked before it could finish. This is almost always caused by antivirus or other security software on this computer.\n\nAdd the game folder to your antivirus exceptions, or pause its protection for a moment, and then try the update again. If it is stopped again, use Download manual patches below, install the required patches in order, and then reopen the launcher.");
        }

        /// <summary>
        /// Label for the manual patch button; English is the fallback when no localized text
        /// exists.
        /// </summary>
        private static string GetManualPatchButtonText()
        {
            return GetLocalizedString("DownloadManualPatchesButton", "Download manual patches");
        }

        /// <summary>
        /// Appends one "launch:exit=…,phase=…" entry to the attempt history, with ";" between
        /// entries.
        /// </summary>
        internal static void RecordPatchAttempt(
            UpdateOperationDiagnostics diagnostics,
            int launch,
            int exitCode,
            string directory,
            string patchFileName)
        {
            // Codes 0–255 are written in decimal, all others as eight hex digits. For example, 3
            // gives "3", 1223 gives "0x000004C7" and -1 gives "0xFFFFFFFF".
            var exitText = exitCode is >= 0 and <= 255
                ? exitCode.ToString(CultureInfo.InvariantCulture)
                : "0x" + exitCode.ToString("X8", CultureInfo.InvariantCulture);
            // The phase is the last step found in the patch's log for this file, as read by
            // PatchUpdateSafeguard.
            var phase = PatchUpdateSafeguard.GetLastPatchLogPhase(directory, patchFileName);
            var item = $"{launch}:exit={exitText},phase={phase}";
            // An empty history gets the item with no separator, so it never starts with ";".
            diagnostics.PatchAttemptHistory = string.IsNullOrEmpty(diagnostics.PatchAttemptHistory)
                ? item
                : $"{diagnostics.PatchAttemptHistory};{item}";
        }

        /// <summary>
        /// Manual patches are offered only when Windows or security software blocked the patcher,
        /// not for access, timeout or missing-file failures.
        /// </summary>
        private static bool OffersManualPatches(InstallationFailureKind failureKind)
        {
            return failureKind is InstallationFailureKind.ApplicationControlBlocked or
                InstallationFailureKind.SecuritySoftwareBlocked;
        }

        // MD5 can fail with IOException (sharing) and occasionally
        // UnauthorizedAccessException (Controlled folder access or a defensive
        // scan briefly denying the read) when a security tool still holds its
        // lock just after the archive extraction. The read is retried a few
        // times after a short pause; otherwise the last error is returned.
        private static async Task<(string? Value, Exception? Error)> TryCalculateInstallerMd5Async(string path)
        {
            Exception? lastError = null;
            // Five attempts with a pause before each one after the first, so at most four
            // InstallerReadRetryDelay waits pass before the last error is returned.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                if (attempt > 0)
                    await Task.Delay(InstallerReadRetryDelay);
                try
                {
                    // Any exception other than IOException or UnauthorizedAccessException is not
                    // caught and leaves the method at once.
                    return (PatchUpdateSafeguard.CalculateMd5(path), null);
                }
                catch (Exception exception) when (
                    exception is IOException or UnauthorizedAccessException)
                {
                    lastError = exception;
                }
            }
            // Reached only when all five attempts failed; Value is null and Error holds the last
            // exception.
            return (null, lastError);
        }

        /// <summary>
        /// Adds the patch signature and the last log phase for the destination file to the
        /// diagnostics. For the two blocking kinds it marks the report as important.
        /// </summary>
        private static void EnrichPatchInstallationDiagnostics(
            UpdateOperationDiagnostics diagnostics,
            InstallationFailureKind failureKind,
            string destinationFile)
        {
            // The signature is captured for every failure kind, before the kind-specific fields
            // below.
            diagnostics.CapturePatchSignature(destinationFile);
            var directory = Path.GetDirectoryName(destinationFile);
            if (!string.IsNullOrEmpty(directory))
            {
                diagnostics.PatchLogPhase = PatchUpdateSafeguard.GetLastPatchLogPhase(
                    directory, Path.GetFileName(destinationFile));
            }

            if (failureKind == InstallationFailureKind.ApplicationControlBlocked)
            {
                diagnostics.FailureStage = "application_control";
                diagnostics.Important = true;
                // The native error code is preferred over the exit code. For example, 577 from
                // either one gives "invalid_image_hash", and any other code gives the general
                // value.
                diagnostics.WindowsPolicyResult = (diagnostics.NativeErrorCode ?? diagnostics.ExitCode) switch
                {
                    577 => "invalid_image_hash",
                    1260 => "access_disabled_by_policy",
                    _ => "application_control_blocked",
                };
            }
            else if (failureKind == InstallationFailureKind.SecuritySoftwareBlocked)
            {
                // The locked/stopped patcher is the decisive evidence, even though
                // the installer process itself returns a plain non-zero exit code.
                diagnostics.Important = true;
            }
        }

        /// <summary>
        /// Error text for a failed patcher process: a timeout gets the timeout message, and every
        /// other kind goes through the file error mapping.
        /// </summary>
        private string BuildInstallationProcessErrorMessage(Exception ex)
        {
            if (GetInstallationFailureKind(ex) == InstallationFailureKind.Timeout)
            {
                return GetLocalizedString(
                    "UpdateInstallTimeoutUserMessage",
                    "The update took too long and was stopped safely. Close the game and any patcher window, wait a moment, then try again. Restart Windows if the installer remains stuck.");
            }

            // All remaining kinds, including application control and security software blocks, get
            // the same text as an update file error.
            return BuildUpdateFileErrorMessage(ex);
        }
    }
}
