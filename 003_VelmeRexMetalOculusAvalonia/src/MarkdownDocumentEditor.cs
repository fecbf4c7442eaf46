using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Editing;
using MarkView.Avalonia;
using System;
using System.Threading.Tasks;
using TextMateSharp.Grammars;

namespace VelmeRex.MetalOculus.Avalonia;

/// <summary>
/// Href holds the target of the followed link.
/// </summary>
public sealed record MarkdownDocumentNavigationRequestedEventArgs(string Href);

public sealed class MarkdownDocumentSaveRequestedEventArgs(string markdown)
    : EventArgs {
    public string Markdown { get; } = markdown;

    /// <summary>
    /// Stays null unless a handler attaches a task for its save work.
    /// </summary>
    public Task? SaveTask { get; set; }
}
