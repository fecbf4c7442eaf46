using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

/// <summary>The generalized move: cards to ANY container (stage or bucket).</summary>
public sealed record MoveCardsToParentRequest(
    string ProjectRoot,
    IReadOnlyList<string> CardIds,
    CardParent Parent,
    string? BeforeCardId = null) : IRequest<MoveCardsToStageResult>;
