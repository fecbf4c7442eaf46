/*
 * Writes a file only when its content changes, staging the new bytes in a uniquely named temp file
 * beside the target and then swapping it into place. It also opens files for reading with a short
 * retry loop for transient IO errors. The two methods share no state.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace VelmeRex.Dodalu.Core;

internal static class AtomicFile
{
    /// <summary>
    /// Writes bytes when changed: temp file then replace or move.
    /// Returns false when the existing file already matches (no write).
    /// </summary>
    public static async Task<bool> WriteBytesAsync(
        string path,
        byte[] bytes,
        CancellationToken cancellationToken)
    {
        if (File.Exists(path))
        {
            var existing = await File.ReadAllBytesAsync(path, cancellationToken);
            // The whole existing file is read and compared, so an unchanged write leaves the file
            // and its timestamps untouched.
            if (existing.AsSpan().SequenceEqual(bytes))
            {
                return false;
            }
        }

        var parent = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(parent))
        {
            Directory.CreateDirectory(parent);
        }

        // The "N" GUID format gives 32 hex digits with no hyphens, so concurrent writers get
        // distinct temp names in the same directory as the target.
        var tempPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            await File.WriteAllBytesAsync(tempPath, bytes, cancellationToken);
            if (File.Exists(path))
            {
                File.Replace(tempPath, path, null);
            }
            else
            {
                File.Move(tempPath, path);
            }
        }
        finally
        {
            // After a successful replace or move the temp file is gone, so this only removes
            // leftovers from a failed or cancelled write.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }

        return true;
    }

    public static FileStream OpenReadWithRetry(string path)
    {
        Exception? last = null;
        // There are up to 10 attempts with a 40 ms sleep after each failure, about 400 ms at
        // worst. Only IOException is retried; FileNotFoundException derives from it, so a missing
        // file is retried too.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                return new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read);
            }
            catch (IOException exception)
            {
                last = exception;
                Thread.Sleep(40);
            }
        }

        throw last ?? new IOException($"Could not open {path}.");
    }
}
