/*
 * Builds Polly retry policies that retry file operations failing with IOException or
 * UnauthorizedAccessException, and uses them to delete a file or replace a directory. Other
 * exception types are not retried and end the operation at once. Each helper returns false instead
 * of throwing once its policy gives up.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Polly;
using Polly.Retry;

namespace SoltaLor.Services;

public static class RetryPolicies
{
    /// <summary>
    /// The wait before retry n is 2^n seconds, so with 3 attempts the waits are 2, 4 and 8 seconds,
    /// for at most 4 executions in all.
    /// </summary>
    public static AsyncRetryPolicy CreateFileOperationRetryPolicy(
        int maxRetryAttempts,
        Action<Exception, int>? onRetry = null)
    {
        return Policy
            .Handle<IOException>() // File locked, access denied
            .Or<UnauthorizedAccessException>()
            .WaitAndRetryAsync(
                maxRetryAttempts,
                retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)),
                onRetry: (exception, timeSpan, retryCount, context) =>
                {
                    onRetry?.Invoke(exception, retryCount);
                });
    }

    /// <summary>
    /// The wait grows linearly at 300 ms times the attempt number, so 3 attempts wait 300, 600 and
    /// 900 ms.
    /// </summary>
    public static RetryPolicy CreateSyncFileOperationRetryPolicy(
        int maxRetryAttempts,
        Action<Exception, int>? onRetry = null)
    {
        return Policy
            .Handle<IOException>()
            .Or<UnauthorizedAccessException>()
            .WaitAndRetry(
                maxRetryAttempts,
                retryAttempt => TimeSpan.FromMilliseconds(300 * retryAttempt),
                onRetry: (exception, timeSpan, retryCount, context) =>
                {
                    onRetry?.Invoke(exception, retryCount);
                });
    }

    public static bool DeleteFileWithRetry(string filePath, int maxRetryAttempts = 3)
    {
        return DeleteFileWithRetry(filePath, out _, maxRetryAttempts);
    }

    /// <summary>
    /// Returns true both when the file was deleted and when it did not exist; on failure lastError
    /// holds the exception that ended the attempts.
    /// </summary>
    public static bool DeleteFileWithRetry(string filePath, out Exception? lastError, int maxRetryAttempts = 3)
    {
        lastError = null;
        var policy = CreateSyncFileOperationRetryPolicy(
            maxRetryAttempts,
            (ex, attempt) =>
            {
                Console.WriteLine($"Retry {attempt}/{maxRetryAttempts} deleting {Path.GetFileName(filePath)}: {ex.Message}");
            });
        
        try
        {
            policy.Execute(() =>
            {
                var fi = new FileInfo(filePath);
                // The state is re-read on each attempt, so a file removed by someone else between
                // tries counts as a success instead of an error.
                fi.Refresh(); // Update from disk
                
                if (fi.Exists)
                {
                    // Clears attributes such as read-only, which would otherwise make the delete
                    // fail.
                    File.SetAttributes(filePath, FileAttributes.Normal);
                    fi.Delete();
                }
            });
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to delete {Path.GetFileName(filePath)} after {maxRetryAttempts} retries: {ex.Message}");
            lastError = ex;
            return false;
        }
    }
    
    /// <summary>
    /// Replaces any existing destination with the source directory; returns false on any failure,
    /// including non-retried exceptions.
    /// </summary>
    public static async Task<bool> MoveDirectoryWithRetryAsync(
        string sourcePath, 
        string destinationPath,
        int maxRetryAttempts = 3)
    {
        var policy = CreateFileOperationRetryPolicy(
            maxRetryAttempts,
            null);

        try
        {
            await policy.ExecuteAsync(async () => 
            {
                // Raising IOException when the destination is in use makes the policy wait and try
                // again instead of failing on the delete.
                if (Directory.Exists(destinationPath) && FileUtilities.IsDirectoryLocked(destinationPath))
                    throw new IOException($"Directory is in use: {destinationPath}");
            
                if (Directory.Exists(destinationPath))
                {
                    // Reset attributes and delete
                    SetAttributesNormal(destinationPath);
                    Directory.Delete(destinationPath, true);
                }
                
                Directory.Move(sourcePath, destinationPath);
                // Pauses briefly after the move before it is reported as done.
                await Task.Delay(100);
                
                return true;
            });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Recurses through every subfolder, resetting the folder itself and each file, so a recursive
    /// delete is not blocked by read-only entries.
    /// </summary>
    private static void SetAttributesNormal(string path)
    {
        File.SetAttributes(path, FileAttributes.Normal);
        foreach (var file in Directory.GetFiles(path))
            File.SetAttributes(file, FileAttributes.Normal);
        foreach (var dir in Directory.GetDirectories(path))
            SetAttributesNormal(dir);
    }
}
