namespace SoltaLor.Services;

using System.Diagnostics;
using System.IO;

/// <summary>
/// Removes content apphost extraction folders left behind by launcher
/// updates. Every update extracts to a fresh folder and SetupUpdater never
/// deletes the folder of the launcher it replaces, so the extraction base
/// fills up with gigabyte folders over time.
/// </summary>
public static class LauncherTempCleanupService
{
    /// <summary>
    /// The delay keeps cleanup off the startup path and gives a replaced launcher process time to
    /// exit.
    /// </summary>
    private static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(20);
    private static readonly string[] LauncherAppFolderNames = ["Launcher", "DraviLix"];

    /// <summary>
    /// File names that a self-extracted launcher folder contains; used in addition
    /// to existence checks to recognize removable folders.
    /// </summary>
    private static readonly string[] SignatureFiles =
    [
        "libSkiaSharp.dll",
        "SoltaLor.dll",
    ];

    /// <summary>
    /// Suffix of a removal folder that an interrupted earlier run may have left
    /// behind; such folders are finished off in a later run.
    /// </summary>
    internal const string RemovalSuffix = ".remove";

    private const string SetupAppFolderPrefix = "TormeDor_Setup";

    public static void StartInBackground()
    {
        // Cleanup runs only on Windows; on other platforms this method returns at once.
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(StartDelay).ConfigureAwait(false);
                // This runs at most once per process, and exceptions are logged but never
                // rethrown.
                RunOnce();
            }
            catch (Exception exception)
            {
                Console.WriteLine("[TEMP_CLEANUP] Skipped: " + exception.Message);
            }
        });
    }

    internal static void RunOnce()
    {
        var baseDirectory = GetExtractionBaseDirectory();
        // When the launcher does not run from an extraction folder, nothing is deleted, because no
        // current folder could be excluded.
        string? currentFolder = FindCurrentExtractionFolder(baseDirectory);
        if (currentFolder is null)
        {
            return;
        }

        // currentFolder has the form base/app/hash. The extraction base is taken from it rather
        // than from the configured value, so the path spelling matches the one the process was
        // loaded from.
        string appFolder = Path.GetDirectoryName(currentFolder)!;
        string extractionBase = Path.GetDirectoryName(appFolder)!;
        var removable = SelectRemovableFolders(extractionBase, currentFolder, Path.GetFileName(appFolder));

        int removed = 0;
        foreach (var folder in removable)
        {
            // Stop immediately once any other launcher process is detected:
            // it may have joined since the selection was made and is extracting or running.
            if (IsAnotherLauncherRunning())
            {
                break;
            }

            if (TryRemove(folder))
            {
                removed++;
            }
        }

        if (removable.Count > 0)
        {
            Console.WriteLine($"[TEMP_CLEANUP] Removed {removed} of {removable.Count} unused launcher folders in {extractionBase}.");
        }
    }

    internal static string GetExtractionBaseDirectory()
    {
        // This is the same variable the .NET apphost honours for its bundle extraction location;
        // when it is unset, the temp folder's ".net" subfolder is used.
        string? configured = Environment.GetEnvironmentVariable("DOTNET_BUNDLE_EXTRACT_BASE_DIR");
        return !string.IsNullOrWhiteSpace(configured)
            ? configured
            : Path.Combine(Path.GetTempPath(), ".net");
    }

    /// <summary>
    /// Returns the apphost folder under the extraction base in which the current
    /// process is running, or null when it is not running from an extraction folder.
    /// </summary>
    private static string? FindCurrentExtractionFolder(string baseDirectory)
    {
        using var process = Process.GetCurrentProcess();
        foreach (ProcessModule module in process.Modules)
        {
            string? folder = GetExtractionFolder(baseDirectory, module.FileName);
            if (folder is not null)
            {
                return folder;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the apphost folder directly below the extraction base under which
    /// a module lies, or null when the module is outside of that base.
    /// </summary>
    internal static string? GetExtractionFolder(string baseDirectory, string? modulePath)
    {
        if (string.IsNullOrEmpty(modulePath) ||
            !SetupSelfUpdateService.IsInsideFolder(modulePath, baseDirectory))
        {
            return null;
        }

        string fullBase = Path.GetFullPath(baseDirectory);
        string fullPath = Path.GetFullPath(modulePath);
        // For example, base\Launcher\abc123\x.dll gives Launcher\abc123. Fewer than three segments
        // means the module does not lie inside an extraction folder.
        string relative = Path.GetRelativePath(fullBase, fullPath);
        string[] segments = relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        return segments.Length < 3
            ? null
            : Path.Combine(fullBase, segments[0], segments[1]);
    }

    /// <summary>
    /// Selects the apphost folders in the extraction base that are unambiguously
    /// of the launcher (app folder name and signature files) and that are not the
    /// current extraction folder. Folders having a removal suffix are marked for
    /// deletion and are included even if they remained incomplete.
    /// </summary>
    internal static IReadOnlyList<string> SelectRemovableFolders(
        string baseDirectory, string currentFolder, string currentAppFolderName)
    {
        var result = new List<string>();
        if (!Directory.Exists(baseDirectory))
        {
            return result;
        }

        string fullCurrent = Path.GetFullPath(currentFolder);
        foreach (string appDirectory in Directory.GetDirectories(baseDirectory))
        {
            if (!IsLauncherAppFolderName(Path.GetFileName(appDirectory), currentAppFolderName))
            {
                continue;
            }

            foreach (string folder in Directory.GetDirectories(appDirectory))
            {
                // The current folder is compared case-insensitively on full paths so that it is
                // never selected, whatever casing it is spelled with.
                if (string.Equals(
                        Path.GetFullPath(folder), fullCurrent, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A folder marked for removal is taken without signature files, because a
                // half-finished delete may already have removed them.
                bool markedForDeletion = folder.EndsWith(
                    RemovalSuffix, StringComparison.OrdinalIgnoreCase);
                if (markedForDeletion || SignatureFiles.Any(
                        file => File.Exists(Path.Combine(folder, file))))
                {
                    result.Add(folder);
                }
            }
        }

        return result;
    }

    internal static bool IsLauncherAppFolderName(string name, string currentAppFolderName)
    {
        // Besides the fixed names, the current app folder's own name and any setup-prefixed name
        // also match.
        return string.Equals(name, currentAppFolderName, StringComparison.OrdinalIgnoreCase)
            || LauncherAppFolderNames.Contains(name, StringComparer.OrdinalIgnoreCase)
            || name.StartsWith(SetupAppFolderPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes a folder by renaming it away first, so that a running file never
    /// stays. A folder already marked with the removal suffix by an interrupted
    /// earlier run is deleted directly.
    /// </summary>
    internal static bool TryRemove(string folder)
    {
        string marked = folder;

        // Renaming first makes an in-use folder fail fast at the move, before any of its files are
        // deleted.
        if (!folder.EndsWith(RemovalSuffix, StringComparison.OrdinalIgnoreCase))
        {
            marked = folder + RemovalSuffix;
            try
            {
                // A remnant of an interrupted earlier run occupies the mark
                // position; move it out of the way first.
                if (Directory.Exists(marked))
                {
                    Directory.Delete(marked, recursive: true);
                }

                // Directory.Move fails when a file inside is locked, which leaves the folder
                // intact for the process using it.
                Directory.Move(folder, marked);
            }
            catch (Exception)
            {
                // May still be in use (for example the old process of a concurrent update).
                return false;
            }
        }

        try
        {
            Directory.Delete(marked, recursive: true);
        }
        catch (Exception)
        {
            // Partially in use;
            // an interrupted delete is finished off by the next run from the marked folder.
            return false;
        }

        // Clean up the app folder too once it is empty; harmless if it still holds other folders.
        try
        {
            // Only an empty app folder is deleted; Delete without recursion throws otherwise, and
            // that exception is swallowed.
            string? appDirectory = Path.GetDirectoryName(marked);
            if (appDirectory is not null &&
                !Directory.EnumerateFileSystemEntries(appDirectory).Any())
            {
                Directory.Delete(appDirectory);
            }
        }
        catch (Exception)
        {
        }

        return true;
    }

    private static bool IsAnotherLauncherRunning()
    {
        int currentProcessId = Environment.ProcessId;
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (process.Id != currentProcessId &&
                        IsLauncherAppFolderName(process.ProcessName, string.Empty))
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        return false;
    }
}
