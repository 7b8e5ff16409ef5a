/*
 * Collects addon information from the game client and uploads it, and handles update-install
 * failures and a few UI refreshes. When a character is detected, it is registered for remote
 * requests, and a JSON list of downloaded addons is posted with the IPv4 address and client
 * version. A 5xx answer gets one delayed retry. Remote requests are routed by type: addon requests
 * build a classified ZIP, check its size, upload it as multipart form data and delete the
 * temporary file. Integrity reports run through IntegrityReport. Each result carries a retryable
 * flag that separates failures worth repeating from final ones.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using SoltaLor.Services;
using SoltaLor.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using Projektanker.Icons.Avalonia;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;


namespace SoltaLor.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Only a change of IsMaintenanceOverride is forwarded, as a change of the tooltip text, so
        /// bound UI re-reads it. Every other property name is ignored.
        /// </summary>
        private void OnMaintenancePropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(PlayButtonManager.IsMaintenanceOverride))
                OnPropertyChanged(nameof(SidebarPlayButtonTooltipText));
        }

        /// <summary>
        /// False while IntegrityReport says it is busy, so a second report cannot be started
        /// through this check.
        /// </summary>
        private bool CanStartIntegrityReport()
        {
            return !IntegrityReport.IsBusy;
        }

        private void OnSetupSelfUpdateStatusChanged(object sender, EventArgs e)
        {
            // Posting to the UI dispatcher means the info bar is refreshed on the UI thread,
            // whatever thread raises the status change.
            Dispatcher.UIThread.Post(() => SetupUpdateInfoBar.Refresh(SetupSelfUpdateService.Status));
        }

        /// <summary>
        /// Decodes at most the first 1024 bytes as UTF-8 and searches them for HTML tags. The
        /// search is case-sensitive except for the two spellings of the html tag. A multi-byte
        /// character cut at the buffer edge only becomes a replacement character. Any read error
        /// returns false rather than throwing.
        /// </summary>
        private async Task<bool> IsHtmlContentAsync(string filePath)
        {
            try
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    byte[] buffer = new byte[1024]; // Read the first 1KB of the file
                    int bytesRead = await fs.ReadAsync(buffer, 0, buffer.Length);
                    string content = System.Text.Encoding.UTF8.GetString(buffer, 0, bytesRead);

                    // Check if content contains common HTML error markers
                    return content.Contains("<!DOCTYPE html>") || content.Contains("<html") ||
                           content.Contains("<HTML") || content.Contains("<head") || content.Contains("<body");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error checking file content: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Maps an installation failure kind onto the support reason of the last update diagnostic.
        /// With no diagnostic nothing happens. A kind with no mapping (the null arm) leaves any
        /// earlier SupportReason untouched.
        /// </summary>
        private void ApplyInstallationSupportReason(InstallationFailureKind failureKind)
        {
            if (_lastUpdateDiagnostic == null)
            {
                return;
            }

            var supportReason = failureKind switch
            {
                InstallationFailureKind.MissingFile => PatchSupportReason.UpdateFileMissing,
                InstallationFailureKind.AccessDenied or InstallationFailureKind.UacCancelled => PatchSupportReason.NoPermission,
                InstallationFailureKind.ApplicationControlBlocked => PatchSupportReason.WindowsBlocked,
                InstallationFailureKind.SecuritySoftwareBlocked => PatchSupportReason.SecuritySoftware,
                InstallationFailureKind.Timeout or InstallationFailureKind.ProcessStuck => PatchSupportReason.InstallerStuck,
                _ => (PatchSupportReason?)null
            };

            if (supportReason.HasValue)
            {
                _lastUpdateDiagnostic.SupportReason = supportReason.Value;
            }
        }

        /// <summary>
        /// Order matters here: auto update is turned off for the session, a diagnostic is ensured,
        /// and the retry context and support reason are set before the dialog receives
        /// _lastUpdateDiagnostic.
        /// </summary>
        private async Task HandleUpdateFileError(string file, Exception ex)
        {
            Console.WriteLine($"Error installing {file}: {ex.Message}");

            _disableAutoUpdateForSession = true;
            var failureKind = GetInstallationFailureKind(ex);
            // A fallback diagnostic is requested when there is none, or when the existing one
            // records another operation. The retry context below is then taken from a
            // patch_install diagnostic.
            if (_lastUpdateDiagnostic == null || !string.Equals(_lastUpdateDiagnostic.OperationKind, "patch_install", StringComparison.Ordinal))
            {
                await CreateAndReportFallbackUpdateDiagnosticAsync(
                    operationKind: "patch_install",
                    stage: "patch_installation",
                    ex: ex,
                    detail: file);
            }
            // Blocking retry context for the target version being installed. It is published right
            // away so retry state is visible before the dialog opens.
            SetUpdateRetryContextFromLastDiagnostic(_activeUpdateTargetVersion, blocking: true, enableAutoUpdate: true);
            PublishUpdateRetryState();
            ApplyInstallationSupportReason(failureKind);

            // Awaited, so this method completes only when the dialog is closed.
            // OffersManualPatches is evaluated twice with the same kind, so the manual-patch URL
            // and its button text are either both set or both null.
            await UserFacingErrorService.Default.ShowDialogAsync(
                new UserFacingErrorRequest(
                    Category: "PatchFileInstallationFailed",
                    Title: Assets.Resources.Resources.ResourceManager.GetString("InstallationErrorTitle", Assets.Resources.Resources.Culture),
                    Message: BuildUpdateFileErrorMessage(ex),
                    Exception: ex,
                    DiagnosticEntryPrefix: "patch_installation",
                    DiagnosticText: $"file={file}{Environment.NewLine}failure_kind={failureKind}",
                    RetryAction: RetryUpdateOperationAsync,
                    ShowRunAsAdministratorButton: ShouldOfferRunAsAdministratorForInstallation(ex),
                    ExternalActionUrl: OffersManualPatches(failureKind) ? ManualPatchDownloadUrl : null,
                    ExternalActionText: OffersManualPatches(failureKind) ? GetManualPatchButtonText() : null,
                    FolderAccessRepairPath: GetGameFolderAccessRepairPath(failureKind),
                    Diagnostics: _lastUpdateDiagnostic),
                GetCurrentWindow);
        }

        /// <summary>
        /// Validates the client-side upload size gate before the launcher sends
        /// an addon archive to the request API.
        /// </summary>
        internal static SoltaLor.Services.RemoteRequestExecutionResult ValidateAddonRequestArchiveSize(long archiveSize)
        {
            // Null means the archive passes. For an oversized archive the failure is
            // non-retryable, since a repeat would build the same size.
            if (archiveSize <= MaxAddonRequestArchiveBytes)
            {
                return null;
            }

            // Example: 262144000 bytes / 1024 / 1024 = 250.00. "F2" follows the current culture,
            // so the decimal separator can differ.
            string archiveSizeMb = (archiveSize / 1024.0 / 1024.0).ToString("F2");
            return SoltaLor.Services.RemoteRequestExecutionResult.Failed(
                $"Addon archive is {archiveSizeMb} MB and exceeds the 200 MB upload limit.",
                false);
        }

        internal static SoltaLor.Services.RemoteRequestExecutionResult CreateAddonUploadHttpFailure(System.Net.HttpStatusCode statusCode)
        {
            // Only HTTP 413 is final. Every other status, 4xx included, is returned as retryable.
            // For example, 500 gives "Addon upload failed with HTTP 500." with retry allowed.
            bool isRetryableFailure = statusCode != System.Net.HttpStatusCode.RequestEntityTooLarge;
            string errorMessage = isRetryableFailure
                ? $"Addon upload failed with HTTP {(int)statusCode}."
                : "Addon archive was rejected by the server as too large (HTTP 413).";
            return SoltaLor.Services.RemoteRequestExecutionResult.Failed(errorMessage, isRetryableFailure);
        }

        #region GameClientMonitoring

        /// <summary>
        /// Reads the file version of client.exe from the launcher's own directory. Distinct strings
        /// mark each outcome: "Unknown" for an unknown path or empty version, "Not Found" for a
        /// missing file, and "Error" for an exception.
        /// </summary>
        private string GetClientExeVersion()
        {
            try
            {
                // Get the full path of the currently running executable
                string currentExecutablePath = Process.GetCurrentProcess().MainModule?.FileName;
                if (string.IsNullOrEmpty(currentExecutablePath))
                {
                    Console.WriteLine("[GetClientExeVersion] Cannot determine current executable path for the launcher.");
                    return "Unknown";
                }

                // Get the directory where the current executable is located
                string currentDirectory = Path.GetDirectoryName(currentExecutablePath);
                if (string.IsNullOrEmpty(currentDirectory))
                {
                    Console.WriteLine("[GetClientExeVersion] Cannot determine current executable directory for the launcher.");
                    return "Unknown";
                }

                // Construct the full path to client.exe
                string clientExePath = Path.Combine(currentDirectory, "client.exe");

                // Check if the file exists
                if (File.Exists(clientExePath))
                {
                    FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(clientExePath);
                    string fileVersion = versionInfo.FileVersion;
                    if (!string.IsNullOrEmpty(fileVersion))
                    {
                        return fileVersion.Replace(", ", ".");
                    }
                    else
                    {
                        Console.WriteLine($"[GetClientExeVersion] FileVersion from client.exe ('{clientExePath}') is null or empty.");
                        return "Unknown";
                    }
                }
                else
                {
                    Console.WriteLine($"[GetClientExeVersion] client.exe not found at: {clientExePath}");
                    return "Not Found";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GetClientExeVersion] Error getting client.exe version: {ex.Message}");
                // The error upload is started and not awaited, so the version lookup returns
                // "Error" at once.
                _ = App.LogErrorAndUpload(ex, "GetClientExeVersionException");
                return "Error";
            }
        }

        /// <summary>
        /// True only when both checks pass: the launcher runs from the runtime game directory, and
        /// the client version is a beta candidate. Any exception from either check yields false.
        /// </summary>
        internal static bool ShouldUseBetaClientUiState(string launcherBaseDirectory, string clientVersion)
        {
            try
            {
                var runContext = LauncherRunContextService.Detect(launcherBaseDirectory);
                return runContext.IsRuntimeGameDirectory &&
                       LauncherUpdateService.IsBetaClientVersionCandidate(clientVersion, out _);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the list of downloaded addons for one character. It exits early when uploads are
        /// off, there is no IPv4 address, or the addons view model is missing.
        /// ConfigureAwait(false) lets the rest run off the UI thread.
        /// </summary>
        private async Task SendAddonDataAsync(string characterName)
        {
            // Repeats the caller's flag check, so direct callers are also stopped when uploads are
            // turned off.
            if (!_uploadAddonDataEnabled)
            {
                Console.WriteLine("Addon data upload is disabled by MelroTra.ini [Launcher] UploadAddonData=0");
                return;
            }

            try
            {
                string ip = await GetIpv4().ConfigureAwait(false);
                if (ip == null)
                {
                    Console.WriteLine("Public IPv4 unavailable; addon data upload disabled.");
                    return;
                }

                var addonsVm = _addonsViewModel;
                if (addonsVm == null)
                {
                    Console.WriteLine("Addon list is not available; addon data upload skipped.");
                    return;
                }

                // The addon list is sent only while addons are enabled.
                bool addonsEnabled = !addonsVm.IsAddonsDisabled();
                string clientVersion = GetClientExeVersion();
                var data = new List<object>();

                // With addons disabled, Data stays an empty list and AddonsDisabled is true. The
                // server still receives the character and client version.
                if (addonsEnabled)
                {
                    foreach (var addon in addonsVm.GetAllDetectedAddonsForSubmission())
                    {
                        // Only downloaded addons are listed. Detected addons that are not
                        // downloaded are left out.
                        if (addon.IsDownloaded)
                        {
                            data.Add(new
                            {
                                ModId = addon.ModId,
                                Name = addon.Name,
                                AuthorName = addon.AuthorName,
                                LatestReleaseDateTime = addon.LatestReleaseDate.ToString("yyyy-MM-dd HH:mm:ss"),
                                IsCurseForge = addon.IsFromCurseForge
                            });
                        }
                    }
                }

                var payload = new
                {
                    ApiKey = ApiKeyValue,
                    IpAddress = ip,
                    AddonsDisabled = !addonsEnabled,
                    CharacterName = characterName,
                    ClientVersion = clientVersion,
                    Data = data
                };
                // This indented string only feeds the debug log below, with the key text replaced.
                // The request itself is built from the payload object by PostJsonAsync.
                string jsonPayload = Newtonsoft.Json.JsonConvert.SerializeObject(payload, Newtonsoft.Json.Formatting.Indented);

                Console.WriteLine("--- BEGIN ADDON DATA TO SEND (DEBUG) ---");
                Console.WriteLine(jsonPayload.Replace(ApiKeyValue, "[REDACTED]"));
                Console.WriteLine("--- END ADDON DATA TO SEND (DEBUG) ---");

                string url = AddonDataUploadUrl;
                Console.WriteLine("Sending addon data to " + url);

                using var response = await NetworkService.Instance.PostJsonAsync(url, payload).ConfigureAwait(false);
                // A 5xx answer hands the same payload to a single background retry and returns at
                // once. Any status below 500 goes to the shared response handler.
                if ((int)response.StatusCode >= 500)
                {
                    Console.WriteLine($"Addon data upload got {(int)response.StatusCode}; retrying once later.");
                    _ = RetryAddonDataUploadLaterAsync(payload);
                    return;
                }
                await HandleAddonDataUploadResponseAsync(response).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error sending addon data: " + ex.Message);
                await App.LogErrorAndUpload(ex, "SendAddonDataException").ConfigureAwait(false);
            }
        }

        /// <summary>
        /// One delayed second attempt when the endpoint answered with a server error (5xx).
        /// </summary>
        private async Task RetryAddonDataUploadLaterAsync(object payload)
        {
            try
            {
                // Waits 45 seconds plus 0–30 more (Next's upper bound is exclusive), so 45–75
                // seconds in all. For example, a draw of 10 waits 55 seconds. The lifetime token
                // stops the wait at shutdown.
                await Task.Delay(TimeSpan.FromSeconds(45 + Random.Shared.Next(0, 31)), LifetimeToken).ConfigureAwait(false);
                using var response = await NetworkService.Instance.PostJsonAsync(
                    AddonDataUploadUrl, payload).ConfigureAwait(false);
                // There is no third try. A second 5xx is only logged, to the console and to the
                // network diagnostics log.
                if ((int)response.StatusCode >= 500)
                {
                    Console.WriteLine($"Failed to send addon data after a retry. Status: {response.StatusCode}");
                    NetworkDiagnosticsLogger.Log("MainViewModel.SendAddonData: server answered "
                        + $"{(int)response.StatusCode} twice; upload skipped");
                    return;
                }
                await HandleAddonDataUploadResponseAsync(response).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (LifetimeToken.IsCancellationRequested)
            {
                // Launcher is shutting down; no retry needed.
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error sending addon data on retry: " + ex.Message);
                await App.LogErrorAndUpload(ex, "SendAddonDataException").ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Shared by the first attempt and the retry. A success only logs the body. Any other
        /// status that reaches it, such as a 4xx, is logged and reported as a synthetic exception.
        /// </summary>
        private static async Task HandleAddonDataUploadResponseAsync(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
            {
                string serverResponse = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Console.WriteLine("Addon data sent successfully. Server response: " + serverResponse);
                return;
            }
            string errorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            Console.WriteLine($"Failed to send addon data. Status: {response.StatusCode}, Response: {errorContent}");
            await App.LogErrorAndUpload(new Exception($"AddonDataUploadFailed: Status {response.StatusCode} - {errorContent}"), "AddonDataUploadError").ConfigureAwait(false);
        }

        /// <summary>
        /// Stops the language nudge, starts tracking the process, starts a log check without
        /// awaiting it, and then starts the periodic log-upload timer.
        /// </summary>
        public void OnGameClientLaunched(int processId)
        {
            StopGameLanguageNudge();
            _gameClientSessionMonitor.Track(processId);
            _ = CheckClientLogsForUploadAsync();
            StartLogUploadTimer();

            Console.WriteLine($"Game client launched with PID: {processId}. Starting monitoring.");
        }

        /// <summary>
        /// The character is registered for remote requests whether or not the addon upload is on.
        /// The addon upload and log check then run one after the other.
        /// </summary>
        private async Task OnGameCharacterDetectedAsync(int processId, string characterName)
        {
            Console.WriteLine($"Character '{characterName}' detected in game window title for PID {processId}.");
            _launcherRemoteRequestService.AddCharacter(characterName);
            if (_uploadAddonDataEnabled)
            {
                await SendAddonDataAsync(characterName).ConfigureAwait(false);
            }
            else
            {
                Console.WriteLine("Addon data upload is disabled; remote launcher requests remain enabled.");
            }
            await CheckClientLogsForUploadAsync().ConfigureAwait(false);
        }

        private void OnGameCharacterRemoved(int processId, string characterName)
        {
            // A blank name is not passed to RemoveCharacter, but it still appears in the log line.
            if (!string.IsNullOrWhiteSpace(characterName))
            {
                _launcherRemoteRequestService.RemoveCharacter(characterName);
            }

            Console.WriteLine($"Character '{characterName}' is no longer active for PID {processId}.");
        }

        /// <summary>
        /// The launch flag is reset and deferred addon updates are resumed only when no game client
        /// is still running. While another client runs, updates stay deferred.
        /// </summary>
        private void OnGameClientSessionEnded(int processId)
        {
            Console.WriteLine($"Stopped monitoring game client PID {processId}.");
            if (!IsGameClientRunning())
            {
                // Interlocked.Exchange resets the flag atomically, since other threads may read or
                // set it at the same time.
                Interlocked.Exchange(ref _gameLaunchRequested, 0);
                _addonsViewModel?.AllowDeferredUpdates();
                TryResumeDeferredAddonUpdates();
            }
        }

        /// <summary>
        /// Routes a claimed remote request by type. The request id and claim token go with it, so
        /// the uploads below can identify the claim to the server.
        /// </summary>
        private async Task<RemoteRequestExecutionResult> ExecuteRemoteRequestAsync(LauncherRemoteRequest request)
        {
            switch (request.Type)
            {
                case LauncherRemoteRequestType.Addons:
                    var addonRequest = new AddonRequestInfo
                    {
                        RequestId = request.Id,
                        CharacterName = request.CharacterName,
                        RequestedBy = request.RequestedBy,
                        Notes = request.Notes,
                        ClaimToken = request.ClaimToken
                    };
                    return await SendAddonsAsync(addonRequest).ConfigureAwait(false);
                case LauncherRemoteRequestType.IntegrityReport:
                    var reportResult = await IntegrityReport
                        .RunAsync(new IntegrityReportRunContext
                        {
                            RequestId = request.Id,
                            ClaimToken = request.ClaimToken
                        })
                        .ConfigureAwait(false);
                    // A failed report is retryable unless it was cancelled. A missing error text
                    // is replaced by a generic message.
                    return reportResult.Success
                        ? RemoteRequestExecutionResult.Completed()
                        : RemoteRequestExecutionResult.Failed(
                            reportResult.Error ?? "Integrity report could not be uploaded.",
                            !reportResult.Cancelled);
                // Unknown types fail as non-retryable and show the numeric enum value, so the same
                // request is not tried again.
                default:
                    return RemoteRequestExecutionResult.Failed(
                        $"Unsupported remote request type: {(int)request.Type}",
                        false);
            }
        }

public async Task StartIntegrityReportAsync()
{
    // WaitAsync(0) tries to take the slot without waiting. If another file operation holds it, a
    // notification is shown and no report starts.
    if (!await _launcherFileOperationSemaphore.WaitAsync(0).ConfigureAwait(false))
    {
        MainView.MessageService.RaiseNotification(
            Assets.Resources.Resources.ReportGenerationNotification,
            Assets.Resources.Resources.GeneratingTheReportMayTakeAFewMinutesPleaseBePatient);
        return;
    }

    try
    {
        await IntegrityReport.StartAsync().ConfigureAwait(false);
    }
    finally
    {
        // Released in finally, so an exception from StartAsync does not leave the semaphore held.
        _launcherFileOperationSemaphore.Release();
    }
}

        /// <summary>
        /// Simple test method to check DNS resolution and network connectivity
        /// </summary>
        public async Task TestDnsAndNetwork()
        {
            // Writes DNS results and an HTTP status to the console. Exceptions from the resolver
            // or the request reach the caller.
            Console.WriteLine("=== NETWORK DIAGNOSTICS ===");

            // Test 1: DNS Resolution
            var addresses = await NetworkService.Instance.DnsResolver.ResolveWithFallback("launcher.rpg-community.example");
            Console.WriteLine($"Resolved to: {string.Join(", ", addresses.Select(a => a.ToString()))}");

            // Test 2: Simple HTTP request
            var response = await NetworkService.Instance.GetAsync("https://launcher.rpg-community.example/news_posts_json.php");
            Console.WriteLine($"HTTP Status: {response.StatusCode}");
            // Prints the server's Date header from the response, not a measured duration.
            Console.WriteLine($"Response time: {response.Headers.Date}");
        }
        /// <summary>
        /// Read again from the current process's main module file on every access.
        /// </summary>
        public string LauncherVersion => FileVersionInfo.GetVersionInfo(Process.GetCurrentProcess().MainModule.FileName).FileVersion;

        /// <summary>
        /// Builds and uploads the addon ZIP for one remote request. It returns Completed on
        /// success. Failure is non-retryable for a missing character name or an oversized archive,
        /// and retryable for most other problems.
        /// </summary>
        private async Task<RemoteRequestExecutionResult> SendAddonsAsync(AddonRequestInfo requestInfo)
        {
            string archivePath = null;
            try
            {
                string clientVersion = GetClientExeVersion();
                string characterName = requestInfo.CharacterName;
                // Without a character name the archive cannot be built for anyone, so the request
                // fails as non-retryable.
                if (string.IsNullOrWhiteSpace(characterName))
                {
                    string errorMessage = "Addon request has no character name.";
                    Console.WriteLine($"{errorMessage} Request #{requestInfo.RequestId}.");
                    return RemoteRequestExecutionResult.Failed(errorMessage, false);
                }

                // Uses the directory of the running executable, falling back to the app domain
                // base directory when ProcessPath gives no directory.
                string launcherBaseDirectory = Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory;
                var archiveService = new SoltaLor.Services.AddonRequestArchiveService(launcherBaseDirectory, BuildAddonFolderClassificationSnapshot());
                var archiveResult = await archiveService.CreateArchiveAsync(characterName).ConfigureAwait(false);
                if (!archiveResult.HasAddons)
                {
                    Console.WriteLine($"No addon folders found for request #{requestInfo.RequestId}.");
                    // With no addon folders, the request is closed through the empty-completion
                    // endpoint instead of an upload. If that fails, the outcome stays retryable.
                    bool completed = await CompleteAddonsWithoutFilesAsync(requestInfo, clientVersion).ConfigureAwait(false);
                    return completed
                        ? RemoteRequestExecutionResult.Completed()
                        : RemoteRequestExecutionResult.Failed("Addon request could not be completed without files.", true);
                }

                // From here on, the finally block deletes the temporary ZIP on every path,
                // including the size and IPv4 failures below.
                archivePath = archiveResult.ArchivePath;
                if (string.IsNullOrEmpty(archivePath))
                {
                    return RemoteRequestExecutionResult.Failed("Addon archive path was not created.", true);
                }

                long archiveSize = new FileInfo(archivePath).Length;
                Console.WriteLine(
                    $"Created addon request ZIP with {archiveResult.AddonFolderCount} folders and {archiveResult.FileCount} files " +
                    $"from {archiveResult.SourceDirectory} " +
                    $"({archiveResult.OfficialAddonCount} official, {archiveResult.CustomAddonCount} custom, " +
                    $"{archiveResult.UnclassifiedAddonCount} unclassified; {archiveSize / 1024.0 / 1024.0:F2} MB).");

                // The size check runs before the IPv4 lookup and upload, so an oversized archive
                // fails without network traffic.
                var sizeFailure = ValidateAddonRequestArchiveSize(archiveSize);
                if (sizeFailure != null)
                {
                    Console.WriteLine($"Request #{requestInfo.RequestId}: {sizeFailure.Error}");
                    return sizeFailure;
                }

                string ipAddress = await GetIpv4().ConfigureAwait(false);
                // A missing IPv4 address is treated as temporary, so the request is returned as
                // retryable.
                if (ipAddress == null)
                {
                    Console.WriteLine($"Public IPv4 unavailable; addon upload deferred for request #{requestInfo.RequestId}.");
                    return RemoteRequestExecutionResult.Failed("Public IPv4 is unavailable for addon upload.", true);
                }

                var uploadResult = await UploadAddonsZipAsync(archivePath, requestInfo, ipAddress, characterName, clientVersion).ConfigureAwait(false);

                return uploadResult;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error sending addons for request #{requestInfo.RequestId}: {ex.Message}");
                await App.LogErrorAndUpload(ex, "SendAddonsException").ConfigureAwait(false);
                return RemoteRequestExecutionResult.Failed(ex.Message, true);
            }
            finally
            {
                // Deletion errors are only logged, so they never replace the result returned
                // above.
                if (!string.IsNullOrEmpty(archivePath))
                {
                    try
                    {
                        if (File.Exists(archivePath))
                        {
                            File.Delete(archivePath);
                            Console.WriteLine($"Temporary addon ZIP deleted: {archivePath}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error deleting temporary addon ZIP: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Maps addon folder names to Official or Custom from the detected addons. The archive
        /// service receives these labels. Names are compared case-insensitively on Windows and
        /// exactly elsewhere.
        /// </summary>
        private IReadOnlyDictionary<string, AddonFolderClassification> BuildAddonFolderClassificationSnapshot()
        {
            var classifications = new Dictionary<string, AddonFolderClassification>(OperatingSystem.IsWindows()
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal);

            // Names are trimmed, and blank or null names are skipped. An entry that already holds
            // Unknown is never replaced. This method writes only Official and Custom, so for a
            // folder seen twice the later label wins.
            void AddFolderClassification(string folder, AddonFolderClassification classification)
            {
                string normalized = folder?.Trim();
                if (string.IsNullOrEmpty(normalized))
                {
                    return;
                }

                if (!classifications.TryGetValue(normalized, out var existing) ||
                    existing != AddonFolderClassification.Unknown)
                {
                    classifications[normalized] = classification;
                }
            }

            try
            {
                foreach (var detectedAddon in _addonsViewModel.GetAllDetectedAddonsForSubmission())
                {
                    if (!detectedAddon.IsDownloaded)
                    {
                        continue;
                    }

                    // CurseForge addons with a positive ModId mark their current and old module
                    // folders as Official. Addons matching neither branch add nothing.
                    if (detectedAddon.IsFromCurseForge && detectedAddon.ModId > 0)
                    {
                        foreach (string folder in (detectedAddon.Modules ?? Enumerable.Empty<string>())
                                     .Concat(detectedAddon.OldModules ?? Enumerable.Empty<string>()))
                        {
                            AddFolderClassification(folder, AddonFolderClassification.Official);
                        }
                    }
                    else if (!detectedAddon.IsFromCurseForge && detectedAddon.ModId == 0)
                    {
                        // Non-CurseForge addons with ModId 0 mark their non-blank module folders
                        // as Custom. If there are none, the addon name is used as the folder name.
                        var folders = detectedAddon.Modules?
                            .Where(folder => !string.IsNullOrWhiteSpace(folder))
                            .ToList() ?? new List<string>();
                        if (folders.Count == 0 && !string.IsNullOrWhiteSpace(detectedAddon.Name))
                        {
                            folders.Add(detectedAddon.Name);
                        }

                        foreach (string folder in folders)
                        {
                            AddFolderClassification(folder, AddonFolderClassification.Custom);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The dictionary built so far is still returned. A failure part way, including a
                // null addons view model, leaves a partial or empty snapshot.
                Console.WriteLine($"Addon classification snapshot unavailable: {ex.Message}");
            }

            return classifications;
        }

        /// <summary>
        /// Tells the server that the request has no addon files. It succeeds only with a 2xx status
        /// and a body starting with "SUCCESS" in any case. Any exception returns false.
        /// </summary>
        private async Task<bool> CompleteAddonsWithoutFilesAsync(AddonRequestInfo requestInfo, string clientVersion)
        {
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromMinutes(2);
                using var form = new MultipartFormDataContent();
                form.Add(new StringContent(requestInfo.RequestId.ToString()), "request_id");
                // A null claim token or client version is sent as an empty field, not left out.
                form.Add(new StringContent(requestInfo.ClaimToken ?? string.Empty), "claim_token");
                form.Add(new StringContent(clientVersion ?? string.Empty), "client_version");

                var response = await client.PostAsync(CompleteEmptyAddonsUrl, form).ConfigureAwait(false);
                string responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                bool completed = response.IsSuccessStatusCode &&
                    responseContent.StartsWith("SUCCESS", StringComparison.OrdinalIgnoreCase);
                Console.WriteLine(completed
                    ? $"Addon request #{requestInfo.RequestId} completed: no addon folders detected."
                    : $"Failed to complete addon request #{requestInfo.RequestId} without files. Status: {response.StatusCode}, response: {responseContent}");
                return completed;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error completing addon request #{requestInfo.RequestId} without files: {ex.Message}");
                await App.LogErrorAndUpload(ex, "CompleteEmptyAddonsRequestException").ConfigureAwait(false);
                return false;
            }
        }

        /// <summary>
        /// Posts the ZIP with the request fields on a fresh client with a 10-minute timeout. A 2xx
        /// status is still a failure unless the body starts with "SUCCESS".
        /// </summary>
        private async Task<RemoteRequestExecutionResult> UploadAddonsZipAsync(string zipPath, AddonRequestInfo requestInfo, string ipAddress, string characterName, string clientVersion)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromMinutes(10);
                    using (var form = new MultipartFormDataContent())
                    {
                        form.Add(new StringContent(requestInfo.RequestId.ToString()), "request_id");
                        form.Add(new StringContent(requestInfo.ClaimToken ?? string.Empty), "claim_token");
                        form.Add(new StringContent(characterName ?? ""), "character_name");
                        form.Add(new StringContent(ipAddress), "client_ipv4");
                        form.Add(new StringContent(clientVersion ?? string.Empty), "client_version");
                        // Local time, without a zone, in the same pattern as the addon release
                        // dates.
                        form.Add(new StringContent(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")), "client_timestamp");
                        // The file stream stays open inside this block until PostAsync has read
                        // it, so the ZIP is streamed from disk rather than loaded into memory.
                        using (FileStream zipStream = File.OpenRead(zipPath))
                        {
                            StreamContent zipContent = new StreamContent(zipStream);
                            zipContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                            form.Add(zipContent, "addons_zip", Path.GetFileName(zipPath));
                            Console.WriteLine("Uploading addons ZIP...");
                            var response = await client.PostAsync(UploadAddonsUrl, form).ConfigureAwait(false);
                            string responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            if (response.IsSuccessStatusCode)
                            {
                                bool uploadSucceeded = responseContent.StartsWith("SUCCESS", StringComparison.OrdinalIgnoreCase);
                                Console.WriteLine(uploadSucceeded
                                    ? $"Addons uploaded successfully for request #{requestInfo.RequestId}"
                                    : $"Addon upload was not accepted for request #{requestInfo.RequestId}");
                                Console.WriteLine("Server response: " + responseContent);
                                // A 2xx reply without SUCCESS is returned as retryable, with the
                                // server text in the message.
                                return uploadSucceeded
                                    ? RemoteRequestExecutionResult.Completed()
                                    : RemoteRequestExecutionResult.Failed("Addon upload returned an unsuccessful response: " + responseContent, true);
                            }
                            else
                            {
                                Console.WriteLine($"Failed to upload addons for request #{requestInfo.RequestId}. Status: {response.StatusCode}");
                                Console.WriteLine("Response: " + responseContent);
                                await App.LogErrorAndUpload(new Exception($"AddonZipUploadFailed: Status {response.StatusCode} - {responseContent}"), "AddonZipUploadError").ConfigureAwait(false);
                                // Non-2xx statuses are reported and then mapped, so 413 becomes
                                // final and other statuses stay retryable.
                                return CreateAddonUploadHttpFailure(response.StatusCode);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error uploading addons ZIP for request #{requestInfo.RequestId}: {ex.Message}");
                await App.LogErrorAndUpload(ex, "UploadAddonsZipAsyncException").ConfigureAwait(false);
                // Timeouts and other exceptions are returned as retryable, with the exception
                // message.
                return RemoteRequestExecutionResult.Failed(ex.Message, true);
            }
        }

        #endregion
        #region UpdateClient
        /// <summary>
        /// These static fields are shared by every instance and can be changed at run time. They
        /// start at -1 or false.
        /// </summary>
        internal static int TestOverrideStallSeconds = -1;
        internal static long TestOverrideSlowBytesPerSec = -1;
        internal static bool TestDisableExeValidation = false;
        internal static bool TestDisableMd5Check = false;
        internal static int TestOverrideUpdateMetadataTimeoutSeconds = -1;
        internal static int TestOverrideUpdateMetadataAttemptTimeoutSeconds = -1;
        /// <summary>
        /// A single static instance shared by every MainViewModel.
        /// </summary>
        private static readonly GameClientProcessService GameClientProcesses = new();
        private static readonly TimeSpan DefaultRetryCheckingMinimumDuration = TimeSpan.FromMilliseconds(650);
        /// <summary>
        /// Static and created with one slot, so only one holder at a time across all instances.
        /// </summary>
        private static SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        private static readonly string DevClientVersionSignature = "10, 1, 0, 0000.en";
        private static readonly TimeSpan PreUpdateBackupWaitLimit = TimeSpan.FromSeconds(90);
        private static readonly TimeSpan FirstStartBackupWaitLimit = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan InstallerReadRetryDelay = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan PatchResponseHeaderTimeout = TimeSpan.FromSeconds(60);

        private static SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        private static bool hasRun = false;
        private static readonly TimeSpan WbpUpdateTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Posting to the UI dispatcher means the indicator is refreshed on the UI thread, whatever
        /// thread reports the availability change.
        /// </summary>
        private void OnLauncherUpdateAvailabilityChanged(SoltaLor.Services.LauncherUpdateAvailability availability)
        {
            Dispatcher.UIThread.Post(() => LauncherUpdateIndicator.Refresh(availability));
        }

        #endregion
    }
}
