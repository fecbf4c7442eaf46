using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

/// <summary>
/// Cards graduate into a bucket: create one (if needed) and reparent children under it.
/// </summary>
public sealed record PutCardsInBucketRequest(
    string ProjectRoot,
    IReadOnlyList<string> CardIds,
    string Title,
    IReadOnlyList<string>? Tags = null) : IRequest<PutCardsInBucketResult>;

/// <summary>
/// Created is false when the cards went into a bucket that already existed.
/// </summary>
public sealed record PutCardsInBucketResult(bool Created, CardRecord Bucket, IReadOnlyList<string> ChildIds);
