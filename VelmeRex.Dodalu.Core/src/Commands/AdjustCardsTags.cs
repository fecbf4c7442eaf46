/*
 * Request and result records for adding or removing one tag across several cards; both tag ids
 * default to null.
 */
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

public sealed record AdjustCardsTagsRequest(
    string ProjectRoot,
    IReadOnlyList<string> CardIds,
    string? AddTagId = null,
    string? RemoveTagId = null) : IRequest<AdjustCardsTagsResult>;

public sealed record AdjustCardsTagsResult(
    int UpdatedCount,
    IReadOnlyList<string> UpdatedCardIds);
