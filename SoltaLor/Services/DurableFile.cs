using System;
using System.IO;
using System.Text;

namespace SoltaLor.Services;

/// <summary>
/// Writes a whole file so that a crash leaves either the old or the new content: the text goes to a
/// temporary file beside the target, is flushed to disk, and then replaces the target in one rename.
/// </summary>
internal static class DurableFile
{
    internal static void WriteAllText(string path, string text, Action<string>? validatePath = null)
    {
        string fullPath = Path.GetFullPath(path);
        string tempPath = fullPath + ".tmp";
        validatePath?.Invoke(fullPath);
        validatePath?.Invoke(tempPath);
        try
        {
            using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(text ?? string.Empty);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(flushToDisk: true);
            }

            validatePath?.Invoke(tempPath);
            validatePath?.Invoke(fullPath);
            File.Move(tempPath, fullPath, overwrite: true);
        }
        finally
        {
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DurableFile] Temporary file '{tempPath}' could not be removed: {ex.Message}");
            }
        }
    }
}
