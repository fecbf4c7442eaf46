using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

public sealed record GetBoardRequest(string ProjectRoot) : IRequest<GetBoardResult>;

/// <summary>The loaded board with the full project root and the path of its content file.</summary>
public sealed record GetBoardResult(string ProjectRoot, string BoardPath, DodaluState Board);

/// <summary>
/// Lists live cards by stage or by parent (not both). IncludeContained adds the cards held in
/// buckets that sit in the stage.
/// </summary>
public sealed record ListCardsRequest(
    string ProjectRoot,
    string? Stage = null,
    CardParent? Parent = null,
    bool IncludeContained = false) : IRequest<ListCardsResult>;
