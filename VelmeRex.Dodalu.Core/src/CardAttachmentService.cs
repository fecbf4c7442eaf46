/*
 * Manages the files attached to board cards: it copies dropped files, folders and pasted image
 * bytes into a per-card folder under the spec documents directory, records paths already inside
 * the project as links without copying, and edits each card's attachment list (unlink, remove,
 * reorder, face image). The async methods check their arguments and then apply their change inside
 * _store.UpdateStateAsync. In that callback they find the card by id and return Save or NoChange.
 * The methods that add an attachment first ensure the card's backing document through
 * _backingDocuments. Files and folders copied during an add are tracked, and if the update throws
 * they are deleted before the exception is rethrown. The static helpers convert between
 * project-relative '/'-separated paths and absolute paths, and decide which paths belong to a
 * card's managed folder.
 */
using System.IO;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.Core;

public sealed class CardAttachmentService
{
    public const int MaxVisibleThumbnails = 4;

    /// <summary>
    /// Board state store; every change to a card's attachment list goes through its
    /// UpdateStateAsync callback.
    /// </summary>
    private readonly DodaluBoardStore _store;
    /// <summary>
    /// Used only by EnsureBackingDocumentAsync, so the card's backing document exists before an
    /// attachment is recorded.
    /// </summary>
    private readonly CardBackingDocumentService _backingDocuments;

    /// <summary>
    /// Builds its own backing document service over the same store, so both services read and write
    /// the same board.
    /// </summary>
    public CardAttachmentService(DodaluBoardStore store)
        : this(store, new CardBackingDocumentService(store))
    {
    }

    public CardAttachmentService(DodaluBoardStore store, CardBackingDocumentService backingDocuments)
    {
        _store = store;
        _backingDocuments = backingDocuments;
    }

    /// <summary>
    /// Decides by extension alone against ImageExtensions, ignoring case, so "shot.PNG" counts as
    /// an image and a blank path never does.
    /// </summary>
    public static bool IsImagePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        return ImageExtensions.Contains(Path.GetExtension(path));
    }

    /// <summary>
    /// Returns the project-relative attachments folder path for a card:
    /// {SpecDocumentsDirectory}/{cardId}.
    /// </summary>
    public static string GetAttachmentsFolderRelative(string specDocumentsDirectory, string cardId)
    {
        var docs = DodaluBoardRules.NormalizeSpecDocumentsDirectory(specDocumentsDirectory);
        // The id is trimmed, so " C-12 " and "C-12" map to the same folder.
        var id = cardId.Trim();
        return BackingDocumentConventions.NormalizePath(Path.Combine(docs, id));
    }

    public static string GetAttachmentsFolderAbsolute(string projectRoot, string specDocumentsDirectory, string cardId)
    {
        var relative = GetAttachmentsFolderRelative(specDocumentsDirectory, cardId);
        // The relative form is '/'-separated, so it is converted to the platform separator before
        // being combined with the root and made absolute.
        return Path.GetFullPath(Path.Combine(projectRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
    }

    /// <summary>
    /// True for the card folder itself or anything below it, compared without regard to case.
    /// </summary>
    public static bool IsDodaluManagedPath(string specDocumentsDirectory, string cardId, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || string.IsNullOrWhiteSpace(cardId))
        {
            return false;
        }

        var folder = GetAttachmentsFolderRelative(specDocumentsDirectory, cardId);
        var normalized = BackingDocumentConventions.NormalizePath(relativePath);
        // Appending "/" keeps sibling folders apart: with folder "specs/C-1", the path
        // "specs/C-12/x.png" matches neither test and is not treated as managed.
        return string.Equals(normalized, folder, StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Removes card-owned managed files: <code>{SpecDocumentsDirectory}/{cardId}/</code>
    /// and <code>{SpecDocumentsDirectory}/{cardId}.md</code> (or backing path when supplied).
    /// Does not delete the board state. Safe to call after the card row has been removed from state.
    /// </summary>
    public static void DeleteCardOwnedFiles(
        string projectRoot,
        string specDocumentsDirectory,
        string cardId,
        string? backingDocRelativePath = null)
    {
        if (string.IsNullOrWhiteSpace(projectRoot) || string.IsNullOrWhiteSpace(cardId))
        {
            return;
        }

        // The folder and the backing document are deleted in separate try blocks, so a failure on
        // one still lets the other be attempted.
        try
        {
            var attachmentsAbs = GetAttachmentsFolderAbsolute(projectRoot, specDocumentsDirectory, cardId);
            if (Directory.Exists(attachmentsAbs))
            {
                Directory.Delete(attachmentsAbs, recursive: true);
            }
        }
        catch
        {
            // Best-effort.
        }

        try
        {
            var docs = DodaluBoardRules.NormalizeSpecDocumentsDirectory(specDocumentsDirectory);
            // Without an explicit backing path the default is "{docs}/{cardId}.md", e.g.
            // "specs/C-12.md".
            var backing = string.IsNullOrWhiteSpace(backingDocRelativePath)
                ? docs + "/" + cardId.Trim() + ".md"
                : BackingDocumentConventions.NormalizePath(backingDocRelativePath);
            var backingAbs = Path.GetFullPath(Path.Combine(projectRoot, backing.Replace('/', Path.DirectorySeparatorChar)));
            if (File.Exists(backingAbs))
            {
                File.Delete(backingAbs);
            }
        }
        catch
        {
            // Best-effort.
        }
    }

    public static bool TryGetProjectRelativePath(string projectRoot, string absolutePath, out string relative)
    {
        relative = "";
        if (string.IsNullOrWhiteSpace(projectRoot) || string.IsNullOrWhiteSpace(absolutePath))
        {
            return false;
        }

        // A separator is appended to the root so that a prefix test on "/repo/" rejects
        // "/repository/x", which a bare "/repo" prefix would accept.
        var root = Path.GetFullPath(projectRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var abs = Path.GetFullPath(absolutePath);
        // The path passes if it starts with the root plus separator, or if it is the root itself
        // once trailing separators are trimmed from both.
        if (!abs.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(abs.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Worked case: root "/repo" and "/repo/docs/a.png" yield "docs/a.png"; a result starting
        // with ".." or still rooted is rejected as a second bound.
        relative = BackingDocumentConventions.NormalizePath(Path.GetRelativePath(projectRoot, abs));
        return !relative.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(relative);
    }

    /// <summary>
    /// Resolves the path against projectRoot and reports true when a file or a directory is there.
    /// </summary>
    public static bool PathExistsOnDisk(string projectRoot, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return false;
        }

        var abs = Path.GetFullPath(Path.Combine(projectRoot, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        return File.Exists(abs) || Directory.Exists(abs);
    }

    /// <summary>
    /// Convenience wrapper that returns only the attachments added by AddFilesDetailedAsync.
    /// </summary>
    public async Task<IReadOnlyList<CardAttachment>> AddFilesAsync(
        string projectRoot,
        string cardId,
        IEnumerable<string> sourceAbsolutePaths,
        string? source,
        CancellationToken cancellationToken = default)
    {
        var result = await AddFilesDetailedAsync(projectRoot, cardId, sourceAbsolutePaths, source, cancellationToken);
        return result.Added;
    }

    public async Task<CardAttachmentAddResult> AddFilesDetailedAsync(
        string projectRoot,
        string cardId,
        IEnumerable<string> sourceAbsolutePaths,
        string? source,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(cardId);

        // Runs before any filtering, so the backing document is ensured even when none of the
        // given paths turn out to be usable.
        await EnsureBackingDocumentAsync(projectRoot, cardId, cancellationToken);

        // Blank entries are dropped, each path is made absolute, paths with nothing on disk are
        // dropped, and duplicates that differ only in case are collapsed.
        var candidates = sourceAbsolutePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath)
            .Where(path => File.Exists(path) || Directory.Exists(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With no usable path the board is not touched and an empty result is returned.
        if (candidates.Count == 0)
        {
            return new CardAttachmentAddResult(Array.Empty<CardAttachment>(), 0);
        }

        // These lists record what this call copied, so the catch below can remove exactly those
        // copies and nothing that was already in the folder.
        var writtenFiles = new List<string>();
        var writtenDirs = new List<string>();
        var added = new List<CardAttachment>();
        try
        {
            await _store.UpdateStateAsync(projectRoot, board =>
            {
                var card = FindCard(board, cardId);
                // Throwing inside the callback leaves it without an update. The catch then deletes
                // anything copied and rethrows.
                if (DodaluBoardRules.IsBucket(card))
                {
                    throw new InvalidOperationException("Buckets cannot have attachments.");
                }

                var folderRelative = GetAttachmentsFolderRelative(board.SpecDocumentsDirectory, card.Id);
                var folderAbsolute = GetAttachmentsFolderAbsolute(projectRoot, board.SpecDocumentsDirectory, card.Id);
                // Older cards can have no attachment list yet, so one is created before the loop
                // adds to it.
                card.Attachments ??= new List<CardAttachment>();

                foreach (var sourcePath in candidates)
                {
                    string storedPath;
                    CardAttachment attachment;
                    // A path inside the project is recorded as a project-relative link and is not
                    // copied; if the card already lists that path, ignoring case, it is skipped.
                    if (TryGetProjectRelativePath(projectRoot, sourcePath, out var inProjectRelative))
                    {
                        if (card.Attachments.Any(existing =>
                            string.Equals(BackingDocumentConventions.NormalizePath(existing.Path), inProjectRelative, StringComparison.OrdinalIgnoreCase)))
                        {
                            continue;
                        }

                        attachment = new CardAttachment
                        {
                            Path = inProjectRelative,
                            Source = "link",
                            AddedUtc = DateTimeOffset.UtcNow
                        };
                        card.Attachments.Add(attachment);
                        added.Add(attachment.Clone());
                        continue;
                    }

                    // The card folder is created only when something has to be copied, so an add
                    // made only of links creates no folder.
                    Directory.CreateDirectory(folderAbsolute);
                    // Trailing separators are trimmed first so that a folder such as "/tmp/shots/"
                    // yields the name "shots" rather than an empty name.
                    var preferredName = Path.GetFileName(sourcePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    if (string.IsNullOrWhiteSpace(preferredName))
                    {
                        preferredName = "attachment";
                    }

                    // Outside files are not checked against existing attachments, so adding the
                    // same outside "photo.png" twice produces a second copy named "photo-2.png".
                    var fileName = MakeUniqueFileName(folderAbsolute, preferredName);
                    var targetPath = Path.Combine(folderAbsolute, fileName);

                    if (Directory.Exists(sourcePath))
                    {
                        CopyDirectory(sourcePath, targetPath);
                        writtenDirs.Add(targetPath);
                    }
                    else
                    {
                        // overwrite is false, but the target name was just chosen to be unused in
                        // the card folder.
                        File.Copy(sourcePath, targetPath, overwrite: false);
                        writtenFiles.Add(targetPath);
                    }

                    storedPath = BackingDocumentConventions.NormalizePath(Path.Combine(folderRelative, fileName));
                    attachment = new CardAttachment
                    {
                        Path = storedPath,
                        Source = NormalizeSource(source),
                        AddedUtc = DateTimeOffset.UtcNow
                    };
                    card.Attachments.Add(attachment);
                    added.Add(attachment.Clone());
                }

                // The list is passed through DodaluBoardRules.NormalizeAttachments before the Save
                // result is returned, as every method here does after changing it.
                card.Attachments = DodaluBoardRules.NormalizeAttachments(card.Attachments);
                return DodaluBoardUpdate<object>.Save(null);
            }, cancellationToken);
        }
        catch
        {
            DeleteWrittenFiles(writtenFiles);
            DeleteWrittenDirectories(writtenDirs);
            throw;
        }

        return new CardAttachmentAddResult(added, 0);
    }

    /// <summary>
    /// Writes raw image bytes, e.g. from the clipboard, as a new file in the card folder and
    /// returns the recorded attachment, or null for an empty byte array.
    /// </summary>
    public async Task<CardAttachment?> AddImageBytesAsync(
        string projectRoot,
        string cardId,
        byte[] imageBytes,
        string extension,
        string? source = "paste",
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(cardId);
        ArgumentNullException.ThrowIfNull(imageBytes);

        // An empty array returns null before the backing document or the board is touched.
        if (imageBytes.Length == 0)
        {
            return null;
        }

        await EnsureBackingDocumentAsync(projectRoot, cardId, cancellationToken);

        // A blank extension becomes ".png", and a bare "jpg" becomes ".jpg".
        var ext = string.IsNullOrWhiteSpace(extension) ? ".png" : extension.Trim();
        if (!ext.StartsWith('.'))
        {
            ext = "." + ext;
        }

        var writtenFiles = new List<string>();
        CardAttachment? added = null;
        try
        {
            await _store.UpdateStateAsync(projectRoot, board =>
            {
                var card = FindCard(board, cardId);
                if (DodaluBoardRules.IsBucket(card))
                {
                    throw new InvalidOperationException("Buckets cannot have attachments.");
                }

                var folderRelative = GetAttachmentsFolderRelative(board.SpecDocumentsDirectory, card.Id);
                var folderAbsolute = GetAttachmentsFolderAbsolute(projectRoot, board.SpecDocumentsDirectory, card.Id);
                Directory.CreateDirectory(folderAbsolute);

                // The name uses local time to the second, "paste-yyyyMMdd-HHmmss" plus the
                // extension; two pastes within the same second get "-2" from MakeUniqueFileName.
                var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                var preferred = $"paste-{stamp}{ext}";
                var fileName = MakeUniqueFileName(folderAbsolute, preferred);
                var targetPath = Path.Combine(folderAbsolute, fileName);
                // The file is written before the attachment entry is built, so a failure after
                // this point is undone by the catch, which deletes it.
                File.WriteAllBytes(targetPath, imageBytes);
                writtenFiles.Add(targetPath);

                var storedPath = BackingDocumentConventions.NormalizePath(Path.Combine(folderRelative, fileName));
                added = new CardAttachment
                {
                    Path = storedPath,
                    Source = NormalizeSource(source),
                    AddedUtc = DateTimeOffset.UtcNow
                };

                card.Attachments ??= new List<CardAttachment>();
                card.Attachments.Add(added);
                card.Attachments = DodaluBoardRules.NormalizeAttachments(card.Attachments);
                return DodaluBoardUpdate<object>.Save(null);
            }, cancellationToken);
        }
        catch
        {
            DeleteWrittenFiles(writtenFiles);
            throw;
        }

        return added?.Clone();
    }

    /// <summary>
    /// Records a path that already exists inside the project as a link; linking the same path twice
    /// returns the existing entry and reports it as already linked.
    /// </summary>
    public async Task<CardAttachmentLinkResult> LinkAsync(
        string projectRoot,
        string cardId,
        string path,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(cardId);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // The path is resolved before the backing document is ensured, so a missing or outside
        // path throws without creating anything.
        if (!TryResolveExistingProjectPath(projectRoot, path, out var relative, out _))
        {
            throw new InvalidOperationException("Path does not exist in the project or is outside the project root.");
        }

        await EnsureBackingDocumentAsync(projectRoot, cardId, cancellationToken);

        CardAttachment? linked = null;
        var alreadyLinked = false;
        await _store.UpdateStateAsync(projectRoot, board =>
        {
            var card = FindCard(board, cardId);
            if (DodaluBoardRules.IsBucket(card))
            {
                throw new InvalidOperationException("Buckets cannot have attachments.");
            }

            card.Attachments ??= new List<CardAttachment>();
            var normalized = BackingDocumentConventions.NormalizePath(relative);
            // Matching ignores case after normalization, so "Docs/A.md" and "docs/a.md" count as
            // the same link.
            foreach (var existing in card.Attachments)
            {
                if (string.Equals(BackingDocumentConventions.NormalizePath(existing.Path), normalized, StringComparison.OrdinalIgnoreCase))
                {
                    alreadyLinked = true;
                    linked = existing.Clone();
                    // NoChange is returned for a duplicate, so an existing link leaves the stored
                    // board unchanged.
                    return DodaluBoardUpdate<object>.NoChange(null);
                }
            }

            linked = new CardAttachment
            {
                Path = normalized,
                Source = "link",
                AddedUtc = DateTimeOffset.UtcNow
            };

            card.Attachments.Add(linked);
            card.Attachments = DodaluBoardRules.NormalizeAttachments(card.Attachments);
            return DodaluBoardUpdate<object>.Save(null);
        }, cancellationToken);

        // The first flag is true only when a new entry was stored, the second only when the path
        // was already present.
        return new CardAttachmentLinkResult(!alreadyLinked, alreadyLinked, linked?.Clone());
    }

    /// <summary>
    /// Removes matching entries from the card's list without touching files on disk; returns true
    /// only if at least one entry was removed.
    /// </summary>
    public async Task<bool> UnlinkAsync(
        string projectRoot,
        string cardId,
        string path,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(cardId);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // A path that resolves to something on disk is turned into its project-relative form;
        // otherwise its normalized text is used, so entries whose files no longer exist can still
        // be unlinked.
        var relative = ResolveAttachmentManifestPath(projectRoot, path);
        var removed = false;
        await _store.UpdateStateAsync(projectRoot, board =>
        {
            var card = FindCard(board, cardId);
            if (card.Attachments == null || card.Attachments.Count == 0)
            {
                return DodaluBoardUpdate<object>.NoChange(null);
            }

            var before = card.Attachments.Count;
            // Every entry whose normalized path matches, ignoring case, is removed, not just the
            // first one.
            card.Attachments.RemoveAll(attachment =>
                string.Equals(BackingDocumentConventions.NormalizePath(attachment.Path), relative, StringComparison.OrdinalIgnoreCase));
            if (card.Attachments.Count == before)
            {
                return DodaluBoardUpdate<object>.NoChange(null);
            }

            removed = true;
            card.Attachments = DodaluBoardRules.NormalizeAttachments(card.Attachments);
            return DodaluBoardUpdate<object>.Save(null);
        }, cancellationToken);

        return removed;
    }

    /// <summary>
    /// Tries the candidates from EnumeratePathCandidates in order. The first that exists and lies
    /// inside the project root wins, and its relative and absolute forms are returned.
    /// </summary>
    public static bool TryResolveExistingProjectPath(string projectRoot, string path, out string relativePath, out string absolutePath)
    {
        relativePath = "";
        absolutePath = "";
        if (string.IsNullOrWhiteSpace(projectRoot) || string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        foreach (var candidate in EnumeratePathCandidates(projectRoot, path))
        {
            if (File.Exists(candidate) || Directory.Exists(candidate))
            {
                if (TryGetProjectRelativePath(projectRoot, candidate, out var rel))
                {
                    relativePath = rel;
                    absolutePath = candidate;
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Lazily yields absolute paths to try. A rooted input or one starting with '/' yields only
    /// itself. Any other input is tried first relative to projectRoot and then through
    /// AttachmentPathText.TryResolveExistingPath.
    /// </summary>
    private static IEnumerable<string> EnumeratePathCandidates(string projectRoot, string path)
    {
        var trimmed = path.Trim();
        if (Path.IsPathRooted(trimmed) || trimmed.StartsWith('/'))
        {
            yield return Path.GetFullPath(trimmed);
            yield break;
        }

        var normalized = BackingDocumentConventions.NormalizePath(trimmed);
        yield return Path.GetFullPath(Path.Combine(projectRoot, normalized.Replace('/', Path.DirectorySeparatorChar)));
        // Because this is an iterator, the fallback runs only if the caller keeps enumerating
        // after the project-relative candidate failed.
        if (AttachmentPathText.TryResolveExistingPath(trimmed, out var fromText))
        {
            yield return fromText;
        }
    }

    /// <summary>
    /// For unlink, accept a path that resolves inside the project, otherwise the normalized text.
    /// </summary>
    private static string ResolveAttachmentManifestPath(string projectRoot, string path)
    {
        if (TryResolveExistingProjectPath(projectRoot, path, out var rel, out _))
        {
            return rel;
        }

        return BackingDocumentConventions.NormalizePath(path);
    }

    /// <summary>
    /// Drops the card's entries for the path and, when deleteFile is set, also deletes the file or
    /// folder, but only if the path lies under this card's managed folder.
    /// </summary>
    public async Task RemoveAsync(
        string projectRoot,
        string cardId,
        string relativePath,
        bool deleteFile,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(cardId);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);

        var normalized = BackingDocumentConventions.NormalizePath(relativePath);
        await _store.UpdateStateAsync(projectRoot, board =>
        {
            var card = FindCard(board, cardId);
            if (card.Attachments == null)
            {
                return DodaluBoardUpdate<object>.NoChange(null);
            }

            // A Save result is returned even when no entry matched, as long as the card has an
            // attachment list.
            card.Attachments.RemoveAll(attachment =>
                string.Equals(BackingDocumentConventions.NormalizePath(attachment.Path), normalized, StringComparison.OrdinalIgnoreCase));

            card.Attachments = DodaluBoardRules.NormalizeAttachments(card.Attachments);

            // Linked files outside the card folder are never deleted here, e.g. "docs/design.md"
            // is only unlinked, while "specs/C-12/photo.png" is deleted.
            if (deleteFile && IsDodaluManagedPath(board.SpecDocumentsDirectory, card.Id, normalized))
            {
                var abs = Path.GetFullPath(Path.Combine(projectRoot, normalized.Replace('/', Path.DirectorySeparatorChar)));
                // As a further bound, the resolved path must start with the project root plus a
                // separator before anything is deleted.
                var root = Path.GetFullPath(projectRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (abs.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    // A file is checked first; a managed directory copied by AddFilesDetailedAsync
                    // is deleted with all its contents.
                    if (File.Exists(abs))
                    {
                        File.Delete(abs);
                    }
                    else if (Directory.Exists(abs))
                    {
                        Directory.Delete(abs, recursive: true);
                    }
                }
            }

            return DodaluBoardUpdate<object>.Save(null);
        }, cancellationToken);
    }

    /// <summary>
    /// Applies a new order only when orderedPaths names the card's attachments one for one; any
    /// mismatch returns NoChange and the order stays as it was.
    /// </summary>
    public async Task ReorderAsync(
        string projectRoot,
        string cardId,
        IReadOnlyList<string> orderedPaths,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(cardId);
        ArgumentNullException.ThrowIfNull(orderedPaths);

        await _store.UpdateStateAsync(projectRoot, board =>
        {
            var card = FindCard(board, cardId);
            if (card.Attachments == null || card.Attachments.Count == 0)
            {
                return DodaluBoardUpdate<object>.NoChange(null);
            }

            // Worked case: with attachments [a, b, c], the order [c, a, b] is saved, while [c, a]
            // stops here because the counts differ.
            if (orderedPaths.Count != card.Attachments.Count)
            {
                return DodaluBoardUpdate<object>.NoChange(null);
            }

            // Lookup from normalized path to entry, ignoring case, so the caller's paths may
            // differ from the stored ones in case or separator style.
            var byPath = card.Attachments.ToDictionary(
                attachment => BackingDocumentConventions.NormalizePath(attachment.Path),
                StringComparer.OrdinalIgnoreCase);

            var reordered = new List<CardAttachment>();
            foreach (var path in orderedPaths)
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return DodaluBoardUpdate<object>.NoChange(null);
                }

                var normalized = BackingDocumentConventions.NormalizePath(path);
                // An unknown path rejects the whole reorder, not just that one entry.
                if (!byPath.TryGetValue(normalized, out var attachment))
                {
                    return DodaluBoardUpdate<object>.NoChange(null);
                }

                reordered.Add(attachment);
            }

            if (reordered.Count != card.Attachments.Count)
            {
                return DodaluBoardUpdate<object>.NoChange(null);
            }

            card.Attachments = DodaluBoardRules.NormalizeAttachments(reordered);
            return DodaluBoardUpdate<object>.Save(null);
        }, cancellationToken);
    }

    /// <summary>
    /// Keeps at most one attachment marked for display on the card face.
    /// </summary>
    public async Task SetShowOnFaceAsync(
        string projectRoot,
        string cardId,
        string relativePath,
        bool showOnFace,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(cardId);
        ArgumentException.ThrowIfNullOrWhiteSpace(relativePath);

        var normalized = BackingDocumentConventions.NormalizePath(relativePath);
        await _store.UpdateStateAsync(projectRoot, board =>
        {
            var card = FindCard(board, cardId);
            if (DodaluBoardRules.IsBucket(card))
            {
                throw new InvalidOperationException("Buckets cannot have attachments.");
            }

            if (card.Attachments == null || card.Attachments.Count == 0)
            {
                return DodaluBoardUpdate<object>.NoChange(null);
            }

            var target = card.Attachments.FirstOrDefault(a =>
                string.Equals(BackingDocumentConventions.NormalizePath(a.Path), normalized, StringComparison.OrdinalIgnoreCase));
            if (target == null)
            {
                return DodaluBoardUpdate<object>.NoChange(null);
            }

            // Only turning the flag on is restricted to images; turning it off is allowed for any
            // attachment.
            if (showOnFace && !IsImagePath(target.Path))
            {
                throw new InvalidOperationException("Only image attachments can be shown on the card face.");
            }

            // With showOnFace true the target is marked and every other attachment is cleared.
            // With false, every attachment ends up cleared, not only the target.
            foreach (var att in card.Attachments)
            {
                att.ShowOnFace = showOnFace && string.Equals(
                    BackingDocumentConventions.NormalizePath(att.Path),
                    normalized,
                    StringComparison.OrdinalIgnoreCase);
            }

            card.Attachments = DodaluBoardRules.NormalizeAttachments(card.Attachments);
            return DodaluBoardUpdate<object>.Save(null);
        }, cancellationToken);
    }

    public static void CopyDirectoryPublic(string sourceDir, string destinationDir)
    {
        CopyDirectory(sourceDir, destinationDir);
    }

    public static string MakeUniqueFileNamePublic(string folderAbsolute, string preferredFileName)
    {
        return MakeUniqueFileName(folderAbsolute, preferredFileName);
    }

    /// <summary>
    /// Returns a name that is free in the folder, not a path. Characters invalid in file names
    /// become "_", so "a/b.png" becomes "a_b.png", and a name that comes out blank falls back to
    /// "attachment.bin".
    /// </summary>
    public static string MakeUniqueFileName(string folderAbsolute, string preferredFileName)
    {
        var baseName = string.Join("_", preferredFileName.Split(Path.GetInvalidFileNameChars()));
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = "attachment.bin";
        }

        var candidatePath = Path.Combine(folderAbsolute, baseName);
        if (!File.Exists(candidatePath) && !Directory.Exists(candidatePath))
        {
            return baseName;
        }

        var stem = Path.GetFileNameWithoutExtension(baseName);
        var ext = Path.GetExtension(baseName);
        // If there was no "real" extension (no dot), treat the whole name as the stem.
        if (string.IsNullOrEmpty(ext) && !baseName.Contains('.', StringComparison.Ordinal))
        {
            stem = baseName;
            ext = "";
        }

        // Numbers from 2 up are tried: if "report.pdf" exists, "report-2.pdf" is returned, or
        // "report-3.pdf" when that one is taken too; "notes" becomes "notes-2".
        for (var i = 2; i < 10000; i++)
        {
            var candidate = $"{stem}-{i}{ext}";
            var path = Path.Combine(folderAbsolute, candidate);
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                return candidate;
            }
        }

        // After 9998 taken numbers, a dash-free GUID suffix is used instead.
        return $"{stem}-{Guid.NewGuid():N}{ext}";
    }

    private async Task EnsureBackingDocumentAsync(string projectRoot, string cardId, CancellationToken cancellationToken)
    {
        // The result of EnsureAndReadAsync is discarded; only its effect of ensuring the document
        // is used here.
        await _backingDocuments.EnsureAndReadAsync(projectRoot, cardId, cancellationToken);
    }

    /// <summary>
    /// Recursive copy of files and subfolders; overwrite is false, so a file that already exists at
    /// the destination makes File.Copy throw.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destinationDir)
    {
        Directory.CreateDirectory(destinationDir);
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var dest = Path.Combine(destinationDir, Path.GetFileName(file));
            File.Copy(file, dest, overwrite: false);
        }

        foreach (var dir in Directory.GetDirectories(sourceDir))
        {
            CopyDirectory(dir, Path.Combine(destinationDir, Path.GetFileName(dir)));
        }
    }

    /// <summary>
    /// Errors are swallowed per path, so one failed delete does not stop the rest or replace the
    /// exception being rethrown by the caller.
    /// </summary>
    private static void DeleteWrittenFiles(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // Best-effort rollback.
            }
        }
    }

    /// <summary>
    /// Same as DeleteWrittenFiles for the copied folders, deleting each recursively.
    /// </summary>
    private static void DeleteWrittenDirectories(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive: true);
                }
            }
            catch
            {
                // Best-effort rollback.
            }
        }
    }

    /// <summary>
    /// Maps the caller's source label onto a fixed set: "Browse " becomes "browse", while null,
    /// blank or an unknown value such as "upload" becomes "drop".
    /// </summary>
    private static string NormalizeSource(string? source)
    {
        var value = string.IsNullOrWhiteSpace(source) ? "drop" : source.Trim().ToLowerInvariant();
        return value is "paste" or "drop" or "browse" or "link" ? value : "drop";
    }

    /// <summary>
    /// Looks up the card by id, ignoring case, and throws InvalidOperationException when it is
    /// absent, which ends the update callback without a result.
    /// </summary>
    private static CardRecord FindCard(DodaluState board, string cardId)
    {
        var card = board.Cards.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, cardId, StringComparison.OrdinalIgnoreCase));
        return card ?? throw new InvalidOperationException($"Card '{cardId}' was not found.");
    }

    /// <summary>
    /// Extensions compared without regard to case; used by IsImagePath, which decides whether an
    /// attachment may be shown on the card face.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp"
    };
}
