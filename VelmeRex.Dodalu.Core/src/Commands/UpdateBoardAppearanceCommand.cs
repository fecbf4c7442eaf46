using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

/// <summary>Result of <see cref="UpdateBoardAppearanceRequest"/>.</summary>
/// <param name="Updated">Whether the appearance was changed.</param>
/// <param name="Appearance">The resulting appearance.</param>
public sealed record UpdateBoardAppearanceResult(
    bool Updated,
    BoardAppearance Appearance);

/// <summary>Asks for the appearance of the board in a project to be updated.</summary>
public sealed record UpdateBoardAppearanceRequest(string ProjectRoot, BoardAppearance Appearance)
    : IRequest<UpdateBoardAppearanceResult>;
