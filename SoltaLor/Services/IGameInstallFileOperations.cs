using System.IO;

namespace SoltaLor.Services;

/// <summary>
/// File access for installs, taken as an interface so archive, download and temporary file handling
/// can be replaced.
/// </summary>
internal interface IGameInstallFileOperations
{
    Stream OpenArchiveRead(string path);

    Stream OpenDownloadWrite(string path, FileMode mode);

    Stream CreateTemporaryFile(string path);

    void CreateDirectory(string path);

    void MoveTemporaryFile(string sourcePath, string destinationPath);

    void DeleteFile(string path);

    bool FileExists(string path);

    long GetFileLength(string path);
}
