/*
 * Forwards each IAddonFolderOperations call to System.IO.Directory, with recursive deletion,
 * through one shared Instance, since the private constructor allows no other.
 */
using System.IO;

namespace SoltaLor.Services;

internal sealed class DefaultAddonFolderOperations : IAddonFolderOperations
{
    public static readonly DefaultAddonFolderOperations Instance = new();

    private DefaultAddonFolderOperations()
    {
    }

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public void DeleteDirectory(string path) => Directory.Delete(path, true);

    public void MoveDirectory(string sourcePath, string destinationPath) => Directory.Move(sourcePath, destinationPath);
}
