using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

/// <summary>
/// Specifies where a moved card should sit relative to the existing cards in
/// the selected set.
/// </summary>
public enum MoveCardStagePlacement
{
    /// <summary>
    /// Places the card at the end of the selection after existing cards are
    /// renumbered.
    /// </summary>
    Append,

    /// <summary>
    /// Places the card at the beginning of the selection before existing cards
    /// are renumbered.
    /// </summary>
    Prepend,

    /// <summary>
    /// Keeps the card's existing order.
    /// </summary>
    Preserve
}

/// <summary>Request that moves a card sideways to another stage with optional placement.</summary>
/// <param name="ProjectRoot">Project root containing card/attachment JSON.</param>
/// <param name="CardId">Id of the card to move.</param>
/// <param name="TargetStage">Destination stage for the card.</param>
/// <param name="Order">Optional order for the card in the target stage.</param>
/// <param name="Placement">Append, Prepend, or Preserve positioning.</param>
/// <param name="RequiredCurrentStage">Optional stage the card is expected to be in before the move.</param>
/// <param name="BeforeCardId">Optional id of the card the moved card should be placed before.</param>
/// <param name="InsertAtPosition">Whether the card is inserted at the requested position.</param>
public sealed record MoveCardStageRequest(
    string ProjectRoot,
    string CardId,
    string TargetStage,
    int? Order = null,
    MoveCardStagePlacement Placement = MoveCardStagePlacement.Append,
    string? RequiredCurrentStage = null,
    string? BeforeCardId = null,
    bool InsertAtPosition = false)
    : IRequest<MoveCardStageResult>;

/// <summary>Result of moving a card between stages.</summary>
public sealed record MoveCardStageResult(bool Moved, CardRecord? Card, string? Message)
{
    /// <summary>Creates a result for a card that was moved.</summary>
    /// <param name="card">The card that was moved.</param>
    /// <returns>A successful result carrying the moved card.</returns>
    public static MoveCardStageResult Success(CardRecord card) => new(true, card, null);

    /// <summary>Creates a result for a card that was not moved.</summary>
    /// <param name="message">Diagnostic message to pass along in the result.</param>
    /// <returns>A result without a card, carrying the message.</returns>
    public static MoveCardStageResult NotMoved(string message) => new(false, null, message);
}
