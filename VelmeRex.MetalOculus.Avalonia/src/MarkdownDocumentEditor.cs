/*
 * Builds a Markdown document host whose root grid overlays an edit toggle on a split holding a
 * hidden editor border and a preview viewer, and defines the event arguments for link navigation
 * and save requests.
 */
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

public sealed record MarkdownDocumentNavigationRequestedEventArgs(string Href);

public sealed class MarkdownDocumentSaveRequestedEventArgs(string markdown)
    : EventArgs {
    public string Markdown { get; } = markdown;

    /// <summary>
    /// Unlike Markdown, this can be assigned after construction, so a handler can hand back the
    /// task for a save it starts.
    /// </summary>
    public Task? SaveTask { get; set; }
}

public sealed partial class MetalOculusMarkdownDocumentHost
{
    /// <summary>
    /// Builds the preview with its edit toggle and the hidden editor column; the editor itself is
    /// created on first edit.
    /// </summary>
    public MetalOculusMarkdownDocumentHost()
    {
        _markdownViewer = new MarkdownViewer();
        _markdownViewer.LinkClicked += OnLinkClicked;
        _previewHost = new Grid { Children = { _markdownViewer } };
        _editorChrome = new Border { BorderThickness = new Thickness(0, 0, 1, 0), IsVisible = false };
        // With a single column, the hidden editor border and the preview share one cell.
        _split = new Grid { ColumnDefinitions = new ColumnDefinitions("*"), Children = { _editorChrome, _previewHost } };
        _editToggle = CreateEditToggleButton();
        _editToggle.Click += OnEditToggleClick;
        // The toggle is added after the split, so it draws over the preview.
        _root = new Grid { Children = { _split, _editToggle } };
        Content = _root;
        IsEditable = true;
        ActualThemeVariantChanged += OnActualThemeVariantChanged;
        // The theme-change event only fires on later changes, so the current theme is applied once
        // here.
        ApplyTheme();
    }
}
