/*
 * Restores a chosen settings backup archive into the settings folder. It also provides helpers to
 * format byte counts, verify a zip archive, add a folder tree to a zip stream, and upload a report
 * file over HTTP. A restore runs in this order: check the archive, confirm with the user, take the
 * settings-folder lock, compare the archive size with free disk space, empty the target folder,
 * and extract entries that stay inside it. Errors become user-facing dialogs through
 * UserFacingErrorService, while the upload helper logs to the console and rethrows. The upload
 * reads the fields _settingsArchivePath and _settingsDownloadUrl and may replace
 * _settingsDownloadUrl with a value from the server's reply.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Formats.Asn1;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using IniParser;
using Avalonia.Threading;
using System.Security.Cryptography;
using SoltaLor.Services;
using SoltaLor.ViewModels;
using LoadingIndicators.Avalonia;
using Avalonia.Controls.Converters;
using Avalonia.Media.Immutable;
using Newtonsoft.Json;
using System.Runtime.Versioning;
using Ionic.Zlib;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using Avalonia.Controls.ApplicationLifetimes;

namespace SoltaLor.Views
{
    public partial class SettingsView : UserControl
    {

        /// <summary>
        /// Click handler for restoring the backup selected in the combo box; because it is async
        /// void, every failure after a selection is caught here and shown as a dialog instead of
        /// escaping the handler.
        /// </summary>
        private async void RestoreBackup_Click(object sender, RoutedEventArgs e)
        {
            var selectedBackup = BackupSelectionComboBox.SelectedItem as BackupFile;
            if (selectedBackup != null)
            {
                try
                {
                    // The archive is fully checked before the user is asked anything and before
                    // the target folder is touched, so a corrupt archive leaves the current
                    // settings intact.
                    var (isValid, errorMessage) = ValidateZipFile(selectedBackup.FilePath);
                    if (!isValid)
                    {
                        // The main window is supplied lazily through a lambda and can be null when
                        // the application lifetime is not a classic desktop lifetime; the backup's
                        // folder is offered as a recovery location.
                        await UserFacingErrorService.Default.ShowDialogAsync(
                            new UserFacingErrorRequest(
                                "BackupValidationFailed",
                                Assets.Resources.Resources.RestoreError,
                                GetLauncherResourceString("BackupCorruptedUserMessage"),
                                Exception: new InvalidDataException(errorMessage),
                                DiagnosticEntryPrefix: "settings_backup_restore",
                                DiagnosticText: $"backup={selectedBackup.FilePath}{Environment.NewLine}validation={errorMessage}",
                                RecoveryFolderPath: Path.GetDirectoryName(selectedBackup.FilePath)),
                            () => (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);
                        return;
                    }

                    // A backup flagged IsDamaged that still passes validation can be restored; the
                    // flag only selects the stronger confirmation text.
                    var confirmationMessage = selectedBackup.IsDamaged
                        ? GetLauncherResourceString("RestoreDamagedBackupConfirmationText")
                        : Assets.Resources.Resources.RestoreBackupConfirmationText;
                    bool confirmed = await MainViewModel.RequestShowConfirmationDialog(
                        confirmationMessage,
                        Assets.Resources.Resources.RestoreBackupHeader);
                    if (!confirmed)
                        return;

                    // The restore target comes from BackupService, and the folder is not
                    // hard-coded in this view.
                    var backupService = new BackupService();
                    string targetFolderPath = backupService.GetInterfaceSavePath();

                    try
                    {
                        // The lock covers the space check, deletion and extraction, and disposing
                        // it at the end of the block releases it on every early return and on
                        // exceptions.
                        using (await BackupService.LockSettingsFolderAsync())
                        {
                            // Проверка свободного места
                            Directory.CreateDirectory(targetFolderPath);
                            var zipFile = new FileInfo(selectedBackup.FilePath);
                            var driveInfo = new DriveInfo(Path.GetPathRoot(targetFolderPath));
                            // Only the compressed archive length is compared with free space; the
                            // uncompressed total of the entries is not computed here.
                            if (zipFile.Length > driveInfo.AvailableFreeSpace)
                            {
                                MainViewModel.RaiseShowMessageBoxRequested(Assets.Resources.Resources.RestoreError,
                                    $"{Assets.Resources.Resources.NotEnoughDiskSpace}\n\n" +
                                    $"{Assets.Resources.Resources.RequiredSpace} {FormatFileSize(zipFile.Length)}\n" +
                                    $"{Assets.Resources.Resources.AvailableSpace} {FormatFileSize(driveInfo.AvailableFreeSpace)}\n\n" +
                                    $"{Assets.Resources.Resources.PleaseFreeUpDiskSpace}");
                                return;
                            }

                            // Deletion failures are collected instead of stopping at the first
                            // one, so one locked file does not block removal of the rest.
                            var failedDeletions = new List<string>();

                            // Пробуем удалить файлы
                            foreach (var file in Directory.GetFiles(targetFolderPath))
                            {
                                try
                                {
                                    // Files at the top level are removed one by one, so each
                                    // failure is recorded with its own name and message.
                                    File.Delete(file);
                                }
                                catch (Exception ex)
                                {
                                    failedDeletions.Add($"{Assets.Resources.Resources.File} {Path.GetFileName(file)}, {Assets.Resources.Resources.Error} {ex.Message}");
                                }
                            }

                            // Пробуем удалить папки
                            foreach (var folder in Directory.GetDirectories(targetFolderPath))
                            {
                                try
                                {
                                    // Each subfolder is removed recursively together with its
                                    // contents; a failure inside one is recorded against the
                                    // top-level folder name only.
                                    Directory.Delete(folder, true);
                                }
                                catch (Exception ex)
                                {
                                    failedDeletions.Add($"{Assets.Resources.Resources.Directory} {Path.GetFileName(folder)}, {Assets.Resources.Resources.Error} {ex.Message}");
                                }
                            }

                            // Если были ошибки удаления
                            if (failedDeletions.Any())
                            {
                                // The exception carries only the count, and the per-item details
                                // travel in DiagnosticText.
                                var aggregateError = new IOException($"Unable to remove {failedDeletions.Count} existing settings items before backup restore.");
                                // The blocked items are reported first with an empty user message,
                                // then the user decides; anything already deleted stays deleted
                                // even if the user declines.
                                await UserFacingErrorService.Default.ReportAsync(
                                    new UserFacingErrorRequest(
                                        "BackupRestoreExistingFilesBlocked",
                                        Assets.Resources.Resources.DeletionWarning,
                                        string.Empty,
                                        aggregateError,
                                        DiagnosticEntryPrefix: "settings_backup_restore",
                                        DiagnosticText: string.Join(Environment.NewLine, failedDeletions)));
                                bool proceed = await MainViewModel.RequestShowConfirmationDialog(
                                    string.Format(GetLauncherResourceString("BackupFilesBlockedUserMessageFormat"), failedDeletions.Count),
                                    Assets.Resources.Resources.DeletionWarning);
                                // Declining ends the restore here, and the lock is released by
                                // leaving the using block.
                                if (!proceed)
                                    return;
                            }

                            // Распаковка
                            using (var fileStream = File.OpenRead(selectedBackup.FilePath))
                            using (ZipFile zipArchive = new(fileStream))
                            {
                                // A trailing separator makes the prefix check exact: with base
                                // "C:\s\" an entry resolving to "C:\s2\x" does not match, whereas
                                // "C:\s" alone would.
                                var baseFullPath = Path.GetFullPath(targetFolderPath);
                                if (!baseFullPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                                    baseFullPath += Path.DirectorySeparatorChar;

                                foreach (ZipEntry entry in zipArchive)
                                {
                                    var entryFileName = entry.Name;
                                    // GetFullPath resolves segments such as "..", so an entry like
                                    // "../x" resolves outside the base and is skipped without any
                                    // message.
                                    var targetPath = Path.GetFullPath(Path.Combine(baseFullPath, entryFileName));
                                    if (!targetPath.StartsWith(baseFullPath, StringComparison.Ordinal))
                                        continue;

                                    // Parent folders are created for every entry, so nested files
                                    // extract correctly even when the archive has no separate
                                    // directory entries.
                                    var directoryName = Path.GetDirectoryName(targetPath);
                                    if (!string.IsNullOrEmpty(directoryName))
                                        Directory.CreateDirectory(directoryName);

                                    // Directory entries need no further work, because the call
                                    // above already created their folder.
                                    if (!entry.IsDirectory)
                                    {
                                        using (var zipStream = zipArchive.GetInputStream(entry))
                                        using (var outputStream = File.Create(targetPath))
                                        {
                                            // File.Create replaces any file still present at the
                                            // target path, including one that could not be deleted
                                            // earlier.
                                            zipStream.CopyTo(outputStream);
                                        }
                                    }
                                }
                                // The success notice appears only after every entry has been
                                // processed, while the lock is still held.
                                ShowNotification(Assets.Resources.Resources.RestoreSuccess,
                                    Assets.Resources.Resources.BackupRestoredSuccessfully);
                            }
                        }
                    }
                    catch (ZipException zipEx)
                    {
                        await UserFacingErrorService.Default.ShowDialogAsync(
                            new UserFacingErrorRequest(
                                "BackupRestoreArchiveInvalid",
                                Assets.Resources.Resources.BackupRestoreError,
                                GetLauncherResourceString("BackupCorruptedUserMessage"),
                                Exception: zipEx,
                                DiagnosticEntryPrefix: "settings_backup_restore",
                                DiagnosticText: "backup=" + selectedBackup.FilePath,
                                RecoveryFolderPath: Path.GetDirectoryName(selectedBackup.FilePath)),
                            () => (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);
                    }
                    catch (Exception ex)
                    {
                        // Any other failure inside the locked section, such as an I/O error during
                        // deletion or extraction, lands here with both the backup path and the
                        // target path attached.
                        await UserFacingErrorService.Default.ShowDialogAsync(
                            new UserFacingErrorRequest(
                                "BackupRestoreFailed",
                                Assets.Resources.Resources.BackupRestoreError,
                                GetLauncherResourceString("BackupRestoreFailedUserMessage"),
                                Exception: ex,
                                DiagnosticEntryPrefix: "settings_backup_restore",
                                DiagnosticText: $"backup={selectedBackup.FilePath}{Environment.NewLine}target={targetFolderPath}",
                                ShowRunAsAdministratorButton: ex is UnauthorizedAccessException,
                                RecoveryFolderPath: Path.GetDirectoryName(selectedBackup.FilePath)),
                            () => (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures outside the inner block, such as errors from the validation
                    // dialog, the confirmation prompt or creating BackupService.
                    await UserFacingErrorService.Default.ShowDialogAsync(
                        new UserFacingErrorRequest(
                            "BackupRestoreUnexpectedFailure",
                            Assets.Resources.Resources.UnexpectedError,
                            GetLauncherResourceString("BackupRestoreFailedUserMessage"),
                            Exception: ex,
                            DiagnosticEntryPrefix: "settings_backup_restore"),
                        () => (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);
                }
            }
            else
            {
                // Reached when nothing is selected or the selected item is not a BackupFile.
                MainViewModel.RaiseShowMessageBoxRequested(Assets.Resources.Resources.RestoreError, Assets.Resources.Resources.SelectBackupToRestore);
            }
        }

        // Вспомогательный метод для форматирования размера файла
        private string FormatFileSize(long bytes)
        {
            // Divides by 1024 until the value is below 1024 or the unit is TB; for example
            // 1,572,864 becomes 1536 and then 1.5, giving "1.5 MB". The "0.##" format drops
            // trailing zeros, so 1024 gives "1 KB", and negative or small values stay in B.
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            double size = bytes;
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size /= 1024;
            }
            return $"{size:0.##} {sizes[order]}";
        }

        /// <summary>
        /// Never throws: it returns false with a readable message on any problem, and true with an
        /// empty message when the archive opens and every file entry can be read to the end.
        /// </summary>
        private (bool isValid, string errorMessage) ValidateZipFile(string filePath)
        {
            try
            {
                using var fileStream = File.OpenRead(filePath);
                using var zipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(fileStream);

                // TestArchive is called with its data-test flag set, and a false result stops the
                // check before the entries are read.
                bool isValid = zipFile.TestArchive(true);
                if (!isValid)
                    return (false, "Basic ZIP structure test failed");

                // Each file entry is then decompressed fully into a discarded buffer, so read or
                // decompression errors show up here instead of during extraction.
                foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry entry in zipFile)
                {
                    // The first entry that fails to read ends validation, and its name is kept in
                    // the returned message.
                    try
                    {
                        // Directory entries have no data to read and are skipped.
                        if (entry.IsFile)
                        {
                            using var stream = zipFile.GetInputStream(entry);
                            byte[] buffer = new byte[4096];
                            while (stream.Read(buffer, 0, buffer.Length) > 0) { }
                        }
                    }
                    catch (Exception ex) { return (false, $"Failed to read entry '{entry.Name}': {ex.Message}"); }
                }

                return (true, "");
            }
            catch (Exception ex) { return (false, $"Failed to open ZIP file: {ex.Message}"); }
        }

        /// <summary>
        /// Writes every file under path into zipStream and then recurses into subfolders; empty
        /// folders add no entry, and the caller keeps ownership of the stream and must finish it.
        /// </summary>
        private void CompressFolder(string path, ZipOutputStream zipStream, int folderOffset)
        {
            foreach (var file in Directory.GetFiles(path))
            {
                var fileInfo = new FileInfo(file);
                // folderOffset is the number of leading characters cut from each full path to form
                // the entry name. For example, with offset 8 on "C:\data\cfg\a.ini" the name
                // becomes "cfg\a.ini", and CleanName normalises it to the zip form.
                var entry = new ZipEntry(ZipEntry.CleanName(file.Substring(folderOffset)))
                {
                    // The timestamp and size come from the file on disk, and the size is set
                    // before the data is written.
                    DateTime = fileInfo.LastWriteTime,
                    Size = fileInfo.Length
                };

                zipStream.PutNextEntry(entry);

                var buffer = new byte[4096];
                using (var fileStream = File.OpenRead(file))
                {
                    // The file is copied through a 4 KB buffer, and CloseEntry finishes the entry
                    // before the next PutNextEntry.
                    StreamUtils.Copy(fileStream, zipStream, buffer);
                }
                zipStream.CloseEntry();
            }

            foreach (var subFolder in Directory.GetDirectories(path))
            {
                // The same offset is passed down, so names in subfolders stay relative to the
                // original root.
                CompressFolder(subFolder, zipStream, folderOffset);
            }
        }

        /// <summary>
        /// Sends filePath as a multipart POST, adding the settings archive when one is recorded. It
        /// logs each step to the console and rethrows any failure to the caller.
        /// </summary>
        private async Task UploadIntegrityReportAsync(string filePath)
        {
            Console.WriteLine("Starting upload of file: " + filePath);
            try
            {
                using var client = new HttpClient();
                // The timeout is raised to five minutes from the HttpClient default.
                client.Timeout = TimeSpan.FromMinutes(5);

                // Generate the multipart form data content
                using var formData = new MultipartFormDataContent();
                // If the public IPv4 field cannot be added, nothing is sent; the exception below
                // is logged and rethrown by the outer catch.
                if (!await PublicIpv4Service.TryAddClientIpv4Async(formData, "INTEGRITY_REPORT").ConfigureAwait(false))
                {
                    throw new InvalidOperationException("Public IPv4 unavailable; upload disabled.");
                }

                Console.WriteLine("Opening file stream...");
                using var fileStream = File.OpenRead(filePath);
                // The file stream stays open until the method ends, because the request reads it
                // while PostAsync runs.
                var fileContent = new StreamContent(fileStream);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                formData.Add(fileContent, "file", Path.GetFileName(filePath));

                // Add settings archive if it exists
                if (!string.IsNullOrEmpty(_settingsArchivePath) && File.Exists(_settingsArchivePath))
                {
                    Console.WriteLine("Adding settings archive to upload: " + _settingsArchivePath);
                    
                    // Add client timestamp or identifier
                    if (!string.IsNullOrEmpty(_settingsDownloadUrl))
                    {
                        // The current _settingsDownloadUrl value is sent under the
                        // "client_timestamp" field before it may be replaced from the reply.
                        formData.Add(new StringContent(_settingsDownloadUrl), "client_timestamp");
                        Console.WriteLine("Sending client timestamp: " + _settingsDownloadUrl);
                    }
                    
                    using var settingsFileStream = File.OpenRead(_settingsArchivePath);
                    var settingsContent = new StreamContent(settingsFileStream);
                    settingsContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                    formData.Add(settingsContent, "settings_archive", Path.GetFileName(_settingsArchivePath));

                    string url = "https://reports.example/upload_integrityreports.php?api=YOUR_API_KEY";
                    // Only the part before '?' is printed, so the query string does not appear in
                    // the console.
                    Console.WriteLine("Sending POST request to: " + url.Split('?')[0]);
                    var response = await client.PostAsync(url, formData);
                    string responseString = await response.Content.ReadAsStringAsync();

                    Console.WriteLine($"Server response status code: {response.StatusCode}");
                    Console.WriteLine("Server response content: " + responseString);

                    if (response.IsSuccessStatusCode)
                    {
                        // Try to extract the settings download URL from the response JSON
                        try
                        {
                            Console.WriteLine("Attempting to parse JSON from response: " + responseString);
                            // The text from the first '{' to the last '}' is taken as JSON, so any
                            // text around it is ignored; for example "ok {...} done" yields just
                            // the braced part.
                            int jsonStartIndex = responseString.IndexOf('{');
                            if (jsonStartIndex >= 0)
                            {
                                int jsonEndIndex = responseString.LastIndexOf('}');
                                if (jsonEndIndex > jsonStartIndex)
                                {
                                    string jsonPart = responseString.Substring(jsonStartIndex, jsonEndIndex - jsonStartIndex + 1);
                                    Console.WriteLine("Extracted JSON part: " + jsonPart);
                                    
                                    // A settings_url value that is not a JSON string makes
                                    // GetString throw; that is logged by the catch below and does
                                    // not affect whether the upload counts as successful.
                                    var jsonResponse = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(jsonPart);
                                    if (jsonResponse.ContainsKey("settings_url"))
                                    {
                                        _settingsDownloadUrl = jsonResponse["settings_url"].GetString();
                                        Console.WriteLine("Settings download URL extracted: " + _settingsDownloadUrl);
                                    }
                                    else
                                    {
                                        Console.WriteLine("No settings_url found in JSON response");
                                    }
                                }
                                else
                                {
                                    Console.WriteLine("Invalid JSON structure in response");
                                }
                            }
                            else
                            {
                                Console.WriteLine("No JSON found in response");
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error parsing JSON response: " + ex.Message);
                            Console.WriteLine("Raw response content: " + responseString);
                        }

                        // A successful status is not enough: the reply must also contain this
                        // exact phrase, or the upload is treated as failed.
                        if (responseString.Contains("File uploaded successfully"))
                        {
                            Console.WriteLine("File upload successful.");
                        }
                        else
                        {
                            Console.WriteLine($"File upload failed. Status: {response.StatusCode}, Content: {responseString}");
                            throw new Exception($"Failed to upload the report: {response.StatusCode}\n{responseString}");
                        }
                    }
                    else
                    {
                        throw new Exception($"Failed to upload the report: {response.StatusCode}\n{responseString}");
                    }
                }
                else
                {
                    // The path without an archive neither parses the reply nor changes
                    // _settingsDownloadUrl.
                    string url = "https://reports.example/upload_integrityreports.php?api=YOUR_API_KEY";
                    Console.WriteLine("Sending POST request to: " + url.Split('?')[0]);
                    var response = await client.PostAsync(url, formData);
                    string responseString = await response.Content.ReadAsStringAsync();

                    Console.WriteLine($"Server response status code: {response.StatusCode}");
                    Console.WriteLine("Server response content: " + responseString);

                    // Success again requires both a 2xx status and the literal success phrase in
                    // the body.
                    if (response.IsSuccessStatusCode && responseString.Contains("File uploaded successfully"))
                    {
                        Console.WriteLine("File upload successful.");
                    }
                    else
                    {
                        Console.WriteLine($"File upload failed. Status: {response.StatusCode}, Content: {responseString}");
                        throw new Exception($"Failed to upload the report: {response.StatusCode}\n{responseString}");
                    }
                }
                Console.WriteLine("File upload completed successfully.");
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown with its original stack trace, leaving it to
                // the caller to handle.
                Console.WriteLine("Error during upload: " + ex.Message);
                throw;
            }
        }
    }
}
