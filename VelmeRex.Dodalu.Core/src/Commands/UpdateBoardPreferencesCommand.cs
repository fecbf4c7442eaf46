using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

/// <summary>Result of <see cref="UpdateBoardPreferencesRequest"/>.</summary>
/// <param name="Updated">Whether the preferences were changed.</param>
/// <param name="SpecDocumentsDirectory">The directory now set, as given.</param>
/// <param name="SummaryDisplayLength">The length limit now set.</param>
/// <param name="EffortSuffix">The effort vocabulary now set.</param>
public sealed record UpdateBoardPreferencesResult(
    bool Updated,
    string SpecDocumentsDirectory,
    int SummaryDisplayLength,
    string? EffortSuffix);

/// <summary>Asks for the preferences of the board in a project to be updated.</summary>
public sealed record UpdateBoardPreferencesRequest(
    string ProjectRoot,
    string SpecDocumentsDirectory,
    int SummaryDisplayLength,
    string? EffortSuffix = null)
    : IRequest<UpdateBoardPreferencesResult>;
