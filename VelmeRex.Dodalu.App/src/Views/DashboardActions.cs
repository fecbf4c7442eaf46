/*
 * Bundles the asynchronous operations that a dashboard view can trigger into one immutable record
 * of delegates. These operations act on cards, buckets, board columns and the archive. View code
 * invokes them without holding their implementations. Every member returns a Task that callers can
 * await. Cards arrive as a CardRecord or, for batch work, as string lists, and columns as
 * StageDefinition values or strings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

/// <summary>
/// As a positional record, its equality compares every delegate member. A with-expression can copy
/// it and replace one operation while keeping the rest. Several members take a nullable Control, so
/// null is an allowed argument for them.
/// </summary>
public sealed record DashboardActions(
    Func<CardRecord, Task> OpenCardDocumentAsync,
    Func<CardRecord, Control, Task> EditCardAsync,
    Func<CardRecord, Task> RemoveCardAsync,
    Func<CardRecord, Task> DeleteArchivedCardAsync,
    Func<Control?, Task> DeleteAllArchivedCardsAsync,
    Func<string, IReadOnlyList<string>, Control?, Task> DeleteVisibleCardsAsync,
    Func<string, Control?, Task> CreateCardAsync,
    Func<string, Control?, Task> CreateBucketAsync,
    Func<IReadOnlyList<string>, Control?, Task> PutCardsInBucketAsync,
    Func<string, Control?, Task> CreateCardInBucketAsync,
    Func<IReadOnlyList<string>, string, string, Task> MoveCardsIntoBucketAsync,
    Func<CardRecord, string, string, bool, Task> MoveCardStageAsync,
    Func<IReadOnlyList<string>, string, string, bool, Task> MoveVisibleCardsAsync,
    Func<IReadOnlyList<string>, string, string, Task> AdjustSelectedCardTagsAsync,
    Func<Control?, Task> AddColumnAsync,
    Func<StageDefinition, Control?, Task> UpdateColumnAsync,
    Func<string, string, Task> UpdateColumnTitleAsync,
    Func<string, int, Task> UpdateColumnWidthAsync,
    Func<IReadOnlyList<StageDefinition>, Task> ReorderColumnsAsync,
    Func<string, Task> MoveColumnLeftAsync,
    Func<string, Task> MoveColumnRightAsync,
    Func<IReadOnlyList<string>, Task> SaveCollapsedStagesAsync,
    Func<bool, Task> SaveArchivedColumnCollapsedAsync,
    Func<CardRecord, Control?, Task> AddWorkAsync);
