/*
 * Request and result records for moving a list of cards into a named stage.
 */
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

/// <summary>
/// BeforeCardId and InsertAtPosition are optional, defaulting to null and false.
/// </summary>
public sealed record MoveCardsToStageRequest(
    string ProjectRoot,
    IReadOnlyList<string> CardIds,
    string TargetStage,
    string? BeforeCardId = null,
    bool InsertAtPosition = false) : IRequest<MoveCardsToStageResult>;

public sealed record MoveCardsToStageResult(
    int MovedCount,
    IReadOnlyList<string> MovedCardIds);
