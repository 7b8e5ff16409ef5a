using System;
using System.IO;

namespace SoltaLor.Services;

/// <summary>
/// Raised when a path the installer is about to change leaves its root folder or passes through a
/// link or junction.
/// </summary>
public sealed class InstallPathSafetyException : IOException
{
    public InstallPathSafetyException(string message)
        : base(message)
    {
    }
}

/// <summary>
/// Checks that a path lies inside its root and that no folder on the way, nor the path itself, is a
/// reparse point, so a link planted in the game folder cannot redirect a write or delete.
/// </summary>
public static class InstallPathSafety
{
    public static void EnsureSafePathForMutation(string? rootPath, string? path)
    {
        if (string.IsNullOrWhiteSpace(rootPath) || string.IsNullOrWhiteSpace(path))
        {
            throw new InstallPathSafetyException("The installation path is empty.");
        }

        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootPath));
        string fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        StringComparison comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        string rootWithSeparator = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        if (!string.Equals(fullPath, root, comparison)
            && !fullPath.StartsWith(rootWithSeparator, comparison))
        {
            throw new InstallPathSafetyException($"The path '{fullPath}' is outside the installation folder '{root}'.");
        }

        EnsureNotReparsePoint(root);
        string current = root;
        foreach (string segment in fullPath[root.Length..].Split(
                     new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            EnsureNotReparsePoint(current);
        }
    }

    /// <summary>
    /// Checks the folder itself as for a mutation, then every entry below it, so a recursive delete
    /// never follows a link out of the tree.
    /// </summary>
    public static void EnsureSafeDirectoryTreeForRecursiveDelete(string? rootPath, string? directoryPath)
    {
        EnsureSafePathForMutation(rootPath, directoryPath);
        string directory = Path.GetFullPath(directoryPath!);
        if (!Directory.Exists(directory))
        {
            return;
        }

        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            AttributesToSkip = 0,
            IgnoreInaccessible = false,
        };
        foreach (string entry in Directory.EnumerateFileSystemEntries(directory, "*", options))
        {
            if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InstallPathSafetyException($"The folder '{directory}' contains a link '{entry}' and is not deleted.");
            }
        }
    }

    private static void EnsureNotReparsePoint(string path)
    {
        FileAttributes attributes;
        try
        {
            attributes = File.GetAttributes(path);
        }
        catch (FileNotFoundException)
        {
            return;
        }
        catch (DirectoryNotFoundException)
        {
            return;
        }

        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new InstallPathSafetyException($"The path '{path}' is a link or junction.");
        }
    }
}
