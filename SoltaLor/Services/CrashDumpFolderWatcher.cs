/*
 * Builds a FileSystemWatcher for one folder that sends new dump files to a single handler. It is
 * returned without EnableRaisingEvents set, so the caller must switch it on and dispose of it.
 */
namespace SoltaLor.Services;

// Reports dumps created in the folder, and files renamed to a .dmp name as well.
internal static class CrashDumpFolderWatcher
{
    internal static FileSystemWatcher Create(string folderPath, FileSystemEventHandler onDumpAppeared)
    {
        ArgumentNullException.ThrowIfNull(onDumpAppeared);

        var watcher = new FileSystemWatcher
        {
            Path = folderPath,
            Filter = "*.dmp",
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.CreationTime,
        };
        watcher.Created += onDumpAppeared;
        // The new path of a rename is checked, so only a rename to a .dmp name reaches the
        // handler.
        watcher.Renamed += (sender, e) =>
        {
            if (IsDumpFile(e.FullPath))
            {
                onDumpAppeared(sender, e);
            }
        };
        return watcher;
    }

    internal static bool IsDumpFile(string path)
    {
        // Extensions are compared without regard to case, so CRASH.DMP counts as a dump.
        return string.Equals(Path.GetExtension(path), ".dmp", StringComparison.OrdinalIgnoreCase);
    }
}
