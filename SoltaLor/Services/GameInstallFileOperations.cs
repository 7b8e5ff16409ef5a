/*
 * Implements the install file operations directly with System.IO streams and File calls, and
 * defines an exception that records which install file operation failed and on what paths. Every
 * stream uses a 1 MiB buffer and a sequential-scan hint, and download writes are also opened for
 * asynchronous I/O.
 */
namespace SoltaLor.Services;

internal sealed class SystemGameInstallFileOperations : IGameInstallFileOperations {
    /// <summary>
    /// 1048576 bytes is 1 MiB, used as each FileStream's internal buffer size.
    /// </summary>
    private const int CopyBufferSize = 1048576;

    /// <summary>
    /// FileShare.Read lets other readers open the archive while it is read.
    /// </summary>
    public Stream OpenArchiveRead(string path) {
        return new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            CopyBufferSize,
            FileOptions.SequentialScan
        );
    }

    /// <summary>
    /// FileShare.None blocks other opens while the download is written; the caller's mode decides
    /// whether an existing file is appended to, truncated or created.
    /// </summary>
    public Stream OpenDownloadWrite(string path, FileMode mode) {
        return new FileStream(
            path,
            mode,
            FileAccess.Write,
            FileShare.None,
            CopyBufferSize,
            FileOptions.SequentialScan | FileOptions.Asynchronous
        );
    }

    /// <summary>
    /// FileMode.CreateNew throws IOException when the path already exists, so an existing file at
    /// the temporary path is never overwritten here.
    /// </summary>
    public Stream CreateTemporaryFile(string path) {
        return new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            CopyBufferSize,
            FileOptions.SequentialScan
        );
    }

    public void CreateDirectory(string path) {
        Directory.CreateDirectory(path);
    }

    public void MoveTemporaryFile(string sourcePath, string destinationPath) {
        // overwrite: true replaces an existing destination file.
        File.Move(sourcePath, destinationPath, overwrite: true);
    }

    public void DeleteFile(string path) {
        File.Delete(path);
    }

    public bool FileExists(string path) {
        return File.Exists(path);
    }

    public long GetFileLength(string path) {
        return new FileInfo(path).Length;
    }
}

/// <summary>
/// Wraps an inner failure with the failure kind, operation name and paths involved; null strings
/// become empty, and the message comes from the inner exception.
/// </summary>
internal sealed class GameInstallFileOperationException : IOException {
    public GameInstallFileOperationException(
        GameInstallFailureKind failureKind,
        string operation,
        string archivePath,
        string entryName,
        string destinationPath,
        string temporaryPath,
        Exception innerException
    ) : base(innerException?.Message, innerException) {
        FailureKind = failureKind;
        Operation = operation ?? string.Empty;
        ArchivePath = archivePath ?? string.Empty;
        EntryName = entryName ?? string.Empty;
        DestinationPath = destinationPath ?? string.Empty;
        TemporaryPath = temporaryPath ?? string.Empty;
        // Keeps the low 16 bits of the inner HRESULT, so 0x80070005 gives 5; a null inner
        // exception gives 0.
        WindowsErrorCode = innerException == null
            ? 0
            : innerException.HResult & 0x0000FFFF;
    }

    public GameInstallFailureKind FailureKind { get; }
    public string Operation { get; }
    public string ArchivePath { get; }
    public string EntryName { get; }
    public string DestinationPath { get; }
    public string TemporaryPath { get; }
    public int WindowsErrorCode { get; }
}
