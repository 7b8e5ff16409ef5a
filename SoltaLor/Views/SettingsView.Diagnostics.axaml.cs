/*
 * Provides the settings view's diagnostics and maintenance actions. These are: building a network
 * adapter report, saving it, checking and uploading it to a server, applying settings, turning
 * addons on or off with automatic backup and restore, resetting the interface settings folder, and
 * appending a settings section to a report. The network flow shares
 * _networkInfoCancellationTokenSource between the collect and cancel handlers. Collect runs in
 * order: report text, file on disk, a server GET check, then a multipart POST, and the file is
 * deleted only after a successful POST. The addon handler and SetAddonsToggleStateAsync share the
 * _suppressAddonsToggleChange flag. Reset and addon restore both run under
 * BackupService.LockSettingsFolderAsync.
 */
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Threading;
using IniParser;
using IniParser.Model;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.Messaging;
using System.Reactive;
using SoltaLor.ViewModels;
using SoltaLor.Assets.Resources;
using Avalonia.Media;
using ReactiveUI;
using SoltaLor.Assets;
using SoltaLor.Controls;
using SoltaLor.Services;
using System.Diagnostics;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using Avalonia.Platform.Storage;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using ICSharpCode.SharpZipLib.Zip;
using System.Net.Http.Json;
using LoadingIndicators.Avalonia;
using Avalonia.Input;
using System.Diagnostics.CodeAnalysis;

namespace SoltaLor.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Drives the whole network report flow and sorts its outcomes. A cancel lands in the first
    /// catch, and any other exception, such as a failed file write or HTTP error, lands in the
    /// second. The upload method handles its own refusals and server errors without throwing.
    /// </summary>
    private async void CollectNetworkInfoButton_Click(object sender, RoutedEventArgs e)
    {
        // Create new cancellation token
        _networkInfoCancellationTokenSource = new CancellationTokenSource();
        
        // Show progress UI
        NetworkInfoProgressBar.IsVisible = true;
        // The status line starts in the neutral colour; later branches recolour it in error or
        // warning colours.
        NetworkInfoStatusTextBlock.IsVisible = true;
        NetworkInfoStatusTextBlock.Foreground = new SolidColorBrush(Color.Parse("#C8C0B2"));
        NetworkInfoStatusTextBlock.Text = Assets.Resources.Resources.CollectingNetworkInfo;
        
        // Toggle button visibility
        CollectNetworkInfoButton.IsVisible = false;
        // Hiding Collect while a run is active keeps the user from starting a second run that
        // would replace the token source this run is using.
        CancelNetworkInfoButton.IsVisible = true;
        
        // Hide the persistent success panel if it was visible from a previous upload
        NetworkInfoSuccessPanel.IsVisible = false;

        // Report building, the file write and the upload share this one try, so a failure at any
        // step ends up in the same two catch blocks below.
        try
        {
            // Build itself receives no token, so a cancel while it runs only takes effect at the
            // next token-aware call in the upload. A build error comes back as report text, so an
            // "Error: ..." report is still written and uploaded.
            var reportContent = await CollectNetworkInfoAsync(_networkInfoCancellationTokenSource.Token);

            // In a "folder without game" context the report goes into the log directory,
            // never next to the executable.
            var appDirectory = Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
            // The file name is fixed, so each run overwrites the report left by an earlier run
            // that was not deleted.
            var logDirectory = LauncherRunContextService.IsFolderWithoutGame(appDirectory)
                ? LauncherLogStorage.ResolveLogDirectory()
                : appDirectory;
            // The report path is built from the directory chosen above; on success the upload step
            // deletes this file again.
            var filePath = Path.Combine(logDirectory, "NetworkInfo.txt");
            // The write is synchronous on the UI thread; an IO error here skips the upload and is
            // shown through the generic catch below.
            File.WriteAllText(filePath, reportContent, Encoding.UTF8);

            // Returns normally on success, on a refused permission check, on a missing public IPv4
            // and on a non-success status, having already set the UI for each case.
            await UploadNetworkInfoAsync(filePath, _networkInfoCancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
            // The status line is hidden here, which also clears the "Canceling" text the cancel
            // handler wrote, and Collect is offered again.
            ShowNotification(Assets.Resources.Resources.OperationCancelled, Assets.Resources.Resources.NetworkInfoCancelled);
            NetworkInfoStatusTextBlock.IsVisible = false;
            CollectNetworkInfoButton.IsVisible = true;
            NetworkInfoSuccessPanel.IsVisible = false;
        }
        catch (Exception ex)
        {
            // The exception message is inserted into the localized format and shown in the error
            // colour, replacing the progress text.
            NetworkInfoStatusTextBlock.Text = string.Format(Assets.Resources.Resources.ResourceManager.GetString("NetworkInfoSaveOrUploadFailedFormat", Assets.Resources.Resources.Culture), ex.Message);
            NetworkInfoStatusTextBlock.Foreground = new SolidColorBrush(Color.Parse("#DBA19A"));
            NetworkInfoSuccessPanel.IsVisible = false;
            CollectNetworkInfoButton.IsVisible = true;
        }
        finally
        {
            // Runs after every outcome, including the early returns inside the upload, so progress
            // and Cancel never stay visible after a run.
            NetworkInfoProgressBar.IsVisible = false;
            CancelNetworkInfoButton.IsVisible = false;
        }
    }

    /// <summary>
    /// Builds the network adapter report on a worker thread.
    /// Returns an error line if the work throws (unless cancelled).
    /// </summary>
    private async Task<string> CollectNetworkInfoAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Task.Run keeps Build off the UI thread; if the token is already cancelled, the task
            // is cancelled without running Build and awaiting it throws
            // OperationCanceledException.
            return await Task.Run(() =>
            {
                return Services.NetworkAdapterReport.Build();
            }, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the click handler's cancellation branch handles it instead of a cancel
            // being written into the report as an error.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure becomes one report line, for example "Error: " followed by the
            // exception message, which the caller still saves and uploads.
            return "Error: " + ex.Message;
        }
    }

    private string? GetCleanGameVersionForUpload()
    {
        // Without the main view model there is no version to read, and the upload simply omits the
        // field.
        if (_mainViewModel == null)
            return null;

        // Keep all leading numeric components, so 1.0.3.4 uploads as 1.0.3.4.
        string gameVersion = _mainViewModel.GameVersion ?? string.Empty;
        // A null, empty or blank version string yields null rather than an empty field.
        if (string.IsNullOrWhiteSpace(gameVersion))
            return null;

        // Extract all version numbers (digits and dots only)
        string extractedVersion = string.Join("", gameVersion.Where(c => char.IsDigit(c) || c == '.'));

        // A version with no digits or dots, such as "dev", reduces to an empty string and is
        // dropped here.
        if (string.IsNullOrWhiteSpace(extractedVersion))
            return null;

        // Require at least four version components
        string[] parts = extractedVersion.Split('.', StringSplitOptions.RemoveEmptyEntries);
        // Empty entries are removed before counting, so "1..0.3.4" still counts four parts and is
        // returned with its doubled dot.
        if (parts.Length < 4)
            return null;

        // The digit-and-dot string is returned as extracted, not rebuilt from the split parts.
        return extractedVersion;
    }

    /// <summary>
    /// Runs the server side of the flow in a fixed order: a GET permission check, a verified public
    /// IPv4 field, the optional version, then the file POST. Each refusal sets the status line
    /// itself and returns normally, while network exceptions propagate to the click handler.
    /// </summary>
    private async Task UploadNetworkInfoAsync(string filePath, CancellationToken cancellationToken)
    {
        // Bind address Upload.
        string bindUrl = "https://launcher.game-portal.example/upload_network_info.php?api=YOUR_API_KEY";

        // Check directory permissions before uploading
        if (!await CheckDirectoryPermissionsAsync(bindUrl, cancellationToken))
        {
            // The check has already written its own status message, so only the Collect button
            // needs restoring here.
            CollectNetworkInfoButton.IsVisible = true;
            return;
        }

        // A new HttpClient is created for this call and disposed when the method ends.
        using var client = new HttpClient();
        using (var formData = new MultipartFormDataContent())
        {
            // The report is only uploaded together with a verified public IPv4.
            if (!await PublicIpv4Service.TryAddClientIpv4Async(formData, "NETWORK_INFO"))
            {
                // When no public IPv4 is verified, nothing is posted and the report file stays on
                // disk. The fallback text is used if the resource is missing.
                NetworkInfoStatusTextBlock.Text = Assets.Resources.Resources.ResourceManager.GetString("NetworkInfoUploadDisabledNoPublicIpv4", Assets.Resources.Resources.Culture)
                                                  ?? "Network info upload disabled: no public IPv4 was verified";
                // The warning colour marks this as a refusal rather than a failure.
                NetworkInfoStatusTextBlock.Foreground = new SolidColorBrush(Color.Parse("#D6B16E"));
                NetworkInfoSuccessPanel.IsVisible = false;
                CollectNetworkInfoButton.IsVisible = true;
                return;
            }

            // Add client version to the upload
            string? cleanVersion = GetCleanGameVersionForUpload();
            // The version field is added only when GetCleanGameVersionForUpload returned a usable
            // value; otherwise the form goes without it.
            if (!string.IsNullOrWhiteSpace(cleanVersion))
            {
                formData.Add(new StringContent(cleanVersion), "client_version");
            }

            // The stream stays open through PostAsync because StreamContent reads the file while
            // the request is being sent.
            using (var fileStream = File.OpenRead(filePath))
            {
                var fileContent = new StreamContent(fileStream);
                fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                // The form field is "file", and the part carries the report's own file name,
                // NetworkInfo.txt.
                formData.Add(fileContent, "file", Path.GetFileName(filePath));

                // Bind address Upload.
                string uploadUrl = "https://launcher.game-portal.example/upload_network_info.php?api=YOUR_API_KEY";
                // PostAsync observes the token, but the body read on the next line does not.
                var response = await client.PostAsync(uploadUrl, formData, cancellationToken);
                var responseContent = await response.Content.ReadAsStringAsync();

                // Check for cancellation immediately after upload
                cancellationToken.ThrowIfCancellationRequested();

                // Because of the cancellation check just above, a cancel that arrives after the
                // server answered still ends in the cancelled branch, and the file is kept.
                if (response.IsSuccessStatusCode)
                {
                    // Close file stream before deleting
                    fileStream.Close();

                    // Delete the file only after successful upload
                    try
                    {
                        // A failed delete is only logged; the report stays on disk and the UI
                        // still shows success.
                        File.Delete(filePath);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Failed to delete file: " + ex.Message);
                    }

                    // Show success state persistently in the progress area
                    NetworkInfoStatusTextBlock.IsVisible = false;
                    // After a success Collect stays hidden and the success panel stays visible;
                    // only the start of the next collect run hides the panel again.
                    NetworkInfoSuccessPanel.IsVisible = true;
                    CollectNetworkInfoButton.IsVisible = false;
                }
                else
                {
                    // The HTTP status code and the raw response body both go into the localized
                    // message, so server error text is shown to the user.
                    NetworkInfoStatusTextBlock.Text = string.Format(Assets.Resources.Resources.ResourceManager.GetString("NetworkInfoUploadFailedFormat", Assets.Resources.Resources.Culture), response.StatusCode, responseContent);
                    NetworkInfoStatusTextBlock.Foreground = new SolidColorBrush(Color.Parse("#DBA19A"));
                    NetworkInfoSuccessPanel.IsVisible = false;
                    CollectNetworkInfoButton.IsVisible = true;
                }
            }
        }
    }

    /// <summary>
    /// Only signals cancellation; the running click handler restores the UI in its cancellation
    /// branch. The null check covers a click before any run has created a token source.
    /// </summary>
    private void CancelNetworkInfoButton_Click(object sender, RoutedEventArgs e)
    {
        _networkInfoCancellationTokenSource?.Cancel();
        // This text stays until the running flow's cancellation branch hides the status line.
        NetworkInfoStatusTextBlock.Text = Assets.Resources.Resources.Canceling;
        NetworkInfoSuccessPanel.IsVisible = false;
    }

    /// <summary>
    /// Sends a GET to the upload URL and reads the JSON reply. It returns false only for a
    /// non-success status, or for status "error" with a message containing "not writable". Any
    /// other error message still passes. A body that is not JSON makes JObject.Parse throw, which
    /// reaches the click handler's generic catch.
    /// </summary>
    private async Task<bool> CheckDirectoryPermissionsAsync(string url, CancellationToken cancellationToken)
    {
        using var client = new HttpClient();
        // The token is passed to GetAsync, so a cancel during the check throws
        // OperationCanceledException out to the click handler.
        var response = await client.GetAsync(url, cancellationToken);
        var responseContent = await response.Content.ReadAsStringAsync();

        if (response.IsSuccessStatusCode)
        {
            // Parsing happens only for success status codes; an error status is reported below
            // with the body as plain text.
            var result = JObject.Parse(responseContent);

            if (result["status"]?.ToString() == "error")
            {
                var message = result["message"]?.ToString() ?? string.Empty;
                // The match is a case-sensitive substring test on the server's message.
                if (message.Contains("not writable"))
                {
                    NetworkInfoStatusTextBlock.Text = Assets.Resources.Resources.ResourceManager.GetString("DirectoryNotWritable", Assets.Resources.Resources.Culture);
                    NetworkInfoStatusTextBlock.Foreground = new SolidColorBrush(Color.Parse("#DBA19A"));
                    return false;
                }
            }

            // A success status with any status other than "error", or with no status field at all,
            // allows the upload.
            return true;
        }

        // A non-success status shows the status code and the raw body in the error colour and
        // blocks the upload.
        NetworkInfoStatusTextBlock.Text = string.Format(Assets.Resources.Resources.ResourceManager.GetString("FailedToCheckDirectoryPermissionsFormat", Assets.Resources.Resources.Culture), response.StatusCode, responseContent);
        NetworkInfoStatusTextBlock.Foreground = new SolidColorBrush(Color.Parse("#DBA19A"));
        return false;
    }

    /// <summary>
    /// Clears the saved interface path in the view model, then moves focus to the browse button so
    /// the user can pick a new folder. The null check allows for the button not being present.
    /// </summary>
    private void ClearPathButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
        {
            vm.InterfaceSavePath = string.Empty;
        }

        BrowsePathButton?.Focus();
    }

    /// <summary>
    /// Casts DataContext directly, so it expects a SettingsViewModel. An indeterminate (null)
    /// checkbox is stored as false.
    /// </summary>
    private void ShowWindowOnStartupCheckbox_Click(object sender, RoutedEventArgs e)
    {
        // Access the DataContext of the parent control
        var viewModel = ((SettingsViewModel)this.DataContext);

        // Update the ShowWindowOnStartup property
        viewModel.ShowWindowOnStartup = ShowWindowOnStartupCheckbox.IsChecked ?? false;
    }

    /// <summary>
    /// Forwards to the shared OpenSettingsDirectory helper with no checks of its own.
    /// </summary>
    private void OpenSettingsDirectory_Click(object sender, RoutedEventArgs e)
    {
        OpenSettingsDirectory();
    }

    /// <summary>
    /// Applies settings and picks one message from these checks, in this order: game settings
    /// error, MelroTra error, install mode, then whether client.config.ini existed. The three flags
    /// are read before SaveSettings, so the message describes the state before saving. For example,
    /// with no errors and no config file beforehand, the general "settings saved" message is shown.
    /// </summary>
    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
        {
            var appDirectory = System.IO.Path.GetDirectoryName(Environment.ProcessPath) ??
                               AppDomain.CurrentDomain.BaseDirectory;
            string gameSettingsPath = Path.Combine(appDirectory, "client.config.ini");
            bool gameConfigWasReady = File.Exists(gameSettingsPath);
            bool hadInstallAction = vm.IsInstallModeSettings;
            bool hadUnsavedChanges = vm.HasUnsavedChanges;

            vm.SaveSettings();

            // A save error on the game settings takes priority, and the MelroTra error is then not
            // reported even if both are set.
            if (vm.GameSettingsSaveError is { } gameSettingsSaveError)
            {
                Services.UserFacingErrorService.Default.ShowNotification(new Services.UserFacingErrorRequest(
                    Category: "GameSettingsSaveFailed",
                    Title: Assets.Resources.Resources.Error,
                    Message: GetLauncherResourceString("FolderCreateFailedUserMessage"),
                    Exception: gameSettingsSaveError,
                    DiagnosticEntryPrefix: "settings_folder",
                    DiagnosticText: $"file={vm.GameSettingsSavePath}"));
            }
            else if (vm.MelroTraSettingsSaveError is { } melroTraSettingsSaveError)
            {
                Services.UserFacingErrorService.Default.ShowNotification(new Services.UserFacingErrorRequest(
                    Category: "MelroTraSettingsSaveFailed",
                    Title: Assets.Resources.Resources.Error,
                    Message: GetLauncherResourceString("MelroTraSettingsSaveFailedUserMessage"),
                    Exception: melroTraSettingsSaveError,
                    DiagnosticEntryPrefix: "settings_file",
                    DiagnosticText: "file=MelroTra.ini"));
            }
            else if (hadInstallAction)
            {
                // In install mode a message appears only when there were unsaved changes;
                // otherwise Apply finishes silently.
                if (hadUnsavedChanges)
                {
                    ShowNotification(
                        Assets.Resources.Resources.ResourceManager.GetString("GameInstallNotInstalled", Assets.Resources.Resources.Culture) ??
                        "Game is not installed yet",
                        Assets.Resources.Resources.ResourceManager.GetString("LauncherSettingsAfterInstallMessage", Assets.Resources.Resources.Culture) ??
                        "Launcher settings can be changed after the game is installed.");
                }
            }
            else if (gameConfigWasReady)
            {
                // The "all settings" message is used only when the game config file already
                // existed before saving.
                ShowNotification(Assets.Resources.Resources.SettingsSaved, Assets.Resources.Resources.AllSettingsSavedSuccessfully);
            }
            else
            {
                ShowNotification(Assets.Resources.Resources.SettingsSaved, Assets.Resources.Resources.GeneralSettingsSaved);
            }

            // Refresh the backup list to reflect any changes
            LoadBackupList();
        }
    }

    /// <summary>
    /// Reacts to user changes of the addons switch. It ignores programmatic syncs, changes made
    /// while settings load, and install mode. Disabling first asks to close a running client, then
    /// toggles through the view model, writes the actual result back to the switch, and handles a
    /// backup: one is made on disable and offered for restore on enable.
    /// </summary>
    private async void AddonsToggleSwitch_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Check if this is the IsChecked property that changed
        if (e.Property.Name == "IsChecked")
        {
            // Suppress recursive calls triggered by programmatic sync
            if (_suppressAddonsToggleChange)
                return;
            
            // A sender that is not a ToggleSwitch is ignored, since the switch is needed to write
            // the resulting state back.
            var toggleSwitch = sender as ToggleSwitch;
            if (toggleSwitch == null)
                return;

            var viewModel = this.DataContext as SettingsViewModel;
            // While the settings load, IsChecked only follows the detected addons state.
            if (viewModel != null && !viewModel.IsLoading)
            {
                // In install mode the change is neither applied nor reverted; the switch keeps
                // whatever the user set.
                if (viewModel.IsInstallModeSettings)
                    return;

                // Get the requested value (after the change) from e.NewValue
                bool newState = (bool?)e.NewValue ?? false;
                
                // If disabling addons, check if game client is running first
                if (!newState)
                {
                    // Only disabling checks for a running client. The switch is forced back on
                    // while the user decides, so it does not show a disabled state that has not
                    // happened.
                    bool isGameRunning = MainViewModel.IsGameClientRunning();
                    if (isGameRunning)
                    {
                        Console.WriteLine("Game client is running, asking user to close it before disabling addons");
                        await SetAddonsToggleStateAsync(toggleSwitch, viewModel, true);

                        // If the user declines, the method returns with the switch and view model
                        // already set back to enabled.
                        bool closed = await MainViewModel.CloseGameClientsForAddonsAsync();
                        if (!closed)
                        {
                            Console.WriteLine("User chose not to close the game. Addons remain enabled.");
                            return;
                        }

                        Console.WriteLine("Game closed by user, proceeding to disable addons");
                    }
                }
                
                // Check if addons folder exists before toggling
                var appDirectory = System.IO.Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory;
                // Both folder paths are relative to the executable's directory and are only used
                // for the log lines around the toggle.
                var addonsPath = System.IO.Path.Combine(appDirectory, "Interface", "Addons");
                var disabledAddonsPath = System.IO.Path.Combine(appDirectory, "Interface", "Addons_disabled");
                // Decided before ToggleAddonsState runs, so it reflects the Addons folder as it
                // was. A missing or empty folder means no backup is made after disabling.
                bool shouldCreateAddonsBackup = !newState &&
                                                Directory.Exists(addonsPath) &&
                                                Directory.EnumerateFileSystemEntries(addonsPath).Any();
                
                // Log the paths before toggle
                Console.WriteLine($"Before toggle - addonsPath exists: {System.IO.Directory.Exists(addonsPath)}, disabledAddonsPath exists: {System.IO.Directory.Exists(disabledAddonsPath)}");
                
                // The result reports Success, the state the addons actually ended in, an error
                // kind and an optional exception.
                AddonToggleResult result = viewModel.ToggleAddonsState(newState);

                Console.WriteLine($"After toggle - addonsPath exists: {System.IO.Directory.Exists(addonsPath)}, disabledAddonsPath exists: {System.IO.Directory.Exists(disabledAddonsPath)}");

                if (!result.Success)
                {
                    // On failure the switch and view model are set to the state that really
                    // resulted, not the requested one.
                    await SetAddonsToggleStateAsync(toggleSwitch, viewModel, result.ActualEnabled);

                    // A missing addons folder is not sent to the error service, but the failure
                    // message box below is still shown.
                    if (result.ErrorKind != AddonToggleErrorKind.NoAddonsFolder)
                    {
                        // The category includes the error kind, and a synthetic IOException stands
                        // in when the toggle gave no exception, so the report always carries one.
                        await Services.UserFacingErrorService.Default.ReportAsync(new Services.UserFacingErrorRequest(
                            Category: $"AddonToggleFailed_{result.ErrorKind}",
                            Title: GetLauncherResourceString("AddonsToggle_FailedTitle"),
                            Message: string.Empty,
                            Exception: result.Exception ?? new IOException(
                                $"Addon toggle failed without an exception. ErrorKind={result.ErrorKind}."),
                            DiagnosticEntryPrefix: "addon_toggle",
                            DiagnosticText:
                                $"requested_enabled={newState}{Environment.NewLine}" +
                                $"actual_enabled={result.ActualEnabled}{Environment.NewLine}" +
                                $"error_kind={result.ErrorKind}"));
                    }

                    ShowAddonToggleFailure(newState);
                    return;
                }

                // On success the switch is still rewritten from ActualEnabled, so the view model
                // and control agree.
                await SetAddonsToggleStateAsync(toggleSwitch, viewModel, result.ActualEnabled);
                
                // After successfully toggling addons, check for backup
                if (!newState)
                {
                    // Addons are being disabled
                    if (shouldCreateAddonsBackup)
                    {
                        try
                        {
                            var backupService = new BackupService();
                            Console.WriteLine($"Creating automatic backup before disabling addons...");
                            // The "_addons" tag is the same one GetLatestBackup looks for when
                            // enabling, which pairs the disable-time backup with the later restore
                            // offer.
                            bool backupCreated = await backupService.CreateBackupAsync("_addons");
                            // Backup failure is only logged; the addons are already disabled by
                            // this point.
                            if (backupCreated)
                            {
                                Console.WriteLine($"Addons backup created successfully before disabling");
                            }
                            else
                            {
                                Console.WriteLine("Failed to create addons backup");
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Error creating addons backup: {ex.Message}");
                        }
                    }
                }
                else
                {
                    // Addons are being enabled - check for backup to restore
                    try
                    {
                        var backupService = new BackupService();
                        // An empty or null result means no addons backup exists, and enabling
                        // finishes without a prompt.
                        var latestAddonsBackup = backupService.GetLatestBackup("_addons");
                        
                        if (!string.IsNullOrEmpty(latestAddonsBackup))
                        {
                            Console.WriteLine($"Found addons backup: {latestAddonsBackup}");
                            
                            // Whatever the answer, the backup is deleted afterwards, whether it
                            // was restored, failed to restore, or was declined, so each backup is
                            // offered once.
                            bool shouldRestore = await MainViewModel.RequestShowConfirmationDialog(
                                Assets.Resources.Resources.ResourceManager.GetString("AddonsSettingsBackupFoundRestoreQuestion", Assets.Resources.Resources.Culture),
                                Assets.Resources.Resources.ResourceManager.GetString("RestoreSettingsBackupHeader", Assets.Resources.Resources.Culture));

                            if (shouldRestore)
                            {
                                Console.WriteLine("User chose to restore addons backup");
                                bool restored;
                                // The restore runs on a worker thread while holding the settings
                                // folder lock that reset also takes, so the two cannot change the
                                // folder at the same time.
                                using (await BackupService.LockSettingsFolderAsync())
                                {
                                    restored = await Task.Run(() => backupService.RestoreBackup(latestAddonsBackup));
                                }
                                
                                if (restored)
                                {
                                    ShowNotification(
                                        Assets.Resources.Resources.ResourceManager.GetString("SettingsRestoredTitle", Assets.Resources.Resources.Culture),
                                        Assets.Resources.Resources.ResourceManager.GetString("SettingsRestoredMessage", Assets.Resources.Resources.Culture));
                                    
                                    // The backup is deleted only after the lock is released, once
                                    // the restore has finished.
                                    await Task.Run(() => backupService.DeleteBackup(latestAddonsBackup));
                                }
                                else
                                {
                                    await Services.UserFacingErrorService.Default.ShowNotificationAsync(new Services.UserFacingErrorRequest(
                                        Category: "AddonSettingsBackupRestoreFailed",
                                        Title: Assets.Resources.Resources.ResourceManager.GetString("RestoreErrorTitle", Assets.Resources.Resources.Culture),
                                        Message: Assets.Resources.Resources.ResourceManager.GetString("FailedToRestoreSettingsBackupStartingCleanMessage", Assets.Resources.Resources.Culture),
                                        Exception: new InvalidDataException(
                                            "BackupService.RestoreBackup returned false for the addon settings backup."),
                                        DiagnosticEntryPrefix: "addon_settings_backup",
                                        DiagnosticText: "backup=" + latestAddonsBackup));
                                    // A failed restore also deletes the backup, matching the
                                    // localized message about starting clean.
                                    await Task.Run(() => backupService.DeleteBackup(latestAddonsBackup));
                                }
                            }
                            else
                            {
                                Console.WriteLine("User chose not to restore addons backup - deleting it");
                                await Task.Run(() => backupService.DeleteBackup(latestAddonsBackup));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception on the enable path, including from the dialog or a delete,
                        // is logged and reported; the addons stay enabled.
                        Console.WriteLine($"Error handling addons backup restore: {ex.Message}");
                        await Services.UserFacingErrorService.Default.ShowNotificationAsync(new Services.UserFacingErrorRequest(
                            Category: "AddonSettingsBackupHandlingFailed",
                            Title: Assets.Resources.Resources.BackupError,
                            Message: GetLauncherResourceString("AddonSettingsBackupFailedUserMessage"),
                            Exception: ex,
                            DiagnosticEntryPrefix: "addon_settings_backup"));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Writes a state to the view model and the switch on the UI thread. The flag makes the
    /// PropertyChanged raised by the IsChecked write return early instead of running the toggle
    /// logic again.
    /// </summary>
    private async Task SetAddonsToggleStateAsync(ToggleSwitch toggleSwitch, SettingsViewModel viewModel, bool enabled)
    {
        // PropertyChanged can arrive off the UI thread; Avalonia controls must be updated on it.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Set before both writes, because setting AddonsEnabled may also update the bound
            // switch and raise PropertyChanged.
            _suppressAddonsToggleChange = true;
            try
            {
                viewModel.AddonsEnabled = enabled;
                toggleSwitch.IsChecked = enabled;
            }
            finally
            {
                // Reset in finally, so an exception from either write cannot leave later user
                // changes ignored.
                _suppressAddonsToggleChange = false;
            }
        });
    }

    /// <summary>
    /// Chooses the enable or disable failure text from the direction the user asked for, not from
    /// the state that actually resulted.
    /// </summary>
    private void ShowAddonToggleFailure(bool requestedEnable)
    {
        string title = GetLauncherResourceString("AddonsToggle_FailedTitle");
        string messageKey = requestedEnable ? "AddonsToggle_EnableFailedMessage" : "AddonsToggle_DisableFailedMessage";
        MainViewModel.RaiseShowMessageBoxRequested(
            title,
            GetLauncherResourceString(messageKey),
            null);
    }

    /// <summary>
    /// Falls back to the key itself, so a missing "AddonsToggle_FailedTitle" resource shows that
    /// literal text instead of null.
    /// </summary>
    private static string GetLauncherResourceString(string key)
    {
        return Assets.Resources.Resources.ResourceManager.GetString(key, Assets.Resources.Resources.Culture) ?? key;
    }

    private async void ResetSettings_Click(object? sender, RoutedEventArgs e)
    {
        // Check if game client is running
        var processes = Process.GetProcessesByName("client");
        // Processes are matched by the name "client"; if none run, the flow goes straight to the
        // reset confirmation.
        if (processes.Length > 0)
        {
            bool shouldClose = await MainViewModel.RequestShowConfirmationDialog(
                Assets.Resources.Resources.GameRunningResetMessage,
                Assets.Resources.Resources.ResetSettings);

            if (shouldClose)
            {
                // User wants to close the game first
                GameClientProcessService.NoteCloseRequested();
                // Each process is killed and waited for with no timeout. The first failure reports
                // the error and abandons the reset, leaving any remaining processes alone.
                foreach (var process in processes)
                {
                    try
                    {
                        process.Kill();
                        process.WaitForExit();
                    }
                    catch (Exception ex)
                    {
                        await Services.UserFacingErrorService.Default.ShowNotificationAsync(new Services.UserFacingErrorRequest(
                            Category: "SettingsResetGameCloseFailed",
                            Title: Assets.Resources.Resources.Error,
                            Message: GetLauncherResourceString("SettingsResetGameCloseFailedUserMessage"),
                            Exception: ex,
                            DiagnosticEntryPrefix: "settings_reset"));
                        return;
                    }
                }
            }
            else
            {
                // User chose to keep the game running, return without resetting
                return;
            }
        }

        // Confirm reset
        if (await MainViewModel.RequestShowConfirmationDialog(
                Assets.Resources.Resources.ConfirmResetInterfaceSettings,
                Assets.Resources.Resources.ConfirmReset))
        {
            // The folder to clear comes from BackupService, the same source the report and backup
            // code use.
            var backupService = new BackupService();
            var settingsFolderPath = backupService.GetInterfaceSavePath();

            try
            {
                // Holding the lock keeps an addon backup restore from writing into the folder
                // while it is being emptied.
                using (await BackupService.LockSettingsFolderAsync())
                {
                    // Refuse before touching a settings file the running client might be holding.
                    if (Process.GetProcessesByName("client").Length > 0)
                    {
                        // This second check catches a client started after the first check or
                        // while the confirmation dialog was open.
                        ShowNotification(Assets.Resources.Resources.ResetSettings, Assets.Resources.Resources.GameRunningResetMessage);
                        return;
                    }
                    // GetFullPath resolves a relative configured path against the current
                    // directory before any deletion.
                    settingsFolderPath = Path.GetFullPath(settingsFolderPath);
                    // Only the folder's contents are removed; the folder itself is kept.
                    if (Directory.Exists(settingsFolderPath))
                    {
                        var settingsFolder = new DirectoryInfo(settingsFolderPath);

                        // Items that could not be removed are collected and reported.
                        List<string> undeletableItems = new();
                        // Files are removed first and then subfolders, and a failure on one item
                        // does not stop the rest.
                        foreach (FileInfo file in settingsFolder.GetFiles())
                        {
                            try
                            {
                                // Remove read-only attribute if set
                                if ((file.Attributes & FileAttributes.ReadOnly) != 0)
                                {
                                    // Read-only files are made writable first, because deleting a
                                    // read-only file fails on Windows.
                                    file.Attributes &= ~FileAttributes.ReadOnly;
                                }
                                file.Delete();
                            }
                            catch (Exception fileDeleteError)
                            {
                                // Each failure is kept as "name: message", and all of them go into
                                // the diagnostic text of the report below.
                                undeletableItems.Add($"{file.Name}: {fileDeleteError.Message}");
                            }
                        }
                        foreach (DirectoryInfo directory in settingsFolder.GetDirectories())
                        {
                            try
                            {
                                // Subfolders are deleted recursively; a failure anywhere inside
                                // records the whole subfolder as one item.
                                directory.Delete(true);
                            }
                            catch (Exception dirDeleteError)
                            {
                                undeletableItems.Add($"{directory.Name}: {dirDeleteError.Message}");
                            }
                        }

                        // Any leftover item turns the result into a partial reset with a count,
                        // for example 2 items giving a message formatted with 2.
                        if (undeletableItems.Count > 0)
                        {
                            // One IOException stands for all the failed items, since the
                            // individual exceptions were only kept as text.
                            var aggregateException = new IOException(
                                $"Unable to remove {undeletableItems.Count} settings items during reset.");
                            await Services.UserFacingErrorService.Default.ShowNotificationAsync(new Services.UserFacingErrorRequest(
                                Category: "SettingsResetPartialFailure",
                                Title: Assets.Resources.Resources.ResetPartial,
                                Message: string.Format(
                                    GetLauncherResourceString("SettingsResetPartialUserMessageFormat"),
                                    undeletableItems.Count),
                                Exception: aggregateException,
                                DiagnosticEntryPrefix: "settings_reset",
                                DiagnosticText: string.Join(Environment.NewLine, undeletableItems)));
                        }
                        else
                        {
                            ShowNotification(Assets.Resources.Resources.ResetSuccess, Assets.Resources.Resources.AllSettingsReset);
                        }
                    }
                    else
                    {
                        // A missing settings folder is reported as an error rather than as an
                        // already-clean reset.
                        ShowNotification(Assets.Resources.Resources.ResetError, Assets.Resources.Resources.SettingsFolderNotExist);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-item deletes, such as taking the lock,
                // resolving the path, or listing the folder.
                await Services.UserFacingErrorService.Default.ShowNotificationAsync(new Services.UserFacingErrorRequest(
                    Category: "SettingsResetFailed",
                    Title: Assets.Resources.Resources.ResetError,
                    Message: GetLauncherResourceString("SettingsResetFailedUserMessage"),
                    Exception: ex,
                    DiagnosticEntryPrefix: "settings_reset"));
            }
        }
    }

    /// <summary>
    /// Despite the non-nullable return type, the value is null when no public IPv4 was verified.
    /// ConfigureAwait(false) only affects resumption inside this wrapper; a caller's own await
    /// still resumes on its own context.
    /// </summary>
    public static async Task<string> GetIpv4()
    {
        // Returns a verified public IPv4, or null when none could be obtained.
        return await PublicIpv4Service.GetValidPublicIpv4OrNullAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Appends a settings section framed by '#' lines to the given report. A request that is
    /// already cancelled appends nothing, not even the frame. It records the interface path and
    /// then one of these cases: folder missing, folder empty, archive too large, archive failed, or
    /// archive created.
    /// </summary>
    private void AppendSettingsReport(string appDirectory, System.Text.StringBuilder reportContent, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
            return;

        reportContent.AppendLine("##############################################");
        reportContent.AppendLine("Settings report:");
        try
        {
            var backupService = new BackupService();
            var settingsFolderPath = backupService.GetInterfaceSavePath();
            reportContent.AppendLine($"Interface save path: {settingsFolderPath}");

            if (!Directory.Exists(settingsFolderPath))
            {
                reportContent.AppendLine("Settings folder does not exist.");
                reportContent.AppendLine("Settings archive: Not available");
            }
            else if (!Directory.EnumerateFileSystemEntries(settingsFolderPath).Any())
            {
                reportContent.AppendLine("Settings folder is empty.");
                reportContent.AppendLine("Settings archive: Not available");
            }
            else
            {
                // The size is the settings folder's size. A null path with a positive size means
                // the folder was too large, and a null path with size 0 means creation failed.
                var (archivePath, settingsFolderSize) = backupService.CreateSettingsArchiveForReport();

                if (archivePath == null)
                {
                    if (settingsFolderSize > 0)
                    {
                        var formattedSize = FormatFileSize(settingsFolderSize);
                        // The time is the local time when the line is written, not when the
                        // archive was attempted. This case adds no "Not available" line.
                        reportContent.AppendLine($"Settings archive from {System.DateTime.Now:yyyy-MM-dd HH:mm:ss} - folder too large ({formattedSize})");
                    }
                    else
                    {
                        reportContent.AppendLine($"Settings archive from {System.DateTime.Now:yyyy-MM-dd HH:mm:ss} - creation failed");
                        reportContent.AppendLine("Settings archive: Not available");
                    }
                }
                else
                {
                    try
                    {
                        var archiveInfo = new FileInfo(archivePath);
                        var formattedSize = FormatFileSize(settingsFolderSize);
                        // The archive size is shown in whole KB by integer division, so 150000
                        // bytes shows as 146 KB.
                        reportContent.AppendLine($"Settings archive created: {archiveInfo.Length / 1024} KB (folder size: {formattedSize})");
                        // The archive path is kept in _settingsArchivePath so it can be found
                        // after the report text is built, matching the "Upload pending" line.
                        _settingsArchivePath = archivePath;
                        reportContent.AppendLine("Settings archive: Upload pending");
                    }
                    catch (Exception infoEx)
                    {
                        Console.WriteLine("Error getting archive info: " + infoEx.Message);
                        reportContent.AppendLine($"Settings archive created but could not get file info.");
                        reportContent.AppendLine("Settings archive: Not available");
                        // Clean up
                        try { File.Delete(archivePath); } catch { }
                        // The field is cleared so no path to a deleted archive remains.
                        _settingsArchivePath = null;
                    }
                }
            }
        }
        catch (Exception settingsEx)
        {
            // The outer catch still lets the closing frame lines below run, so the report section
            // stays closed.
            Console.WriteLine("Error generating settings report: " + settingsEx.Message);
            reportContent.AppendLine($"Error generating settings report: {settingsEx.Message}");
            reportContent.AppendLine("Settings archive: Not available due to error");
        }
        // The closing separator and a blank line are written in every case except the early cancel
        // return.
        reportContent.AppendLine("##############################################");
        reportContent.AppendLine();
    }
}
