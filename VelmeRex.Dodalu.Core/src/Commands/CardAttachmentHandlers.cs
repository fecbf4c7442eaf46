/*
 * Request records and handlers for reading and changing a card's attachments. Link and unlink hand
 * the change to CardAttachmentService, then load the board again from the store so the card they
 * return shows that change. Listing only reads the board.
 */
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

public sealed record LinkCardAttachmentRequest(
    string ProjectRoot,
    string CardId,
    string Path) : IRequest<LinkCardAttachmentResult>;

public sealed record ListCardAttachmentsRequest(string ProjectRoot, string CardId)
    : IRequest<ListCardAttachmentsResult>;

public sealed record ListCardAttachmentsResult(
    string CardId,
    int Count,
    IReadOnlyList<CardAttachment> Attachments);

/// <summary>Links an existing project file or folder to a card; the card comes back as saved.</summary>
public sealed class LinkCardAttachmentHandler(DodaluBoardStore store, CardAttachmentService attachments)
    : IRequestHandler<LinkCardAttachmentRequest, LinkCardAttachmentResult>
{
    public async Task<LinkCardAttachmentResult> Handle(LinkCardAttachmentRequest request, CancellationToken cancellationToken)
    {
        // The link runs before the load, so the card in the result already holds what LinkAsync
        // wrote.
        var link = await attachments.LinkAsync(request.ProjectRoot, request.CardId, request.Path, cancellationToken);
        var board = await store.LoadStateAsync(request.ProjectRoot, cancellationToken);
        return new LinkCardAttachmentResult(
            link.Linked,
            link.AlreadyLinked,
            link.Attachment,
            DodaluBoardRules.FindCard(board, request.CardId));
    }
}

/// <summary>Removes a card's link to a path; the file itself is left alone.</summary>
public sealed class UnlinkCardAttachmentHandler(DodaluBoardStore store, CardAttachmentService attachments)
    : IRequestHandler<UnlinkCardAttachmentRequest, UnlinkCardAttachmentResult>
{
    public async Task<UnlinkCardAttachmentResult> Handle(UnlinkCardAttachmentRequest request, CancellationToken cancellationToken)
    {
        // As with linking, the board is loaded after the unlink so the returned card no longer
        // lists the path.
        var removed = await attachments.UnlinkAsync(request.ProjectRoot, request.CardId, request.Path, cancellationToken);
        var board = await store.LoadStateAsync(request.ProjectRoot, cancellationToken);
        return new UnlinkCardAttachmentResult(removed, DodaluBoardRules.FindCard(board, request.CardId));
    }
}

/// <summary>
/// Read-only: it loads the board but never writes through the store.
/// </summary>
public sealed class ListCardAttachmentsHandler(DodaluBoardStore store)
    : IRequestHandler<ListCardAttachmentsRequest, ListCardAttachmentsResult>
{
    public async Task<ListCardAttachmentsResult> Handle(ListCardAttachmentsRequest request, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ProjectRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.CardId);
        var board = await store.LoadStateAsync(request.ProjectRoot, cancellationToken);
        var card = DodaluBoardRules.FindCard(board, request.CardId.Trim());
        // A card whose attachment list is null gives an empty list with Count 0. Each entry goes
        // through Clone rather than being handed out as loaded.
        var list = (card.Attachments ?? []).Select(attachment => attachment.Clone()).ToList();
        return new ListCardAttachmentsResult(card.Id, list.Count, list);
    }
}
