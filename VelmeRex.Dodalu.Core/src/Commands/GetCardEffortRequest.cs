/*
 * Asks for one card's effort snapshot and work entries within a project root.
 */
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

public sealed record GetCardEffortRequest(string ProjectRoot, string CardId)
    : IRequest<GetCardEffortResult>;
