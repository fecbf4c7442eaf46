/*
 * Keeps a project's Look as indented JSON, either in the project root (shared) or in a per-project
 * shadow folder under the boards directory, and copies wallpaper images into a folder where each
 * file is named by its content hash. The public load and save methods take one semaphore and then
 * call unlocked helpers, so the helpers must never wait on it again. Loading first moves a
 * leftover unshared project file into the shadow folder, then picks a path, and writes a default
 * Look there when no file exists. Saving skips identical bytes, passes the old bytes to
 * BeforeSave, writes the new bytes through AtomicFile, and removes a stale shadow copy once the
 * Look is shared.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.Core;

public sealed class DodaluLookStore
{
    public const string LookFileName = "dodalu.ui.json";

    /// <summary>
    /// One permit, and it is not reentrant: LoadAsync, SaveAsync and SaveIfChangedAsync each hold
    /// it for the whole operation, so a call between them from inside a held section would
    /// deadlock.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly JsonSerializerOptions _json = DodaluJsonOptions.Create(indented: true);
    private readonly string _wallpapersRoot;
    private readonly string _boardsRoot;
    /// <summary>
    /// Called with the project root and the bytes that are about to be replaced, only when a file
    /// already exists at the target path and its content differs from the new JSON.
    /// </summary>
    public Action<string, byte[]>? BeforeSave { get; set; }
    public bool SuppressBeforeSave { get; set; }

    public DodaluLookStore()
        : this(DodaluLocalState.WallpapersDirectory, DodaluLocalState.BoardsDirectory)
    {
    }

    public DodaluLookStore(string wallpapersRoot)
        : this(wallpapersRoot, DodaluLocalState.BoardsDirectory)
    {
    }

    public DodaluLookStore(string wallpapersRoot, string boardsRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(wallpapersRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(boardsRoot);
        _wallpapersRoot = wallpapersRoot;
        _boardsRoot = boardsRoot;
    }

    public string WallpapersDirectory => _wallpapersRoot;

    /// <summary>
    /// The project id is passed through SanitizeProjectId, so the folder name may differ from the
    /// raw id.
    /// </summary>
    public string GetShadowDirectory(string projectId) =>
        Path.Combine(_boardsRoot, DodaluLocalState.SanitizeProjectId(projectId));

    /// <summary>
    /// Where dodalu.ui.json lives on disk. When <paramref name="useSharedLook"/> is true, Look sits
    /// in the project root (git-shared). When false, Look lives only under the boards directory for {projectId}.
    /// When null (default), prefer the project root if it already has a shared Look, otherwise local shadow.
    /// </summary>
    public string GetLookPath(string projectRoot, string? projectId = null, bool? useSharedLook = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
        // Without an id, the last folder name is used, e.g. projectRoot "/work/app" gives the
        // shadow folder "<boards>/app".
        var id = string.IsNullOrWhiteSpace(projectId)
            ? new DirectoryInfo(projectRoot).Name
            : projectId;

        // A project that already lives inside the boards directory keeps its Look beside it,
        // whatever the sharing flag says.
        if (DodaluLocalState.IsUnderDirectory(projectRoot, _boardsRoot))
            return Path.Combine(projectRoot, LookFileName);

        if (useSharedLook == true)
            return Path.Combine(projectRoot, LookFileName);

        var shadowPath = Path.Combine(GetShadowDirectory(id), LookFileName);

        if (useSharedLook == false)
            return shadowPath;

        var projectLook = Path.Combine(projectRoot, LookFileName);
        var shadowExists = File.Exists(shadowPath);
        var projectExists = File.Exists(projectLook);

        // Auto mode: a shadow file marked shared wins only if the project file exists. Otherwise
        // any shadow file wins, then a project file marked shared, and the fallback is the shadow
        // path even when nothing exists yet.
        if (shadowExists && TryReadUseSharedLook(shadowPath) && projectExists)
            return projectLook;
        if (shadowExists)
            return shadowPath;
        if (projectExists && TryReadUseSharedLook(projectLook))
            return projectLook;
        return shadowPath;
    }

    private static bool TryReadUseSharedLook(string lookPath) => ReadUseSharedLook(lookPath) == true;

    /// <summary>Null when the file cannot be read or parsed as JSON.</summary>
    private static bool? ReadUseSharedLook(string lookPath)
    {
        try
        {
            using var stream = AtomicFile.OpenReadWithRetry(lookPath);
            using var doc = JsonDocument.Parse(stream);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("useSharedLook", out var shared)
                   && shared.ValueKind == JsonValueKind.True;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Uses auto selection (no sharing flag), so the answer can differ from the path a save with an
    /// explicit UseSharedLook would write to.
    /// </summary>
    public bool Exists(string projectRoot, string? projectId = null)
    {
        return File.Exists(GetLookPath(projectRoot, projectId));
    }

    public Task<DodaluLook> LoadAsync(string projectRoot, CancellationToken cancellationToken) =>
        LoadAsync(projectRoot, projectId: null, cancellationToken);

    public async Task<DodaluLook> LoadAsync(string projectRoot, string? projectId = null, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await LoadUnlockedAsync(projectRoot, projectId, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(string projectRoot, DodaluLook look, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await SaveUnlockedAsync(projectRoot, look, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Writes Look only when JSON differs from disk (e.g. autosave must not touch mtime).</summary>
    public async Task<bool> SaveIfChangedAsync(string projectRoot, DodaluLook look, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The same serialization and comparison as SaveUnlockedAsync, done here so the caller
            // learns whether a write happened. An unchanged file returns false without touching
            // the disk.
            var path = GetLookPath(projectRoot, look.ProjectId, look.UseSharedLook);
            var nextBytes = JsonSerializer.SerializeToUtf8Bytes(look, _json);
            if (File.Exists(path))
            {
                var currentBytes = await File.ReadAllBytesAsync(path, cancellationToken);
                if (currentBytes.AsSpan().SequenceEqual(nextBytes))
                    return false;
            }

            await SaveUnlockedAsync(projectRoot, look, cancellationToken);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<string> ImportWallpaperAsync(string sourceAbsolutePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceAbsolutePath);
        if (!File.Exists(sourceAbsolutePath))
            throw new FileNotFoundException("Wallpaper source file was not found.", sourceAbsolutePath);

        // The extension is lowercased so "a.PNG" and "a.png" map to the same file; a file with no
        // extension is stored as ".png".
        var extension = Path.GetExtension(sourceAbsolutePath).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(extension))
            extension = ".png";

        string id;
        await using (var source = File.OpenRead(sourceAbsolutePath))
        {
            // The name is the first 8 bytes of the SHA-256 as 16 lowercase hex chars, so identical
            // content always lands on the same file name.
            var hash = SHA256.HashData(source);
            id = Convert.ToHexString(hash.AsSpan(0, 8)).ToLowerInvariant();
        }

        var fileName = $"{id}{extension}";
        Directory.CreateDirectory(_wallpapersRoot);
        var destination = Path.Combine(_wallpapersRoot, fileName);
        // An existing file with that name is reused without copying, which makes repeated imports
        // of the same image cheap.
        if (!File.Exists(destination))
        {
            await using var source = File.OpenRead(sourceAbsolutePath);
            await using var target = File.Create(destination);
            await source.CopyToAsync(target, cancellationToken);
        }

        return fileName;
    }

    public string? ResolveWallpaperAbsolutePath(string? projectRoot, string? wallpaperFile)
    {
        if (string.IsNullOrWhiteSpace(wallpaperFile))
            return null;

        // Backslashes become '/' so Windows-style names pass the same checks. Besides bg_tile.png,
        // names with ".." and rooted paths resolve to null.
        var relative = wallpaperFile.Trim().Replace('\\', '/');
        if (string.Equals(relative, "bg_tile.png", StringComparison.OrdinalIgnoreCase))
            return null;
        if (relative.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
            return null;

        if (!string.IsNullOrWhiteSpace(projectRoot))
        {
            var underProject = TryResolveUnderRoot(projectRoot, relative);
            if (underProject is not null)
                return underProject;
        }

        // Only flat file names fall back to the wallpapers directory
        if (relative.Contains('/', StringComparison.Ordinal))
            return null;

        // Only the bare file name is looked up in the wallpapers folder, e.g. "abcd.png" becomes
        // "<wallpapers>/abcd.png" if that file exists.
        return TryResolveUnderRoot(_wallpapersRoot, Path.GetFileName(relative));
    }

    private static string? TryResolveUnderRoot(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(relative))
            return null;

        try
        {
            var dir = Path.GetFullPath(Path.Combine(root, relative));
            // A trailing separator is added so a sibling such as "/data/rootX" cannot pass a
            // prefix check against "/data/root".
            var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                           + Path.DirectorySeparatorChar;
            if (!dir.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                return null;
            // Returns a path only for an existing file. Any exception from path handling also
            // yields null.
            return File.Exists(dir) ? dir : null;
        }
        catch
        {
            return null;
        }
    }

    private async Task<DodaluLook> LoadUnlockedAsync(string projectRoot, string? projectId, CancellationToken cancellationToken)
    {
        var id = string.IsNullOrWhiteSpace(projectId)
            ? new DirectoryInfo(projectRoot).Name
            : projectId.Trim();

        // Runs before path selection so a project file that was just moved into the shadow folder
        // is found by GetLookPath below.
        TryAdoptLeftoverUnsharedLook(projectRoot, id);

        var path = GetLookPath(projectRoot, id);
        if (!File.Exists(path))
        {
            // The default is written to disk before it is returned, so later loads read a real
            // file instead of seeding again.
            var seeded = DodaluLook.CreateDefault(id);
            await SaveUnlockedAsync(projectRoot, seeded, cancellationToken);
            return seeded;
        }

        DodaluLook? look;
        await using (var stream = AtomicFile.OpenReadWithRetry(path))
        {
            look = await JsonSerializer.DeserializeAsync<DodaluLook>(stream, _json, cancellationToken);
        }
        // A file holding JSON null deserializes to null and is replaced by a default. Missing
        // collections and sections are filled in so callers never see nulls there.
        look ??= DodaluLook.CreateDefault(id);
        look.ProjectId = string.IsNullOrWhiteSpace(look.ProjectId) ? id : look.ProjectId;
        look.Stages ??= [];
        look.Tags ??= [];
        look.Appearance ??= BoardAppearance.CreateDefault();
        look.Features ??= LookFeatures.CreateDefault();
        return look;
    }

    private async Task SaveUnlockedAsync(string projectRoot, DodaluLook look, CancellationToken cancellationToken)
    {
        // The Look's own flag is passed here, so saves never use auto selection and always go
        // exactly to the shared or the shadow location.
        var path = GetLookPath(projectRoot, look.ProjectId, look.UseSharedLook);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var nextBytes = JsonSerializer.SerializeToUtf8Bytes(look, _json);
        if (File.Exists(path))
        {
            var currentBytes = await File.ReadAllBytesAsync(path, cancellationToken);
            if (currentBytes.AsSpan().SequenceEqual(nextBytes))
                return;
            // BeforeSave only fires after the equality check, so a no-op save never reports a
            // change.
            if (!SuppressBeforeSave)
                BeforeSave?.Invoke(projectRoot, currentBytes);
        }
        await AtomicFile.WriteBytesAsync(path, nextBytes, cancellationToken);
        // After a shared write, a shadow copy left from unshared use is deleted so auto selection
        // cannot pick it. The path check keeps the file just written from being deleted.
        if (look.UseSharedLook
            && !DodaluLocalState.IsUnderDirectory(projectRoot, _boardsRoot))
        {
            var shadowPath = Path.Combine(GetShadowDirectory(look.ProjectId), LookFileName);
            if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(shadowPath), StringComparison.OrdinalIgnoreCase)
                && File.Exists(shadowPath))
            {
                try { File.Delete(shadowPath); } catch { /* best-effort */ }
            }
        }
    }

    /// <summary>If the project dodalu.ui.json parses and does not have useSharedLook:true, move it into the boards directory.</summary>
    private void TryAdoptLeftoverUnsharedLook(string projectRoot, string projectId)
    {
        if (DodaluLocalState.IsUnderDirectory(projectRoot, _boardsRoot))
            return;

        var shadowPath = Path.Combine(GetShadowDirectory(projectId), LookFileName);
        var projectLook = Path.Combine(projectRoot, LookFileName);
        // Only a readable file without useSharedLook:true is moved. Unreadable files (null) and
        // shared files (true) stay in the project root.
        if (!File.Exists(projectLook) || ReadUseSharedLook(projectLook) is not false)
            return;

        try
        {
            // If a shadow file already exists, it is kept and the project copy is simply deleted.
            // Any failure leaves both files as they were found.
            if (!File.Exists(shadowPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(shadowPath)!);
                File.Copy(projectLook, shadowPath, overwrite: false);
            }

            File.Delete(projectLook);
        }
        catch
        {
            // best-effort migration
        }
    }
}
