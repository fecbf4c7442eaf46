/*
 * Request and result records carrying stage or tag definition lists for a project root; each
 * request names its result record through IRequest, and each result pairs an Updated flag with a
 * list.
 */
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

public sealed record ReplaceStagesRequest(string ProjectRoot, IReadOnlyList<StageDefinition> Stages)
    : IRequest<ReplaceStagesResult>;
public sealed record ReplaceStagesResult(bool Updated, IReadOnlyList<StageDefinition> Stages);

public sealed record ReplaceTagsRequest(string ProjectRoot, IReadOnlyList<TagDefinition> Tags)
    : IRequest<ReplaceTagsResult>;
public sealed record ReplaceTagsResult(bool Updated, IReadOnlyList<TagDefinition> Tags);
