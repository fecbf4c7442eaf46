/*
 * Request and result records for archiving a list of cards, reporting a count and the archived
 * ids.
 */
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

public sealed record ArchiveCardsRequest(
    string ProjectRoot,
    IReadOnlyList<string> CardIds) : IRequest<ArchiveCardsResult>;

public sealed record ArchiveCardsResult(
    int ArchivedCount,
    IReadOnlyList<string> ArchivedCardIds);
