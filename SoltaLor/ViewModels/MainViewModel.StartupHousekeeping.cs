/*
 * Performs the launcher's startup housekeeping. It tidies log files in the base directory, offers
 * the auto-update popup, fills missing MelroTra.ini entries from built-in defaults, sizes the main
 * window by screen width, and watches the Crash folder so new dump files are zipped and queued for
 * upload. The crash path shares state across calls: _crashFolderWatcher and _directoryCheckTimer
 * hand off to each other whenever the watcher cannot run, and _crashFilesToUpload with
 * _isUploading decide when upload processing is started. Crash checks delete dumps from older
 * client versions as a side effect, so they are not read-only queries.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using SoltaLor.Services;
using SoltaLor.Views;
using System.Security.Cryptography;

namespace SoltaLor.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Scans only the top level of the base directory and handles files one at a time, awaiting
    /// each delete or move before the next. The two helpers catch their own errors, so one file
    /// that cannot be moved does not stop the loop. An exception thrown by the listing or timestamp
    /// reads lands in the outer catch and ends the whole pass.
    /// </summary>
    internal async Task ManageLogFilesAsync()
    {
        try
        {
            var baseDirectory = LauncherLogStorage.BaseDirectory;
            var logDirectory = Path.Combine(baseDirectory, "Log");

            Console.WriteLine("Starting log file management...");

            // Migration runs before Directory.GetFiles below, so the listing reflects whatever the
            // migration left in the base directory.
            LauncherLogStorage.MigrateLegacyLogs(baseDirectory);

            if (!Directory.Exists(logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
                Console.WriteLine("Created Log directory: " + logDirectory);
            }

            var currentDate = DateTime.Now;

            var allFiles = Directory.GetFiles(baseDirectory);

            foreach (var filePath in allFiles)
            {
                var fileName = Path.GetFileName(filePath);
                var fileExtension = Path.GetExtension(filePath);

                // Files reported as legacy launcher artifacts are skipped outright, before any age
                // check, move or delete.
                if (LauncherLogStorage.IsLegacyLauncherArtifact(fileName))
                {
                    continue;
                }

                var creationTime = File.GetCreationTime(filePath);
                var lastWriteTime = File.GetLastWriteTime(filePath);
                // Taking the later of the two timestamps makes a file count as recent if either
                // timestamp is recent. For example, a file created 5 days ago but written 1 day
                // ago is 1 day old.
                var lastModificationDate = creationTime > lastWriteTime ? creationTime : lastWriteTime;
                var daysSinceModified = (currentDate - lastModificationDate).TotalDays;
                // Strictly greater than 3, so a file exactly 3.0 days old is still treated as
                // recent and kept.
                var isOld = daysSinceModified > 3;

                // These three names are matched before the generic .log rule, so an old debug.log
                // is deleted here rather than moved by the extension branch.
                if (fileName.Equals("movelog.txt", StringComparison.OrdinalIgnoreCase) ||
                    fileName.Equals("LogList.txt", StringComparison.OrdinalIgnoreCase) ||
                    fileName.Equals("debug.log", StringComparison.OrdinalIgnoreCase))
                {
                    if (isOld)
                    {
                        await DeleteLogFileAsync(filePath);
                    }
                    else
                    {
                        await MoveLogFileAsync(filePath, Path.Combine(logDirectory, fileName));
                    }

                    continue;
                }

                // NetworkInfo.txt is never moved: it stays in the base directory while recent and
                // is deleted once older than 3 days.
                if (fileName.Equals("NetworkInfo.txt", StringComparison.OrdinalIgnoreCase))
                {
                    if (isOld)
                    {
                        await DeleteLogFileAsync(filePath);
                    }
                    continue;
                }

                // intro.bmp is deleted whatever its age.
                if (fileName.Equals("intro.bmp", StringComparison.OrdinalIgnoreCase))
                {
                    await DeleteLogFileAsync(filePath);
                    continue;
                }

                // Any other .log file is moved into Log regardless of age; files matching none of
                // these rules are left where they are.
                if (fileExtension.Equals(".log", StringComparison.OrdinalIgnoreCase))
                {
                    await MoveLogFileAsync(filePath, Path.Combine(logDirectory, fileName));
                }
            }

            Console.WriteLine("Log file management completed successfully");
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error managing log files: " + ex.Message);
        }
    }

    /// <summary>
    /// Does nothing when the file is missing, and never throws to the caller because every failure
    /// is logged in the outer catch. Only IOException is retried: up to three attempts, with 500 ms
    /// between them. Any other exception type skips the retries and is logged at once.
    /// </summary>
    private async Task DeleteLogFileAsync(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                // Clear all attributes
                try
                {
                    // Resetting attributes to Normal clears read-only, which would otherwise make
                    // File.Delete fail; a failure here is only logged and the delete is still
                    // tried.
                    File.SetAttributes(filePath, FileAttributes.Normal);
                }
                catch (Exception attrEx)
                {
                    Console.WriteLine($"Could not modify attributes for {filePath}: {attrEx.Message}");
                }

                // Retry a maximum of three times with a delay
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        File.Delete(filePath);
                        Console.WriteLine($"Deleted file: {filePath}");
                        return;
                    }
                    catch (IOException)
                    {
                        // Attempts 0 and 1 wait and retry; on attempt 2 the exception is rethrown
                        // into the outer catch and logged.
                        if (attempt < 2)
                        {
                            await Task.Delay(500);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error deleting file {filePath}: {ex.Message}");
        }
    }

    /// <summary>
    /// An existing destination is deleted first, because File.Move without the overwrite flag
    /// throws when the target exists. If that delete fails, the move then fails with IOException
    /// after its retries and is logged. The attribute reset and the three-attempt retry mirror
    /// DeleteLogFileAsync.
    /// </summary>
    private async Task MoveLogFileAsync(string sourcePath, string destinationPath)
    {
        try
        {
            if (File.Exists(sourcePath))
            {
                if (File.Exists(destinationPath))
                {
                    await DeleteLogFileAsync(destinationPath);
                }

                // Clear all attributes
                try
                {
                    File.SetAttributes(sourcePath, FileAttributes.Normal);
                }
                catch (Exception attrEx)
                {
                    Console.WriteLine($"Could not modify attributes for {sourcePath}: {attrEx.Message}");
                }

                // Retry a maximum of three times with a delay
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    try
                    {
                        File.Move(sourcePath, destinationPath);
                        Console.WriteLine($"Moved file from {sourcePath} to {destinationPath}");
                        return;
                    }
                    catch (IOException)
                    {
                        if (attempt < 2)
                        {
                            await Task.Delay(500);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error moving file from {sourcePath} to {destinationPath}: {ex.Message}");
        }
    }

    /// <summary>
    /// The installation check runs twice: once before the possibly slow
    /// ShouldShowAutoUpdatePopupAsync, and again on the UI thread, because an installation may
    /// start in between. Awaiting the dispatched async lambda means this method completes only
    /// after the user decides, since the lambda ends by awaiting tcs.
    /// </summary>
    public async Task CheckAndShowAutoUpdatePopupAsync()
    {
        try
        {
            if (IsInstallationOperationInProgress)
            {
                Console.WriteLine("[AUTO_UPDATE_POPUP] Skipped while installation/update operation is active.");
                return;
            }

            if (await ShouldShowAutoUpdatePopupAsync())
            {
                // Show popup on UI thread
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    if (IsInstallationOperationInProgress)
                    {
                        Console.WriteLine("[AUTO_UPDATE_POPUP] Skipped after condition check because installation/update started.");
                        return;
                    }

                    var mainWindow = GetCurrentWindow();
                    if (mainWindow == null)
                    {
                        Console.WriteLine("Cannot show popup: Main window not found");
                        return;
                    }

                    // Create a fresh overlay/window to show the popup on top of the main window
                    var overlayWindow = new Window
                    {
                        Width = mainWindow.Width,
                        Height = mainWindow.Height,
                        SystemDecorations = Avalonia.Controls.SystemDecorations.None,
                        Background = Avalonia.Media.Brushes.Transparent,
                        ShowInTaskbar = false,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Content = new AutoUpdatePopup(),
                        Topmost = false
                    };

                    // isClosing is shared by all the handlers below; it lets only the first
                    // decision act and turns the owner-window sync handlers into no-ops once the
                    // overlay closes.
                    var popup = (AutoUpdatePopup)overlayWindow.Content;
                    var tcs = new TaskCompletionSource<bool>();
                    var isClosing = false;

                    // On the first decision, the chosen value is persisted to MelroTra.ini and the
                    // current time is written to the popup cache file. The overlay is then closed
                    // and tcs is completed. Later DecisionMade events return immediately.
                    popup.DecisionMade += (s, decision) =>
                    {
                        if (isClosing) return;
                        isClosing = true;
                        UpdateAutoUpdateSetting(decision);
                        File.WriteAllText(_autoUpdatePopupCacheFile, DateTime.Now.ToString());
                        overlayWindow.Close();
                        tcs.TrySetResult(true);
                    };

                    // Keep the overlay synchronized with the owner window while it remains open.
                    mainWindow.PositionChanged += (s, e) =>
                    {
                        // These handlers are attached to the main window and stay attached after
                        // the popup closes, so the isClosing test is what stops them from touching
                        // the closed overlay.
                        if (!isClosing)
                        {
                            overlayWindow.Position = mainWindow.Position;
                        }
                    };

                    // Mirrors minimise and maximise of the main window onto the overlay.
                    mainWindow.PropertyChanged += (s, e) =>
                    {
                        if (!isClosing && e.Property == Window.WindowStateProperty)
                        {
                            overlayWindow.WindowState = mainWindow.WindowState;
                        }
                    };

                    // Keeps the overlay the same size as the main window whenever its Width or
                    // Height property changes.
                    mainWindow.PropertyChanged += (s, e) =>
                    {
                        if (!isClosing)
                        {
                            if (e.Property == Avalonia.Layout.Layoutable.WidthProperty
                                || e.Property == Avalonia.Layout.Layoutable.HeightProperty)
                            {
                                overlayWindow.Width = mainWindow.Width;
                                overlayWindow.Height = mainWindow.Height;
                            }
                        }
                    };

                    // Presentation and the user's decision are awaited separately: the lambda, and
                    // so this method, keeps running until DecisionMade completes tcs.
                    await LauncherDialogPresenter.ShowAsync(overlayWindow, mainWindow, "GameRunningOverlayPresentationError");
                    await tcs.Task;
                });
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error showing auto update popup: " + ex.Message);
        }
    }

    /// <summary>
    /// The read, change and write happen as one synchronized unit. The ini sits next to the running
    /// executable, or in the app base directory when ProcessPath has no directory. An unreadable
    /// file throws instead of being replaced by a near-empty one. All failures are logged and not
    /// rethrown, so the caller cannot tell whether the setting was saved.
    /// </summary>
    private void UpdateAutoUpdateSetting(bool enable)
    {
        try
        {
            // Read, change and write run inside the service's lock so concurrent writers of
            // MelroTra.ini cannot interleave.
            MelroTraIniService.ExecuteSynchronized(() =>
            {
                var config = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory, "MelroTra.ini");
                var data = LanguageSettingsService.ReadMelroTraIni(config)
                    ?? throw new InvalidDataException("Existing MelroTra.ini is unreadable; refusing to overwrite it.");
                LanguageSettingsService.SetValue(data, "Launcher", "AutoUpdateGame", enable ? "1" : "0");
                if (!MelroTraIniService.SafeWriteIni(config, data))
                {
                    throw new IOException("Failed to save MelroTra.ini.");
                }
            });
            Console.WriteLine("AutoUpdateGame setting updated to " + (enable ? "1" : "0"));
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error updating auto-update setting: " + ex.Message);
        }
    }
    /// <summary>
    /// Works in two passes. The first copies every original line unchanged while recording which
    /// keys appear in each section. The second adds only what GetDefaultIniSections has and the
    /// file lacks, never altering existing values. Returns true only when something was added and
    /// the write succeeded; any failure, including a strict read error, returns false with the file
    /// untouched. Section and key names are compared case-sensitively.
    /// </summary>
    private bool SmartRepairMelroTraIni(string filePath)
    {
        try
        {
            Console.WriteLine($"[SmartRepairMelroTraIni] Attempting smart repair of: {filePath}");

            // Read the original file line by line to preserve formatting
            var originalLines = MelroTraIniService.ReadAllLinesStrict(filePath);
            var newLines = new System.Collections.Generic.List<string>();
            var currentSection = "";
            var existingKeys = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>();

            bool repaired = false;

            Console.WriteLine($"[SmartRepairMelroTraIni] Original file has {originalLines.Length} lines");

            foreach (var line in originalLines)
            {
                var trimmedLine = line.Trim();

                // Lines starting with # or ; count as comments here, so keys inside them are not
                // recorded as present.
                if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith("#") || trimmedLine.StartsWith(";"))
                {
                    // Preserve empty lines and comments
                    newLines.Add(line);
                    continue;
                }

                if (trimmedLine.StartsWith("[") && trimmedLine.EndsWith("]"))
                {
                    // A repeated header reuses the same key set, so keys from all copies of a
                    // section merge into one entry.
                    currentSection = trimmedLine.Substring(1, trimmedLine.Length - 2).Trim();
                    if (!existingKeys.ContainsKey(currentSection))
                    {
                        existingKeys[currentSection] = new System.Collections.Generic.Dictionary<string, string>();
                    }
                    newLines.Add(line);
                    continue;
                }

                // Key lines before the first section header are kept but not recorded, so they
                // never satisfy a default key.
                if (!string.IsNullOrEmpty(currentSection) && trimmedLine.Contains("="))
                {
                    var parts = trimmedLine.Split('=', 2);
                    if (parts.Length == 2)
                    {
                        var key = parts[0].Trim();
                        var value = parts[1].Trim();
                        existingKeys[currentSection][key] = value;
                        newLines.Add(line);
                    }
                    else
                    {
                        // Invalid line format, keep as is
                        newLines.Add(line);
                    }
                }
                else
                {
                    // Line outside a section or without a key, keep as is
                    newLines.Add(line);
                }
            }

            // Get default sections and keys
            var defaultSections = GetDefaultIniSections();

            // Add missing sections and keys while preserving existing formatting
            var finalLines = new System.Collections.Generic.List<string>(newLines);

            foreach (var defaultSection in defaultSections)
            {
                var sectionName = defaultSection.Key;
                bool sectionExists = existingKeys.ContainsKey(sectionName);

                // Check which keys are missing in this section
                var missingKeys = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();

                if (sectionExists)
                {
                    foreach (var defaultKey in defaultSection.Value)
                    {
                        if (!existingKeys[sectionName].ContainsKey(defaultKey.Key))
                        {
                            missingKeys.Add(defaultKey);
                        }
                    }

                    // If there are missing keys, add them after the section header
                    if (missingKeys.Count > 0)
                    {
                        // Find the section header
                        var sectionHeaderIndex = -1;
                        // Only the first header whose trimmed text equals [name] is used as the
                        // insertion target.
                        for (int i = 0; i < finalLines.Count; i++)
                        {
                            if (finalLines[i].Trim() == $"[{sectionName}]")
                            {
                                sectionHeaderIndex = i;
                                break;
                            }
                        }

                        if (sectionHeaderIndex >= 0)
                        {
                            // Find the end of this section (next section header or end of file)
                            var insertIndex = sectionHeaderIndex + 1;
                            // Each key line moves insertIndex past itself; reaching the next
                            // header sets insertIndex to that header. Example: header at 0, key at
                            // 1, blank at 2, [Next] at 3 gives index 3, so new keys go after the
                            // blank line. Without a following header they go right after the last
                            // key line.
                            for (int i = sectionHeaderIndex + 1; i < finalLines.Count; i++)
                            {
                                var trimmed = finalLines[i].Trim();
                                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                                {
                                    insertIndex = i;
                                    break;
                                }
                                else if (!string.IsNullOrEmpty(trimmed) && !trimmed.StartsWith("#") && !trimmed.StartsWith(";") && trimmed.Contains("="))
                                {
                                    insertIndex = i + 1;
                                }
                            }

                            // Insert missing keys at the end of the section
                            for (int i = missingKeys.Count - 1; i >= 0; i--)
                            {
                                // Inserting from the last missing key to the first at a fixed
                                // index leaves them in missingKeys order in the file.
                                finalLines.Insert(insertIndex, $"{missingKeys[i].Key} = {missingKeys[i].Value}");
                            }

                            repaired = true;
                        }
                    }
                }
                else
                {
                    // Section doesn't exist, add it at the end
                    missingKeys.AddRange(defaultSection.Value);

                    if (missingKeys.Count > 0)
                    {
                        // Add a blank line before new section if file doesn't end with one
                        if (finalLines.Count > 0 && !string.IsNullOrEmpty(finalLines[finalLines.Count - 1]))
                        {
                            finalLines.Add("");
                        }

                        finalLines.Add($"[{sectionName}]");
                        foreach (var key in missingKeys)
                        {
                            finalLines.Add($"{key.Key} = {key.Value}");
                        }
                        repaired = true;
                    }
                }
            }

            // Write the repaired file with preserved formatting
            if (repaired)
            {
                // A failed write is turned into an exception so the catch below logs it and the
                // method returns false.
                if (!MelroTraIniService.SafeWriteAllLines(filePath, finalLines))
                {
                    throw new IOException("Failed to save repaired MelroTra.ini.");
                }
                Console.WriteLine($"[SmartRepairMelroTraIni] Smart repair completed; updated file with missing keys/sections. Preserved original formatting and {existingKeys.Count} sections.");
            }
            else
            {
                Console.WriteLine($"[SmartRepairMelroTraIni] No changes necessary; file already contained required keys/sections.");
            }

            return repaired;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[SmartRepairMelroTraIni] Smart repair failed: " + ex.Message + "; file left unchanged");
            return false;
        }
    }

    /// <summary>
    /// Reads an ini through the ini-parser library with duplicate keys and sections allowed and bad
    /// lines skipped, returning null on any error. Because the comment marker is set to ;, lines
    /// starting with # are rewritten first so they parse as comments.
    /// </summary>
    private IniParser.Model.IniData? TryReadIniLenient(string filePath)
    {
        try
        {
            // Try to read the INI file with more lenient settings
            var parser = new IniParser.FileIniDataParser();
            parser.Parser.Configuration.CommentString = ";";
            parser.Parser.Configuration.AllowDuplicateKeys = true;
            parser.Parser.Configuration.AllowDuplicateSections = true;
            parser.Parser.Configuration.SkipInvalidLines = true;

            // Read the file content and clean up potential issues
            var lines = File.ReadAllLines(filePath);
            var cleanedLines = lines.Select(line =>
            {
                // Lines that start with # (common INI comment style)
                var trimmedLine = line.TrimStart();
                if (trimmedLine.StartsWith("#"))
                {
                    // Convert # to ; for standard INI comments
                    var leadingWhitespace = line.Length - trimmedLine.Length;
                    // Leading whitespace is kept and only the # is replaced; for example "  #
                    // note" becomes "  ; note".
                    return new string(line.Take(leadingWhitespace).ToArray()) + ";" + trimmedLine[1..];
                }
                return line;
            }).ToArray();

            // Parse the cleaned content
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(string.Join("\n", cleanedLines)));
            using var reader = new StreamReader(stream);
            return parser.ReadData(reader);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[TryReadIniLenient] Failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Builds a new dictionary on every call, so callers may change the result without affecting
    /// later calls. SmartRepairMelroTraIni uses it as the list of required sections, keys and the
    /// values written when they are missing.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> GetDefaultIniSections()
    {
        return new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>
        {
            ["Locale"] = new System.Collections.Generic.Dictionary<string, string>
            {
                ["Language"] = "eneu",
                ["InterfaceSavePath"] = ""
            },
            ["Launcher"] = new System.Collections.Generic.Dictionary<string, string>
            {
                ["MinimizeToTray"] = "1",
                ["CloseLauncherOnGameLaunch"] = "0",
                ["AutoUpdateAddons"] = "1",
                ["AutoUpdateGame"] = "1",
                ["AddonsDisabled"] = "0",
                ["NetworkDiagnostics"] = "0",
                ["UploadAddonData"] = "1"
            },
            ["ErrorList"] = new System.Collections.Generic.Dictionary<string, string>
            {
                ["PosX"] = "100",
                ["PosY"] = "100",
                ["Width"] = "1800",
                ["Height"] = "833"
            }
        };
    }

    public void AdjustWindowSize()
    {
        // Sizing is driven by the full main-monitor resolution here; the working area is not
        // consulted.
        var (screenWidth, screenHeight) = ScreenResolution.GetMainMonitorResolution();

        // Calculate available area (screen size minus taskbar and safety margin)
        double availableWidth = screenWidth - 70; // ~35px taskbar reserve width + safety
        double availableHeight = screenHeight - 70; // ~35px taskbar reserve height + safety

        var (newWidth, newHeight) = CalculateWindowSize(screenWidth, screenHeight, availableWidth, availableHeight);

        WindowWidth = newWidth;
        WindowHeight = newHeight;
    }

    /// <summary>
    /// Same calculation, but driven by a logical working area supplied by the caller. This area
    /// picks the size bucket and still has 70 subtracted per axis.
    /// </summary>
    public void AdjustWindowSizeFromWorkingArea(double logicalWorkingWidth, double logicalWorkingHeight)
    {
        double availableWidth = logicalWorkingWidth - 70;
        double availableHeight = logicalWorkingHeight - 70;

        var (newWidth, newHeight) = CalculateWindowSize(
            logicalWorkingWidth,
            logicalWorkingHeight,
            availableWidth,
            availableHeight);

        WindowWidth = newWidth;
        WindowHeight = newHeight;
    }

    /// <summary>
    /// The bucket is chosen by width alone, and each bucket caps the size at a fixed value or a
    /// fraction of the available area, whichever is smaller. Example 1366x768: available 1296x698
    /// gives width min(1200, 1166.4) = 1166.4 and height min(750, 628.2) = 628.2. That fits, so it
    /// is returned as is.
    /// </summary>
    private static (double width, double height) CalculateWindowSize(
        double screenWidth,
        double screenHeight,
        double availableWidth,
        double availableHeight)
    {
        double newWidth, newHeight;

        // Example 800x600: available 730x530 gives 693.5x503.5. That fits, so the 900/580 floors
        // of the final check are never applied.
        if (screenWidth <= 1024)
        {
            // Very small screens (800x600, 1024x768)
            newWidth = Math.Min(900, availableWidth * 0.95);
            newHeight = Math.Min(580, availableHeight * 0.95);
        }
        else if (screenWidth <= 1280)
        {
            // Small screens (1280x720, 1280x1024)
            newWidth = Math.Min(1100, availableWidth * 0.9);
            newHeight = Math.Min(700, availableHeight * 0.9);
        }
        else if (screenWidth <= 1366)
        {
            // Small laptop screens (1366x768)
            newWidth = Math.Min(1200, availableWidth * 0.9);
            newHeight = Math.Min(750, availableHeight * 0.9);
        }
        else if (screenWidth <= 1536)
        {
            // Most common laptop screens (1440x900, 1536x864)
            newWidth = Math.Min(1340, availableWidth * 0.9);
            newHeight = Math.Min(833, availableHeight * 0.9);
        }
        else
        {
            // Large screens (1600x900 and above)
            newWidth = 1340;
            newHeight = 833;
        }

        // Final check: ensure the window doesn't exceed the available area
        if (newWidth > availableWidth || newHeight > availableHeight)
        {
            // Scale down proportionally to fit
            double scale = Math.Min(availableWidth / newWidth, availableHeight / newHeight);
            // Example working area 1600x800: available 1530x730, so 1340x833 is too tall. Scale =
            // min(1.142, 0.876) = 0.876 gives about 1174x730. The 900 and 580 floors take
            // precedence over the available area.
            newWidth = Math.Max(900, Math.Min(newWidth * scale, availableWidth));
            newHeight = Math.Max(580, Math.Min(newHeight * scale, availableHeight));
        }

        return (newWidth, newHeight);
    }


    /// <summary>
    /// Any previous watcher has events disabled and is disposed first, so only one watcher raises
    /// events at a time. The callback drops and deletes dumps from older versions before normal
    /// processing. Creation failures and later watcher errors both fall back to
    /// StartDirectoryPolling, which calls this method again once the folder exists.
    /// </summary>
    private void InitializeCrashFolderWatcher()
    {
        try
        {
            if (_crashFolderWatcher != null)
            {
                _crashFolderWatcher.EnableRaisingEvents = false;
                _crashFolderWatcher.Dispose();
            }

            // Exceptions inside the async callback are caught and logged here, because the watcher
            // does not await this handler.
            _crashFolderWatcher = Services.CrashDumpFolderWatcher.Create(_crashFolderPath, async (sender, e) =>
                {
                    try
                    {
                        // Skip crash files from older versions
                        if (IsCrashFromOlderVersion(e.FullPath))
                        {
                            Console.WriteLine($"Crash file {e.FullPath} is from older version. It will be ignored.");
                            return;
                        }

                        await OnNewCrashFileDetectedAsync(sender, e);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error handling FileSystemWatcher event: {ex.Message}");
                    }
                });

            _crashFolderWatcher.Error += (sender, e) =>
            {
                // The failed watcher is left in place here; InitializeCrashFolderWatcher disposes
                // it when polling re-creates the watcher.
                Console.WriteLine("FileSystemWatcher error: " + e.GetException()?.Message);
                // Try to restart the watcher
                StartDirectoryPolling();
            };

            _crashFolderWatcher.EnableRaisingEvents = true;
            Console.WriteLine("FileSystemWatcher has been initialized and is monitoring the Crash folder.");
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error initializing FileSystemWatcher: " + ex.Message);
            StartDirectoryPolling();
        }
    }

    private void StartDirectoryPolling()
    {
        // Each call creates a new timer and stores it in _directoryCheckTimer. The timer only
        // checks whether the folder exists, every 5000 ms.
        _directoryCheckTimer = new System.Timers.Timer(5000); // Check every 5 seconds
        _directoryCheckTimer.Elapsed += async (sender, e) =>
        {
            if (Directory.Exists(_crashFolderPath))
            {
                // Stopping before the await keeps later ticks from starting a second
                // re-initialization while the UI-thread call is still running.
                _directoryCheckTimer.Stop();

                // Restart the watcher on the UI thread
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Watcher setup is marshalled to the UI thread rather than run on the timer
                    // thread.
                    InitializeCrashFolderWatcher();
                    Console.WriteLine("Crash folder detected, watcher initialized.");
                });

                _directoryCheckTimer.Dispose();
                _directoryCheckTimer = null;
            }
        };
        _directoryCheckTimer.Start();
    }

    private bool IsCrashFromOlderVersion(string crashFilePath)
    {
        // Development crash files should always be processed
        if (IsDevelopmentClientCrash(crashFilePath))
        {
            return false;
        }

        try
        {
            var fileName = Path.GetFileName(crashFilePath);
            // Extract version from filename like: Client_10.1.0.0_Dev_20250819130629.dmp or Client_10.1.0.0_20250819130629.zip
            // Matches both regular and development versions
            var versionMatch = System.Text.RegularExpressions.Regex.Match(fileName, @"[Cc]lient(?:_Dev)?_(\d+\.\d+\.\d+\.\d+)");

            if (!versionMatch.Success)
            {
                Console.WriteLine($"Could not extract version from crash file: {crashFilePath}");
                return false; // If version can't be parsed, assume it's current
            }

            var crashVersionStr = versionMatch.Groups[1].Value;
            var currentVersionStr = GetCleanVersion();

            var crashVersion = new Version(crashVersionStr);
            var currentVersion = new Version(currentVersionStr);

            var isOlder = crashVersion < currentVersion;

            if (!isOlder)
            {
                Console.WriteLine($"Processing crash file. Version: {crashVersionStr} (current: {currentVersionStr})");
            }
            else
            {
                // Delete older crash files immediately when detected
                Console.WriteLine($"Processing crash file. Version: {crashVersionStr} (current: {currentVersionStr})");
                try
                {
                    if (File.Exists(crashFilePath))
                    {
                        File.Delete(crashFilePath);
                        Console.WriteLine($"Deleted older crash file: {crashFilePath}");
                    }

                    // Also delete the corresponding .zip if it exists
                    var zipPath = Path.ChangeExtension(crashFilePath, ".zip");
                    if (File.Exists(zipPath))
                    {
                        File.Delete(zipPath);
                        Console.WriteLine($"Deleted older zip file: {zipPath}");
                    }
                }
                catch (Exception deleteEx)
                {
                    Console.WriteLine($"Error deleting crash files: {deleteEx.Message}");
                }
            }
            return isOlder;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Version comparison error: {ex.Message}");
            return false; // Default to processing if comparison fails
        }
    }

    private bool IsDevelopmentClientCrash(string filePath)
    {
        var fileName = Path.GetFileName(filePath);
        return fileName.IndexOf("_Dev_", StringComparison.OrdinalIgnoreCase) >= 0 ||
               fileName.Contains("Client_10.1.0.0");
    }

    private async Task OnNewCrashFileDetectedAsync(object sender, FileSystemEventArgs e)
    {
        Console.WriteLine("A new crash file has been detected: " + e.FullPath);
        await ProcessCrashFile(e.FullPath);
    }

    /// <summary>
    /// Uses its own path next to the executable, not _crashFolderPath. Up to five recent dumps are
    /// processed inline during startup; every other Client_*.dmp is handled in a background task
    /// after 10 s, with a 100 ms pause between files. Errors are logged per file, so one bad dump
    /// does not stop the rest.
    /// </summary>
    private async Task ProcessExistingCrashFiles()
    {
        var crashFolderPath = Path.Combine(Path.GetDirectoryName(Environment.ProcessPath) ?? AppDomain.CurrentDomain.BaseDirectory, "Crash");
        if (!Directory.Exists(crashFolderPath))
        {
            Console.WriteLine("[ProcessCrash] Crash folder does not exist. Watcher will not be started.");
            return;
        }

        // Performance tracking
        var processingStopwatch = System.Diagnostics.Stopwatch.StartNew();
        Console.WriteLine($"[ProcessCrash] Starting crash file processing [{DateTime.Now:HH:mm:ss.fff}]");

        // Check folder size and delete old files if needed
        CheckCrashThreshold();

        var dmpFiles = Directory.GetFiles(crashFolderPath, "Client_*.dmp");
        Console.WriteLine($"[ProcessCrash] Found {dmpFiles.Length} existing crash files to analyze");

        // Early exit if no files to process
        if (dmpFiles.Length == 0)
        {
            Console.WriteLine($"[ProcessCrash] No crash files to process, completed in {processingStopwatch.ElapsedMilliseconds}ms");
            return;
        }

        // Only process recent crash files for faster startup (last 3 days)
        var cutoffDate = DateTime.Now.AddDays(-3);
        // Recent means either timestamp within 3 days. Take(5) keeps the first five in the order
        // Directory.GetFiles returns, which this code does not sort.
        var recentDmpFiles = dmpFiles
            .Where(file =>
            {
                try
                {
                    var fileInfo = new FileInfo(file);
                    return fileInfo.CreationTime > cutoffDate || fileInfo.LastWriteTime > cutoffDate;
                }
                catch
                {
                    return false; // Skip files we can't read
                }
            })
            .Take(5) // Limit to max 5 files during startup for performance
            .ToArray();

        Console.WriteLine($"[ProcessCrash] Processing {recentDmpFiles.Length} recent crash files during startup (limiting for speed)");

        // Process recent files first (synchronously but with limit)
        foreach (var dmpFile in recentDmpFiles)
        {
            try
            {
                await ProcessCrashFile(dmpFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ProcessCrash] Error processing {Path.GetFileName(dmpFile)}: {ex.Message}");
            }
        }

        Console.WriteLine($"[ProcessCrash] Startup crash processing completed in {processingStopwatch.ElapsedMilliseconds}ms");

        // Process older files in background if any remain
        var remainingFiles = dmpFiles.Except(recentDmpFiles).ToArray();
        if (remainingFiles.Length > 0)
        {
            Console.WriteLine($"[ProcessCrash] Scheduling {remainingFiles.Length} older crash files for background processing");
            // The task is not awaited; its per-file catch keeps an error in one file from ending
            // the loop.
            _ = Task.Run(async () =>
            {
                // Small delay to let UI stabilize
                await Task.Delay(10000); // 10 second delay

                Console.WriteLine($"[ProcessCrash] Starting background processing of {remainingFiles.Length} older crash files");
                foreach (var dmpFile in remainingFiles)
                {
                    try
                    {
                        await ProcessCrashFile(dmpFile);
                        // Add small delay between files to prevent UI blocking
                        await Task.Delay(100);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[ProcessCrash] Background processing error for {Path.GetFileName(dmpFile)}: {ex.Message}");
                    }
                }
                Console.WriteLine("[ProcessCrash] Background crash file processing completed");
            });
        }
    }

    /// <summary>
    /// Checks run in order. Development crashes are zipped but never queued. Older-version crashes
    /// are deleted by IsCrashFromOlderVersion and skipped. Everything else waits for the dump to be
    /// unlocked, then is zipped, queued and followed by a threshold check. Errors from the lock
    /// wait or the zip step are logged and not rethrown, except CreateZipFromDmp in the development
    /// branch, which is not wrapped.
    /// </summary>
    private async Task ProcessCrashFile(string dmpFilePath)
    {
        Console.WriteLine($"[CrashProcessing] Processing crash file: {dmpFilePath}");

        // Development client crashes are processed and packaged but not uploaded
        if (IsDevelopmentClientCrash(dmpFilePath))
        {
            Console.WriteLine($"[CrashProcessing] Crash file {dmpFilePath} is from development client. Packaging into ZIP but not uploading.");
            CreateZipFromDmp(dmpFilePath); // Create ZIP but don't upload
            return;
        }

        if (IsCrashFromOlderVersion(dmpFilePath))
        {
            Console.WriteLine($"[CrashProcessing] Crash file {dmpFilePath} is from older version. It will be ignored.");
            return;
        }

        // The number of lock checks is the value of DefaultRetryCooldownSeconds, with a 1000 ms
        // wait after each locked check. For example, a value of 5 allows at most 5 checks over
        // about 5 s.
        int maxRetries = DefaultRetryCooldownSeconds;
        int delayMilliseconds = 1000;
        bool isLocked = true;

        for (int attempt = 0; attempt < maxRetries; attempt++)
        {
            if (!IsFileLocked(dmpFilePath))
            {
                isLocked = false;
                break;
            }

            Console.WriteLine($"[CrashProcessing] File is locked: {dmpFilePath}. Retrying in {delayMilliseconds} ms...");
            await Task.Delay(delayMilliseconds);
        }

        if (isLocked)
        {
            Console.WriteLine($"[CrashProcessing] File is still locked after {maxRetries} attempts: {dmpFilePath}. Skipping.");
            return;
        }

        try
        {
            var zipFilePath = CreateZipFromDmp(dmpFilePath);
            _crashFilesToUpload.Enqueue(zipFilePath);
            Console.WriteLine($"[CrashProcessing] Added crash file to upload queue: {Path.GetFileName(zipFilePath)}");

            // Upload processing is started only when _isUploading is false; otherwise the new zip
            // path is just left in the queue.
            if (!_isUploading)
            {
                Console.WriteLine("[CrashProcessing] Starting upload process.");
                ProcessUploadQueue();
            }

            // Runs again after each new zip, since the Crash folder has just grown.
            CheckCrashThreshold();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[CrashProcessing] Error processing crash file {dmpFilePath}: {ex.Message}");
        }
    }
}
