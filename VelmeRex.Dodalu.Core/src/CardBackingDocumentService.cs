using System.Security.Cryptography;
using System.Text;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.Core;

/// <summary>
/// A card's markdown spec, as stored on disk. The card's own backing path is used when set;
/// otherwise <c>{specDocumentsDirectory}/{cardId}.md</c> is recorded on the card.
/// </summary>
public sealed class CardBackingDocumentService(DodaluBoardStore store)
{
    /// <summary>
    /// Creates the spec with a title heading (and the summary) when it is missing or empty, then
    /// reads it. Revision is a hash of the file's bytes, so it changes whenever the text does.
    /// </summary>
    public async Task<CardBackingDocument> EnsureAndReadAsync(
        string projectRoot,
        string cardId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(cardId);

        var state = await store.LoadStateAsync(projectRoot, cancellationToken);
        var card = DodaluBoardRules.FindCard(state, cardId.Trim());
        if (DodaluBoardRules.IsBucket(card))
            throw new InvalidOperationException("Buckets do not have spec documents.");

        var relative = string.IsNullOrWhiteSpace(card.BackingDoc)
            ? $"{DodaluBoardRules.NormalizeSpecDocumentsDirectory(state.SpecDocumentsDirectory)}/{card.Id}.md"
            : BackingDocumentConventions.NormalizePath(card.BackingDoc);
        if (!BackingDocumentConventions.IsVersionedMarkdownPath(relative))
            throw new InvalidOperationException($"Card '{card.Id}' spec path '{relative}' is not a markdown file inside the project.");

        var absolute = Path.GetFullPath(Path.Combine(projectRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!File.Exists(absolute) || new FileInfo(absolute).Length == 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(absolute)!);
            await File.WriteAllTextAsync(absolute, BuildInitialMarkdown(card), Encoding.UTF8, cancellationToken);
        }

        // The path is recorded only after the file exists, so the board never names a missing spec.
        if (!string.Equals(card.BackingDoc, relative, StringComparison.Ordinal))
        {
            await store.UpdateStateAsync(projectRoot, board =>
            {
                var stored = DodaluBoardRules.FindCard(board, card.Id);
                stored.BackingDoc = relative;
                return DodaluBoardUpdate<bool>.Save(true);
            }, cancellationToken);
        }

        var bytes = await File.ReadAllBytesAsync(absolute, cancellationToken);
        var revision = Convert.ToHexString(SHA256.HashData(bytes), 0, 8).ToLowerInvariant();
        var markdown = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF');
        return new CardBackingDocument(card.Id, relative, absolute, revision, markdown);
    }

    private static string BuildInitialMarkdown(CardRecord card)
    {
        var text = new StringBuilder();
        text.Append("# ").Append(string.IsNullOrWhiteSpace(card.Title) ? "Card" : card.Title.Trim()).Append("\n\n");
        if (!string.IsNullOrWhiteSpace(card.Summary))
            text.Append(card.Summary.Trim()).Append("\n\n");
        return text.ToString();
    }
}

/// <summary>A card's spec: its project-relative and absolute paths, a content revision, and the text.</summary>
public sealed record CardBackingDocument(
    string CardId,
    string Path,
    string AbsolutePath,
    string Revision,
    string Markdown);

/// <summary>What <see cref="CardAttachmentService.AddFilesDetailedAsync"/> added; nothing is ever skipped.</summary>
public sealed record CardAttachmentAddResult(IReadOnlyList<CardAttachment> Added, int SkippedCount);

/// <summary>Outcome of <see cref="CardAttachmentService.LinkAsync"/>.</summary>
public sealed record CardAttachmentLinkResult(bool Linked, bool AlreadyLinked, CardAttachment? Attachment);
