using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

/// <summary>Delete a bucket; its direct cards are released and/or moved.</summary>
public sealed record DeleteBucketRequest(
    string ProjectRoot,
    string BucketId,
    BucketChildDisposition Disposition,
    string? TargetStageId = null) : IRequest<DeleteBucketResult>;

/// <summary>
/// Only the bucket identity comes back, so where its cards went is not reported here.
/// </summary>
public sealed record DeleteBucketResult(bool Deleted, string BucketId);
