/*
 * Records for linking and unlinking card attachments. Both results carry the card, and the unlink
 * request names the card by project root, card id and path.
 */
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

public sealed record LinkCardAttachmentResult(
    bool Linked,
    bool AlreadyLinked,
    CardAttachment? Attachment,
    CardRecord Card);

public sealed record UnlinkCardAttachmentRequest(
    string ProjectRoot,
    string CardId,
    string Path) : IRequest<UnlinkCardAttachmentResult>;

public sealed record UnlinkCardAttachmentResult(
    bool Removed,
    CardRecord Card);
