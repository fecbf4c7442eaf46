/*
 * Reads and writes JSON files with camelCase names and indented output. Writes to the same
 * absolute path are serialized within the process by a per-path semaphore. Each write goes to a
 * unique temporary sibling file, which then replaces or becomes the target. WriteIfChangedAsync
 * skips the disk write and returns false when the new bytes equal the file's current bytes.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace VelmeRex.Dodalu.App.Services;

internal static class JsonFile
{
    /// <summary>
    /// One semaphore per full path, matched case-insensitively; entries are never removed, and the
    /// lock only orders writers in this process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> WriteLocks = new(StringComparer.OrdinalIgnoreCase);
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    /// <summary>
    /// Reads take no lock and do not wait for a write that is still running.
    /// </summary>
    public static async Task<T?> ReadAsync<T>(string path)
    {
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, Options);
    }

    public static Task WriteAsync<T>(string path, T value) => WriteCoreAsync(path, value, onlyIfChanged: false);

    public static Task<bool> WriteIfChangedAsync<T>(string path, T value) => WriteCoreAsync(path, value, onlyIfChanged: true);

    private static async Task<bool> WriteCoreAsync<T>(string path, T value, bool onlyIfChanged)
    {
        // Resolving to a full path lets relative and absolute spellings of one file share the same
        // lock.
        var fullPath = Path.GetFullPath(path);
        var gate = WriteLocks.GetOrAdd(fullPath, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync();
        try
        {
            var nextBytes = JsonSerializer.SerializeToUtf8Bytes(value, Options);
            if (onlyIfChanged && File.Exists(fullPath))
            {
                var existingBytes = await File.ReadAllBytesAsync(fullPath);
                // The comparison is byte for byte, so a file with different whitespace but the
                // same data still counts as changed and is rewritten.
                if (existingBytes.AsSpan().SequenceEqual(nextBytes))
                    return false;
            }

            var dir = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            // The temp file sits beside the target so Replace or Move stays within one directory.
            var tempPath = $"{fullPath}.{Guid.NewGuid():N}.tmp";
            try
            {
                await File.WriteAllBytesAsync(tempPath, nextBytes);
                if (File.Exists(fullPath))
                    File.Replace(tempPath, fullPath, destinationBackupFileName: null);
                else
                    File.Move(tempPath, fullPath);
            }
            finally
            {
                // Cleans up the temp file when Replace or Move failed; after success it no longer
                // exists.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            return true;
        }
        finally
        {
            gate.Release();
        }
    }
}
