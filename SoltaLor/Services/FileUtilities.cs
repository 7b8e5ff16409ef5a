namespace SoltaLor.Services;

public static class FileUtilities
{
    /// <summary>
    /// A folder counts as locked when any file under it cannot be opened for exclusive access,
    /// for example while the game client still has it open.
    /// </summary>
    public static bool IsDirectoryLocked(string directoryPath)
    {
        try
        {
            foreach (string file in Directory.EnumerateFiles(directoryPath, "*", SearchOption.AllDirectories))
            {
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None);
            }

            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }
}
