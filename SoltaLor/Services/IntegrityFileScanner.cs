/*
 * Lists the files under a directory, hashes each one with MD5 in parallel, and turns every file
 * into a one-line report entry. EnumerateFiles walks directories with an explicit stack, skips
 * reparse points and directories already seen, and sorts the paths with
 * IntegrityReportPathComparer. ScanFilesAsync feeds those paths through Parallel.ForEachAsync into
 * ScanFileAsync, which reads each file up to twice to get a stable hash, then sorts the results
 * with the same comparer. File-system errors become Unreadable results or skipped directories
 * instead of exceptions, while cancellation still propagates. The synchronous overloads block on
 * the async ones.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace SoltaLor.Services;

/// <summary>
/// Hashed is the only status whose result carries a hash; the other two report at most a size.
/// </summary>
internal enum IntegrityFileScanStatus
{
    Hashed,
    Unreadable,
    ChangedDuringScan
}

/// <summary>
/// Instances come only from the three factories, so Hash is non-null exactly when Status is Hashed.
/// </summary>
internal sealed class IntegrityFileScanResult
{
    private IntegrityFileScanResult(
        string relativePath,
        IntegrityFileScanStatus status,
        string? hash,
        long? size)
    {
        RelativePath = relativePath;
        Status = status;
        Hash = hash;
        Size = size;
    }

    public string RelativePath { get; }
    public IntegrityFileScanStatus Status { get; }
    public string? Hash { get; }
    public long? Size { get; }

    public static IntegrityFileScanResult Hashed(string relativePath, string hash, long size)
    {
        return new IntegrityFileScanResult(relativePath, IntegrityFileScanStatus.Hashed, hash, size);
    }

    public static IntegrityFileScanResult Unreadable(string relativePath, long? size)
    {
        return new IntegrityFileScanResult(relativePath, IntegrityFileScanStatus.Unreadable, null, size);
    }

    public static IntegrityFileScanResult ChangedDuringScan(string relativePath, long? size)
    {
        return new IntegrityFileScanResult(relativePath, IntegrityFileScanStatus.ChangedDuringScan, null, size);
    }

    /// <summary>
    /// Produces e.g. "bin/a.dll: 9E10..., Size: 2048 bytes"; the size part is dropped when Size is
    /// null, and any status other than Hashed or ChangedDuringScan prints as unreadable.
    /// </summary>
    public string ReportLine =>
        Status switch
        {
            IntegrityFileScanStatus.Hashed => $"{RelativePath}: {Hash}{(Size is { } size ? $", Size: {size} bytes" : string.Empty)}",
            IntegrityFileScanStatus.ChangedDuringScan => $"{RelativePath}: <changed-during-scan>{(Size is { } changedSize ? $", Size: {changedSize} bytes" : string.Empty)}",
            _ => $"{RelativePath}: <unreadable/in-use>{(Size is { } unreadableSize ? $", Size: {unreadableSize} bytes" : string.Empty)}"
        };
}

internal static class IntegrityFileScanner
{
    /// <summary>
    /// Used both as the FileStream buffer size and as the chunk size handed to MD5.
    /// </summary>
    private const int HashBufferSize = 64 * 1024;
    /// <summary>
    /// One initial read plus one retry before a file is given up as changing.
    /// </summary>
    private const int StableReadAttempts = 2;

    public static IReadOnlyList<string> EnumerateFiles(string directoryPath, bool recursive)
    {
        return EnumerateFiles(directoryPath, recursive, CancellationToken.None);
    }

    public static IReadOnlyList<string> EnumerateFiles(
        string directoryPath,
        bool recursive,
        CancellationToken cancellationToken)
    {
        // A missing directory yields an empty list rather than an exception.
        if (!Directory.Exists(directoryPath))
            return Array.Empty<string>();

        var files = new List<string>();
        var directories = new Stack<string>();
        // On Windows, paths that differ only in case count as the same directory.
        var seenDirectories = new HashSet<string>(
            OperatingSystem.IsWindows()
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal);

        // Iterative traversal lets cancellation take effect between directories instead of
        // only after a full recursive subtree has finished.
        directories.Push(directoryPath);
        while (directories.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var currentDirectory = directories.Pop();

            string canonicalPath;
            try
            {
                canonicalPath = Path.GetFullPath(currentDirectory);
            }
            catch (Exception ex) when (IsRecoverableFileSystemException(ex))
            {
                continue;
            }

            // Each canonical directory is listed at most once, even if it is pushed again.
            if (!seenDirectories.Add(canonicalPath))
                continue;

            try
            {
                // A failure partway through keeps the files already added and moves on to the
                // subdirectories.
                foreach (var file in Directory.EnumerateFiles(
                    currentDirectory,
                    "*",
                    SearchOption.TopDirectoryOnly))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    files.Add(file);
                }
            }
            catch (Exception ex) when (IsRecoverableFileSystemException(ex))
            {
            }

            // Non-recursive scans stop after the top directory's own files.
            if (!recursive)
                continue;

            string[] childDirectories;
            try
            {
                // If listing children fails, only the subdirectories are lost; this directory's
                // files were already collected.
                childDirectories = Directory.GetDirectories(
                    currentDirectory,
                    "*",
                    SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex) when (IsRecoverableFileSystemException(ex))
            {
                continue;
            }

            foreach (var childDirectory in childDirectories)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Symlinked/junction directories are not followed, so the scan stays inside
                // the scanned folder.
                try
                {
                    // A child whose attributes cannot be read is skipped rather than descended
                    // into.
                    if ((File.GetAttributes(childDirectory) & FileAttributes.ReparsePoint) != 0)
                        continue;
                }
                catch (Exception ex) when (IsRecoverableFileSystemException(ex))
                {
                    continue;
                }

                directories.Push(childDirectory);
            }
        }

        // Sorted by file name first, so files from different folders interleave.
        files.Sort(IntegrityReportPathComparer.Instance);
        return files;
    }

    public static IReadOnlyList<IntegrityFileScanResult> ScanFiles(
        string appDirectory,
        IEnumerable<string> filePaths,
        CancellationToken cancellationToken,
        Action<int, string>? progress = null)
    {
        // GetAwaiter().GetResult() rethrows the original exception instead of wrapping it in an
        // AggregateException.
        return ScanFilesAsync(appDirectory, filePaths, cancellationToken, progress)
            .GetAwaiter()
            .GetResult();
    }

    public static async Task<IReadOnlyList<IntegrityFileScanResult>> ScanFilesAsync(
        string appDirectory,
        IEnumerable<string> filePaths,
        CancellationToken cancellationToken,
        Action<int, string>? progress = null)
    {
        // The input is materialised once before the parallel loop starts.
        var filesToScan = filePaths.ToList();
        // Workers add concurrently and in arbitrary completion order, so the bag is re-sorted at
        // the end.
        var results = new ConcurrentBag<IntegrityFileScanResult>();
        var progressLock = new object();
        var processedFiles = 0;

        await Parallel.ForEachAsync(
            filesToScan,
            new ParallelOptions
            {
                CancellationToken = cancellationToken
            },
            async (file, token) =>
            {
                var result = await ScanFileAsync(appDirectory, file, token).ConfigureAwait(false);
                results.Add(result);

                // The lock keeps the counter exact and serialises progress callbacks, which run on
                // worker threads and receive 1 through N in call order.
                lock (progressLock)
                {
                    processedFiles++;
                    progress?.Invoke(processedFiles, result.RelativePath);
                }
            });

        return results
            .OrderBy(result => result.RelativePath, IntegrityReportPathComparer.Instance)
            .ToList();
    }

    public static IntegrityFileScanResult ScanFile(string appDirectory, string filePath)
    {
        return ScanFile(appDirectory, filePath, CancellationToken.None);
    }

    public static IntegrityFileScanResult ScanFile(
        string appDirectory,
        string filePath,
        CancellationToken cancellationToken)
    {
        return ScanFileAsync(appDirectory, filePath, cancellationToken).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Hashes a file and reads it once more when its size or last-write time changed during
    /// the read; a file that keeps changing is reported as changed instead of with a hash.
    /// </summary>
    public static async Task<IntegrityFileScanResult> ScanFileAsync(
        string appDirectory,
        string filePath,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        string relativePath;
        try
        {
            // If a relative path cannot be formed, the bare file name stands in for it.
            relativePath = Path.GetRelativePath(appDirectory, filePath);
        }
        catch (Exception ex) when (IsRecoverableFileSystemException(ex))
        {
            relativePath = Path.GetFileName(filePath);
        }

        IntegrityFileScanResult? unstableResult = null;
        // If the first read reports a change and the second hashes cleanly, the hash is returned;
        // if both report a change, the second result and its size are returned. Unreadable results
        // return immediately without a retry.
        for (var attempt = 0; attempt < StableReadAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = await ScanFileOnceAsync(relativePath, filePath, cancellationToken)
                .ConfigureAwait(false);
            if (result.Status != IntegrityFileScanStatus.ChangedDuringScan)
                return result;

            unstableResult = result;
        }

        // The loop runs at least once, so unstableResult is set whenever this line is reached.
        return unstableResult!;
    }

    private static async Task<IntegrityFileScanResult> ScanFileOnceAsync(
        string relativePath,
        string filePath,
        CancellationToken cancellationToken)
    {
        try
        {
            // Captured before opening so that a write made while the file is open still shows up
            // in the comparison below.
            var lastWriteBefore = File.GetLastWriteTimeUtc(filePath);
            using var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                // Other readers may open the file concurrently; writers are refused while it
                // is hashed.
                FileShare.Read,
                HashBufferSize,
                FileOptions.SequentialScan | FileOptions.Asynchronous);

            // The length is read from the open handle, so it describes the same file that is
            // hashed.
            var sizeBefore = stream.Length;
            using var md5 = MD5.Create();
            var buffer = new byte[HashBufferSize];
            int bytesRead;
            while ((bytesRead = await stream.ReadAsync(buffer.AsMemory(), cancellationToken)
                       .ConfigureAwait(false)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Hashes incrementally, so memory use stays at one buffer regardless of file size.
                md5.TransformBlock(buffer, 0, bytesRead, null, 0);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // An empty final block completes the hash; Hash stays null until this call.
            md5.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            byte[] hashBytes = md5.Hash
                ?? throw new InvalidDataException("The file hash could not be finalized.");
            var sizeAfter = stream.Length;
            var lastWriteAfter = File.GetLastWriteTimeUtc(filePath);

            // Either a size or a timestamp difference counts as a change; the reported size is the
            // one from after the read.
            if (sizeBefore != sizeAfter || lastWriteBefore != lastWriteAfter)
                return IntegrityFileScanResult.ChangedDuringScan(relativePath, sizeAfter);

            return IntegrityFileScanResult.Hashed(relativePath, Convert.ToHexString(hashBytes), sizeAfter);
        }
        catch (Exception ex) when (IsRecoverableFileSystemException(ex))
        {
            // The size is still reported when metadata is readable even though the content is not.
            return IntegrityFileScanResult.Unreadable(relativePath, TryGetFileSize(filePath));
        }
    }

    /// <summary>
    /// Catches every exception, so a failure only drops the size part of the report line.
    /// </summary>
    private static long? TryGetFileSize(string filePath)
    {
        try
        {
            return new FileInfo(filePath).Length;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// ArgumentException and NotSupportedException cover malformed or unsupported paths, which are
    /// treated like unreadable files.
    /// </summary>
    private static bool IsRecoverableFileSystemException(Exception exception)
    {
        return exception is IOException
            or UnauthorizedAccessException
            or System.Security.SecurityException
            or ArgumentException
            or NotSupportedException;
    }
}

/// <summary>
/// Sorts report paths by file name: the stem before a trailing `_&lt;number&gt;` suffix and the
/// extension are compared first, then the suffix numerically (`file_2` before `file_10`),
/// and the full path breaks remaining ties.
/// </summary>
internal sealed class IntegrityReportPathComparer : IComparer<string>
{
    /// <summary>
    /// The comparer keeps no state, so one shared instance serves every sort.
    /// </summary>
    public static IntegrityReportPathComparer Instance { get; } = new();

    public int Compare(string? left, string? right)
    {
        // A null sorts before any string; two nulls compare equal.
        if (ReferenceEquals(left, right))
            return 0;
        if (left is null)
            return -1;
        if (right is null)
            return 1;

        // Only file names form the key; directories matter only in the final tie-break, so
        // "b/file_2.txt" sorts before "a/file_10.txt".
        var leftKey = GetSortKey(Path.GetFileName(left));
        var rightKey = GetSortKey(Path.GetFileName(right));
        var result = StringComparer.OrdinalIgnoreCase.Compare(leftKey.Item1, rightKey.Item1);
        if (result != 0)
            return result;

        result = StringComparer.OrdinalIgnoreCase.Compare(leftKey.Item2, rightKey.Item2);
        if (result != 0)
            return result;

        // A name without a suffix gets -1, so "file.txt" sorts before "file_1.txt", since both
        // have the stem "file".
        result = leftKey.Item3.CompareTo(rightKey.Item3);
        if (result != 0)
            return result;

        // Equal numeric values can use different widths or zero padding (`file_02` and `file_2`);
        // keep the order deterministic without falling back to pure lexicographic comparison.
        result = StringComparer.OrdinalIgnoreCase.Compare(left, right);
        // The ordinal comparison separates paths that differ only in case, so distinct paths never
        // compare equal.
        return result != 0 ? result : StringComparer.Ordinal.Compare(left, right);
    }

    private static (string StemSinceLastDigitRun, string Extension, int NumericSuffix)
        GetSortKey(string fileName)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        // Only the last underscore counts, and it needs at least one character after it.
        // NumberStyles.None accepts digits only, so "file_v2", "file_" and a suffix too large for
        // an int all keep the whole stem with -1.
        var digitsStart = stem.LastIndexOf('_');
        if (digitsStart >= 0
            && digitsStart < stem.Length - 1
            && int.TryParse(
                stem[(digitsStart + 1)..],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var suffix))
        {
            return (stem[..digitsStart], extension, suffix);
        }

        return (stem, extension, -1);
    }
}
