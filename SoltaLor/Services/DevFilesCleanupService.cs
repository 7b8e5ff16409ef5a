/*
 * Deletes the unpacked game-data folders under an application directory while keeping the
 * interface addon folders. CleanAsync first works out the addon paths and checks two things:
 * whether the directory or its Interface/Addons folder is a git working tree, and whether custom
 * addons are present. In a git tree only "data" is emptied; otherwise every listed folder is
 * emptied. The "overwrite" folder and the loose files in "interface" are then removed. Built-in
 * addon folders are deleted only outside git and with no custom addons. Every deletion failure is
 * wrapped with its path and scope, which ends the wipe. All work runs synchronously on the
 * caller's thread, and the returned task is already complete.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace SoltaLor.Services
{
    /// <summary>
    /// Removes unpacked runtime folders from a development game directory.
    /// </summary>
    public static class DevFilesCleanupService
    {
        private const bool EnableWipeDebugLog = false;
        private static string _currentDebugLogPath;

        private const bool CleanBuiltInAddonsWhenCustomAddonsPresent = false;

        /// <summary>
        /// Deletes the unpacked game data folders below the given directory while keeping
        /// the interface addon folders. In a git working tree only the data folder is cleaned.
        /// </summary>
        public static Task CleanAsync(string appDirectory)
        {
            // On a case-insensitive file system, such as the default Windows one, this folder lies
            // inside the lowercase "interface" entry cleaned below, which is why CleanDirectory
            // has to skip it.
            string interfaceAddonsPath = Path.Combine(appDirectory, "Interface", "Addons");
            string interfaceDisabledAddonsPath = Path.Combine(appDirectory, "Interface", "Addons_disabled");
            bool isDevEnvironment = IsGitDevEnvironment(appDirectory, interfaceAddonsPath);
            // Custom addons in either the enabled or the disabled folder block built-in cleanup.
            // For example, Addons holding "_BuiltIn" and "MyAddon" gives true, because "MyAddon"
            // is not in NonCustomAddonNames.
            bool hasCustomAddons = HasCustomAddons(interfaceAddonsPath) || HasCustomAddons(interfaceDisabledAddonsPath);
            // Names are relative to appDirectory; in a git working tree GetDirsToClean replaces
            // this list with "data" alone.
            string[] dirsToClean = new string[]
            {
                "interface",
                "character",
                "cliluascript",
                "cliluascript-raw",
                "data",
                "environment",
                "item",
                "model",
                "motion",
                "music",
                "other",
                "sound",
                "texture",
                "voice"
            };

            BeginDebugLog(appDirectory);
            WriteDebugLog($"AppDirectory: {appDirectory}");
            WriteDebugLog($"InterfaceAddonsPath: {interfaceAddonsPath}");
            WriteDebugLog($"InterfaceAddonsDisabledPath: {interfaceDisabledAddonsPath}");
            WriteDebugLog($"IsGitDevEnvironment: {isDevEnvironment}");
            WriteDebugLog($"HasCustomAddons: {hasCustomAddons}");
            WriteDebugLog($"CleanBuiltInAddonsWhenCustomAddonsPresent: {CleanBuiltInAddonsWhenCustomAddonsPresent}");
            // These snapshots are taken before anything is deleted, so the log can be compared
            // with the "After wipe" snapshots.
            LogAddonsSnapshot("Before wipe - Addons", interfaceAddonsPath);
            LogAddonsSnapshot("Before wipe - Addons_disabled", interfaceDisabledAddonsPath);

            try
            {
                foreach (string dirName in GetDirsToClean(dirsToClean, isDevEnvironment))
                {
                    string dirPath = Path.Combine(appDirectory, dirName);
                    // A folder missing from the list is skipped rather than treated as an error.
                    if (!Directory.Exists(dirPath))
                        continue;

                    CleanDirectory(dirName, dirPath, interfaceAddonsPath);
                }

                // The whole overwrite folder is removed in every environment, including a git
                // working tree.
                TryDeleteDirectoryIfExists(Path.Combine(appDirectory, "overwrite"), "overwrite");

                // In a git tree "interface" is not emptied above, so this step alone removes its
                // loose files while its subfolders stay. Outside git, CleanDirectory has already
                // deleted these files, and the loop finds none.
                string interfaceDir = Path.Combine(appDirectory, "interface");
                if (Directory.Exists(interfaceDir))
                {
                    foreach (string filePath in Directory.GetFiles(interfaceDir))
                        TryDeleteFile(filePath, "interface");
                }

                // Built-in addons are removed only outside a git tree and only when neither addon
                // folder holds a custom addon.
                if (!isDevEnvironment && !hasCustomAddons)
                {
                    CleanBuiltInAddons(interfaceAddonsPath, "addons");
                    CleanBuiltInAddons(interfaceDisabledAddonsPath, "addons_disabled");
                }
                else
                {
                    WriteDebugLog("Built-in addon cleanup skipped.");
                }

                LogAddonsSnapshot("After wipe - Addons", interfaceAddonsPath);
                LogAddonsSnapshot("After wipe - Addons_disabled", interfaceDisabledAddonsPath);
                WriteDebugLog("Wipe completed successfully.");
            }
            catch (Exception ex)
            {
                WriteDebugLog("Wipe failed with exception.", ex);
                // LogAddonsSnapshot catches its own exceptions, so calling it here cannot replace
                // the failure being handled.
                LogAddonsSnapshot("After wipe (error) - Addons", interfaceAddonsPath);
                LogAddonsSnapshot("After wipe (error) - Addons_disabled", interfaceDisabledAddonsPath);
                Exception logException = new Exception($"Dev files cleanup failed for '{appDirectory}'.", ex);
                // The upload is started in the background and not awaited, so it does not delay
                // the exception thrown next.
                Task.Run(() => App.LogErrorAndUpload(logException, "DevFilesCleanup_ServiceError"));
                // The inner exceptions are already wrapped by the Try helpers, so the final
                // message nests the path and scope of the first item that failed.
                throw new Exception($"Failed to clean development files in '{appDirectory}'. {ex.Message}", ex);
            }
            finally
            {
                // EndDebugLog runs on success and on failure alike, and clears
                // _currentDebugLogPath.
                EndDebugLog();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns the caller's array unchanged outside git; inside a git tree it returns a new
        /// array holding only "data".
        /// </summary>
        private static string[] GetDirsToClean(string[] dirsToClean, bool isGitDevEnvironment)
        {
            if (!isGitDevEnvironment)
            {
                return dirsToClean;
            }

            return new[] { "data" };
        }

        /// <summary>
        /// Deletes all files and subdirectories inside the given directory, except the
        /// addon folders of the interface directory.
        /// </summary>
        private static void CleanDirectory(string dirName, string dirToCleanPath, string interfaceAddonsPath)
        {
            try
            {
                string[] files = Directory.GetFiles(dirToCleanPath);
                string[] subDirs = Directory.GetDirectories(dirToCleanPath);

                WriteDebugLog($"Cleaning '{dirName}' at '{dirToCleanPath}' files={files.Length} subdirs={subDirs.Length}");

                foreach (string file in files)
                    TryDeleteFile(file, dirName);

                foreach (string subDir in subDirs)
                {
                    // Addon folders are protected only while cleaning "interface"; a folder named
                    // "addons" in any other scope is deleted.
                    if (dirName.Equals("interface", StringComparison.OrdinalIgnoreCase) &&
                        IsAddonsDirectory(subDir, interfaceAddonsPath))
                    {
                        WriteDebugLog($"Skipping interface addons directory: {subDir}");
                        continue;
                    }

                    if (dirName.Equals("interface", StringComparison.OrdinalIgnoreCase))
                    {
                        WriteDebugLog($"Deleting interface subdirectory: {subDir}");
                    }

                    // Deletion is recursive, so everything below the subfolder goes with it.
                    TryDeleteDirectory(subDir, dirName);
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to clean directory '{dirName}' ({dirToCleanPath}). {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Failures are not swallowed here: the exception is rethrown with the file and scope
        /// attached.
        /// </summary>
        private static void TryDeleteFile(string filePath, string scopeName)
        {
            try
            {
                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to delete file '{filePath}' while cleaning '{scopeName}'. {ex.Message}", ex);
            }
        }

        private static void TryDeleteDirectory(string directoryPath, string scopeName)
        {
            try
            {
                WriteDebugLog($"Deleting directory in '{scopeName}': {directoryPath}");
                Directory.Delete(directoryPath, true);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to delete directory '{directoryPath}' while cleaning '{scopeName}'. {ex.Message}", ex);
            }
        }

        private static void TryDeleteDirectoryIfExists(string directoryPath, string scopeName)
        {
            if (!Directory.Exists(directoryPath))
                return;

            TryDeleteDirectory(directoryPath, scopeName);
        }

        /// <summary>
        /// Matches by folder name, "addons" or "addons_disabled" in any case, or by the full path
        /// equal to interfaceAddonsPath ignoring case. For example, appDir\interface\Addons matches
        /// by name alone.
        /// </summary>
        private static bool IsAddonsDirectory(string subDirPath, string interfaceAddonsPath)
        {
            string subDirName = new DirectoryInfo(subDirPath).Name;
            if (subDirName.Equals("addons", StringComparison.OrdinalIgnoreCase) ||
                subDirName.Equals("addons_disabled", StringComparison.OrdinalIgnoreCase))
                return true;

            return subDirPath.Equals(interfaceAddonsPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true as soon as one subfolder name is missing from NonCustomAddonNames; loose
        /// files are ignored. A missing folder gives false. For example, subfolders "pelvatra" and
        /// "_Libs" give false, and adding "Foo" gives true.
        /// </summary>
        private static bool HasCustomAddons(string interfaceAddonsPath)
        {
            if (!Directory.Exists(interfaceAddonsPath))
                return false;

            foreach (string subDirPath in Directory.GetDirectories(interfaceAddonsPath))
            {
                string subDirName = new DirectoryInfo(subDirPath).Name;
                if (!IsNonCustomAddonName(subDirName))
                    return true;
            }

            return false;
        }

        private static bool IsBuiltInAddonName(string addonName)
        {
            foreach (string builtInName in BuiltInAddonNames)
            {
                if (addonName.Equals(builtInName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Case-insensitive membership test against NonCustomAddonNames.
        /// </summary>
        internal static bool IsNonCustomAddonName(string addonName)
        {
            foreach (string nonCustomName in NonCustomAddonNames)
            {
                if (addonName.Equals(nonCustomName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Only the folders named in BuiltInAddonNames are deleted, and any other addon folder
        /// under the root is left alone. A missing root is logged and skipped instead of being
        /// treated as an error.
        /// </summary>
        private static void CleanBuiltInAddons(string addonsRootPath, string scopeName)
        {
            if (!Directory.Exists(addonsRootPath))
            {
                WriteDebugLog($"Built-in addon root missing for '{scopeName}': {addonsRootPath}");
                return;
            }

            foreach (string addonDirName in BuiltInAddonNames)
            {
                string builtInAddonPath = Path.Combine(addonsRootPath, addonDirName);
                WriteDebugLog($"Built-in addon cleanup '{scopeName}': {builtInAddonPath}");
                TryDeleteDirectoryIfExists(builtInAddonPath, scopeName);
            }
        }

        private static void BeginDebugLog(string appDirectory)
        {
        }

        private static void EndDebugLog()
        {
            WriteDebugLog("=== DevFilesCleanup END ===");
            _currentDebugLogPath = null;
        }

        private static void WriteDebugLog(string message, Exception ex = null)
        {
        }

        /// <summary>
        /// Logs how many folders the addon root holds, the file and subfolder counts of each
        /// folder, and the number of root files. A folder that cannot be listed is logged with
        /// counts of 0, and a failure to list the root is logged; this method never throws.
        /// </summary>
        private static void LogAddonsSnapshot(string title, string addonsPath)
        {
            WriteDebugLog($"{title}: {addonsPath} exists={Directory.Exists(addonsPath)}");
            if (!Directory.Exists(addonsPath))
                return;

            try
            {
                string[] addonFolders = Directory.GetDirectories(addonsPath);
                WriteDebugLog($"{title}: folders={addonFolders.Length}");

                foreach (string folderPath in addonFolders)
                {
                    string folderName = new DirectoryInfo(folderPath).Name;
                    int files = 0;
                    int subdirs = 0;

                    try
                    {
                        files = Directory.GetFiles(folderPath).Length;
                        subdirs = Directory.GetDirectories(folderPath).Length;
                    }
                    catch (Exception ex)
                    {
                        WriteDebugLog($"{title}: failed listing '{folderName}'", ex);
                    }

                    WriteDebugLog($"{title}: {folderName} files={files} subdirs={subdirs}");
                }

                string[] rootFiles = Directory.GetFiles(addonsPath);
                WriteDebugLog($"{title}: rootFiles={rootFiles.Length}");
            }
            catch (Exception ex)
            {
                WriteDebugLog($"{title}: failed to list addons folder", ex);
            }
        }

        /// <summary>
        /// True when the application directory or its interface/addons folder is a git working tree.
        /// </summary>
        internal static bool IsGitDevEnvironment(string appDirectory)
        {
            return IsGitDevEnvironment(appDirectory, Path.Combine(appDirectory, "Interface", "Addons"));
        }

        private static bool IsGitDevEnvironment(string appDirectory, string interfaceAddonsPath)
        {
            return LooksLikeGitRepo(appDirectory) || LooksLikeGitRepo(interfaceAddonsPath);
        }

        /// <summary>
        /// Accepts .git as a folder or as a file, because git uses a .git file in linked worktrees
        /// and submodules.
        /// </summary>
        private static bool LooksLikeGitRepo(string directoryPath)
        {
            string gitPath = Path.Combine(directoryPath, ".git");
            return Directory.Exists(gitPath) || File.Exists(gitPath);
        }

        private static readonly string[] BuiltInAddonNames = new[] { "_BuiltIn", "_Libs" };

        /// <summary>
        /// Contains the built-in names plus two more, so addons with any of these four names never
        /// count as custom.
        /// </summary>
        private static readonly string[] NonCustomAddonNames = new[] { "pelvatra", "_BuiltIn", "_Libs", "_Internal" };
    }
}
