/*
 * Request and result records for deleting a list of cards, reporting a count and the deleted ids.
 */
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

public sealed record DeleteCardsRequest(
    string ProjectRoot,
    IReadOnlyList<string> CardIds) : IRequest<DeleteCardsResult>;

public sealed record DeleteCardsResult(
    int DeletedCount,
    IReadOnlyList<string> DeletedCardIds);
