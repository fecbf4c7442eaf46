/*
 * Drives a read-only help pane. Pages are loaded through the help document service, shown in a
 * fresh Markdown host, and remembered on a back stack. Opening a page resets the history,
 * following a link pushes the current page first, and going back pops it. Link clicks from every
 * host are re-raised by this controller.
 */
using VelmeRex.Dodalu.App.Services;
using VelmeRex.MetalOculus.Avalonia;
using System;
using System.Collections.Generic;

namespace VelmeRex.Dodalu.App.Views;

public sealed class HelpPaneController(HelpDocumentService documents)
{
    private readonly HelpDocumentService _documents = documents;
    /// <summary>
    /// Holds earlier pages with the most recent on top. It is emptied whenever a page is opened
    /// directly or Clear is called.
    /// </summary>
    private readonly Stack<HelpDocumentInfo> _backStack = new();

    public event EventHandler<MarkdownDocumentNavigationRequestedEventArgs>? NavigationRequested;

    public HelpDocumentInfo? CurrentDocument { get; private set; }

    public MetalOculusMarkdownDocumentHost? CurrentView { get; private set; }

    public bool CanNavigateBack => _backStack.Count > 0;

    public HelpPaneContent OpenIndex()
    {
        return OpenPage("index.md");
    }

    public HelpPaneContent OpenPage(string relativePath)
    {
        // A path that cannot be normalised becomes the index. A page that fails to load is
        // replaced by the index, so OpenPage never returns null.
        string requested = HelpDocumentService.NormalizePageName(relativePath) ?? "index.md";
        if (!_documents.TryLoad(requested, out HelpDocumentInfo? document))
        {
            document = _documents.Index;
        }

        return Show(document, clearHistory: true);

    }

    public HelpPaneContent? Navigate(string href)
    {
        string? page = HelpDocumentService.NormalizePageName(href);
        string? anchor = HelpDocumentService.NormalizeAnchor(href);
        // Unlike OpenPage, a bad link returns null and leaves the current page and the history
        // unchanged.
        if (page == null || !_documents.TryLoad(page, out HelpDocumentInfo? document))
        {
            return null;
        }

        // The push happens only after a successful load, so a failed link never adds an entry to
        // the history.
        if (CurrentDocument != null)
        {
            _backStack.Push(CurrentDocument);
        }

        return Show(document, clearHistory: false, anchor);
    }

    public HelpPaneContent? NavigateBack()
    {
        if (_backStack.Count == 0)
        {
            return null;
        }

        // The page being left is not pushed, so there is no forward history.
        HelpDocumentInfo previous = _backStack.Pop();
        return Show(previous, clearHistory: false);
    }

    public void Clear()
    {
        _backStack.Clear();
        CurrentDocument = null;
        CurrentView = null;
    }

    private HelpPaneContent Show(HelpDocumentInfo document, bool clearHistory, string? anchor = null)
    {
        if (clearHistory)
        {
            _backStack.Clear();
        }

        CurrentDocument = document;
        MetalOculusMarkdownDocumentHost view = new(document.Markdown, anchor)
        {
            IsEditable = false
        };
        // Each Show builds a new host. Forwarding its event lets subscribers attach once to this
        // controller rather than to every view.
        view.NavigationRequested += (_, args) => NavigationRequested?.Invoke(this, args);
        CurrentView = view;
        return new HelpPaneContent(document, view);
    }
}

public sealed record HelpPaneContent(HelpDocumentInfo Document, MetalOculusMarkdownDocumentHost View);
