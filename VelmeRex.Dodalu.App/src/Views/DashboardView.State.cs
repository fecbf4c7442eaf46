/*
 * Immutable records describing a card's move to a stage, and bulk moves or deletions of a stage's
 * visible cards, listed by id.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

/// <summary>
/// Only Card and TargetStage are required; every other member defaults to null or false.
/// </summary>
public sealed record CardStageMoveRequest(
    CardRecord Card,
    string TargetStage,
    string? BeforeCardId = null,
    bool InsertAtPosition = false,
    IReadOnlyList<string>? OrderedCardIds = null,
    string? TargetBucketId = null);

public sealed record MoveVisibleCardsRequest(
    string SourceStageId,
    string TargetStageId,
    IReadOnlyList<string> CardIds);

public sealed record DeleteVisibleCardsRequest(
    string StageId,
    string? StageTitle,
    IReadOnlyList<string> CardIds,
    Control? Launcher);
