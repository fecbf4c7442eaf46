/*
 * Defines records that carry card ids, a paste or drop position (a parent plus the card id to
 * insert before) and the control that launched the action, and event arguments that bundle a menu
 * item with those card ids and that launcher.
 */
using Avalonia.Controls;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using VelmeRex.MetalChain.Abstractions;

namespace VelmeRex.Dodalu.App.Views;

public sealed record CardClipboardRequest(IReadOnlyList<string> CardIds, Control Launcher);
public sealed record CardClipboardPasteRequest(CardParent Parent, string BeforeCardId, Control Launcher);
/// <summary>
/// OpenOtherBoardsPicker is false whenever callers leave it out.
/// </summary>
public sealed record CardClipboardCopyToRequest(
    IReadOnlyList<string> CardIds,
    string DestinationProjectRoot,
    string TargetStageId,
    Control Launcher,
    bool OpenOtherBoardsPicker = false);
public sealed record CardClipboardDropRequest(
    CardClipboardPayload Payload,
    CardParent Parent,
    string BeforeCardId,
    Control Launcher);

/// <summary>
/// Primary-constructor parameters are exposed only through getter properties, so the values are
/// fixed at construction.
/// </summary>
public sealed class OtherBoardsCopyToMenuEventArgs(MenuItem menu, IReadOnlyList<string> cardIds, Control launcher)
    : EventArgs
{
    public MenuItem Menu => menu;
    public IReadOnlyList<string> CardIds => cardIds;
    public Control Launcher => launcher;
}
