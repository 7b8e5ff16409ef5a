/*
 * Copies the icon embedded in the assembly into an install folder so it exists on disk, and
 * returns its path, or an empty string on any failure. The bytes go to a ".partial" sibling first
 * and are then moved into place, with a path safety check before each write target.
 */
namespace SoltaLor.Services;

internal static class GameIconFile {
    internal const string FileName = "CoA.ico";
    private const string ResourceName = "SoltaLor.Assets.CoA.ico";

    internal static string GetPath(string installPath) {
        return string.IsNullOrWhiteSpace(installPath)
            ? string.Empty
            : Path.Combine(installPath, FileName);
    }

    internal static string EnsureInInstallFolder(string installPath) {
        string destination = GetPath(installPath);
        if (string.IsNullOrWhiteSpace(destination)) {
            return string.Empty;
        }

        try {
            // The safety check also runs before the existence test, so an existing icon is
            // returned only when its path passes; if it throws, the catch logs and returns an
            // empty string.
            InstallPathSafety.EnsureSafePathForMutation(installPath, destination);
            if (File.Exists(destination)) {
                return destination;
            }

            byte[] bytes = ReadEmbeddedIcon();
            // A missing resource gives an empty array, so nothing is written.
            if (bytes.Length == 0) {
                return string.Empty;
            }

            string partialPath = destination + ".partial";
            InstallPathSafety.EnsureSafePathForMutation(installPath, partialPath);
            File.WriteAllBytes(partialPath, bytes);
            try {
                File.Move(partialPath, destination);
            } catch (IOException) when (File.Exists(destination)) {
                TryDelete(partialPath);
            }

            return destination;
        } catch (Exception e) {
            Console.WriteLine(
                $"[GameIconFile] Could not write '{destination}': {e.Message}"
            );
            // Removes a partial copy left behind when the write or move threw.
            TryDelete(destination + ".partial");
            return string.Empty;
        }
    }

    internal static byte[] ReadEmbeddedIcon() {
        using Stream? stream = OpenEmbeddedIcon();
        if (stream is null) {
            return [];
        }

        using MemoryStream memory = new();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    internal static Stream? OpenEmbeddedIcon() {
        return typeof(GameIconFile).Assembly.GetManifestResourceStream(ResourceName);
    }

    private static void TryDelete(string path) {
        try {
            if (File.Exists(path)) {
                File.Delete(path);
            }
        } catch { }
    }
}
