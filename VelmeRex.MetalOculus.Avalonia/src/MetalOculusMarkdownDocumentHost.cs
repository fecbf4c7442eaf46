/*
 * Hosts a markdown document as a rendered preview with an optional side-by-side source editor.
 * SetMarkdown stores the text in _markdown and passes it to ApplyPreviewMarkdown. That method
 * turns backticked .md references into links and, when a preview context is set, rewrites local
 * images before giving the result to the viewer. Entering edit mode builds the editor on first
 * use. Each user edit marks the document dirty and restarts two debounces: a 150 ms preview
 * refresh that keeps the preview near the caret's line, and a 450 ms SaveRequested. Scroll
 * alignment waits for the viewer's layout through SchedulePendingAlign, where a generation counter
 * drops stale requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.TextMate;
using MarkView.Avalonia;
using MarkView.Avalonia.Rendering;
using Markdig;
using Markdig.Syntax;
using System.Text.RegularExpressions;
using Markdig.Extensions.AutoIdentifiers;
using Markdig.Renderers.Html;
using Markdig.Syntax.Inlines;
using TextMateSharp.Grammars;

namespace VelmeRex.MetalOculus.Avalonia;

public sealed partial class MetalOculusMarkdownDocumentHost : UserControl
{
	/// <summary>
	/// Text payloads starting with this prefix are treated as internal attachment drags; the
	/// trimmed remainder after the prefix is the attachment path.
	/// </summary>
	private const string AttachmentDragPrefix = "dodalu-card-attachment:";

	/// <summary>
	/// Matches a backticked token ending in .md, with an optional leading ./ and an optional
	/// #fragment; e.g. `./docs/a.md#setup` gives path ./docs/a.md#setup. Matching is
	/// case-insensitive, so .MD also matches.
	/// </summary>
	private static readonly Regex InlineProjectDocumentReference = new(
		@"`(?<path>(?:\./)?[^\s`]+\.md(?:#[^\s`]*)?)`",
		RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

	/// <summary>
	/// Used only to compute heading ids; the GitHub auto-identifier option gives each heading an Id
	/// attribute derived from its text.
	/// </summary>
	private static readonly MarkdownPipeline HeadingPipeline = new MarkdownPipelineBuilder().UseSupportedExtensions().UseAutoIdentifiers(AutoIdentifierOptions.GitHub).Build();

	private readonly Grid _root;
	private readonly Grid _split;
	private readonly Border _editorChrome;
	private readonly Grid _previewHost;
	private readonly MarkdownViewer _markdownViewer;
	private readonly Button _editToggle;

	/// <summary>
	/// Created by EnsureEditor on the first entry into edit mode; it stays null while only the
	/// preview has been shown.
	/// </summary>
	private TextEditor? _editor;
	private string? _previewProjectRoot;
	private string? _previewSpecAbsolutePath;
	/// <summary>
	/// Each holds the source of a pending debounce; RestartDebounce replaces it on every edit and
	/// CancelDebounce clears it.
	/// </summary>
	private CancellationTokenSource? _previewDebounce;
	private CancellationTokenSource? _saveDebounce;
	private TextMate.Installation? _textMate;
	private RegistryOptions? _registryOptions;
	private bool _isEditing;
	/// <summary>
	/// Set while SyncEditorText or OnTextAreaTextPasted rewrite the document, so
	/// OnEditorTextChanged does not count those changes as user edits.
	/// </summary>
	private bool _updatingEditorText;
	/// <summary>
	/// Set by edits and inserts, cleared by SetMarkdown and MarkSaved; FlushSaveAsync and
	/// RequestSave do nothing while it is false.
	/// </summary>
	private bool _isDirty;
	private Func<Task<string?>>? _pasteMarkdownAsync;
	private Func<IDataTransfer, Task<string?>>? _attachmentDropMarkdownAsync;
	private Func<IDataTransfer, bool>? _attachmentDropCanAccept;

	/// <summary>
	/// Runs the parameterless constructor first, then loads the text and schedules a scroll to
	/// initialAnchor if one is given.
	/// </summary>
	public MetalOculusMarkdownDocumentHost(string markdown, string? initialAnchor = null)
		: this()
	{
		SetMarkdown(markdown, initialAnchor);
	}

	public event EventHandler<MarkdownDocumentNavigationRequestedEventArgs>? NavigationRequested;

	public event EventHandler<MarkdownDocumentSaveRequestedEventArgs>? SaveRequested;

	public bool IsEditing => _isEditing;

	public bool IsDirty => _isDirty;

	/// <summary>
	/// When set, Ctrl/Cmd+V in the editor awaits this first; a non-empty result is inserted, while
	/// null, empty or a thrown exception falls back to pasting clipboard text.
	/// </summary>
	public Func<Task<string?>>? PasteMarkdownAsync
	{
		get => _pasteMarkdownAsync;
		set => _pasteMarkdownAsync = value;
	}

	/// <summary>
	/// Converts a drop into markdown. It is called for drops whose text lacks the attachment
	/// prefix, and it is waited on synchronously for prefixed text when
	/// BuildMarkdownForAttachmentPath is unset.
	/// </summary>
	public Func<IDataTransfer, Task<string?>>? AttachmentDropMarkdownAsync
	{
		get => _attachmentDropMarkdownAsync;
		set => _attachmentDropMarkdownAsync = value;
	}

	/// <summary>
	/// Lets drag-over accept other drags as well as prefixed attachment text.
	/// </summary>
	public Func<IDataTransfer, bool>? AttachmentDropCanAccept
	{
		get => _attachmentDropCanAccept;
		set => _attachmentDropCanAccept = value;
	}

	/// <summary>Project + spec paths for resolving relative images in the rendered preview.</summary>
	public void SetPreviewContext(string? projectRoot, string? specAbsolutePath)
	{
		// Whitespace-only paths become null, so the image rewriting in ApplyPreviewMarkdown is
		// skipped unless both paths are set.
		_previewProjectRoot = string.IsNullOrWhiteSpace(projectRoot) ? null : projectRoot;
		_previewSpecAbsolutePath = string.IsNullOrWhiteSpace(specAbsolutePath) ? null : specAbsolutePath;
		if (!string.IsNullOrWhiteSpace(_previewProjectRoot))
		{
			// Trimming trailing separators and then appending exactly one makes the base URI a
			// directory, so relative images resolve inside the root rather than next to it; a root
			// given with or without a trailing separator ends up the same.
			var root = Path.GetFullPath(_previewProjectRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			_markdownViewer.BaseUri = new Uri(root + Path.DirectorySeparatorChar);
		}

		// Re-renders with the new context without jumping back to the initial anchor.
		ApplyPreviewMarkdown(_markdown, scrollToInitialAnchor: false);
	}

	private string? _initialAnchor;
	/// <summary>
	/// The last requested 1-based source line and the distance from the viewport top at which to
	/// show it, read by ApplyPendingSourceLineAlign.
	/// </summary>
	private int _pendingAlignLine;
	private double _pendingAlignOffsetY;
	/// <summary>
	/// LayoutUpdated handler of the currently scheduled align, kept so that the next schedule, or
	/// the handler's own first run, can detach it.
	/// </summary>
	private EventHandler? _pendingAlignLayoutHandler;
	/// <summary>
	/// Incremented by each SchedulePendingAlign call; a scheduled align runs only if its captured
	/// value is still current.
	/// </summary>
	private int _alignGeneration;
	private Func<string, string>? _buildMarkdownForAttachmentPath;
	/// <summary>
	/// Set around the insertion in OnEditorDrop; a drop that arrives while it is set is ignored.
	/// </summary>
	private bool _processingAttachmentDrop;

	/// <summary>Optional formatter for a single dragged attachment path.</summary>
	public Func<string, string>? BuildMarkdownForAttachmentPath
	{
		get => _buildMarkdownForAttachmentPath;
		set => _buildMarkdownForAttachmentPath = value;
	}

	private bool _isEditable;

	public bool IsEditable
	{
		get => _isEditable;
		set
		{
			_isEditable = value;
			_editToggle.IsVisible = value;
			// Making the host read-only while editing leaves edit mode, which also starts a flush
			// of any pending save.
			if (!value && _isEditing)
			{
				SetEditing(false);
			}
		}
	}

	internal int PendingAlignLine => _pendingAlignLine;

	internal double PendingAlignOffsetY => _pendingAlignOffsetY;

	public string Markdown
	{
		// While editing, the editor text is the live value. The setter keeps the current initial
		// anchor, so a new value scrolls to that anchor again.
		get => _editor is not null && _isEditing ? _editor.Text : _markdown;
		set => SetMarkdown(value, _initialAnchor);
	}

	private string _markdown = string.Empty;

	public void SetMarkdown(string markdown, string? initialAnchor = null)
	{
		// Null becomes empty, so later string operations need no null checks.
		_markdown = markdown ?? string.Empty;
		_initialAnchor = initialAnchor;
		// Loading text resets dirty state. The editor, if it exists, is overwritten through
		// SyncEditorText, so the change does not count as an edit.
		_isDirty = false;
		ApplyPreviewMarkdown(_markdown, scrollToInitialAnchor: true);
		SyncEditorText(_markdown);
	}

	public void MarkSaved(string? markdown = null)
	{
		// Sets the baseline to the given text, else to the editor text while editing, else leaves
		// _markdown unchanged.
		if (markdown is not null)
		{
			_markdown = markdown;
		}
		else if (_isEditing && _editor is not null)
		{
			_markdown = _editor.Text;
		}

		_isDirty = false;
	}

	public async Task FlushSaveAsync()
	{
		// Cancelling the pending debounce first stops a timed RequestSave from raising a second
		// event for the same text.
		CancelDebounce(ref _saveDebounce);
		if (!_isDirty)
		{
			return;
		}

		// Handlers may set SaveTask on the args, and it is awaited so callers know when the save
		// finishes; _isDirty is not cleared here, that is left to MarkSaved.
		var args = new MarkdownDocumentSaveRequestedEventArgs(Markdown);
		SaveRequested?.Invoke(this, args);
		if (args.SaveTask is not null)
		{
			await args.SaveTask;
		}
	}

	public void SetEditing(bool editing)
	{
		// A host that is not editable is forced into preview mode whatever is requested.
		if (!IsEditable)
		{
			editing = false;
		}

		if (_isEditing == editing)
		{
			return;
		}

		if (!editing)
		{
			// The flush reads Markdown before its first await, while _isEditing is still true, so
			// it captures the editor text; then that text is copied into _markdown for the
			// preview.
			_ = FlushSaveAsync();
			if (_editor is not null)
			{
				_markdown = _editor.Text;
			}

			ApplyPreviewMarkdown(_markdown, scrollToInitialAnchor: false);
		}
		else
		{
			// The editor is built on first use and given the current text, because _markdown may
			// have changed while the editor was hidden.
			EnsureEditor();
			SyncEditorText(_markdown);
		}

		// _isEditing changes only after the text handoff above, so the flush and the Markdown
		// getter read from the right source.
		_isEditing = editing;
		ApplyEditToggleChrome();

		if (editing)
		{
			// Editor and preview share the width equally, with the editor on the left.
			_split.ColumnDefinitions = new ColumnDefinitions("*,*");
			_editorChrome.IsVisible = true;
			Grid.SetColumn(_editorChrome, 0);
			Grid.SetColumn(_previewHost, 1);
			// Focus is posted to the dispatcher rather than set directly, so it runs after the
			// current layout changes are processed.
			Dispatcher.UIThread.Post(() => _editor?.Focus());
		}
		else
		{
			_split.ColumnDefinitions = new ColumnDefinitions("*");
			_editorChrome.IsVisible = false;
			Grid.SetColumn(_previewHost, 0);
		}
	}

	/// <summary>
	/// Align the given 1-based source line in the preview viewport, falling back to its heading anchor if one exists.
	/// </summary>
	internal void ScrollSourceLineIntoView(int sourceLine, double viewportOffsetY)
	{
		_pendingAlignLine = Math.Max(1, sourceLine);
		_pendingAlignOffsetY = double.IsFinite(viewportOffsetY) ? Math.Max(0, viewportOffsetY) : 0;
		SchedulePendingAlign(ApplyPendingSourceLineAlign);
	}

	/// <summary>
	/// Live-preview markdown without resetting scroll position.
	/// </summary>
	internal void TryUpdatePreviewMarkdown(string markdown)
	{
		_markdown = markdown ?? string.Empty;
		// Clearing the initial anchor stops a later set of Markdown from jumping back to it.
		_initialAnchor = null;
		ApplyPreviewMarkdown(_markdown, scrollToInitialAnchor: false);
		// Re-applies the stored line alignment after the new text is laid out, so the preview
		// stays where the editor is.
		SchedulePendingAlign(ApplyPendingSourceLineAlign);
	}

	/// <summary>Resolve the innermost heading anchor at or before the given 1-based source line.</summary>
	internal static string? FindHeadingAnchorForSourceLine(string? markdown, int sourceLine)
	{
		if (sourceLine < 1 || string.IsNullOrEmpty(markdown))
		{
			return null;
		}

		var document = Markdig.Markdown.Parse(markdown, HeadingPipeline);
		// Markdig block line numbers are zero-based.
		var zeroBasedLine = sourceLine - 1;
		string? anchor = null;
		var anchorLine = -1;
		foreach (var heading in document.Descendants<HeadingBlock>())
		{
			if (heading.Line > zeroBasedLine || heading.Line < anchorLine)
			{
				continue;
			}

			var attributes = heading.GetAttributes();
			var id = attributes.Id;
			// A heading without an id is passed over, so an earlier heading's anchor can still
			// win.
			if (string.IsNullOrWhiteSpace(id))
			{
				continue;
			}

			anchor = id;
			anchorLine = heading.Line;
		}

		return anchor;
	}

	internal static string LinkifyProjectDocumentReferences(string markdown)
	{
		return InlineProjectDocumentReference.Replace(markdown, match =>
		{
			var end = match.Index + match.Length;
			// A reference already wrapped as [`x.md`] is left unchanged, so running this on its
			// own output changes nothing.
			if (match.Index > 0 && markdown[match.Index - 1] == '['
				&& end < markdown.Length && markdown[end] == ']')
			{
				return match.Value;
			}

			var path = match.Groups["path"].Value.Trim();
			// E.g. `./a.md#b` becomes [`./a.md#b`](./a.md#b), a clickable link whose target is the
			// same path.
			return $"[`{path}`]({path})";
		});
	}

	private void ApplyPreviewMarkdown(string markdown, bool scrollToInitialAnchor)
	{
		var preview = LinkifyProjectDocumentReferences(markdown);
		if (!string.IsNullOrWhiteSpace(_previewProjectRoot)
			&& !string.IsNullOrWhiteSpace(_previewSpecAbsolutePath))
		{
			// Local image rewriting needs both the project root and the spec path.
			preview = MarkdownLocalResourceResolver.LinkifyLocalImages(
				preview,
				_previewProjectRoot!,
				_previewSpecAbsolutePath!);
		}

		// Assigning only on a real change avoids a redundant re-render when the text is identical.
		if (!string.Equals(_markdownViewer.Markdown, preview, StringComparison.Ordinal))
		{
			_markdownViewer.Markdown = preview;
		}

		if (scrollToInitialAnchor && !string.IsNullOrWhiteSpace(_initialAnchor))
		{
			// The anchor scroll is deferred through SchedulePendingAlign, so it runs after the
			// viewer has processed the new text.
			SchedulePendingAlign(() => TryScrollToAnchor(_initialAnchor));
		}
	}

	private void EnsureEditor()
	{
		if (_editor is not null)
		{
			return;
		}

		_editor = CreateEditor();
		// Tunnel routing with handledEventsToo lets OnHostKeyDown see Ctrl/Cmd+S and V before the
		// editor's inner text area handles them.
		_editor.AddHandler(InputElement.KeyDownEvent, OnHostKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
		WireEditorAttachmentIntercept(_editor);
		// The editor is wrapped in a syntax help shell, and that shell becomes the chrome's child.
		_editorChrome.Child = MarkdownSyntaxHelp.CreateShell(
			_editor,
			MarkdownSyntaxHelpScope.Document,
			overlayLeft: true);
		// Drops bubble from any inner editor layer up to the chrome, where they are handled.
		WireEditorDropTargets(_editor, _editorChrome);

		// The change event is hooked before SyncEditorText; the change that sync makes is filtered
		// out by _updatingEditorText.
		_editor.TextChanged += OnEditorTextChanged;
		EnsureTextMate();
		ApplyTheme();
		SyncEditorText(_markdown);
	}

	private void SyncEditorText(string markdown)
	{
		if (_editor is null)
		{
			return;
		}

		_updatingEditorText = true;
		try
		{
			// A missing document is created with the text; otherwise the text is replaced only
			// when it differs, so an unchanged document is not rewritten.
			if (_editor.Document is null)
			{
				_editor.Document = new TextDocument(markdown);
			}
			else if (!string.Equals(_editor.Text, markdown, StringComparison.Ordinal))
			{
				_editor.Document.Text = markdown;
			}
		}
		finally
		{
			_updatingEditorText = false;
		}
	}

	private void OnEditorTextChanged(object? sender, EventArgs e)
	{
		// Changes made by this code, or made outside edit mode, do not count as user edits.
		if (_updatingEditorText || !_isEditing)
		{
			return;
		}

		_isDirty = true;
		QueuePreviewRefresh();
		QueueSave();
	}

	private void QueuePreviewRefresh()
	{
		var token = RestartDebounce(ref _previewDebounce);
		_ = DebounceAsync(token, 150, RefreshPreviewFromEditor);
	}

	private void QueueSave()
	{
		var token = RestartDebounce(ref _saveDebounce);
		_ = DebounceAsync(token, 450, RequestSave);
	}

	/// <summary>
	/// Waits delayMs, then runs action on the UI thread. A cancel during the wait throws into the
	/// catch, and the token check covers a cancel that lands just as the delay ends.
	/// </summary>
	private async Task DebounceAsync(CancellationToken token, int delayMs, Action action)
	{
		try
		{
			await Task.Delay(delayMs, token);
			if (token.IsCancellationRequested)
			{
				return;
			}

			// Runs inline when already on the UI thread and is marshalled there otherwise, because
			// every action passed in touches controls.
			if (Dispatcher.UIThread.CheckAccess())
			{
				action();
			}
			else
			{
				await Dispatcher.UIThread.InvokeAsync(action);
			}
		}
		catch (OperationCanceledException)
		{
			// Debounce reset by subsequent edit.
		}
	}

	/// <summary>
	/// Cancels and disposes the previous source, so an earlier DebounceAsync still waiting ends
	/// without running. Each edit therefore pushes the action out by the full delay; e.g. edits 100
	/// ms apart save only 450 ms after the last one.
	/// </summary>
	private static CancellationToken RestartDebounce(ref CancellationTokenSource? source)
	{
		source?.Cancel();
		source?.Dispose();
		source = new CancellationTokenSource();
		return source.Token;
	}

	/// <summary>
	/// Leaves the field null; the next RestartDebounce creates a fresh source.
	/// </summary>
	private static void CancelDebounce(ref CancellationTokenSource? source)
	{
		source?.Cancel();
		source?.Dispose();
		source = null;
	}

	private void RefreshPreviewFromEditor()
	{
		if (_editor is null)
		{
			return;
		}

		// The caret line and its height on screen are stored first. The align that
		// TryUpdatePreviewMarkdown schedules then supersedes this one and reads the same stored
		// values.
		var align = CaptureCaretAlign();
		if (align is { } alignValue)
		{
			ScrollSourceLineIntoView(alignValue.Line, alignValue.OffsetY);
		}

		TryUpdatePreviewMarkdown(_editor.Text);
	}

	private (int Line, double OffsetY)? CaptureCaretAlign()
	{
		if (_editor is null)
		{
			return null;
		}

		var caret = _editor.TextArea.Caret;
		var sourceLine = Math.Max(1, caret.Line);
		var textView = _editor.TextArea.TextView;
		double offsetY;
		try
		{
			// The caret line's top minus the scroll position, clamped to stay 24 pixels from each
			// edge; e.g. a top of 500 with scroll 300 gives 200, while a top of 310 gives 10,
			// which is raised to 24.
			offsetY = textView.GetVisualTopByDocumentLine(sourceLine) - textView.ScrollOffset.Y;
			offsetY = Math.Clamp(offsetY, 24, Math.Max(24, textView.Bounds.Height - 24));
		}
		catch
		{
			// If the visual lookup throws, the line is placed about a third of the way down, but
			// never less than 24 pixels.
			offsetY = Math.Max(24, textView.Bounds.Height * 0.35);
		}

		return (sourceLine, offsetY);
	}

	private void SchedulePendingAlign(Action align)
	{
		ArgumentNullException.ThrowIfNull(align);
		// Detaches any earlier pending handler, so only the newest align listens for layout.
		if (_pendingAlignLayoutHandler is not null)
		{
			_markdownViewer.LayoutUpdated -= _pendingAlignLayoutHandler;
			_pendingAlignLayoutHandler = null;
		}

		// The captured generation lets a superseded InvokeAlign that is already posted notice the
		// change and do nothing.
		var generation = ++_alignGeneration;

		void InvokeAlign()
		{
			if (generation != _alignGeneration)
			{
				return;
			}

			align();
		}

		// Detaches itself on the first layout pass, so that trigger fires only once.
		void OnLayoutUpdated(object? s, EventArgs args)
		{
			if (_pendingAlignLayoutHandler is not null)
			{
				_markdownViewer.LayoutUpdated -= _pendingAlignLayoutHandler;
				_pendingAlignLayoutHandler = null;
			}

			InvokeAlign();
		}

		_pendingAlignLayoutHandler = OnLayoutUpdated;
		_markdownViewer.LayoutUpdated += _pendingAlignLayoutHandler;
		// The align is tried both on the next layout update and at Loaded priority; both may run,
		// because the generation stays the same between them.
		Dispatcher.UIThread.Post(InvokeAlign, DispatcherPriority.Loaded);
	}

	private void ApplyPendingSourceLineAlign()
	{
		// Zero means no line has been requested yet.
		if (_pendingAlignLine <= 0)
		{
			return;
		}

		// The proportional scroll is tried first; the heading anchor is only a fallback when there
		// is no scroll viewer or nothing to scroll.
		if (TryScrollToSourceLineFraction(_pendingAlignLine, _pendingAlignOffsetY))
		{
			return;
		}

		var anchor = FindHeadingAnchorForSourceLine(_markdown, _pendingAlignLine);
		if (!string.IsNullOrWhiteSpace(anchor))
		{
			TryScrollToAnchor(anchor!);
		}
	}

	private bool TryScrollToSourceLineFraction(int sourceLine, double viewportOffsetY)
	{
		var scroll = FindDescendantScrollViewer(_markdownViewer);
		if (scroll is null)
		{
			return false;
		}

		var totalLines = Math.Max(1, CountLines(_markdown));
		var fraction = Math.Clamp((sourceLine - 1) / (double)Math.Max(1, totalLines - 1), 0, 1);
		var maxScroll = Math.Max(0, scroll.Extent.Height - scroll.Viewport.Height);
		// Returning false when the content fits in the viewport lets the caller try the anchor
		// instead.
		if (maxScroll <= 0)
		{
			return false;
		}

		var targetY = fraction * maxScroll;
		if (double.IsFinite(viewportOffsetY))
		{
			var viewport = scroll.Viewport.Height;
			if (viewport > 0)
			{
				targetY = Math.Max(0, targetY - Math.Clamp(viewportOffsetY, 0, viewport));
			}
		}

		scroll.Offset = new Vector(scroll.Offset.X, Math.Clamp(targetY, 0, maxScroll));
		return true;
	}

	/// <summary>
	/// Counts newlines plus one, so empty text counts as one line and a trailing newline adds an
	/// empty last line.
	/// </summary>
	private static int CountLines(string? text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return 1;
		}

		var count = 1;
		foreach (var ch in text)
		{
			if (ch == '\n')
			{
				count++;
			}
		}

		return count;
	}

	/// <summary>
	/// Depth-first search that returns the first ScrollViewer found, the root itself included; a
	/// null root gives null.
	/// </summary>
	private static ScrollViewer? FindDescendantScrollViewer(Visual? root)
	{
		if (root is ScrollViewer self)
		{
			return self;
		}

		foreach (var child in root?.GetVisualChildren() ?? Enumerable.Empty<Visual>())
		{
			if (child is not Visual visualChild)
			{
				continue;
			}

			var found = FindDescendantScrollViewer(visualChild);
			if (found is not null)
			{
				return found;
			}
		}

		return null;
	}

	private void TryScrollToAnchor(string anchor)
	{
		try
		{
			_markdownViewer.ScrollToAnchor(anchor);
		}
		catch
		{
			// Anchor may not exist in current layout pass.
		}
	}

	private void OnLinkClicked(object? sender, LinkClickedEventArgs e)
	{
		// An empty link is consumed with no action.
		var destination = e.Url?.Trim();
		if (string.IsNullOrWhiteSpace(destination))
		{
			e.Handled = true;
			return;
		}

		// http and https links open with the system's default handler through shell execution;
		// other absolute schemes fall through.
		if (Uri.TryCreate(destination, UriKind.Absolute, out var absoluteUri)
			&& (absoluteUri.Scheme == Uri.UriSchemeHttp || absoluteUri.Scheme == Uri.UriSchemeHttps))
		{
			try
			{
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(absoluteUri.AbsoluteUri)
				{
					UseShellExecute = true,
				});
			}
			catch
			{
				// Open in external browser; failure is non-fatal.
			}

			e.Handled = true;
			return;
		}

		var repoDestination = destination;
		if (Uri.TryCreate(destination, UriKind.Absolute, out var fileUri) && fileUri.IsFile)
		{
			repoDestination = fileUri.AbsolutePath.TrimStart('/');
		}
		else if (destination.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
		{
			e.Handled = true;
			return;
		}

		// Everything else, including relative paths, fragments and other schemes such as mailto:,
		// goes to NavigationRequested listeners.
		NavigationRequested?.Invoke(this, new MarkdownDocumentNavigationRequestedEventArgs(repoDestination));
		e.Handled = true;
	}

	private Button CreateEditToggleButton()
	{
		var icon = new TextBlock
		{
			Text = "✎",
			FontSize = 16,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		};

		// A fixed 36-pixel button anchored top-right, whose raised ZIndex keeps it drawn above
		// sibling content.
		var button = new Button
		{
			Width = 36,
			Height = 36,
			Padding = new Thickness(0),
			Margin = new Thickness(0, 12, 12, 0),
			HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Top,
			HorizontalContentAlignment = HorizontalAlignment.Center,
			VerticalContentAlignment = VerticalAlignment.Center,
			ZIndex = 10,
			Cursor = new Cursor(StandardCursorType.Hand),
			Content = icon,
		};
		return button;
	}

	private void ApplyEditToggleChrome()
	{
		ToolTip.SetTip(_editToggle, _isEditing ? "Exit edit mode" : "Edit markdown");
		_editToggle.Opacity = _isEditing ? 1 : 0.92;
	}

	private void RequestSave()
	{
		// Runs from the save debounce and raises nothing if the document was marked saved in the
		// meantime; unlike FlushSaveAsync, it does not await a SaveTask set by handlers.
		if (!_isDirty)
		{
			return;
		}

		SaveRequested?.Invoke(this, new MarkdownDocumentSaveRequestedEventArgs(Markdown));
	}

	private void OnHostKeyDown(object? sender, KeyEventArgs e)
	{
		if (!_isEditing)
		{
			return;
		}

		// Either Control or Meta counts as the command key, which covers both the Ctrl and Cmd
		// shortcut conventions.
		var commandKey = e.KeyModifiers.HasFlag(KeyModifiers.Control)
			|| e.KeyModifiers.HasFlag(KeyModifiers.Meta);
		// Save flushes at once instead of waiting for the debounce.
		if (commandKey && e.Key == Key.S)
		{
			e.Handled = true;
			_ = FlushSaveAsync();
			return;
		}

		// Paste is taken over completely so PasteMarkdownAsync can turn clipboard content into
		// markdown; a key press that was already handled is left alone.
		if (commandKey
			&& e.Key == Key.V
			&& !e.Handled)
		{
			e.Handled = true;
			_ = HandlePasteAsync();
		}
	}

	private void WireEditorAttachmentIntercept(TextEditor editor)
	{
		editor.Options.EnableTextDragDrop = false;
		var textArea = editor.TextArea;
		// Both typed input and the editor's own paste are checked for the attachment prefix.
		textArea.TextEntering += OnTextAreaTextEntering;
		textArea.TextPasted += OnTextAreaTextPasted;
	}

	private void WireEditorDropTargets(TextEditor editor, Control dropRoot)
	{
		var textArea = editor.TextArea;
		var textView = textArea.TextView;
		Control[] dropSurfaces =
		[
			dropRoot,
			editor,
			textArea,
			textView,
		];

		// Every layer of the editor allows drops and answers drag-over, since the pointer may be
		// over any of them.
		foreach (var surface in dropSurfaces)
		{
			DragDrop.SetAllowDrop(surface, true);
			surface.AddHandler(DragDrop.DragOverEvent, OnEditorDragOver, RoutingStrategies.Bubble, handledEventsToo: false);
		}

		// Drop is handled only on the outer root; handledEventsToo makes it fire even if an inner
		// layer has marked the event handled.
		dropRoot.AddHandler(DragDrop.DropEvent, OnEditorDrop, RoutingStrategies.Bubble, handledEventsToo: true);
	}

	private void OnTextAreaTextEntering(object? sender, TextInputEventArgs e)
	{
		if (!_isEditing || string.IsNullOrEmpty(e.Text))
		{
			return;
		}

		var markdown = TryBuildMarkdownFromAttachmentPayload(e.Text);
		if (markdown is null)
		{
			return;
		}

		// Handling the entering text cancels its normal insertion, and the built markdown is
		// inserted at the caret instead.
		e.Handled = true;
		InsertAtCaret(markdown);
	}

	private void OnTextAreaTextPasted(object? sender, TextEventArgs e)
	{
		if (!_isEditing || _editor is null || string.IsNullOrEmpty(e.Text))
		{
			return;
		}

		var markdown = TryBuildMarkdownFromAttachmentPayload(e.Text);
		if (markdown is null)
		{
			return;
		}

		var document = _editor.Document;
		// The pasted text should sit just before the caret, and it is replaced only if it is
		// really there; e.g. a 30-character paste ending at offset 100 is looked for at offset 70.
		var removeOffset = _editor.CaretOffset - e.Text.Length;
		if (removeOffset < 0 || document.GetText(removeOffset, e.Text.Length) != e.Text)
		{
			return;
		}

		// The flag suppresses OnEditorTextChanged during the swap; dirty state and both debounces
		// are set once afterwards.
		_updatingEditorText = true;
		try
		{
			document.Remove(removeOffset, e.Text.Length);
			document.Insert(removeOffset, markdown);
			_editor.CaretOffset = removeOffset + markdown.Length;
		}
		finally
		{
			_updatingEditorText = false;
		}

		_isDirty = true;
		QueuePreviewRefresh();
		QueueSave();
	}

	private string? TryBuildMarkdownFromAttachmentPayload(string? text)
	{
		if (string.IsNullOrWhiteSpace(text)
			|| !text.StartsWith(AttachmentDragPrefix, StringComparison.Ordinal))
		{
			return null;
		}

		var path = text[AttachmentDragPrefix.Length..].Trim();
		if (string.IsNullOrWhiteSpace(path))
		{
			return null;
		}

		// A path formatter takes precedence. Otherwise the drop callback gets a transfer holding
		// the original text and is waited on synchronously, and null comes back when neither
		// callback is set.
		if (_buildMarkdownForAttachmentPath is not null)
		{
			return _buildMarkdownForAttachmentPath(path);
		}

		if (_attachmentDropMarkdownAsync is null)
		{
			return null;
		}

		var data = new DataTransfer();
		data.Add(DataTransferItem.CreateText(text));
		return _attachmentDropMarkdownAsync(data).GetAwaiter().GetResult();
	}

	private void OnEditorDragOver(object? sender, DragEventArgs e)
	{
		if (!_isEditing || !CanAcceptAttachmentDrop(e.DataTransfer))
		{
			return;
		}

		// Internal attachment drags allow copy or move, other accepted drags allow copy only, and
		// drags that are not accepted are left unhandled.
		e.DragEffects = IsInternalAttachmentDragData(e.DataTransfer)
			? DragDropEffects.Copy | DragDropEffects.Move
			: DragDropEffects.Copy;
		e.Handled = true;
	}

	private async void OnEditorDrop(object? sender, DragEventArgs e)
	{
		if (_processingAttachmentDrop
			|| !_isEditing
			|| _editor is null)
		{
			return;
		}

		var payload = e.DataTransfer?.TryGetText();
		// Prefixed attachment text is converted first. Only if that yields nothing is the whole
		// transfer offered to AttachmentDropMarkdownAsync, and an exception from it ends the drop
		// with nothing inserted.
		var markdown = TryBuildMarkdownFromAttachmentPayload(payload);
		if (markdown is null && e.DataTransfer is not null && _attachmentDropMarkdownAsync is not null)
		{
			try
			{
				markdown = await _attachmentDropMarkdownAsync(e.DataTransfer);
			}
			catch
			{
				return;
			}
		}

		if (string.IsNullOrEmpty(markdown))
		{
			return;
		}

		// The event is marked handled only once there is markdown to insert, which goes at the
		// text position under the pointer.
		e.Handled = true;
		_processingAttachmentDrop = true;
		try
		{
			InsertAtOffset(GetDropCaretOffset(e), markdown);
		}
		finally
		{
			_processingAttachmentDrop = false;
		}
	}

	private static bool IsInternalAttachmentDragData(IDataTransfer? dataTransfer)
	{
		var payload = dataTransfer?.TryGetText();
		return !string.IsNullOrWhiteSpace(payload)
			&& payload.StartsWith(AttachmentDragPrefix, StringComparison.Ordinal);
	}

	private int GetDropCaretOffset(DragEventArgs e)
	{
		if (_editor is null)
		{
			return 0;
		}

		var textView = _editor.TextArea.TextView;
		try
		{
			var point = e.GetPosition(textView);
			// The pointer position is relative to the visible area, so the scroll offsets are
			// added to get document coordinates before mapping to a text position.
			var documentPoint = new Point(
				point.X + textView.ScrollOffset.X,
				point.Y + textView.ScrollOffset.Y);
			var position = textView.GetPosition(documentPoint);
			if (position is not null && _editor.Document is not null)
			{
				return _editor.Document.GetOffset(position.Value.Location);
			}
		}
		catch
		{
			// Fall back to current caret when pointer-to-offset mapping is unavailable.
		}

		// The caret is used when the pointer maps to no text position or the mapping throws.
		return _editor.CaretOffset;
	}

	private bool CanAcceptAttachmentDrop(IDataTransfer? dataTransfer)
	{
		// The host callback is asked first; prefixed attachment text is accepted whatever it
		// answers.
		if (_attachmentDropCanAccept is not null && _attachmentDropCanAccept(dataTransfer!))
		{
			return true;
		}

		return IsInternalAttachmentDragData(dataTransfer);
	}

	private static bool IsInternalAttachmentDragPayload(IDataTransfer dataTransfer)
	{
		return IsInternalAttachmentDragData(dataTransfer);
	}

	private async Task HandlePasteAsync()
	{
		if (!_isEditing || _editor is null)
		{
			return;
		}

		// A null or empty result from the callback also falls through to plain clipboard text.
		if (_pasteMarkdownAsync is not null)
		{
			try
			{
				var markdown = await _pasteMarkdownAsync();
				if (!string.IsNullOrEmpty(markdown))
				{
					InsertAtCaret(markdown);
					return;
				}
			}
			catch
			{
				// Fall through to plain-text paste from the clipboard object.
			}
		}

		await PastePlainTextFromClipboardAsync();
	}

	private async Task PastePlainTextFromClipboardAsync()
	{
		if (_editor is null)
		{
			return;
		}

		// The clipboard comes from the top-level window that hosts this control; without one,
		// nothing is pasted.
		var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
		if (clipboard is null)
		{
			return;
		}

		string? text = null;
		try
		{
			text = await clipboard.TryGetTextAsync();
		}
		catch (TimeoutException)
		{
			// Clipboard read timed out; drop the paste.
			return;
		}

		if (string.IsNullOrEmpty(text))
		{
			return;
		}

		// Clipboard text carrying the attachment prefix becomes markdown; any other text is
		// inserted as it is.
		var markdown = TryBuildMarkdownFromAttachmentPayload(text);
		if (markdown is not null)
		{
			InsertAtCaret(markdown);
			return;
		}

		InsertAtCaret(text);
	}

	private void InsertAtCaret(string text)
	{
		// Serves typed, pasted and callback markdown; drops call InsertAtOffset directly with the
		// pointer position.
		if (_editor is null || string.IsNullOrEmpty(text))
		{
			return;
		}

		// A selection is removed first, so the text takes its place.
		if (_editor.SelectionLength > 0)
		{
			_editor.Document.Remove(_editor.SelectionStart, _editor.SelectionLength);
		}

		InsertAtOffset(_editor.CaretOffset, text);
	}

	private void InsertAtOffset(int offset, string text)
	{
		if (_editor is null || string.IsNullOrEmpty(text))
		{
			return;
		}

		// The offset is clamped to the document; e.g. 500 in a 300-character text inserts at the
		// end.
		offset = Math.Clamp(offset, 0, _editor.Document?.TextLength ?? 0);
		if (_editor.Document is null)
		{
			_editor.Document = new TextDocument(text);
			_editor.CaretOffset = text.Length;
		}
		else
		{
			_editor.Document.Insert(offset, text);
			_editor.CaretOffset = offset + text.Length;
		}

		// Marks the document dirty and restarts the preview and save debounces for the inserted
		// text.
		_isDirty = true;
		QueuePreviewRefresh();
		QueueSave();
	}

	private static TextEditor CreateEditor()
	{
		var editor = new TextEditor
		{
			ShowLineNumbers = false,
			WordWrap = true,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			FontFamily = new FontFamily("Cascadia Mono, Consolas, Courier New, monospace"),
			FontSize = 15,
		};
		// Links are not clickable in the source view, and tabs become two spaces.
		editor.Options.EnableHyperlinks = false;
		editor.Options.EnableEmailHyperlinks = false;
		editor.Options.EnableTextDragDrop = false;
		editor.Options.ConvertTabsToSpaces = true;
		editor.Options.IndentationSize = 2;
		return editor;
	}

	private void EnsureTextMate()
	{
		if (_textMate is not null || _editor is null)
		{
			return;
		}

		try
		{
			// The highlighting theme follows the variant active at install time; ApplyTheme
			// switches it later.
			var themeName = ActualThemeVariant == ThemeVariant.Dark
				? ThemeName.DarkPlus
				: ThemeName.LightPlus;
			_registryOptions = new RegistryOptions(themeName);
			_textMate = _editor.InstallTextMate(_registryOptions);
			// The markdown grammar is looked up by the .md extension; if none is found, the editor
			// has no grammar.
			var markdownLanguage = _registryOptions.GetLanguageByExtension(".md");
			if (markdownLanguage is not null)
			{
				_textMate.SetGrammar(_registryOptions.GetScopeByLanguageId(markdownLanguage.Id));
			}
		}
		catch
		{
			// Textmate bundles missing; plain text still edits and autosaves.
		}
	}

	private void ApplyTheme()
	{
		// Any variant other than Dark uses the light palette.
		var dark = ActualThemeVariant == ThemeVariant.Dark;
		var background = Color.Parse(dark ? "#111418" : "#f5f7fa");
		var border = Color.Parse(dark ? "#343d4a" : "#d8dee8");
		var foreground = Color.Parse(dark ? "#f7f9fc" : "#111827");

		_root.Background = new SolidColorBrush(background);
		_previewHost.Background = new SolidColorBrush(background);
		_editorChrome.Background = new SolidColorBrush(background);
		_editorChrome.BorderBrush = new SolidColorBrush(border);

		_editToggle.Background = new SolidColorBrush(Color.Parse(dark ? "#1b212b" : "#ffffff"));
		_editToggle.Foreground = new SolidColorBrush(foreground);
		// The icon TextBlock gets the same foreground, so it matches the button's colour.
		if (_editToggle.Content is TextBlock toggleLabel)
		{
			toggleLabel.Foreground = _editToggle.Foreground;
		}

		ApplyEditToggleChrome();

		if (_editor is not null)
		{
			_editor.Background = new SolidColorBrush(background);
			_editor.Foreground = new SolidColorBrush(foreground);
		}

		// TextMate colours are switched only when its installation succeeded.
		if (_textMate is not null && _registryOptions is not null)
		{
			try
			{
				var themeName = dark ? ThemeName.DarkPlus : ThemeName.LightPlus;
				_textMate.SetTheme(_registryOptions.LoadTheme(themeName));
			}
			catch
			{
				// Keep existing editor colors.
			}
		}
	}

	private void OnEditToggleClick(object? sender, RoutedEventArgs e)
	{
		SetEditing(!_isEditing);
	}

	/// <summary>
	/// Keeps brushes and highlighting in step with switches between light and dark.
	/// </summary>
	private void OnActualThemeVariantChanged(object? sender, EventArgs e)
	{
		ApplyTheme();
	}
}
