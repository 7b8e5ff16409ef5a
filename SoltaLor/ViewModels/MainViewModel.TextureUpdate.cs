/*
 * Downloads the optional texture file from an ordered list of mirrors and verifies its size and
 * CRC32 before handing it on, then moves it over the game's copy either at once or through a task
 * file that a later call carries out when no client is running. It also keeps much of the
 * view-model state the launcher UI binds to: game-client checks before addon work, the language
 * flag and first-run language nudge, menu selection, and the regional info bar. The info bar is
 * fed by service reachability and a background DNS check of the game host. Every info bar change
 * is routed through UpdateRegionalInfoBar, which runs it on the Avalonia UI thread, so background
 * tasks here can report results safely.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SoltaLor.Services;
using SoltaLor.Views;
using IniParser;
using IniParser.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SoltaLor;
using SoltaLor.Assets.Resources;
using CommunityToolkit.Mvvm.Input;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.IO;
using System.Text.Json;
using ICSharpCode.SharpZipLib.Zip;
using System.Runtime.InteropServices;
using AlteRio.Downloads;

namespace SoltaLor.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Candidates are tried strictly in list order, and the first one whose download passes every
    /// check is returned. An HttpRequestException, TaskCanceledException, IOException or
    /// InvalidDataException moves on to the next mirror. Any other exception ends the whole method
    /// at once. When every candidate fails, or the list is empty, an IOException is thrown with the
    /// last failure as its inner exception. On success the verified file is left at tempFilePath
    /// for the caller to move into place.
    /// </summary>
    internal async Task<DownloadRequestCandidate> DownloadTextureFileFromMirrorsAsync(
        string tempFilePath,
        string expectedCrc32,
        ProgressWindow progressWindow = null,
        Func<TimeSpan, Task> retryDelayAsync = null)
    {
        if (string.IsNullOrWhiteSpace(tempFilePath))
        {
            throw new ArgumentException("A temporary texture file path is required.", nameof(tempFilePath));
        }

        // The CRC must be exactly eight hex digits, such as "1a2b3c4D". Case does not matter,
        // because the later comparison ignores it.
        if (string.IsNullOrWhiteSpace(expectedCrc32)
            || !Regex.IsMatch(expectedCrc32, "^[A-Fa-f0-9]{8}$"))
        {
            throw new ArgumentException("A valid texture CRC32 is required.", nameof(expectedCrc32));
        }

        // A caller can pass its own delay function to change the 5-second wait between mirrors.
        // Otherwise the real Task.Delay is used.
        retryDelayAsync ??= Task.Delay;

        // The expected CRC is passed into the catalog along with the content root and the fixed
        // relative path. The order of the returned list decides which mirror is tried first.
        IReadOnlyList<DownloadRequestCandidate> candidates = DownloadMirrorCatalog.BuildCandidates(
            DownloadContentRoot.Client,
            "11.1.1.5002_fix/texture0.fdb",
            expectedCrc32);
        // Only the most recent failure is kept. It supplies the message and inner exception of the
        // final IOException.
        Exception lastError = null;
        for (int i = 0; i < candidates.Count; i++)
        {
            DownloadRequestCandidate candidate = candidates[i];
            // Declared outside the try so that the catch block can report how far this attempt got
            // in its retry progress update.
            long totalBytesRead = 0;
            try
            {
                // Clears leftovers from an earlier attempt or run before writing. If this delete
                // throws an IOException, it counts as a failed attempt for this mirror.
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }

                using HttpResponseMessage response = await SoltaLor.Services.NetworkService.Instance
                    .GetAsync(candidate.Uri.AbsoluteUri, HttpCompletionOption.ResponseHeadersRead)
                    .ConfigureAwait(false);
                // Only status 200 is accepted, so other 2xx codes such as 206 are rejected too.
                // The URI the response actually came from must also pass the catalog check. After
                // a redirect that URI can differ from candidate.Uri.
                if (response.StatusCode != System.Net.HttpStatusCode.OK
                    || !DownloadMirrorCatalog.IsExpectedResponseUri(candidate.Mirror, candidate.Uri, response.RequestMessage?.RequestUri))
                {
                    throw new InvalidDataException($"Invalid texture response from {candidate.ProviderName}: {response.StatusCode}.");
                }

                // A 200 response whose body is an HTML page is rejected before any bytes reach the
                // temp file.
                string mediaType = response.Content.Headers.ContentType?.MediaType;
                if (string.Equals(mediaType, "text/html", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(mediaType, "application/xhtml+xml", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"Texture response from {candidate.ProviderName} contained HTML.");
                }

                // The length is null when the server sends no Content-Length. In that case the
                // empty check and the final size check are both skipped, and the progress
                // percentage stays at 0.
                long? contentLength = response.Content.Headers.ContentLength;
                if (contentLength.HasValue && contentLength.Value <= 0)
                {
                    throw new InvalidDataException($"Texture response from {candidate.ProviderName} was empty.");
                }

                // Because only the headers were awaited, the body is streamed straight to disk
                // here. The using blocks close the buffered stream first, so it flushes into the
                // file stream before that closes. This happens before the size check and the CRC
                // read below.
                using (Stream downloadStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (FileStream fileStream = new FileStream(
                    tempFilePath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    8192,
                    true))
                using (BufferedStream bufferedStream = new BufferedStream(fileStream, BufferSize))
                {
                    if (progressWindow != null)
                    {
                        // Shows the window at 0 percent before the first read, so it appears even
                        // if the first chunk is slow.
                        await progressWindow.UpdateProgressAsync(
                            0,
                            Resources.ResourceManager.GetString("TextureUpdate_DownloadingFile", Resources.Culture),
                            totalBytesRead,
                            contentLength);
                    }

                    byte[] buffer = new byte[BufferSize];
                    long lastUpdateTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    long lastBytesRead = 0;
                    int bytesRead;
                    // A read that returns 0 marks the end of the body. A dropped connection
                    // surfaces either as an early end, caught by the size check, or as an
                    // exception caught by the filter.
                    while ((bytesRead = await downloadStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        await bufferedStream.WriteAsync(buffer, 0, bytesRead).ConfigureAwait(false);
                        totalBytesRead += bytesRead;

                        long currentTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        // Progress is reported at most about once per second, however small the
                        // chunks are.
                        if (progressWindow != null && currentTime - lastUpdateTime >= 1000)
                        {
                            long elapsedMilliseconds = Math.Max(1, currentTime - lastUpdateTime);
                            // The speed covers only the bytes since the last update. For example,
                            // 3,000,000 new bytes over 1,500 ms gives 3,000,000 × 1000 / 1500 =
                            // 2,000,000 bytes per second.
                            long bytesPerSecond = ((totalBytesRead - lastBytesRead) * 1000) / elapsedMilliseconds;
                            // For example, 50,000,000 of 200,000,000 bytes gives 25. With no known
                            // length the bar stays at 0 and only byte counts move.
                            double progressValue = contentLength.HasValue
                                ? totalBytesRead / (double)contentLength.Value * 100
                                : 0;
                            await progressWindow.UpdateProgressAsync(
                                progressValue,
                                Resources.ResourceManager.GetString("TextureUpdate_DownloadingTextureFile", Resources.Culture),
                                totalBytesRead,
                                contentLength,
                                bytesPerSecond);
                            // Both baselines move together, so the next speed is measured over the
                            // next interval only.
                            lastUpdateTime = currentTime;
                            lastBytesRead = totalBytesRead;
                        }
                    }
                }

                // EndOfStreamException derives from IOException, so a short body is caught below
                // and the next mirror is tried. For example, an expected 1000 bytes with 900
                // received fails here.
                if (contentLength.HasValue && totalBytesRead != contentLength.Value)
                {
                    throw new EndOfStreamException(
                        $"Texture response ended early on {candidate.ProviderName}. " +
                        $"Expected {contentLength.Value} bytes, received {totalBytesRead}.");
                }

                // The CRC is computed from the finished file on disk rather than from the stream.
                // A null result makes the comparison fail, and the message then reads "missing".
                string actualCrc32 = await CalculateFileCrc32Async(tempFilePath).ConfigureAwait(false);
                if (!string.Equals(actualCrc32, expectedCrc32, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        $"Texture CRC32 verification failed on {candidate.ProviderName}. " +
                        $"Expected {expectedCrc32}, received {actualCrc32 ?? "missing"}.");
                }

                Console.WriteLine($"Texture download verified on {candidate.ProviderName}: CRC32={actualCrc32}.");
                // Returning the candidate tells the caller which provider served the verified
                // file.
                return candidate;
            }
            catch (Exception ex)
            when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidDataException)
            {
                lastError = ex;
                // Best-effort cleanup. A failure here is swallowed so the retry logic below still
                // runs.
                try
                {
                    if (File.Exists(tempFilePath))
                    {
                        File.Delete(tempFilePath);
                    }
                }
                catch
                {
                    // The next mirror attempt will overwrite the partial temporary file if this failed.
                }

                Console.WriteLine($"Texture download failed on {candidate.ProviderName}: {ex.Message}");
                // No delay follows the last candidate. Control goes straight to the final
                // IOException.
                if (i + 1 < candidates.Count)
                {
                    await retryDelayAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                    if (progressWindow != null)
                    {
                        // Arguments are the number of the failed attempt and the total. For
                        // example, when the first of three mirrors fails, they are 1 and 3. The
                        // bar resets to 0 with no known length for the next mirror.
                        await progressWindow.UpdateProgressAsync(
                            0,
                            string.Format(
                                Resources.ResourceManager.GetString("TextureUpdate_ConnectionLostRetryingAttemptFormat", Resources.Culture),
                                i + 1,
                                candidates.Count),
                            totalBytesRead,
                            null);
                    }
                }
            }
        }

        throw new IOException(
            string.Format(
                Resources.ResourceManager.GetString("TextureUpdate_DownloadFailedAfterAttemptsFormat", Resources.Culture),
                candidates.Count,
                lastError?.Message ?? "unknown error"),
            lastError);
    }

    /// <summary>
    /// Same check as IsGameClientRunning. Both count clients through GameClientProcesses, and any
    /// count above zero means running.
    /// </summary>
    private bool IsGameRunning()
    {
        return GameClientProcesses.GetGameClientCount() > 0;
    }

    /// <summary>
    /// Checks whether any game client process is running.
    /// </summary>
    public static bool IsGameClientRunning()
    {
        return GetGameClientCount() > 0;
    }

    public static int GetGameClientCount()
    {
        return GameClientProcesses.GetGameClientCount();
    }

    /// <summary>
    /// Checks whether any game client process is running and asks the user whether to close them so the
    /// launcher can move/uninstall addon folders that live inside the game directory. Returns true when
    /// no clients remain running afterwards (either nothing was running or the clients were closed),
    /// false when the user cancelled or the clients could not be closed.
    /// </summary>
    public static async Task<bool> CloseGameClientsForAddonsAsync()
    {
        try
        {
            int gameClientCount = GetGameClientCount();
            // With nothing running, it returns true without asking the user.
            if (gameClientCount == 0)
            {
                return true;
            }

            // Only the multi-client message has an English fallback. A missing single-client
            // resource gives an empty message.
            string confirmationMessage = gameClientCount == 1
                ? Resources.ResourceManager.GetString("AddonsOperation_GameClientRunningSingle", Resources.Culture) ?? string.Empty
                : string.Format(
                    Resources.ResourceManager.GetString("AddonsOperation_GameClientRunningMultipleFormat", Resources.Culture)
                    ?? "{0} game clients are currently running. They need to be closed before the launcher can manage your addons.\n\nWould you like to close them now?",
                    gameClientCount);

            string dialogTitle = Resources.ResourceManager.GetString("AddonsOperation_GameClientRunningTitle", Resources.Culture) ?? string.Empty;

            // Declining leaves every client untouched and returns false.
            if (!await RequestShowConfirmationDialog(confirmationMessage, dialogTitle))
            {
                Console.WriteLine("User cancelled closing the game clients for addons operation.");
                return false;
            }

            Console.WriteLine($"Starting to close {gameClientCount} game client instance(s) for addons operation...");
            GameClientCloseResult closeResult = await GameClientProcesses.CloseGameClientsAsync();

            // Only the Closed result counts as success. Any other result shows the failure message
            // box and returns false.
            bool success = closeResult == GameClientCloseResult.Closed;
            Console.WriteLine(success
                ? "All game clients successfully closed for addons operation."
                : $"Warning: game clients still running after close attempts. Result={closeResult}");

            if (!success)
            {
                MainViewModel.RaiseShowMessageBoxRequested(
                    Resources.ResourceManager.GetString("AddonsOperation_GameClientCloseFailedTitle", Resources.Culture) ?? string.Empty,
                    Resources.ResourceManager.GetString("AddonsOperation_GameClientCloseFailedMessage", Resources.Culture) ?? string.Empty);
            }

            return success;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error in CloseGameClientsForAddonsAsync: {ex.Message}");
            MainViewModel.RaiseShowMessageBoxRequested(
                Resources.ResourceManager.GetString("AddonsOperation_GameClientCloseFailedTitle", Resources.Culture) ?? string.Empty,
                Resources.ResourceManager.GetString("AddonsOperation_GameClientCloseFailedMessage", Resources.Culture) ?? string.Empty);
            return false;
        }
    }

    /// <summary>
    /// This method does not close the game. If a client is running, it shows a message and returns
    /// false without touching either file. Otherwise it moves the temp file over the destination
    /// and records the time.
    /// </summary>
    private async Task<bool> CloseGameAndReplaceFileAsync(string tempFilePath, string destinationPath)
    {
        if (IsGameRunning())
        {
            RaiseShowMessageBoxRequested(
                Resources.ResourceManager.GetString("TextureUpdate_GameStillRunningTitle", Resources.Culture),
                Resources.ResourceManager.GetString("TextureUpdate_GameStillRunningMessage", Resources.Culture));
            return false;
        }

        try
        {
            // If the move then fails, the destination has already been removed. The catch below
            // reports the error and returns false.
            if (File.Exists(destinationPath))
            {
                File.Delete(destinationPath);
            }

            File.Move(tempFilePath, destinationPath, true);
            Console.WriteLine("File replaced successfully.");

            // Written only after the move succeeds, so the verification file marks a completed
            // replacement. The "o" format is the ISO 8601 round-trip form of the local time.
            File.WriteAllText(_verificationFilePath, DateTime.Now.ToString("o"));
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error replacing file: {ex.Message}");
            // The dialog carries both paths in its details. The method still returns false after
            // it closes.
            await UserFacingErrorService.Default.ShowDialogAsync(
                new UserFacingErrorRequest(
                    "TextureFileReplacementFailed",
                    Resources.ErrorText,
                    GetLocalizedString(
                        "TextureUpdateReplaceFailedUserMessage",
                        "The launcher could not finish updating an optional texture file. Close the game and try again."),
                    ex,
                    "texture_update",
                    $"temporary_file={tempFilePath}{Environment.NewLine}destination_file={destinationPath}"),
                GetCurrentWindow);
            return false;
        }
    }

    /// <summary>
    /// Stores both paths as "temp|destination" and overwrites any earlier task.
    /// CheckAndPerformReplacementTaskAsync reads the same file name later.
    /// </summary>
    private async Task CreateReplacementTaskAsync(string tempFilePath, string destinationPath)
    {
        string taskFilePath = Path.Combine(_cacheDirectory, "replace_texture0.task");
        await File.WriteAllTextAsync(taskFilePath, $"{tempFilePath}|{destinationPath}");
    }

    /// <summary>
    /// Carries out a pending task written by CreateReplacementTaskAsync. It returns early while an
    /// installation is active, a client is running, or the task file is missing. In each of those
    /// cases the task file stays for a later call.
    /// </summary>
    internal async Task CheckAndPerformReplacementTaskAsync()
    {
        if (IsInstallationOperationInProgress)
        {
            Console.WriteLine("[REPLACEMENT_TASK] Skipped while installation/update operation is active.");
            return;
        }

        string taskFilePath = Path.Combine(_cacheDirectory, "replace_texture0.task");
        if (File.Exists(taskFilePath))
        {
            if (IsGameRunning())
            {
                RaiseShowMessageBoxRequested(
                    Resources.ResourceManager.GetString("TextureUpdate_GameRunningTitle", Resources.Culture),
                    Resources.ResourceManager.GetString("TextureUpdate_GameRunningMessage", Resources.Culture));
                return;
            }

            string taskFileContent = await File.ReadAllTextAsync(taskFilePath);
            string[] paths = taskFileContent.Split('|');
            // Anything other than exactly two parts is ignored, and the task file stays. A path
            // containing '|' would produce more parts.
            if (paths.Length == 2)
            {
                string tempFilePath = paths[0];
                string destinationPath = paths[1];

                if (File.Exists(tempFilePath))
                {
                    // Checked again because the file read above was awaited, and an installation
                    // may have started during that await.
                    if (IsInstallationOperationInProgress)
                    {
                        Console.WriteLine("[REPLACEMENT_TASK] Skipped before file replacement because installation/update started.");
                        return;
                    }

                    try
                    {
                        // The task file is deleted only after the move succeeds. If deleting it or
                        // writing the verification file then fails, the catch shows an error and
                        // the task file may remain. A later call then finds no temp file and only
                        // logs.
                        File.Move(tempFilePath, destinationPath, true);
                        Console.WriteLine("File replaced successfully on launch.");
                        File.Delete(taskFilePath);
                        File.WriteAllText(_verificationFilePath, DateTime.Now.ToString("o"));
                        RaiseShowMessageBoxRequested(
                            Resources.ResourceManager.GetString("TextureUpdate_FileUpdateTitle", Resources.Culture),
                            Resources.ResourceManager.GetString("TextureUpdate_TextureFileUpdatedMessage", Resources.Culture));
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error replacing file: {ex.Message}");
                        await UserFacingErrorService.Default.ShowDialogAsync(
                            new UserFacingErrorRequest(
                                "TextureFileReplacementOnStartupFailed",
                                Resources.ErrorText,
                                GetLocalizedString(
                                    "TextureUpdateReplaceFailedUserMessage",
                                    "The launcher could not finish updating an optional texture file. Close the game and try again."),
                                ex,
                                "texture_update",
                                $"temporary_file={tempFilePath}{Environment.NewLine}destination_file={destinationPath}"),
                            GetCurrentWindow);
                    }
                }
                else
                {
                    // The task file is left in place, so each later call logs this again.
                    Console.WriteLine("Temporary file not found. Unable to replace.");
                }
            }
        }
    }

    /// <summary>
    /// Checks free space on the drive holding the cache directory. Exactly the required number of
    /// bytes counts as enough.
    /// </summary>
    private bool CheckDiskSpace(long requiredSpace)
    {
        var drive = new DriveInfo(Path.GetPathRoot(_cacheDirectory));
        return drive.AvailableFreeSpace >= requiredSpace;
    }

    /// <summary>
    /// Removes the downloading flag file from the cache directory if it exists. A failed delete is
    /// logged and not rethrown.
    /// </summary>
    private void CheckAndDeleteTempFile()
    {
        string flagFilePath = Path.Combine(_cacheDirectory, "downloading_texture0.tmp");

        if (File.Exists(flagFilePath))
        {
            Console.WriteLine("Found a downloading flag file. Deleting...");
            try
            {
                File.Delete(flagFilePath);
                Console.WriteLine("Downloading flag file deleted.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"An error occurred while deleting the flag file: {ex.Message}");
            }
        }
        else
        {
            Console.WriteLine("No downloading flag file found. No action needed.");
        }
    }


    public ObservableCollection<MenuItem> MenuItems { get; private set; }

    /// <summary>
    /// IsPromoFrameAnimated depends on this item, so it is notified together with it.
    /// </summary>
    public MenuItem PromoMenuItem
    {
        get => _promoMenuItem;
        private set
        {
            if (_promoMenuItem != value)
            {
                _promoMenuItem = value;
                OnPropertyChanged(nameof(PromoMenuItem));
                OnPropertyChanged(nameof(IsPromoFrameAnimated));
            }
        }
    }

    /// <summary>
    /// Both values are computed from LauncherWindowPresence and have no change events of their own.
    /// NotifyLauncherWindowPresenceChanged must be called when that presence changes.
    /// </summary>
    public bool IsLauncherWindowShown => LauncherWindowPresence.IsShown;

    public bool IsPromoFrameAnimated => PromoMenuItem is not null && LauncherWindowPresence.IsShown;

    internal void NotifyLauncherWindowPresenceChanged()
    {
        OnPropertyChanged(nameof(IsLauncherWindowShown));
        OnPropertyChanged(nameof(IsPromoFrameAnimated));
    }

    public PlayButtonManager PlayButton => _playButtonManager;

    /// <summary>
    /// Get-only, so these three can be assigned only during construction.
    /// </summary>
    public RegionalInfoBarViewModel RegionalInfoBar { get; }

    public SetupUpdateInfoBarViewModel SetupUpdateInfoBar { get; }

    public LauncherUpdateIndicatorViewModel LauncherUpdateIndicator { get; }


    /// <summary>
    /// Gets or sets the bitmap image of the currently selected language's flag,
    /// which is displayed in the launcher's UI. This property is update when the
    /// user changes their preferred language setting.
    /// </summary>
    public Bitmap CurrentLanguageFlag
    {
        get => _currentLanguageFlag;
        set
        {
            // Notifies only when a different bitmap reference is assigned.
            if (_currentLanguageFlag != value)
            {
                _currentLanguageFlag = value;
                OnPropertyChanged(nameof(CurrentLanguageFlag));
            }
        }
    }


    /// <summary>
    /// Updates the <see cref="CurrentLanguageFlag"/> property to match the specified language code.
    /// It maps the language code to the corresponding flag name and updates the flag image accordingly.
    /// </summary>
    /// <param name="languageCode">The language code for which to update the flag icon.</param>
    public void UpdateLanguageFlag(string languageCode)
    {
        var flagName = LanguageSettingsService.GetFlagName(languageCode);
        // Nothing here catches a failure to open the asset, so it reaches the caller.
        var uri = new Uri($"avares://SoltaLor/Assets/Flags/{flagName}.png");
        using (var stream = Avalonia.Platform.AssetLoader.Open(uri))
        {
            CurrentLanguageFlag = new Bitmap(stream);
        }
    }


    /// <summary>
    /// True while the launcher runs its first-time attention-grabbing indicator on the game-language
    /// flag (slow blue pulse). Cleared the first time the game launches, after the client writes its
    /// client.config.ini - mirroring the legacy client's own first-run prompt that asks the player
    /// to choose a language.
    /// </summary>
    public bool IsGameLanguageNudgeActive
    {
        get => _isGameLanguageNudgeActive;
        private set
        {
            // Notifies only when the value actually changes.
            if (_isGameLanguageNudgeActive != value)
            {
                _isGameLanguageNudgeActive = value;
                OnPropertyChanged(nameof(IsGameLanguageNudgeActive));
            }
        }
    }

    /// <summary>
    /// Alternating pulse state driven by the nudge timer. The AXAML switches the indicator image
    /// between a grayscale and a full-color flag based on this flag, producing a slow blue/normal
    /// blink that ends on the full-color image.
    /// </summary>
    public bool IsGameLanguageNudgePulseOn
    {
        get => _isGameLanguageNudgePulseOn;
        private set
        {
            if (_isGameLanguageNudgePulseOn != value)
            {
                _isGameLanguageNudgePulseOn = value;
                OnPropertyChanged(nameof(IsGameLanguageNudgePulseOn));
            }
        }
    }

    /// <summary>
    /// Starts the nudge only when it is not already active, no dismissal cache file exists, and no
    /// client.config.ini exists under the launcher's base directory. Any exception is logged and
    /// the nudge stays off.
    /// </summary>
    internal void StartGameLanguageNudgeIfNeeded()
    {
        try
        {
            Console.WriteLine("[GameLanguageNudge] Evaluating start conditions...");

            if (IsGameLanguageNudgeActive)
            {
                Console.WriteLine("[GameLanguageNudge] Already active - skipping");
                return;
            }

            string baseDirectory = LauncherLogStorage.BaseDirectory;
            string clientConfigPath = Path.Combine(baseDirectory, "client.config.ini");
            Console.WriteLine($"[GameLanguageNudge] baseDirectory='{baseDirectory}', clientConfigPath='{clientConfigPath}', dismissedCacheFile='{_gameLanguageNudgeDismissedCacheFile}'");

            if (File.Exists(_gameLanguageNudgeDismissedCacheFile))
            {
                Console.WriteLine("[GameLanguageNudge] Already dismissed (cache exists) - skipping");
                return;
            }

            if (File.Exists(clientConfigPath))
            {
                Console.WriteLine("[GameLanguageNudge] Game already launched before (client.config.ini exists) - skipping");
                return;
            }

            // Both flags are set before the timer starts, so the indicator shows at once in the
            // "on" state.
            IsGameLanguageNudgeActive = true;
            IsGameLanguageNudgePulseOn = true;

            // The Avalonia DispatcherTimer ticks on the UI thread, so the property changes it
            // causes are raised there. With a 900 ms interval, a full on/off cycle takes 1800 ms.
            _gameLanguageNudgeTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(900)
            };
            _gameLanguageNudgeTimer.Tick += (_, _) =>
            {
                // While the window is hidden the pulse state freezes but the timer keeps running.
                // Toggling resumes when the window shows again.
                if (!LauncherWindowPresence.IsShown)
                {
                    return;
                }

                IsGameLanguageNudgePulseOn = !IsGameLanguageNudgePulseOn;
            };
            _gameLanguageNudgeTimer.Start();

            Console.WriteLine("[GameLanguageNudge] Started");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GameLanguageNudge] Start failed: {ex.Message}");
        }

    }

    /// <summary>
    /// Stops the timer and resets both flags before writing the dismissal cache. Because of the
    /// cache file, StartGameLanguageNudgeIfNeeded will not start the nudge again on later runs.
    /// </summary>
    internal void StopGameLanguageNudge()
    {
        try
        {
            _gameLanguageNudgeTimer?.Stop();
            _gameLanguageNudgeTimer = null;

            IsGameLanguageNudgePulseOn = false;
            IsGameLanguageNudgeActive = false;

            // Handled separately so that a failed cache write does not stop the flags from
            // resetting. The existence check keeps the time of the first dismissal.
            try
            {
                if (!File.Exists(_gameLanguageNudgeDismissedCacheFile))
                {
                    File.WriteAllText(_gameLanguageNudgeDismissedCacheFile, DateTimeOffset.UtcNow.ToString("o"));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GameLanguageNudge] Could not write dismissal cache file: {ex.Message}");
            }

            Console.WriteLine("[GameLanguageNudge] Stopped");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GameLanguageNudge] Stop failed: {ex.Message}");
        }
    }

    internal void EvaluateRegionalInfoBar()
    {
        if (RegionalInfoBar is null)
        {
            return;
        }

        // The evaluation is marshalled to the UI thread, so this can be called from any thread.
        UpdateRegionalInfoBar(() => RegionalInfoBar.Evaluate());
    }

    internal bool UpdateServicesUnreachable
    {
        get => _updateServicesUnreachable;
        private set
        {
            // Setting the same value does nothing, so nothing is logged and no notification is
            // raised.
            if (_updateServicesUnreachable == value)
            {
                return;
            }

            _updateServicesUnreachable = value;
            // Becoming reachable also drops the stored local block message.
            if (!value)
            {
                _updateServicesLocalBlockMessage = null;
            }

            NetworkDiagnosticsLogger.Log(
                "MainViewModel.UpdateServicesUnreachable: "
                + (value ? "launcher services unreachable" : "launcher services reachable again"));

            // The sidebar tooltip text depends on this flag, so it is refreshed on the UI thread.
            UpdateRegionalInfoBar(() => OnPropertyChanged(nameof(SidebarPlayButtonTooltipText)));
        }
    }

    /// <summary>
    /// Uses the given message, or the generic update-failure resource if it is null. That message
    /// is replaced by the UpdateServiceUnreachable resource only when
    /// ShouldReportUpdateServicesUnreachable agrees. The chosen message is passed along as the
    /// second argument.
    /// </summary>
    private string GetUpdateCheckFailureMessage(string genericMessage)
    {
        string chosenMessage = genericMessage ?? Resources.UpdateCheckFailed;
        if (!ShouldReportUpdateServicesUnreachable())
        {
            return chosenMessage;
        }

        return GetLauncherResourceString("UpdateServiceUnreachable", chosenMessage);
    }

    /// <summary>
    /// Reports unreachable services only when the connectivity state is Online or Maintenance. In
    /// any other state it returns false even while the services are unreachable.
    /// </summary>
    private bool ShouldReportUpdateServicesUnreachable()
    {
        if (!UpdateServicesUnreachable)
        {
            return false;
        }

        var state = ConnectivityState;
        return state == LauncherConnectivityState.Online
            || state == LauncherConnectivityState.Maintenance;
    }

    /// <summary>
    /// Prefers the HTTP status API reachability signal over connectivity-check state.
    /// Only clears UpdateServicesUnreachable when the status API has answered within
    /// the recent success window, so a single flaky connectivity-check probe cannot
    /// re-show the warning once the process is already running.
    /// </summary>
    private void ApplyLauncherServiceReachability(ServerStatusCheckDetails probe)
    {
        // The flag becomes the inverse of whether the status API answered. A null Diagnostics
        // passes null to that check.
        UpdateServicesUnreachable = !LauncherServiceReachability.StatusApiAnswered(
            probe.Diagnostics?.ApiStatus);
    }

    /// <summary>
    /// Forces the regional info bar to the offline/blocked state. Used by the pre-launch and game
    /// start connectivity checks, where a DNS-over-HTTPS lookup just failed - a case the connectivity
    /// state machine alone does not treat as offline when the direct connectivity endpoints (the
    /// update check) can still be reached. The Cloudflare probe runs in the background so it cannot
    /// delay the centered pre-launch/late-start window while still logging the resolver-bypass
    /// endpoint result for support bundles.
    /// </summary>
    private void ForceShowRegionalInfoBarForBlockingNetworkIssue(string reason, bool probeCloudflare = false)
    {
        if (RegionalInfoBar is null)
        {
            return;
        }

        // The forced show happens first, marshalled to the UI thread, whether or not a probe
        // follows.
        UpdateRegionalInfoBar(() => RegionalInfoBar.ForceShow(reason));

        if (!probeCloudflare || _cloudflareConnectivityProbe is null)
        {
            return;
        }

        // Fire-and-forget on the thread pool, so nothing here waits for it. A probe failure or
        // exception shows the bar again with the reason extended. A successful probe leaves the
        // bar as it was.
        _ = Task.Run(async () =>
        {
            try
            {
                CloudflareProbeResult probeResult = await _cloudflareConnectivityProbe.ProbeAsync(
                    _patchUrlService.GetVersionUrl());
                if (!probeResult.Success)
                {
                    UpdateRegionalInfoBar(() =>
                        RegionalInfoBar.ForceShow(
                            $"{reason}; Cloudflare probe failed: {probeResult.ErrorMessage ?? "unknown error"}"));
                }
            }
            catch (Exception ex)
            {
                UpdateRegionalInfoBar(() =>
                    RegionalInfoBar.ForceShow($"{reason}; Cloudflare probe exception: {ex.Message}"));
            }
        });
    }

    /// <summary>
    /// Clears only the forced network-issue override on the regional info bar, switching its text
    /// back to the normal offline message when that is what the current state calls for. The
    /// onboarding override is left untouched, so the full OnboardingConnectivityHintBar.* text stays
    /// visible on corporate-network machines as long as <see cref="ConnectivityState"/> reports
    /// Maintenance (the typical case, since ShouldShow is deliberately offline-only).
    /// </summary>
    /// <remarks>
    /// Resetting the whole bar via <see cref="RegionalInfoBarViewModel.ClearNetworkIssue"/> would
    /// clear the onboarding text immediately and hide any other configured launcher service/replica
    /// warning until the next full evaluation, which is too aggressive for the reachable-status-API
    /// path in <see cref="ApplyLauncherServiceReachability"/>.
    /// </remarks>
    private void ClearRegionalInfoBarNetworkIssue()
    {
        if (RegionalInfoBar is null)
        {
            return;
        }

        // While the services are unreachable, the warning stays and the reason is logged.
        if (UpdateServicesUnreachable)
        {
            NetworkDiagnosticsLogger.Log(
                "MainViewModel.ClearRegionalInfoBarNetworkIssue: kept the warning "
                + "because the launcher services are unreachable");
            return;
        }

        // The game host is not one of the launcher-service replicas, so this path does not re-check
        // launcher's DNS health; refuse to clear when it known to be unresolvable system-wide.
        if (_gameHostDnsFailed)
        {
            NetworkDiagnosticsLogger.Log(
                "MainViewModel.ClearRegionalInfoBarNetworkIssue: kept the warning "
                + "because the system DNS cannot resolve the game host");
            return;
        }

        // Only the network-issue override is cleared. The bar itself decides what to show next.
        UpdateRegionalInfoBar(() => RegionalInfoBar.ClearNetworkIssue());
    }

    /// <summary>
    /// Starts the one-time system-DNS resolution check for the game server host. Idempotent: app
    /// startup and the first successful connectivity check may both call it, and at most one probe
    /// runs while the host is suspected to be unresolvable.
    /// </summary>
    private void StartGameHostDnsCheck()
    {
        string host = _GAME_SRV_IP_;
        // CompareExchange sets the running flag from 0 to 1 atomically, so only one concurrent
        // caller starts a probe. Once the host has resolved, no further checks run.
        if (_gameHostDnsVerified || Interlocked.CompareExchange(ref _gameHostDnsCheckRunning, 1, 0) != 0)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                bool resolved = await GameHostDnsCheck.SystemResolverResolvesAsync(
                    host,
                    GameHostDnsCheck.DefaultTimeout,
                    CancellationToken.None,
                    null).ConfigureAwait(false);
                // Called on a thread-pool thread. ApplyGameHostDnsResult routes its info bar
                // updates through UpdateRegionalInfoBar.
                ApplyGameHostDnsResult(host, resolved);
            }
            catch (Exception ex)
            {
                NetworkDiagnosticsLogger.Log(
                    $"MainViewModel.GameHostDns: check failed - {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                // Reset in finally so that after a failed or exceptional check, a later call can
                // start a new probe.
                Volatile.Write(ref _gameHostDnsCheckRunning, 0);
            }
        });
    }

    private void ApplyGameHostDnsResult(string host, bool resolved)
    {
        // This is true only when the result flips the stored state. For example, with failed =
        // false and resolved = true, changed is false and nothing is logged or shown. With failed
        // = true and resolved = true, changed is true and the warning is cleared.
        bool changed = _gameHostDnsFailed == resolved;
        _gameHostDnsVerified = resolved;
        _gameHostDnsFailed = !resolved;

        if (!changed)
        {
            return;
        }

        NetworkDiagnosticsLogger.Log(resolved
            ? $"MainViewModel.GameHostDns: system DNS resolves {host} again"
            : $"MainViewModel.GameHostDns: system DNS cannot resolve {host}; the game client may hang at login");

        // Clearing still goes through ClearRegionalInfoBarNetworkIssue, which keeps the warning
        // while the launcher services are unreachable.
        if (resolved)
        {
            ClearRegionalInfoBarNetworkIssue();
        }
        else
        {
            // Bypass connectivity-state classification: the launcher endpoints can be reachable while
            // the game's login host is not. No Cloudflare probe here - web endpoints are resolved by
            // public DNS and the system resolver is already known to be the broken party.
            ForceShowRegionalInfoBarForBlockingNetworkIssue("game_host_dns_failed", probeCloudflare: false);
        }

        UpdateRegionalInfoBar(() => OnPropertyChanged(nameof(SidebarPlayButtonTooltipText)));
    }

    /// <summary>
    /// Runs the update at once when already on the UI thread. Otherwise it is posted without
    /// waiting, so it runs later and any exception it throws surfaces on the UI thread.
    /// </summary>
    private static void UpdateRegionalInfoBar(Action update)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            update();
            return;
        }

        Dispatcher.UIThread.Post(update);
    }

    /// <summary>
    /// Parses "key=value" lines and skips blank lines, lines starting with '#' or ';', and lines
    /// with no '=' or a leading '='. Only the first '=' splits, and keys are lowercased. A repeated
    /// key keeps its last value. For example, "Mode = fast=1" gives key "mode" with value "fast=1".
    /// </summary>
    private static Dictionary<string, string> ParseKeyValueContent(string content)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(content))
        {
            return values;
        }

        // Splitting on '\n' alone is enough for CRLF text, because Trim below also removes the
        // trailing '\r'.
        foreach (var rawLine in content.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";"))
            {
                continue;
            }

            var separatorIndex = line.IndexOf('=');
            if (separatorIndex <= 0)
            {
                continue;
            }

            var key = line.Substring(0, separatorIndex).Trim();
            var value = line.Substring(separatorIndex + 1).Trim();
            if (!string.IsNullOrEmpty(key))
            {
                values[key.ToLowerInvariant()] = value;
            }
        }

        return values;
    }

    public void SetSelectedMenuItem(MenuItem menuItem)
    {
        // A null item is ignored, which leaves the current selection and the user-selection flag
        // unchanged.
        if (menuItem == null)
        {
            return;
        }

        _hasUserSelectedContentView = true;

        // Clears selection on top-level items and their direct sub-items only, then marks the
        // chosen item. Deeper nesting is not visited.
        foreach (var item in MenuItems)
        {
            item.IsSelected = false;
            if (item.SubItems != null)
            {
                foreach (var subItem in item.SubItems)
                {
                    subItem.IsSelected = false;
                }
            }
        }

        menuItem.IsSelected = true;

        if (menuItem.ViewType != null)
        {
            NavigateToView(menuItem.ViewType);
        }

        // Reset notification count when navigating to Addons view
        if (menuItem.ViewType == typeof(AddonsView) && menuItem.UpdateCount > 0)
        {
            menuItem.UpdateCount = 0;
        }
    }

    /// <summary>
    /// Synchronizes addon folders with config.json on startup
    /// </summary>
    internal async Task SyncAddonsFoldersWithConfig()
    {
        try
        {
            // The sync runs on the UI thread through a short-lived SettingsViewModel that is
            // disposed right after. Its errors are logged inside the delegate. The outer catch
            // covers failures of the dispatch itself, so startup continues in both cases.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                try
                {
                    using (var settingsViewModel = new SettingsViewModel(this, null))
                    {
                        settingsViewModel.SyncAddonsFolderWithConfig();
                        Console.WriteLine("[STARTUP] Addon folders synchronized successfully");
                    }
                }
                catch (Exception syncEx)
                {
                    Console.WriteLine($"[STARTUP] Error synchronizing addon folders: {syncEx.Message}");
                }
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[STARTUP] Error in SyncAddonsFoldersWithConfig: {ex.Message}");
        }
    }
}
