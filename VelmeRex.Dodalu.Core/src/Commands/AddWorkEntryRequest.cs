/*
 * Request that carries a card's new work entry (date, time, spent and remaining effort) and is
 * answered with an AddWorkEntryResult.
 */
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

public sealed record AddWorkEntryRequest(
    string ProjectRoot,
    string CardId,
    string Date,
    string Time,
    decimal Spent,
    decimal Remaining) : IRequest<AddWorkEntryResult>;
