using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

/// <summary>Result of <see cref="ValidateBoardRequest"/>.</summary>
/// <param name="Ok">Whether the board passed validation.</param>
/// <param name="FindingCount">The number of findings.</param>
/// <param name="Findings">Human-readable findings.</param>
public sealed record ValidateBoardResult(
    bool Ok,
    int FindingCount,
    IReadOnlyList<string> Findings);

/// <summary>Asks for the board in a project to be validated.</summary>
public sealed record ValidateBoardRequest(string ProjectRoot)
    : IRequest<ValidateBoardResult>;
