/*
 * Turns clipboard or drag-and-drop contents into markdown link or image snippets for a card's
 * spec. Both entry points funnel file paths into BuildFromPathsAsync. It asks the caller's
 * confirmCopyAsync callback once, for the files AttachmentCopySizing says need copying. It then
 * registers each path through CardAttachmentService and joins one snippet per file. A clipboard
 * bitmap with no file paths is encoded as PNG and stored through AddImageBytesAsync. A drop
 * recognised as an internal attachment drag is referenced directly. A null result means a blank
 * card id, nothing usable, a declined confirmation, or nothing attached.
 */
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using VelmeRex.Dodalu.Core;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>
/// Builds CardSpec markdown for clipboard/drag-dropped files by copying them through
/// <see cref="CardAttachmentService"/> first. When the source already lives inside the project,
/// no copy is performed and the existing relative path is referenced directly.
/// </summary>
public sealed class CardSpecPasteService
{
    private readonly CardAttachmentService _attachments;

    public CardSpecPasteService(CardAttachmentService attachments)
    {
        _attachments = attachments;
    }

    public async Task<string?> TryBuildPasteMarkdownAsync(
        string projectRoot,
        string cardId,
        IClipboard clipboard,
        Func<IReadOnlyList<AttachmentCopySizing.Entry>, Task<bool>> confirmCopyAsync,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(confirmCopyAsync);

        // A blank card id yields null rather than throwing, unlike the argument checks above.
        if (string.IsNullOrWhiteSpace(cardId))
            return null;

        var filePaths = await AttachmentInputPaths.FromClipboardAsync(clipboard);
        // File paths on the clipboard take priority; the bitmap is only checked when there are
        // none.
        if (filePaths.Count > 0)
            return await BuildFromPathsAsync(projectRoot, cardId, filePaths, "paste", confirmCopyAsync, cancellationToken);

        var bitmap = await clipboard.TryGetBitmapAsync();
        if (bitmap is null)
            return null;

        await using var stream = new MemoryStream();
        // The bitmap is always encoded as PNG, matching the ".png" extension passed when storing
        // it.
        bitmap.Save(stream, PngBitmapEncoderOptions.Default);
        var bytes = stream.ToArray();
        // An empty encoding returns null before the user is asked to confirm anything.
        if (bytes.Length == 0)
            return null;

        // A single entry with an empty first argument, because no source file exists, labelled
        // "Pasted image" and sized by the encoded byte count.
        var entries = new[] { new AttachmentCopySizing.Entry("", "Pasted image", bytes.Length) };
        if (!await confirmCopyAsync(entries))
            return null;

        var attachment = await _attachments.AddImageBytesAsync(
            projectRoot, cardId, bytes, extension: ".png", source: "paste", cancellationToken);
        return attachment is null ? null : BuildMarkdownForRelativePath(attachment.Path);
    }

    public async Task<string?> TryBuildDropMarkdownAsync(
        string projectRoot,
        string cardId,
        IDataTransfer dataTransfer,
        Func<IReadOnlyList<AttachmentCopySizing.Entry>, Task<bool>> confirmCopyAsync,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
        ArgumentNullException.ThrowIfNull(dataTransfer);
        ArgumentNullException.ThrowIfNull(confirmCopyAsync);

        if (string.IsNullOrWhiteSpace(cardId))
            return null;

        // An internal attachment drag is referenced as-is: no copy, no confirmation, and no
        // registration against the card.
        if (CardAttachmentDrag.TryParseDataTransfer(dataTransfer, out var internalRelativePath))
            return BuildMarkdownForRelativePath(internalRelativePath);

        var filePaths = AttachmentInputPaths.FromDataTransfer(dataTransfer);
        if (filePaths.Count == 0)
            return null;

        return await BuildFromPathsAsync(projectRoot, cardId, filePaths, "drop", confirmCopyAsync, cancellationToken);
    }

    private async Task<string?> BuildFromPathsAsync(
        string projectRoot,
        string cardId,
        IReadOnlyList<string> absolutePaths,
        string source,
        Func<IReadOnlyList<AttachmentCopySizing.Entry>, Task<bool>> confirmCopyAsync,
        CancellationToken cancellationToken)
    {
        // Confirmation is requested once for the whole batch, and only when something needs
        // copying; declining abandons every path, including ones that need no copy.
        var toCopy = AttachmentCopySizing.PathsNeedingCopy(projectRoot, absolutePaths);
        if (toCopy.Count > 0)
        {
            var entries = AttachmentCopySizing.Measure(toCopy);
            if (!await confirmCopyAsync(entries))
                return null;
        }

        var snippets = new List<string>();
        foreach (var absolute in absolutePaths)
        {
            var relativePath = await EnsureAttachedAndGetRelativePathAsync(
                projectRoot, cardId, absolute, source, cancellationToken);
            // Paths that produce no relative path are skipped so the remaining files still get
            // snippets.
            if (string.IsNullOrWhiteSpace(relativePath))
                continue;

            snippets.Add(BuildMarkdownForRelativePath(relativePath));
        }

        // Snippets are joined with "\n" on every platform, e.g. "![a](x.png)\n[b](y.pdf)".
        return snippets.Count == 0 ? null : string.Join("\n", snippets);
    }

    private async Task<string?> EnsureAttachedAndGetRelativePathAsync(
        string projectRoot,
        string cardId,
        string absolutePath,
        string source,
        CancellationToken cancellationToken)
    {
        // Files already inside the project tree are referenced directly — no copy.
        if (CardAttachmentService.TryGetProjectRelativePath(projectRoot, absolutePath, out var inProjectRelative))
        {
            // In-project files are still registered with the card, but the result of AddFilesAsync
            // is ignored and the path computed above is returned.
            await _attachments.AddFilesAsync(
                projectRoot, cardId, [absolutePath], source, cancellationToken);
            return inProjectRelative;
        }

        var result = await _attachments.AddFilesDetailedAsync(
            projectRoot, cardId, [absolutePath], source, cancellationToken);
        // Only one path was passed, so the first added entry is its stored path; null when nothing
        // was added.
        return result.Added.Count > 0 ? result.Added[0].Path : null;
    }

    public static string BuildMarkdownForRelativePath(string relativePath)
    {
        var normalized = BackingDocumentConventions.NormalizePath(relativePath);
        // Separators are converted back to the platform's so the file-name split works everywhere,
        // e.g. "docs/shot.png" gives "shot".
        var fileName = Path.GetFileNameWithoutExtension(normalized.Replace('/', Path.DirectorySeparatorChar));
        // A name such as ".gitignore" has no part before its extension, so the label falls back to
        // "attachment".
        if (string.IsNullOrWhiteSpace(fileName))
            fileName = "attachment";

        // The image syntax is used only when IsImagePath accepts the path, e.g.
        // "![shot](docs/shot.png)"; everything else becomes a plain link.
        return CardAttachmentService.IsImagePath(normalized)
            ? $"![{fileName}]({normalized})"
            : $"[{fileName}]({normalized})";
    }
}
