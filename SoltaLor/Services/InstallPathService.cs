using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SoltaLor.Services;

/// <summary>
/// Normalises install folders, names the default and the known install locations, and tells which
/// folders the launcher must never install into.
/// </summary>
public sealed class InstallPathService
{
    private const string GameFolderName = "Chronicles of Arcadia";

    public InstallPathService()
    {
    }

    /// <summary>
    /// Full path without a trailing separator; a blank path gives an empty string. Invalid paths
    /// throw from Path.GetFullPath.
    /// </summary>
    public string NormalizeInstallPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
    }

    public static bool IsFullyQualifiedInstallPath(string? path)
    {
        return !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path);
    }

    public string GetDefaultInstallPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs",
            GameFolderName);
    }

    /// <summary>
    /// The default folder first, then the Program Files folders the game was installed into
    /// before; only the default accepts an incomplete install.
    /// </summary>
    public IEnumerable<KnownInstallLocationCandidate> GetKnownInstallLocationCandidates()
    {
        yield return new KnownInstallLocationCandidate(GetDefaultInstallPath(), true, true);
        foreach (var folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            string root = Environment.GetFolderPath(folder);
            if (!string.IsNullOrWhiteSpace(root))
            {
                yield return new KnownInstallLocationCandidate(Path.Combine(root, GameFolderName), false, false);
            }
        }
    }

    /// <summary>
    /// True for a drive root, the Windows folder and anything below it, and the bare Program
    /// Files, ProgramData, user profile, Desktop and Documents folders themselves.
    /// </summary>
    public bool IsWindowsSystemLocation(string path)
    {
        string fullPath = NormalizeOrEmpty(path);
        if (string.IsNullOrEmpty(fullPath))
        {
            return false;
        }

        if (string.Equals(Path.TrimEndingDirectorySeparator(Path.GetPathRoot(fullPath) ?? string.Empty), fullPath, PathComparison))
        {
            return true;
        }

        foreach (var folder in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.System, Environment.SpecialFolder.SystemX86 })
        {
            if (IsSameOrInside(fullPath, Environment.GetFolderPath(folder)))
            {
                return true;
            }
        }

        return new[]
            {
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData,
                Environment.SpecialFolder.UserProfile,
                Environment.SpecialFolder.Desktop,
                Environment.SpecialFolder.MyDocuments,
            }
            .Select(Environment.GetFolderPath)
            .Any(folder => !string.IsNullOrWhiteSpace(folder)
                && string.Equals(NormalizeOrEmpty(folder), fullPath, PathComparison));
    }

    /// <summary>
    /// True inside the temp folder or a recycle bin, whose content can vanish at any time.
    /// </summary>
    public bool IsTransientInstallRootLocation(string path)
    {
        string fullPath = NormalizeOrEmpty(path);
        if (string.IsNullOrEmpty(fullPath))
        {
            return false;
        }

        if (IsSameOrInside(fullPath, Path.GetTempPath()))
        {
            return true;
        }

        return fullPath
            .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)
            .Any(segment => string.Equals(segment, "$Recycle.Bin", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Creates the folder if needed and writes and deletes a probe file in it; the reason for a
    /// failure comes back in error.
    /// </summary>
    public bool CanCreateAndWriteToDirectory(string path, out string error)
    {
        error = string.Empty;
        string probePath = string.Empty;
        try
        {
            string fullPath = NormalizeInstallPath(path);
            if (string.IsNullOrEmpty(fullPath))
            {
                error = "The installation folder is empty.";
                return false;
            }

            Directory.CreateDirectory(fullPath);
            probePath = Path.Combine(fullPath, $".launcher-write-test-{Guid.NewGuid():N}.tmp");
            using (new FileStream(probePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
            {
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
        finally
        {
            try
            {
                if (!string.IsNullOrEmpty(probePath) && File.Exists(probePath))
                {
                    File.Delete(probePath);
                }
            }
            catch
            {
                // The probe is opened delete-on-close; a leftover is harmless.
            }
        }
    }

    /// <summary>
    /// Off Windows every folder counts as creatable. On Windows, folders under Program Files,
    /// ProgramData and the Windows folder need an administrator.
    /// </summary>
    public static bool CanLikelyCreateWithoutAdministrator(string path)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(path))
        {
            return true;
        }

        string fullPath = NormalizeOrEmpty(path);
        return !new[]
            {
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData,
                Environment.SpecialFolder.Windows,
            }
            .Select(Environment.GetFolderPath)
            .Any(folder => IsSameOrInside(fullPath, folder));
    }

    private static StringComparison PathComparison => OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    private static string NormalizeOrEmpty(string? path)
    {
        try
        {
            return string.IsNullOrWhiteSpace(path)
                ? string.Empty
                : Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
        }
        catch
        {
            return string.Empty;
        }
    }

    private static bool IsSameOrInside(string fullPath, string? folder)
    {
        string root = NormalizeOrEmpty(folder);
        if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(fullPath))
        {
            return false;
        }

        return string.Equals(fullPath, root, PathComparison)
            || fullPath.StartsWith(root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar, PathComparison);
    }
}
