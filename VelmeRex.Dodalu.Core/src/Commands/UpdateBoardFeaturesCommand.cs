using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

/// <summary>Result of <see cref="UpdateBoardFeaturesRequest"/>.</summary>
/// <param name="Updated">Whether the feature flags were changed.</param>
/// <param name="Features">The resulting flag set.</param>
public sealed record UpdateBoardFeaturesResult(
    bool Updated,
    BoardFeatures Features);

/// <summary>Asks for the feature flags of the board in a project to be updated.</summary>
public sealed record UpdateBoardFeaturesRequest(string ProjectRoot, BoardFeatures Features)
    : IRequest<UpdateBoardFeaturesResult>;
