/*
 * Runs update checks for the main view model one at a time and supplies the helpers around them.
 * RunUpdateCheckAsync takes a lazily created single-slot semaphore from GetUpdateOperationGate,
 * calls CheckForAvailableUpdatesCore, then releases the gate and may resume deferred addon
 * updates. Background callers give up if the gate is busy, while manual callers wait for it. The
 * timeout helpers combine test-override seconds with fixed defaults to size each metadata request.
 * CreateVersionIni writes a temporary version.ini, packs it with default entries into a
 * password-protected update.inf, and then deletes the temporary file. _disposeState is read
 * throughout so that no work starts or releases a gate once shutdown has begun.
 */
using SoltaLor.Services;
using SoltaLor.ViewModels;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reactive;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IniParser;

namespace SoltaLor.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Raises a change notification on every set, even when the value is unchanged.
        /// </summary>
        public bool IsDevVersionHigher
        {
            get => _isDevVersionHigher;
            set
            {
                _isDevVersionHigher = value;
                OnPropertyChanged(nameof(IsDevVersionHigher));
            }
        }

        /// <summary>
        /// Walks the tree depth-first and writes every file as its own entry. The entry name is the
        /// full path with its first folderOffset characters removed, so with root "C:\a\" and
        /// offset 5, "C:\a\b\c.txt" becomes "b\c.txt", and CleanName turns that into "b/c.txt".
        /// </summary>
        private void AddDirectoryFilesToZip(ZipOutputStream zipStream, string sourceDirectory, int folderOffset)
        {
            // Add files in current directory
            foreach (string file in Directory.GetFiles(sourceDirectory))
            {
                // Substring throws if folderOffset is longer than the path, so the offset must not
                // exceed the root path length.
                string entryName = ZipEntry.CleanName(file.Substring(folderOffset));
                var fileInfo = new FileInfo(file);
                // Size is declared before the data is written, so the file must not change between
                // the FileInfo read and the copy below.
                ZipEntry entry = new ZipEntry(entryName)
                {
                    CompressionMethod = CompressionMethod.Deflated,
                    DateTime = DateTime.Now,
                    Size = fileInfo.Length
                };
                zipStream.PutNextEntry(entry);

                using (FileStream fs = File.OpenRead(file))
                {
                    // Copies in 4096-byte chunks, so large files are never loaded whole into
                    // memory.
                    byte[] buffer = new byte[4096];
                    int bytesRead;
                    while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        zipStream.Write(buffer, 0, bytesRead);
                    }
                }
                zipStream.CloseEntry();
            }

            // Recursively add subdirectories
            foreach (string subDir in Directory.GetDirectories(sourceDirectory))
            {
                // Passes the same offset down so that nested entry names stay relative to the
                // original root.
                AddDirectoryFilesToZip(zipStream, subDir, folderOffset);
            }
        }

        /// <summary>
        /// The archive holds version.ini first, followed by the entries from UpdateInfDefaults.
        /// Errors are only logged and the caller is not told whether update.inf was written.
        /// </summary>
        private void CreateVersionIni(string directory, string extractedVersion)
        {
            // Uses "\n" line endings on every platform.
            string iniContent = "[BOOT]\n" + "Current_Version=" + extractedVersion;
            
            string iniFilePath = Path.Combine(directory, "version.ini");
            File.WriteAllText(iniFilePath, iniContent);
            
            string zipFilePath = Path.Combine(directory, "update.inf");

            try
            {
                // FileMode.Create truncates any existing update.inf before it is rewritten.
                using (FileStream zipFileStream = new FileStream(zipFilePath, FileMode.Create))
                using (ZipOutputStream zipStream = new ZipOutputStream(zipFileStream))
                {
                    zipStream.SetLevel(5); // Compression level
                    // The password is set before any entry is added, so each entry written
                    // afterwards is encrypted with it.
                    zipStream.Password = UpdateInfPassword;
                    // Zip64 is switched off, so the archive keeps the classic header format.
                    zipStream.UseZip64 = UseZip64.Off;

                    // Create entry for version.ini
                    var iniEntry = new ZipEntry("version.ini")
                    {
                        CompressionMethod = CompressionMethod.Deflated,
                        DateTime = DateTime.Now,
                        Size = new FileInfo(iniFilePath).Length
                    };
                    zipStream.PutNextEntry(iniEntry);
                    byte[] iniData = File.ReadAllBytes(iniFilePath);
                    zipStream.Write(iniData, 0, iniData.Length);
                    zipStream.CloseEntry();

                    // Default entries are appended after version.ini, inside the same encrypted
                    // stream.
                    UpdateInfDefaults.AddAllEntriesToZip(zipStream);

                    // Finish writes the central directory before the streams are disposed.
                    zipStream.Finish();
                }
            }
            catch (Exception ex)
            {
                // The fallback rebuilds the whole archive from scratch because FileMode.Create
                // truncates any partial output. It leaves the entry size, date, method and Zip64
                // mode at their library defaults.
                Console.WriteLine("Error creating update.inf: " + ex.Message);

                // Fallback: write version.ini with default entry settings
                try
                {
                    using (FileStream zipFileStream = new FileStream(zipFilePath, FileMode.Create))
                    using (ZipOutputStream zipStream = new ZipOutputStream(zipFileStream))
                    {
                        zipStream.SetLevel(5);
                        zipStream.Password = UpdateInfPassword;
                        var iniEntry = new ZipEntry("version.ini");
                        zipStream.PutNextEntry(iniEntry);
                        byte[] iniData = File.ReadAllBytes(iniFilePath);
                        zipStream.Write(iniData, 0, iniData.Length);
                        zipStream.CloseEntry();

                        UpdateInfDefaults.AddAllEntriesToZip(zipStream);
                    }
                }
                catch (Exception fallbackEx)
                {
                    // If this also fails, update.inf may be partial or missing, and the method
                    // still returns normally.
                    Console.WriteLine("Fallback error creating update.inf: " + fallbackEx.Message);
                }
            }
            finally
            {
                // delete temp ini file.
                if (File.Exists(iniFilePath))
                {
                    // Runs after both the main path and the fallback, so the temporary ini does
                    // not outlive an archive attempt. An exception from WriteAllText above happens
                    // before this try block and skips this cleanup.
                    File.Delete(iniFilePath);
                }
            }
        }

        /// <summary>
        /// Checks are ordered so that the session error flag and the migration state short-circuit
        /// before any disk access.
        /// </summary>
        private async Task<bool> ShouldAutoUpdateGame()
        {
            // If auto updates are session-disabled due to errors, respect that and skip automatic updates.
            if (_disableAutoUpdateForSession)
            {
                Console.WriteLine("Auto update disabled for this session due to previous errors");
                return false;
            }

            // If migration hasn't completed yet, do not auto update.
            if (!_migrationCompleted)
            {
                Console.WriteLine("Migration has not completed yet.");
                return false;
            }

            var parser = new FileIniDataParser();
            // ProcessPath can be null, and in that case the application base directory is searched
            // for the ini instead.
            string dir = Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory;
            string iniPath = Path.Combine(dir, "MelroTra.ini");
            try
            {
                // A missing or unreadable file, or a lookup that fails, lands in the catch below
                // and disables auto update.
                var data = parser.ReadFile(iniPath);
                string autoUpdateSetting = data["Launcher"]["AutoUpdateGame"];
                // Only update automatically if the setting is explicitly "1".
                return autoUpdateSetting == "1";
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Could not read MelroTra.ini from {iniPath}: {ex.Message}");
                // By default, do not update automatically.
                return false;
            }
        }

        /// <summary>
        /// Returns 30 seconds unless a positive test override replaces it.
        /// </summary>
        private static TimeSpan GetUpdateMetadataTimeout()
        {
            int seconds = TestOverrideUpdateMetadataTimeoutSeconds;
            return TimeSpan.FromSeconds(seconds > 0
                ? seconds
                : 30);
        }

        /// <summary>
        /// Precedence is the attempt override, then the general override, then
        /// DefaultRetryCooldownSeconds. This value is the floor that GetMetadataProviderTimeout
        /// applies after a failure.
        /// </summary>
        private static TimeSpan GetUpdateMetadataAttemptTimeout()
        {
            int attemptSeconds = TestOverrideUpdateMetadataAttemptTimeoutSeconds;
            if (attemptSeconds > 0)
            {
                return TimeSpan.FromSeconds(attemptSeconds);
            }

            int seconds = TestOverrideUpdateMetadataTimeoutSeconds;
            return TimeSpan.FromSeconds(seconds > 0
                ? seconds
                : DefaultRetryCooldownSeconds);
        }

        /// <summary>
        /// The whole provider sequence gets 35 seconds by default, or three times the override, so
        /// an override of 4 yields 12 seconds.
        /// </summary>
        private static TimeSpan GetUpdateMetadataSequenceBudget()
        {
            if (TestOverrideUpdateMetadataTimeoutSeconds <= 0)
            {
                return TimeSpan.FromSeconds(35);
            }

            return TimeSpan.FromSeconds(TestOverrideUpdateMetadataTimeoutSeconds * 3);
        }

        /// <summary>
        /// The first provider gets the full normal timeout. After any failure, later providers get
        /// the time left in the sequence budget, raised to at least the attempt timeout and capped
        /// at the normal timeout. For example, with no overrides and 10 s elapsed, 25 s remain,
        /// which stays below the 30 s cap, so 25 s is used provided the cooldown floor is no
        /// higher.
        /// </summary>
        private static TimeSpan GetMetadataProviderTimeout(MetadataProviderSequence sequence)
        {
            TimeSpan normalTimeout = GetUpdateMetadataTimeout();
            if (sequence.FailedProviders.Count == 0)
            {
                return normalTimeout;
            }

            TimeSpan remainingSequenceTime = GetUpdateMetadataSequenceBudget() - sequence.Elapsed;
            TimeSpan minimumTime = GetUpdateMetadataAttemptTimeout();
            if (remainingSequenceTime < minimumTime)
            {
                remainingSequenceTime = minimumTime;
            }

            return remainingSequenceTime < normalTimeout
                ? remainingSequenceTime
                : normalTimeout;
        }

        /// <summary>
        /// Appends one formatted line per failed provider. Host and attempt count come from the
        /// diagnostics, and a null bodyBytes marks that response headers never arrived.
        /// </summary>
        private static void RecordMetadataProviderFailure(
            MetadataProviderSequence sequence,
            UpdateOperationDiagnostics diagnostics,
            Exception exception,
            long elapsedMs,
            long? bodyBytes = null)
        {
            sequence.FailedProviders.Add(DescribeMetadataProviderFailure(
                diagnostics.Host,
                exception,
                elapsedMs,
                diagnostics.Attempts,
                bodyBytes));
        }

        internal static string DescribeMetadataProviderFailure(
            string host,
            Exception exception,
            long elapsedMs,
            int attempts,
            long? bodyBytes)
        {
            // Arms are tested top to bottom, so the specific exception types must stay above the
            // general OperationCanceledException arm. A cancellation wrapping a stall is still
            // reported as a stall. A null exception means the response arrived but was rejected.
            string reason = exception switch
            {
                null => "invalid response",
                MetadataHeadersTimeoutException => "no response headers",
                MetadataTransferStalledException => "transfer stalled",
                OperationCanceledException when exception.InnerException is MetadataTransferStalledException => "transfer stalled",
                OperationCanceledException => "timeout",
                _ => exception.GetType().Name
            };
            // For example, bodyBytes 1200 gives "headers=yes, bytes=1200", and null gives
            // "headers=no".
            string detail = bodyBytes.HasValue
                ? $"headers=yes, bytes={bodyBytes.Value}"
                : "headers=no";
            // For example: "Metadata provider unknown: timeout after 5000 ms (attempts=2,
            // headers=no)".
            return $"Metadata provider {host ?? "unknown"}: {reason} after {elapsedMs} ms (attempts={attempts}, {detail})";
        }

        /// <summary>
        /// Describes a transfer that stalled but was completed with range requests, giving the
        /// bytes received before the stall and the final total.
        /// </summary>
        internal static string DescribeMetadataResume(
            string host,
            long bytesBeforeStall,
            long totalBytes,
            long resumeMs)
        {
            return $"Metadata provider {host ?? "unknown"}: transfer stalled at {bytesBeforeStall} bytes, finished with range requests in {resumeMs} ms (bytes={totalBytes})";
        }

        /// <summary>
        /// Halves the attempt timeout once it exceeds 2 seconds, so 10 s gives 5 s, 3 s gives 1.5 s
        /// and 2 s stays 2 s.
        /// </summary>
        private static TimeSpan GetUpdateMetadataDnsTimeout()
        {
            TimeSpan normalTimeout = GetUpdateMetadataAttemptTimeout();
            return normalTimeout <= TimeSpan.FromSeconds(2)
                ? normalTimeout
                : TimeSpan.FromMilliseconds(normalTimeout.TotalMilliseconds / 2d);
        }

        private CancellationToken LifetimeToken
        {
            get
            {
                // Volatile reads let another thread's disposal be seen without a lock.
                CancellationTokenSource lifetime = Volatile.Read(ref _lifetimeCts);
                if (lifetime == null)
                {
                    // With no source yet, callers get an uncancelled token until disposal starts,
                    // and an already-cancelled one after that.
                    return Volatile.Read(ref _disposeState) == 0
                        ? CancellationToken.None
                        : new CancellationToken(true);
                }

                try
                {
                    // Token throws once the source is disposed, and that case is turned into a
                    // cancelled token so callers still see shutdown.
                    return lifetime.Token;
                }
                catch (ObjectDisposedException)
                {
                    return new CancellationToken(true);
                }
            }
        }

        /// <summary>
        /// Returns null once disposal has started. Otherwise it returns the one shared gate and
        /// creates it on first use.
        /// </summary>
        private SemaphoreSlim GetUpdateOperationGate()
        {
            if (Volatile.Read(ref _disposeState) != 0)
            {
                return null;
            }

            SemaphoreSlim gate = Volatile.Read(ref _updateOperationGate);
            if (gate != null)
            {
                return gate;
            }

            SemaphoreSlim created = new SemaphoreSlim(1, 1);
            // Only one created semaphore can be published. A thread that loses the race disposes
            // its own copy and uses the winner's.
            gate = Interlocked.CompareExchange(ref _updateOperationGate, created, null);
            if (gate != null)
            {
                created.Dispose();
                return gate;
            }

            // Disposal may have started between the first check and publishing. In that case the
            // new gate is withdrawn so it does not outlive shutdown.
            if (Volatile.Read(ref _disposeState) != 0)
            {
                // Disposes only if the field still holds this instance, because shutdown code may
                // already have swapped it out.
                if (Interlocked.CompareExchange(ref _updateOperationGate, null, created) == created)
                {
                    created.Dispose();
                }
                return null;
            }

            return created;
        }

        private Task CheckForAvailableUpdates(bool ignoreAutoUpdateSetting = false, ServerStatusResult? knownServerStatus = null)
        {
            return CheckForAvailableUpdates(
                ignoreAutoUpdateSetting,
                knownServerStatus,
                forceAutoUpdateAfterInstall: false);
        }

        /// <summary>
        /// Foreground entry point: it runs tied to the view model's lifetime token and never forces
        /// fresh metadata.
        /// </summary>
        private Task CheckForAvailableUpdates(
            bool ignoreAutoUpdateSetting,
            ServerStatusResult? knownServerStatus,
            bool forceAutoUpdateAfterInstall)
        {
            return RunUpdateCheckAsync(
                ignoreAutoUpdateSetting,
                knownServerStatus,
                isBackground: false,
                LifetimeToken,
                forceAutoUpdateAfterInstall,
                forceFreshMetadata: false);
        }

        internal async Task RunUpdateCheckAsync(
            bool ignoreAutoUpdateSetting,
            ServerStatusResult? knownServerStatus,
            bool isBackground,
            CancellationToken cancellationToken,
            bool forceAutoUpdateAfterInstall = false,
            bool forceFreshMetadata = false)
        {
            // A checked-out gate is never needed after disposal, so the method exits before
            // touching it.
            if (Volatile.Read(ref _disposeState) != 0)
            {
                return;
            }

            SemaphoreSlim updateOperationGate = GetUpdateOperationGate();
            if (updateOperationGate == null)
            {
                return;
            }

            bool updateOperationGateTaken;
            try
            {
                // A zero timeout returns false at once when another operation holds the gate.
                updateOperationGateTaken = isBackground
                    // Background checks give up immediately; a manual check waits instead of being ignored.
                    ? await updateOperationGate.WaitAsync(0, cancellationToken)
                    : await WaitForUpdateOperationGateAsync(updateOperationGate, cancellationToken);
            }
            catch (ObjectDisposedException) when (Volatile.Read(ref _disposeState) != 0)
            {
                return;
            }

            if (!updateOperationGateTaken)
            {
                Console.WriteLine("Update operation already in progress, skipping check");
                NetworkDiagnosticsLogger.Log("MainViewModel.CheckForAvailableUpdates: skipped because another update operation is in progress");
                return;
            }

            try
            {
                await CheckForAvailableUpdatesCore(
                    ignoreAutoUpdateSetting,
                    knownServerStatus,
                    isBackground,
                    cancellationToken,
                    forceAutoUpdateAfterInstall,
                    forceFreshMetadata);
            }
            finally
            {
                // Release is skipped once disposal has begun, since the gate may already be
                // disposed.
                if (Volatile.Read(ref _disposeState) == 0)
                {
                    try
                    {
                        updateOperationGate.Release();
                    }
                    catch (ObjectDisposedException) when (Volatile.Read(ref _disposeState) != 0)
                    {
                        // Shutdown may dispose the gate after cancellation has interrupted this operation.
                    }
                }

                // This runs in finally, so deferred addon updates can resume even when the core
                // check throws, but only if the play button ended up Ready.
                if (_playButtonManager.CurrentState == SoltaLor.Services.PlayButtonState.Ready)
                {
                    TryResumeDeferredAddonUpdates();
                }
            }
        }

        /// <summary>
        /// WaitAsync without a timeout either acquires the gate or throws on cancellation, so this
        /// wrapper only ever returns true. It gives both wait modes the same bool result.
        /// </summary>
        private static async Task<bool> WaitForUpdateOperationGateAsync(
            SemaphoreSlim updateOperationGate,
            CancellationToken cancellationToken)
        {
            await updateOperationGate.WaitAsync(cancellationToken);
            return true;
        }
    }
}
