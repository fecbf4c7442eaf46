/*
 * Request to set a card's initial estimate, given as a nullable decimal, within a project root.
 */
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

public sealed record SetCardInitialEstimateRequest(string ProjectRoot, string CardId, decimal? InitialEstimate)
    : IRequest<SetCardInitialEstimateResult>;
