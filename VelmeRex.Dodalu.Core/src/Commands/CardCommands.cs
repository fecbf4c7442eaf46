/*
 * Request and result records for card operations; each request carries a project root and card
 * input and names its result record through IRequest, which returns a flag with a CardRecord.
 */
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core.Commands;

/// <summary>
/// Count is a separate value from Cards, so nothing in this record keeps it equal to Cards.Count.
/// </summary>
public sealed record ListCardsResult(int Count, IReadOnlyList<CardRecord> Cards);

public sealed record CreateCardRequest(string ProjectRoot, BoardCardInput Card) : IRequest<CreateCardResult>;
public sealed record CreateCardResult(bool Created, CardRecord Card);

public sealed record UpdateCardRequest(string ProjectRoot, BoardCardInput Card) : IRequest<UpdateCardResult>;
public sealed record UpdateCardResult(bool Updated, CardRecord Card);
