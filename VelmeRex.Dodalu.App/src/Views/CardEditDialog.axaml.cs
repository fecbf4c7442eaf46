/*
 * Runs an inline card editor inside a light-dismiss popup session. It holds a title, a Markdown
 * summary with a length counter, tag chips, a stage picker, a spec document link and attachments,
 * and in effort mode an initial estimate and a work log table. Title, summary, tag, stage and spec
 * changes each schedule a debounced save that builds a CardLiveEditPatch for the caller's persist
 * callback. A semaphore serializes these saves, and a save is skipped when a field signature
 * matches the last saved one. Estimate and work-entry changes go through their own callbacks at
 * once and update local copies only on success. Nested dialogs run with the host session's light
 * dismiss switched off, and ShowLiveAsync flushes pending edits on any close that is not a delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using VelmeRex.Dodalu.Core;
using static VelmeRex.Dodalu.Core.AttachmentCopySizing;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalOculus.Avalonia;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using VelmeRex.Dodalu.App;
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.App.Services;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class CardEditDialog : UserControl
{
    /// <summary>
    /// Absolute form of the project root. Spec paths, file existence checks and the
    /// inside-the-project test in TryMakeProjectRelative are all resolved against it.
    /// </summary>
    private readonly string _projectRoot;
    /// <summary>
    /// Normalized spec folder. It is the default location for new spec files, the picker's fallback
    /// start folder, and the base for normalizing stored spec paths.
    /// </summary>
    private readonly string _specDocumentsDirectory;
    private readonly Border _dialogRoot;
    private readonly TextBox _titleBox;
    private readonly TextEditor _summaryEditor;
    /// <summary>
    /// Line transformer attached to the summary editor's text view. RefreshSummaryCount keeps its
    /// Limit and OverBrush in step with the counter label.
    /// </summary>
    private readonly SummaryOverflowColorizer _summaryOverflowColorizer = new();
    private readonly Border _summaryChrome;
    private readonly TextBlock _summaryCountLabel;
    /// <summary>
    /// Summary length the board shows on a card face. The counter label and the overflow colorizer
    /// both compare the editor text against it.
    /// </summary>
    private readonly int _summaryDisplayLength;
    private readonly WrapPanel _selectedTagsPanel;
    private readonly StackPanel _stagePanel;
    private readonly Button _stageBox;
    private readonly Button _specLinkButton;
    private readonly Button _browseBackingDocButton;
    private readonly Button _clearSpecButton;
    private readonly CardAttachmentsSection _attachmentsSection;
    private readonly Button _deleteButton;
    /// <summary>
    /// Selected tag ids. TrySelectExistingTagId keeps at most 12 of them and blocks
    /// case-insensitive duplicates. RebuildSelectedTags drops any id that no longer has a tag in
    /// _availableTags.
    /// </summary>
    private readonly List<string> _selectedTagIds = new();
    /// <summary>
    /// Private copies of the board's tags, deduplicated by id. ApplyManagedTags replaces the
    /// contents in place when tag management returns a new list.
    /// </summary>
    private readonly List<TagDefinition> _availableTags;
    /// <summary>
    /// Caller-supplied callbacks, several of which may be null. The methods that call them test for
    /// null first, and the attachments section is hidden when its required callbacks are missing.
    /// </summary>
    private readonly Func<Control, Task<IReadOnlyList<TagDefinition>>> _manageTagsAsync;
    private readonly Func<CardLiveEditPatch, Task> _persistAsync;
    private readonly Func<Task> _openSpecAsync;
    private readonly Func<IReadOnlyList<string>, string, Task<IReadOnlyList<CardAttachment>>> _addAttachmentFilesAsync;
    private readonly Func<byte[], string, Task<CardAttachment>> _addAttachmentPasteAsync;
    private readonly Func<string, bool, Task> _removeAttachmentAsync;
    private readonly Func<string, bool, Task> _setAttachmentShowOnFaceAsync;
    private readonly Func<IReadOnlyList<string>, Task> _reorderAttachmentsAsync;
    private readonly Func<IReadOnlyList<Entry>, Control, Task<bool>> _confirmAttachmentCopyAsync;
    /// <summary>
    /// Effort mode shows the estimate field and the work log, widens the dialog, and makes
    /// ShowLiveAsync save the estimate on close.
    /// </summary>
    private readonly bool _useEffort;
    private readonly string _effortSuffix;
    private readonly string _cardId;
    /// <summary>
    /// Single-entry gate so only one PersistAsync body runs at a time. Without it, a debounced save
    /// and an explicit flush could overlap while the persist callback is awaited.
    /// </summary>
    private readonly SemaphoreSlim _persistGate = new(1, 1);
    private readonly Func<decimal?, Task> _setInitialEstimateAsync;
    private readonly Func<AddWorkDialogResult, Task<WorkEntry>> _addWorkAsync;
    private readonly Func<string, AddWorkDialogResult, Task<WorkEntry>> _updateWorkAsync;
    private readonly Func<string, Task> _deleteWorkAsync;
    private readonly Grid _initialEstimatePanel;
    private readonly TextBox _initialEstimateBox;
    private readonly StackPanel _workPanel;
    private readonly TextBlock _workTotalsText;
    private readonly StackPanel _workEntriesHost;
    private readonly Button _addWorkButton;
    /// <summary>
    /// Last estimate the caller accepted. It is used to restore the box after unparseable input, to
    /// skip unchanged saves, and in totals and autofill.
    /// </summary>
    private decimal? _initialEstimate;
    /// <summary>
    /// Local clones of the card's work entries. They change only after an add, edit or delete
    /// callback succeeds, and RebuildWorkEntries redraws them.
    /// </summary>
    private readonly List<WorkEntry> _workEntries = new();
    /// <summary>
    /// Project-relative spec path, or null. It counts as a spec only when
    /// BackingDocumentConventions.IsVersionedMarkdownPath accepts it.
    /// </summary>
    private string? _backingDoc;
    /// <summary>
    /// Open tag picker popup, cleared by its onClosed callback. While it is open, the non-generic
    /// RunWithHostLightDismissDisabledAsync does not turn host light dismiss back on.
    /// </summary>
    private Popup? _addTagPopup;
    /// <summary>
    /// Host popup session, set by ShowLiveAsync after construction. Completing it with true means
    /// delete and false means close. It is null before then, so every use goes through a
    /// null-conditional call.
    /// </summary>
    private LightDismissPopupSession<bool>? _session;
    /// <summary>
    /// Cancels the pending debounced save. SchedulePersist replaces it on each call and
    /// FlushPersistAsync clears it.
    /// </summary>
    private CancellationTokenSource? _persistCts;
    /// <summary>
    /// True while the constructor loads initial values, so changes made during setup do not trigger
    /// saves.
    /// </summary>
    private bool _suppressPersist;
    /// <summary>
    /// Signature of the last saved field set. PersistAsync skips the callback when the current
    /// signature equals it.
    /// </summary>
    private string? _lastPersistedSignature;

    /// <summary>
    /// Delay in milliseconds after the last title or summary change before saving. Tag, stage and
    /// spec changes pass immediate and skip the delay.
    /// </summary>
    private const int PersistDebounceMs = 280;
    /// <summary>
    /// Path geometry for the gear button in the tag picker header.
    /// </summary>
    private const string GearIconPath = "M19.43 12.98 C19.47 12.66 19.5 12.34 19.5 12 C19.5 11.66 19.47 11.33 19.42 11.02 L21.54 9.37 L19.54 5.91 L17.04 6.92 C16.52 6.52 15.97 6.2 15.34 5.95 L14.96 3.29 L10.96 3.29 L10.58 5.95 C9.96 6.2 9.39 6.53 8.89 6.92 L6.38 5.91 L4.38 9.37 L6.5 11.02 C6.45 11.34 6.42 11.67 6.42 12 C6.42 12.33 6.45 12.66 6.5 12.98 L4.38 14.63 L6.38 18.09 L8.89 17.08 C9.4 17.48 9.96 17.8 10.58 18.05 L10.96 20.71 L14.96 20.71 L15.34 18.05 C15.96 17.8 16.53 17.47 17.04 17.08 L19.54 18.09 L21.54 14.63 Z M12.96 15.5 C11.03 15.5 9.46 13.93 9.46 12 C9.46 10.07 11.03 8.5 12.96 8.5 C14.89 8.5 16.46 10.07 16.46 12 C16.46 13.93 14.89 15.5 12.96 15.5 Z";
    /// <summary>
    /// Icon geometry for the remove button when useCardArchive is true. CloseIconPath is used
    /// otherwise.
    /// </summary>
    private const string TrashIconPath = "M6 19 C6 20.1 6.9 21 8 21 H16 C17.1 21 18 20.1 18 19 V7 H6 V19 Z M19 4 H15.5 L14.5 3 H9.5 L8.5 4 H5 V6 H19 V4 Z";
    private const string CloseIconPath = "M19 6.41 L17.59 5 L12 10.59 L6.41 5 L5 6.41 L10.59 12 L5 17.59 L6.41 19 L12 13.41 L17.59 19 L19 17.59 L13.41 12 Z";

    /// <summary>
    /// Delegates with project root ".", delete hidden, the archive icon and no callbacks. Because
    /// _persistAsync is null, SchedulePersist never saves anything for this instance.
    /// </summary>
    public CardEditDialog() : this(".", null, null, null, null, null, false, true, null, null, null, null, null)
    {
    }

    /// <summary>
    /// Stores the callbacks and resolves named controls from the loaded XAML. It then builds the
    /// summary editor in code and fills initial values with saving suppressed. It records the
    /// baseline signature, and only after that wires the change handlers.
    /// </summary>
    private CardEditDialog(
        string projectRoot,
        string? title,
        string? summary,
        string? backingDoc,
        IEnumerable<string>? selectedTagIds,
        IEnumerable<TagDefinition>? availableTags,
        bool allowDelete,
        bool useCardArchive,
        string? specDocumentsDirectory,
        int? summaryDisplayLength,
        Func<Control, Task<IReadOnlyList<TagDefinition>>>? manageTagsAsync,
        Func<CardLiveEditPatch, Task>? persistAsync,
        Func<Task>? openSpecAsync,
        IEnumerable<StageDefinition>? stages = null,
        string? selectedStageId = null,
        bool useEffort = false,
        string? effortSuffix = null,
        string? cardId = null,
        decimal? initialEstimate = null,
        IEnumerable<WorkEntry>? workEntries = null,
        Func<decimal?, Task>? setInitialEstimateAsync = null,
        Func<AddWorkDialogResult, Task<WorkEntry>>? addWorkAsync = null,
        Func<string, AddWorkDialogResult, Task<WorkEntry>>? updateWorkAsync = null,
        Func<string, Task>? deleteWorkAsync = null,
        IEnumerable<CardAttachment>? initialAttachments = null,
        Func<IReadOnlyList<string>, string, Task<IReadOnlyList<CardAttachment>>>? addAttachmentFilesAsync = null,
        Func<byte[], string, Task<CardAttachment>>? addAttachmentPasteAsync = null,
        Func<string, bool, Task>? removeAttachmentAsync = null,
        Func<string, bool, Task>? setAttachmentShowOnFaceAsync = null,
        Func<IReadOnlyList<Entry>, Control, Task<bool>>? confirmAttachmentCopyAsync = null,
        Func<IReadOnlyList<string>, Task>? reorderAttachmentsAsync = null)
    {
        // GetFullPath turns a relative root such as "." into an absolute one, which the prefix
        // test in TryMakeProjectRelative depends on.
        _projectRoot = Path.GetFullPath(projectRoot);
        _specDocumentsDirectory = DodaluBoardRules.NormalizeSpecDocumentsDirectory(specDocumentsDirectory);
        // A null length falls back to 160 before normalization.
        _summaryDisplayLength = DodaluBoardRules.NormalizeSummaryDisplayLength(summaryDisplayLength ?? 160);
        _manageTagsAsync = manageTagsAsync;
        _persistAsync = persistAsync;
        _openSpecAsync = openSpecAsync;
        _addAttachmentFilesAsync = addAttachmentFilesAsync;
        _addAttachmentPasteAsync = addAttachmentPasteAsync;
        _removeAttachmentAsync = removeAttachmentAsync;
        _setAttachmentShowOnFaceAsync = setAttachmentShowOnFaceAsync;
        _confirmAttachmentCopyAsync = confirmAttachmentCopyAsync;
        _reorderAttachmentsAsync = reorderAttachmentsAsync;
        _useEffort = useEffort;
        _effortSuffix = effortSuffix!;
        _cardId = cardId!;
        _setInitialEstimateAsync = setInitialEstimateAsync!;
        _addWorkAsync = addWorkAsync!;
        _updateWorkAsync = updateWorkAsync!;
        _deleteWorkAsync = deleteWorkAsync!;
        _initialEstimate = initialEstimate;
        // Entries are cloned, so local changes never touch the caller's objects.
        if (workEntries is not null)
            _workEntries.AddRange(workEntries.Select(entry => entry.Clone()));
        // Tags are cloned and blank-titled ones are dropped. Ids are then deduplicated
        // case-insensitively, keeping the first: given ids "ui" and "UI", only the earlier tag
        // survives. ApplyManagedTags repeats these same rules.
        _availableTags = (availableTags ?? Array.Empty<TagDefinition>())
            .Select(CloneTag)
            .Where(tag => !string.IsNullOrWhiteSpace(tag.Title))
            .GroupBy(tag => tag.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        // Loads the XAML so the FindControl lookups below can find the named parts.
        InitializeComponent();

        _dialogRoot = this.FindControl<Border>("DialogRoot")!;
        _titleBox = this.FindControl<TextBox>("TitleBox")!;
        _selectedTagsPanel = this.FindControl<WrapPanel>("SelectedTagsPanel")!;
        _stagePanel = this.FindControl<StackPanel>("StagePanel")!;
        _stageBox = this.FindControl<Button>("StageBox")!;
        _specLinkButton = this.FindControl<Button>("SpecLinkButton")!;
        _browseBackingDocButton = this.FindControl<Button>("BrowseBackingDocButton")!;
        _clearSpecButton = this.FindControl<Button>("ClearSpecButton")!;
        _attachmentsSection = this.FindControl<CardAttachmentsSection>("AttachmentsSection")!;
        _deleteButton = this.FindControl<Button>("DeleteButton")!;
        _initialEstimatePanel = this.FindControl<Grid>("InitialEstimatePanel")!;
        _initialEstimateBox = this.FindControl<TextBox>("InitialEstimateBox")!;
        _workPanel = this.FindControl<StackPanel>("WorkPanel")!;
        _workTotalsText = this.FindControl<TextBlock>("WorkTotalsText")!;
        _workEntriesHost = this.FindControl<StackPanel>("WorkEntriesHost")!;
        // The work table's header and each row are separate grids. The shared size scope lets
        // their SharedSizeGroup columns line up across those grids.
        if (_workEntriesHost is not null)
            Grid.SetIsSharedSizeScope(_workEntriesHost, true);
        _addWorkButton = this.FindControl<Button>("AddWorkButton")!;
        // With useCardArchive the button shows the trash icon and the archive tooltip, otherwise
        // the close icon. Either way, clicking it completes the session with true.
        ConfigureRemoveButton(
            _deleteButton,
            useCardArchive ? TrashIconPath : CloseIconPath,
            useCardArchive ? "Archive card" : "Delete card");
        if (_useEffort)
        {
            // Effort mode widens the dialog, splits the content grid into two equal columns, and
            // reveals the estimate and work panels that are otherwise hidden.
            MinWidth = 720;
            MaxWidth = 900;
            var grid = this.FindControl<Grid>("ContentGrid");
            if (grid is not null)
                grid.ColumnDefinitions = new ColumnDefinitions("*,*");
            if (_initialEstimatePanel is not null)
                _initialEstimatePanel.IsVisible = true;
            if (_workPanel is not null)
                _workPanel.IsVisible = true;
        }
        _summaryOverflowColorizer.Limit = _summaryDisplayLength;
        _summaryEditor = CreateSummaryEditor();
        // The editor sits inside a border so that SetSummaryChromeFocused can restyle the outline
        // when the text area gains or loses focus.
        _summaryChrome = new Border
        {
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 6, 8, 6),
            MinHeight = 88,
            Child = _summaryEditor
        };
        _summaryCountLabel = new TextBlock
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 2, 0)
        };
        ToolTip.SetTip(_summaryCountLabel, "Characters vs board card summary display limit");
        // CreateShell puts the bordered editor and the count label into the XAML host. Markdown
        // help is turned off for this dialog.
        this.FindControl<Panel>("SummaryEditorHost")!.Children.Add(
            MarkdownSyntaxHelp.CreateShell(
                _summaryChrome,
                MarkdownSyntaxHelpScope.Mini,
                showHelp: false,
                helpTopPadding: 22,
                _summaryCountLabel,
                _summaryEditor));

        // Saving is suppressed while initial values are assigned. The stage callback passed to
        // Populate below could otherwise schedule a save during setup.
        _suppressPersist = true;
        _titleBox.Text = title ?? "";
        _summaryEditor.Text = summary ?? "";
        // The incoming spec path is normalized against the spec folder before first display, the
        // same way PersistAsync and BuildSignature normalize it.
        _backingDoc = CardDocumentService.NormalizeSpecPath(backingDoc, _specDocumentsDirectory);
        _deleteButton.IsVisible = allowDelete;
        if (_initialEstimateBox is not null)
        {
            _initialEstimateBox.Text = _initialEstimate is { } estimate
                ? EffortFormat.FormatDisplay(estimate)
                : "";
            RefreshInitialEstimateEnabled();
        }
        // Titles are capped at 80 characters. InsertTextBoxText applies the same cap to pasted
        // text.
        _titleBox.MaxLength = 80;
        RefreshSpecChrome();
        ConfigureAttachmentsSection(initialAttachments);
        WireAttachmentPasteIntercept();
        RefreshSummaryCount();

        // Initial selections pass through the same filter as picks: unknown ids, duplicates and
        // anything past the twelfth are ignored.
        foreach (var tagId in selectedTagIds ?? Array.Empty<string>())
            TrySelectExistingTagId(tagId);
        RebuildSelectedTags();
        // Populate returns a count, and the stage row is shown only when it is positive. Picking a
        // stage saves immediately.
        _stagePanel.IsVisible = StageComboHelper.Populate(
            _stageBox,
            stages,
            selectedStageId,
            () => SchedulePersist(immediate: true)) > 0;

        // Baseline taken from the loaded values, so the first save happens only once something
        // actually differs.
        _lastPersistedSignature = BuildSignature();
        _suppressPersist = false;

        _specLinkButton.Click += async (_, _) => await OnSpecLinkClickAsync();
        _browseBackingDocButton.Click += async (_, _) => await BrowseBackingDocAsync();
        _clearSpecButton.Click += async (_, _) => await ClearSpecAsync();
        // Completing with true makes ShowLiveAsync return true and skip its closing flush.
        _deleteButton.Click += (_, _) => _session?.Complete(true);

        _titleBox.TextChanged += (_, _) => SchedulePersist();
        // Enter in the title closes the dialog as a normal close, which makes ShowLiveAsync flush
        // pending edits.
        _titleBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
                return;
            e.Handled = true;
            _session?.Complete(false);
        };
        // Summary edits update the counter at once but are saved only after the debounce delay.
        _summaryEditor.TextChanged += (_, _) =>
        {
            RefreshSummaryCount();
            SchedulePersist();
        };
        if (_initialEstimateBox is not null)
        {
            // The estimate is saved on focus loss or Enter, not on each keystroke, so partial
            // input is never parsed.
            _initialEstimateBox.LostFocus += async (_, _) => await PersistInitialEstimateAsync();
            _initialEstimateBox.KeyDown += async (_, e) =>
            {
                if (e.Key != Key.Enter)
                    return;
                e.Handled = true;
                await PersistInitialEstimateAsync();
            };
        }
        if (_addWorkButton is not null)
            _addWorkButton.Click += async (_, _) => await AddWorkEntryAsync();
        if (_useEffort)
            RebuildWorkEntries();

        // Brushes are built from the current theme variant when controls are created. A theme
        // switch therefore rebuilds the tag chips and recolours the other code-built parts.
        ActualThemeVariantChanged += (_, _) =>
        {
            ApplyThemeBrushes();
            RebuildSelectedTags();
            StageComboHelper.RefreshDisplay(_stageBox);
            RefreshSpecChrome();
            RefreshSummaryCount();
        };
        ApplyThemeBrushes();
    }

    private TextEditor CreateSummaryEditor()
    {
        var editor = new TextEditor
        {
            MinHeight = 72,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ShowLineNumbers = false,
            WordWrap = true,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontSize = 14,
            Document = new TextDocument(),
            FocusAdorner = null
        };
        editor.Options.AcceptsTab = false;
        editor.Options.EnableHyperlinks = false;
        editor.Options.EnableEmailHyperlinks = false;
        editor.Options.AllowScrollBelowDocument = false;
        editor.TextArea.FocusAdorner = null;
        // The overflow colorizer marks text past the display limit each time lines are rendered.
        editor.TextArea.TextView.LineTransformers.Add(_summaryOverflowColorizer);
        editor.TextArea.AddHandler(KeyDownEvent, OnSummaryKeyDown, RoutingStrategies.Tunnel);
        editor.TextArea.GotFocus += (_, _) => SetSummaryChromeFocused(true);
        editor.TextArea.LostFocus += (_, _) => SetSummaryChromeFocused(false);
        return editor;
    }

    /// <summary>
    /// Inserts a tab at the caret on Ctrl+I, since AcceptsTab is off. A combination that also holds
    /// Alt passes through unchanged.
    /// </summary>
    private void OnSummaryKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.I || (e.KeyModifiers & KeyModifiers.Control) == 0)
            return;
        if ((e.KeyModifiers & KeyModifiers.Alt) != 0)
            return;
        _summaryEditor.Document.Insert(_summaryEditor.CaretOffset, "\t");
        e.Handled = true;
    }

    /// <summary>
    /// Focus thickens the border to 1.5 with the accent brush; losing focus restores the divider
    /// brush at thickness 1.
    /// </summary>
    private void SetSummaryChromeFocused(bool focused)
    {
        _summaryChrome.BorderBrush = focused ? DodaluBrand.AccentYellowBrush : DividerBrush();
        _summaryChrome.BorderThickness = new Thickness(focused ? 1.5 : 1);
    }

    /// <summary>
    /// Whitespace-only summaries become null, and all others are trimmed, so leading and trailing
    /// blank lines are never saved.
    /// </summary>
    private string? GetSummaryText()
    {
        var raw = _summaryEditor.Text;
        return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
    }

    /// <summary>
    /// Counts untrimmed characters against the limit. For example, with a limit of 160 and 170
    /// characters, the label reads "170/160" in the over brush. Redraw is needed because the
    /// colorizer is only consulted when lines are rendered.
    /// </summary>
    private void RefreshSummaryCount()
    {
        var length = _summaryEditor.Text?.Length ?? 0;
        _summaryCountLabel.Text = $"{length}/{_summaryDisplayLength}";
        var over = length > _summaryDisplayLength;
        _summaryCountLabel.Foreground = over
            ? new SolidColorBrush(Color.Parse("#e35d6a"))
            : MutedBrush();
        _summaryOverflowColorizer.Limit = _summaryDisplayLength;
        _summaryOverflowColorizer.OverBrush = new SolidColorBrush(Color.Parse("#e35d6a"));
        _summaryEditor.TextArea.TextView.Redraw();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Posted at Input priority so focus and select-all run after the current dispatch.
    /// ShowLiveAsync calls this just after opening the session.
    /// </summary>
    private void FocusTitleBox()
    {
        Dispatcher.UIThread.Post(() =>
        {
            _titleBox.Focus();
            _titleBox.SelectAll();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Adds an id only if it is non-blank, fewer than 12 are selected, it is not already selected
    /// (ignoring case) and a known tag has it. The tag's own id casing is stored, not the caller's.
    /// </summary>
    private void TrySelectExistingTagId(string? tagId)
    {
        if (string.IsNullOrWhiteSpace(tagId) || _selectedTagIds.Count >= 12)
            return;
        if (_selectedTagIds.Contains(tagId, StringComparer.OrdinalIgnoreCase))
            return;
        var tag = _availableTags.FirstOrDefault(tag =>
            string.Equals(tag.Id, tagId, StringComparison.OrdinalIgnoreCase));
        if (tag is null)
            return;
        _selectedTagIds.Add(tag.Id);
    }

    /// <summary>
    /// Redraws chips in _availableTags order, not selection order, and prunes selected ids that
    /// have no matching tag. For example, selected ["b","x"] with tags a and b shows chip b and
    /// removes "x". The add chip appears only while fewer than 12 tags are selected.
    /// </summary>
    private void RebuildSelectedTags()
    {
        _selectedTagsPanel.Children.Clear();
        var selected = _selectedTagIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var tag in _availableTags)
        {
            if (!selected.Contains(tag.Id))
                continue;
            selected.Remove(tag.Id);
            _selectedTagsPanel.Children.Add(CreateEditableTagChip(tag));
        }

        if (selected.Count > 0)
            _selectedTagIds.RemoveAll(selected.Contains);

        if (_selectedTagIds.Count < 12)
            _selectedTagsPanel.Children.Add(CreateAddTagChip());
    }

    /// <summary>
    /// Chip for a selected tag. Clicking it, or pressing Delete or Backspace while it has focus,
    /// removes the tag and saves at once.
    /// </summary>
    private Control CreateEditableTagChip(TagDefinition tag)
    {
        // ContrastingInk and BrushOrFallback receive the same fallback colour, so the text ink and
        // the chip background are derived from one colour.
        var ink = BoardColorPalette.ContrastingInk(tag.Color, "#64b5f6");
        var label = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = tag.Title,
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = ink,
                    VerticalAlignment = VerticalAlignment.Center
                },
                new TextBlock
                {
                    Text = "×",
                    FontSize = 14,
                    Foreground = ink,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(2, -1, 0, 0)
                }
            }
        };
        var chipBrush = BoardColorPalette.BrushOrFallback(tag.Color, "#64b5f6")!;
        var chip = CreateTagChipButton(
            label,
            background: chipBrush,
            borderBrush: Brushes.Transparent,
            borderThickness: new Thickness(0),
            padding: new Thickness(8, 2, 6, 2),
            tooltip: $"Remove {tag.Title}");
        chip.Click += (_, _) => RemoveSelectedTag(tag.Id);
        chip.KeyDown += (_, e) =>
        {
            if (e.Key is not (Key.Delete or Key.Back))
                return;
            RemoveSelectedTag(tag.Id);
            e.Handled = true;
        };
        return chip;
    }

    private Control CreateAddTagChip()
    {
        var label = new TextBlock
        {
            Text = "+ Add",
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = MutedBrush(),
            VerticalAlignment = VerticalAlignment.Center
        };
        var chip = CreateTagChipButton(
            label,
            background: Brushes.Transparent,
            borderBrush: DividerBrush(),
            borderThickness: new Thickness(1),
            padding: new Thickness(10, 4),
            tooltip: "Add tag");
        chip.Click += (_, _) => ShowAddTagPopup(chip);
        return chip;
    }

    /// <summary>
    /// Removes every case variant of the id, redraws, saves immediately, and moves focus to the add
    /// chip so keyboard removal can continue.
    /// </summary>
    private void RemoveSelectedTag(string tagId)
    {
        _selectedTagIds.RemoveAll(id => string.Equals(id, tagId, StringComparison.OrdinalIgnoreCase));
        RebuildSelectedTags();
        SchedulePersist(immediate: true);
        FocusAddTagChip();
    }

    /// <summary>
    /// Takes the last button in the panel. That is the add chip, unless 12 tags are selected, in
    /// which case it is the last tag chip.
    /// </summary>
    private void FocusAddTagChip()
    {
        Dispatcher.UIThread.Post(() =>
        {
            var addChip = _selectedTagsPanel.Children.OfType<Button>().LastOrDefault();
            addChip?.Focus();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Shared chip button. Focus swaps in an accent border, and losing focus restores the border
    /// brush and thickness captured in the closure.
    /// </summary>
    private static Button CreateTagChipButton(
        object content,
        IBrush background,
        IBrush borderBrush,
        Thickness borderThickness,
        Thickness padding,
        string tooltip)
    {
        var chip = new Button
        {
            Content = content,
            Background = background,
            BorderBrush = borderBrush,
            BorderThickness = borderThickness,
            CornerRadius = new CornerRadius(10),
            Padding = padding,
            Margin = new Thickness(0, 0, 6, 6),
            MinHeight = 0,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            FocusAdorner = null
        };
        ToolTip.SetTip(chip, tooltip);
        chip.GotFocus += (_, _) =>
        {
            chip.BorderBrush = DodaluBrand.AccentYellowBrush;
            chip.BorderThickness = new Thickness(1.5);
        };
        chip.LostFocus += (_, _) =>
        {
            chip.BorderBrush = borderBrush;
            chip.BorderThickness = borderThickness;
        };
        return chip;
    }

    /// <summary>
    /// Opens a picker of unselected tags near the launcher, and does nothing if no owner window can
    /// be found. With a manage callback, a gear button closes the picker and runs tag management
    /// with host light dismiss off.
    /// </summary>
    private void ShowAddTagPopup(Control launcher)
    {
        if (ResolveOwnerWindow() is not { } owner)
            return;

        // Only one picker is open at a time.
        if (_addTagPopup is { IsOpen: true })
            _addTagPopup.Close();
        // Computed once when the picker opens. Picking a tag closes the picker, so the list is
        // never stale while shown.
        var available = _availableTags.Where(tag => !_selectedTagIds.Contains(tag.Id, StringComparer.OrdinalIgnoreCase)).ToList();
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = available.Count > 0 ? "Add a tag" : "No unused tags",
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        };
        if (_manageTagsAsync is not null)
        {
            var gear = CreateGearButton();
            gear.Click += async (_, args) =>
            {
                args.Handled = true;
                _addTagPopup?.Close();
                // The nested dialog runs with host light dismiss disabled. A null result leaves
                // the tags unchanged.
                await RunWithHostLightDismissDisabledAsync(async () =>
                {
                    var updated = await _manageTagsAsync(this);
                    if (updated is not null)
                        ApplyManagedTags(updated);
                });
            };
            Grid.SetColumn(gear, 1);
            header.Children.Add(gear);
        }
        var chips = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var tag in available)
        {
            // Picking a chip selects the tag, redraws the chips, closes the picker and saves
            // immediately.
            chips.Children.Add(CreatePickerTagChip(tag, () =>
            {
                TrySelectExistingTagId(tag.Id);
                RebuildSelectedTags();
                _addTagPopup?.Close();
                SchedulePersist(immediate: true);
            }));
        }
        if (available.Count == 0)
        {
            chips.Children.Add(new TextBlock
            {
                Text = _manageTagsAsync is null ? "No tags available." : "Use the gear to manage tags.",
                Opacity = 0.75,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            });
        }

        var border = new Border
        {
            Background = SurfaceBrush(),
            BorderBrush = DividerBrush(),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14),
            MaxWidth = 420,
            Child = new StackPanel
            {
                Spacing = 10,
                Children = { header, chips }
            }
        };
        // onClosed clears the field and returns focus to the add chip, whether the picker closed
        // by a pick, the gear or light dismiss.
        _addTagPopup = LightDismissPopupHelper.ShowNear(
            owner,
            launcher,
            border,
            minWidth: 220,
            minHeight: 80,
            onClosed: () =>
            {
                _addTagPopup = null;
                FocusAddTagChip();
            },
            isLightDismissEnabled: true);
        // Focus goes to the first tag chip, or to the gear button when there are no tags to pick.
        Dispatcher.UIThread.Post(() =>
        {
            var firstFocusable = chips.Children.OfType<Button>().FirstOrDefault()
                                 ?? header.Children.OfType<Button>().FirstOrDefault();
            firstFocusable?.Focus();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Replaces the tag list using the constructor's clone, filter and dedupe rules. It then drops
    /// selections whose tag no longer exists and saves at once.
    /// </summary>
    private void ApplyManagedTags(IReadOnlyList<TagDefinition> updated)
    {
        _availableTags.Clear();
        _availableTags.AddRange(updated
            .Select(CloneTag)
            .Where(tag => !string.IsNullOrWhiteSpace(tag.Title))
            .GroupBy(tag => tag.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First()));
        _selectedTagIds.RemoveAll(id =>
            !_availableTags.Any(tag => string.Equals(tag.Id, id, StringComparison.OrdinalIgnoreCase)));
        RebuildSelectedTags();
        SchedulePersist(immediate: true);
    }

    private Button CreateGearButton()
    {
        var icon = new PathIcon
        {
            Data = Geometry.Parse(GearIconPath),
            Width = 16,
            Height = 16,
            Foreground = PrimaryBrush(),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var button = new Button
        {
            Width = 28,
            MinWidth = 28,
            Height = 28,
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = icon
        };
        ToolTip.SetTip(button, "Board tags");
        return button;
    }

    /// <summary>
    /// Sets the icon and tooltip. ApplyThemeBrushes recolours this PathIcon when the theme changes.
    /// </summary>
    private void ConfigureRemoveButton(Button button, string iconPath, string tooltip)
    {
        var icon = new PathIcon
        {
            Data = Geometry.Parse(iconPath),
            Width = 16,
            Height = 16,
            Foreground = PrimaryBrush(),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        button.Content = icon;
        ToolTip.SetTip(button, tooltip);
    }

    /// <summary>
    /// Picker chip in the tag's colour; its click only forwards to onPick.
    /// </summary>
    private Control CreatePickerTagChip(TagDefinition tag, Action onPick)
    {
        var ink = BoardColorPalette.ContrastingInk(tag.Color, "#64b5f6");
        var label = new TextBlock
        {
            Text = tag.Title,
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = ink,
            VerticalAlignment = VerticalAlignment.Center
        };
        var chipBrush = BoardColorPalette.BrushOrFallback(tag.Color, "#64b5f6")!;
        var chip = CreateTagChipButton(
            label,
            background: chipBrush,
            borderBrush: Brushes.Transparent,
            borderThickness: new Thickness(0),
            padding: new Thickness(10, 4),
            tooltip: $"Add {tag.Title}");
        chip.Click += (_, _) => onPick();
        return chip;
    }

    /// <summary>
    /// Shows the spec file name as a link when a valid spec path is set, or a create link
    /// otherwise. Without a spec, the clear button is disabled and dimmed to 0.4 opacity.
    /// </summary>
    private void RefreshSpecChrome()
    {
        var hasSpec = BackingDocumentConventions.IsVersionedMarkdownPath(_backingDoc);
        if (hasSpec)
        {
            var fileName = Path.GetFileNameWithoutExtension(_backingDoc!);
            _specLinkButton.Content = new TextBlock
            {
                Text = fileName,
                TextDecorations = TextDecorations.Underline,
                Foreground = AccentBrush(),
                TextWrapping = TextWrapping.Wrap
            };
            ToolTip.SetTip(_specLinkButton, _backingDoc!);
        }
        else
        {
            _specLinkButton.Content = new TextBlock
            {
                Text = "Add a spec for this card",
                TextDecorations = TextDecorations.Underline,
                Foreground = AccentBrush(),
                TextWrapping = TextWrapping.Wrap
            };
            ToolTip.SetTip(_specLinkButton, "Create a Markdown spec from the card title and summary");
        }

        _clearSpecButton.IsEnabled = hasSpec;
        _clearSpecButton.Opacity = hasSpec ? 1 : 0.4;
    }

    private IBrush AccentBrush() =>
        new SolidColorBrush(Color.Parse(IsDark ? "#8ab4ff" : "#1a5fb4"));

    /// <summary>
    /// Without a valid spec, the link creates one. With a spec, pending edits are flushed before
    /// the caller's open callback runs, so it sees the current card.
    /// </summary>
    private async Task OnSpecLinkClickAsync()
    {
        if (!BackingDocumentConventions.IsVersionedMarkdownPath(_backingDoc))
        {
            await CreateDefaultSpecAsync();
            return;
        }

        await FlushPersistAsync();
        if (_openSpecAsync is not null)
            await _openSpecAsync();
    }

    /// <summary>
    /// Needs a non-blank title, or it shows a message and stops. It picks a free path and creates
    /// the folder. Starter Markdown is written only if the file is missing or empty, so existing
    /// content is kept. It then records the path, saves and opens the spec.
    /// </summary>
    private async Task CreateDefaultSpecAsync()
    {
        var title = _titleBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(title))
        {
            if (ResolveOwnerWindow() is { } owner)
                await RunWithHostLightDismissDisabledAsync(() =>
                    ConfirmDialog.ShowMessageAsync(owner, "Title required", "Enter a card title before creating a spec document."));
            return;
        }

        var relative = AllocateSpecRelativePath(title);
        var absolute = Path.GetFullPath(Path.Combine(_projectRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        Directory.CreateDirectory(Path.GetDirectoryName(absolute)!);
        if (!File.Exists(absolute) || new FileInfo(absolute).Length == 0)
        {
            var summary = GetSummaryText();
            var markdown = CardDocumentService.BuildInitialSpecMarkdown(
                title,
                summary,
                fallbackTitle: null);
            await File.WriteAllTextAsync(absolute, markdown, Encoding.UTF8);
        }

        _backingDoc = relative;
        RefreshSpecChrome();
        // The immediate save starts right away; FlushPersistAsync then waits on the gate. If the
        // first save succeeded, the flush finds an equal signature and returns, so the callback
        // runs once.
        SchedulePersist(immediate: true);
        await FlushPersistAsync();
        if (_openSpecAsync is not null)
            await _openSpecAsync();
    }

    /// <summary>
    /// Probes for a free name: if "&lt;folder&gt;/&lt;base&gt;.md" exists, it tries
    /// "&lt;base&gt;-2.md", then "-3", and so on. The result is a forward-slash relative path.
    /// </summary>
    private string AllocateSpecRelativePath(string title)
    {
        var folder = _specDocumentsDirectory;
        var baseName = DodaluBoardRules.KebabFileName(title);
        var candidate = $"{folder}/{baseName}.md";
        var counter = 2;
        while (File.Exists(Path.Combine(_projectRoot, candidate.Replace('/', Path.DirectorySeparatorChar))))
        {
            candidate = $"{folder}/{baseName}-{counter}.md";
            counter++;
        }

        return candidate;
    }

    /// <summary>
    /// Asks whether to unlink only or also delete the file; Cancel leaves everything as it was. The
    /// path is captured before the dialog, so the choice applies to the spec that was shown when
    /// asking.
    /// </summary>
    private async Task ClearSpecAsync()
    {
        if (!BackingDocumentConventions.IsVersionedMarkdownPath(_backingDoc))
            return;
        if (ResolveOwnerWindow() is not { } owner)
            return;

        var pathToClear = _backingDoc!;
        var label = Path.GetFileNameWithoutExtension(pathToClear) ?? "spec";
        var choice = SpecClearChoice.Cancel;
        await RunWithHostLightDismissDisabledAsync(async () =>
        {
            choice = await SpecClearDialog.ShowAsync(owner, label, DialogPlacementMode.NearLauncher, _clearSpecButton);
        });

        if (choice == SpecClearChoice.Cancel)
            return;

        if (choice == SpecClearChoice.DeleteFile)
            TryDeleteBackingDocument(_projectRoot, pathToClear);

        _backingDoc = null;
        RefreshSpecChrome();
        SchedulePersist(immediate: true);
        await FlushPersistAsync();
    }

    /// <summary>
    /// When the owner is MainWindow, deletion goes through its undo-aware path; otherwise
    /// BackingFileSnapshots deletes the file directly.
    /// </summary>
    private void TryDeleteBackingDocument(string projectRoot, string backingDoc)
    {
        if (ResolveOwnerWindow() is MainWindow main)
            main.TryDeleteBackingDocumentForUndo(projectRoot, backingDoc);
        else
            BackingFileSnapshots.Delete(projectRoot, backingDoc);
    }

    /// <summary>
    /// Uses a save picker so the user can choose an existing file or type a new name. This method
    /// writes no file; it only links the path. Paths outside the project, or that are not .md, are
    /// rejected with a message.
    /// </summary>
    private async Task BrowseBackingDocAsync()
    {
        if (ResolveStorageProvider() is not { } storage)
            return;

        await RunWithHostLightDismissDisabledAsync(async () =>
        {
            var options = new FilePickerSaveOptions
            {
                Title = "Choose or create Spec Markdown document",
                DefaultExtension = "md",
                SuggestedFileName = SuggestSpecFileName(),
                FileTypeChoices = [new FilePickerFileType("Markdown") { Patterns = ["*.md"] }]
            };

            if (await ResolvePickerStartFolderAsync(storage) is { } startFolder)
                options.SuggestedStartLocation = startFolder;

            var file = await storage.SaveFilePickerAsync(options);
            var path = file?.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path))
                return;

            if (!TryMakeProjectRelative(path, out var relative, out var error))
            {
                if (ResolveOwnerWindow() is { } owner)
                    await ConfirmDialog.ShowMessageAsync(owner, "Invalid Spec path", error);
                return;
            }

            _backingDoc = relative;
            RefreshSpecChrome();
            SchedulePersist(immediate: true);
        });
    }

    /// <summary>
    /// Suggests the current spec's file name. Otherwise it builds a kebab name from the title,
    /// using "card.md" for a blank title or "New card".
    /// </summary>
    private string SuggestSpecFileName()
    {
        var normalized = CardDocumentService.NormalizeSpecPath(_backingDoc, _specDocumentsDirectory);
        if (!string.IsNullOrWhiteSpace(normalized))
            return Path.GetFileName(normalized);

        var title = _titleBox.Text?.Trim() ?? "";
        return string.IsNullOrWhiteSpace(title) || title.Equals("New card", StringComparison.OrdinalIgnoreCase)
            ? "card.md"
            : DodaluBoardRules.KebabFileName(title) + ".md";
    }

    /// <summary>
    /// Start folder, in order of preference: the current spec's folder if it exists, then the spec
    /// folder (created if missing), then the project root, and finally null.
    /// </summary>
    private async Task<Avalonia.Platform.Storage.IStorageFolder?> ResolvePickerStartFolderAsync(
        Avalonia.Platform.Storage.IStorageProvider storage)
    {
        var normalized = CardDocumentService.NormalizeSpecPath(_backingDoc, _specDocumentsDirectory);
        if (!string.IsNullOrWhiteSpace(normalized))
        {
            var existingFolder = Path.GetDirectoryName(Path.GetFullPath(Path.Combine(_projectRoot, normalized.Replace('/', Path.DirectorySeparatorChar))))!;
            if (!string.IsNullOrWhiteSpace(existingFolder) && Directory.Exists(existingFolder)
                && await storage.TryGetFolderFromPathAsync(existingFolder) is { } linkedFolder)
            {
                return linkedFolder;
            }
        }

        var folder = Path.GetFullPath(Path.Combine(_projectRoot, _specDocumentsDirectory.Replace('/', Path.DirectorySeparatorChar)));
        Directory.CreateDirectory(folder);
        if (await storage.TryGetFolderFromPathAsync(folder) is { } specFolder)
            return specFolder;

        return Directory.Exists(_projectRoot)
            ? await storage.TryGetFolderFromPathAsync(_projectRoot)
            : null;
    }

    /// <summary>
    /// Accepts only .md files under the project root and not under .dodalu/, comparing without
    /// case. The prefix ends with a separator, so "/work/proj2/a.md" does not pass for root
    /// "/work/proj". The root itself passes the first test but yields "." and fails the .md check.
    /// </summary>
    private bool TryMakeProjectRelative(string absolutePath, out string relative, out string error)
    {
        relative = "";
        error = "";
        var full = Path.GetFullPath(absolutePath);
        var prefix = _projectRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(full, _projectRoot, StringComparison.OrdinalIgnoreCase))
        {
            error = "Choose a Markdown file inside the project folder.";
            return false;
        }

        // Backslashes become forward slashes, matching the "/" form that the .dodalu/ check and
        // stored paths use.
        relative = NormalizeRelativePath(Path.GetRelativePath(_projectRoot, full));
        if (!relative.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
        {
            error = "Backing documents must be Markdown files (.md).";
            return false;
        }
        if (relative.StartsWith(".dodalu/", StringComparison.OrdinalIgnoreCase))
        {
            error = "Backing documents cannot live under .dodalu/.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Each call cancels the pending save and starts a new one, so only the last call within
    /// PersistDebounceMs reaches PersistAsync. Immediate calls skip the delay. The task is started
    /// without being awaited.
    /// </summary>
    private void SchedulePersist(bool immediate = false)
    {
        if (_suppressPersist || _persistAsync is null)
            return;

        _persistCts?.Cancel();
        _persistCts?.Dispose();
        _persistCts = new CancellationTokenSource();
        var token = _persistCts.Token;
        _ = PersistDebouncedAsync(immediate, token);
    }

    /// <summary>
    /// Cancellation during the delay ends quietly. Once PersistAsync has started, the token is no
    /// longer observed.
    /// </summary>
    private async Task PersistDebouncedAsync(bool immediate, CancellationToken token)
    {
        try
        {
            if (!immediate)
                await Task.Delay(PersistDebounceMs, token);
            await PersistAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Serialized by _persistGate. It returns without saving when the title is blank, or when the
    /// normalized spec path is rooted, contains a colon, sits under .dodalu/, is not .md, or fails
    /// the versioned check. In those cases not even the title is saved.
    /// </summary>
    private async Task PersistAsync()
    {
        if (_persistAsync is null)
            return;

        await _persistGate.WaitAsync();
        try
        {
            var title = _titleBox.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(title))
                return;

            var summary = GetSummaryText();
            var backing = CardDocumentService.NormalizeSpecPath(_backingDoc, _specDocumentsDirectory);
            if (!string.IsNullOrWhiteSpace(backing))
            {
                if (Path.IsPathRooted(backing) || backing.Contains(':') || backing.StartsWith(".dodalu/", StringComparison.OrdinalIgnoreCase)
                    || !backing.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
                    || !BackingDocumentConventions.IsVersionedMarkdownPath(backing))
                {
                    return;
                }

                // A valid normalized path replaces the stored one, and the link is redrawn to
                // match.
                if (!string.Equals(_backingDoc, backing, StringComparison.Ordinal))
                {
                    _backingDoc = backing;
                    RefreshSpecChrome();
                }
            }
            else
            {
                _backingDoc = null;
            }

            var signature = BuildSignature(title, summary, backing);
            // An unchanged signature means there is nothing new to save. The signature is updated
            // only after the callback returns, so a failed save is not skipped as unchanged on the
            // next attempt.
            if (string.Equals(signature, _lastPersistedSignature, StringComparison.Ordinal))
                return;

            // Tags and stage travel with every patch, even when only the title changed.
            var patch = new CardLiveEditPatch(
                title,
                summary,
                backing,
                _selectedTagIds.ToArray(),
                StageComboHelper.SelectedStageId(_stageBox));
            await _persistAsync(patch);
            _lastPersistedSignature = signature;
        }
        finally
        {
            _persistGate.Release();
        }
    }

    /// <summary>
    /// Drops any pending debounce and saves now. It is used before opening a spec, after spec
    /// changes and on close.
    /// </summary>
    private async Task FlushPersistAsync()
    {
        _persistCts?.Cancel();
        _persistCts?.Dispose();
        _persistCts = null;
        await PersistAsync();
    }

    /// <summary>
    /// Signature of the current fields. It normalizes the spec path the same way PersistAsync does,
    /// so the constructor's baseline compares equal.
    /// </summary>
    private string BuildSignature()
    {
        var title = _titleBox.Text?.Trim() ?? "";
        var summary = GetSummaryText();
        var backing = CardDocumentService.NormalizeSpecPath(_backingDoc, _specDocumentsDirectory);
        return BuildSignature(title, summary, backing);
    }

    /// <summary>
    /// Tag ids are joined in list order, so a reordering alone counts as a change. The stage id is
    /// part of the signature even though it is not an argument.
    /// </summary>
    private string BuildSignature(string title, string? summary, string? backingDoc)
    {
        var tags = string.Join('\u001f', _selectedTagIds);
        var stageId = StageComboHelper.SelectedStageId(_stageBox) ?? "";
        return $"{title}\u001e{summary}\u001e{backingDoc}\u001e{tags}\u001e{stageId}";
    }

    /// <summary>
    /// Turns host light dismiss off during a nested dialog so clicks in it do not close the editor.
    /// It turns it back on afterwards, unless the tag picker is still open.
    /// </summary>
    private async Task RunWithHostLightDismissDisabledAsync(Func<Task> action)
    {
        _session?.SetLightDismissEnabled(false);
        try
        {
            await action();
        }
        finally
        {
            if (_addTagPopup is not { IsOpen: true })
                _session?.SetLightDismissEnabled(true);
        }
    }

    /// <summary>
    /// Finds the window that parents dialogs. It tries the direct top level, then walks popup roots
    /// up to a window or a popup's placement target. It falls back to an ancestor window or the
    /// desktop main window.
    /// </summary>
    private Window? ResolveOwnerWindow()
    {
        var root = TopLevel.GetTopLevel(this);
        if (root is Window directWindow)
            return directWindow;

        TopLevel? current = root;
        while (current is PopupRoot popupRoot)
        {
            if (popupRoot.ParentTopLevel is Window window)
                return window;
            if (popupRoot.Parent is Popup popup && popup.PlacementTarget is { } placementTarget)
                return TopLevel.GetTopLevel(placementTarget) as Window ?? placementTarget.FindAncestorOfType<Window>();
            current = popupRoot.ParentTopLevel;
        }

        return this.FindAncestorOfType<Window>() ?? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
    }

    /// <summary>
    /// Prefers this control's own top level, which may be a popup root, then the provider of the
    /// owner window.
    /// </summary>
    private IStorageProvider? ResolveStorageProvider()
    {
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is not null)
            return provider;

        var owner = ResolveOwnerWindow();
        return owner?.StorageProvider;
    }

    /// <summary>
    /// Copies id, title and colour so the dialog's list never shares tag objects with the caller.
    /// </summary>
    private static TagDefinition CloneTag(TagDefinition tag)
    {
        return new TagDefinition
        {
            Id = tag.Id,
            Title = tag.Title,
            Color = tag.Color
        };
    }

    /// <summary>
    /// For example, " \docs\a.md " becomes "docs/a.md"; blank input gives null.
    /// </summary>
    private static string? NormalizeRelativePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        return path.Trim().Replace('\\', '/').TrimStart('/');
    }

    /// <summary>
    /// Recolours parts that were given fixed brushes in code. The summary text view is redrawn so
    /// the colorizer picks up its brush.
    /// </summary>
    private void ApplyThemeBrushes()
    {
        _dialogRoot.Background = SurfaceBrush();
        _dialogRoot.BorderBrush = DividerBrush();
        if (_deleteButton.Content is PathIcon deleteIcon)
            deleteIcon.Foreground = PrimaryBrush();

        var dark = IsDark;
        _summaryChrome.Background = new SolidColorBrush(Color.Parse(dark ? "#1b212b" : "#ffffff"));
        _summaryChrome.BorderBrush = DividerBrush();
        _summaryEditor.Background = Brushes.Transparent;
        _summaryEditor.Foreground = PrimaryBrush();
        _summaryOverflowColorizer.OverBrush = new SolidColorBrush(Color.Parse("#e35d6a"));
        _summaryEditor.TextArea.TextView.Redraw();
    }

    /// <summary>
    /// Each helper returns a new brush chosen by the current theme variant.
    /// </summary>
    private bool IsDark => ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
    private IBrush SurfaceBrush() => new SolidColorBrush(Color.Parse(IsDark ? "#222832" : "#ffffff"));
    private IBrush DividerBrush() => new SolidColorBrush(Color.Parse(IsDark ? "#566173" : "#d8dee8"));
    private IBrush MutedBrush() => new SolidColorBrush(Color.Parse(IsDark ? "#a8b1bf" : "#667085"));
    private IBrush PrimaryBrush() => new SolidColorBrush(Color.Parse(IsDark ? "#f7f9fc" : "#18202b"));

    /// <summary>
    /// Once any work entry exists, the estimate box is disabled, and its tooltip says why.
    /// </summary>
    private void RefreshInitialEstimateEnabled()
    {
        if (_initialEstimateBox is null)
            return;
        var locked = CardWorkRules.HasWorkEntries(new CardWorkLog { Entries = _workEntries });
        _initialEstimateBox.IsEnabled = !locked;
        ToolTip.SetTip(
            _initialEstimateBox,
            locked
                ? "Initial effort estimate is locked while work entries exist."
                : "First remaining effort estimate before any work is logged.");
    }

    /// <summary>
    /// Blank text means no estimate, and unparseable text restores the last accepted value. A save
    /// happens only when the value or its presence changes: null and 0 both read 0, but HasValue
    /// differs, so it saves. On failure the typed text stays and an error message is shown.
    /// </summary>
    private async Task PersistInitialEstimateAsync()
    {
        if (!_useEffort || _setInitialEstimateAsync is null || _initialEstimateBox is null)
            return;
        if (!_initialEstimateBox.IsEnabled)
            return;

        decimal? next = null;
        if (!string.IsNullOrWhiteSpace(_initialEstimateBox.Text))
        {
            if (!EffortFormat.TryParse(_initialEstimateBox.Text, out var parsed))
            {
                _initialEstimateBox.Text = _initialEstimate is { } estimate
                    ? EffortFormat.FormatDisplay(estimate)
                    : "";
                return;
            }

            next = parsed;
        }

        if (next.GetValueOrDefault() == _initialEstimate.GetValueOrDefault() && next.HasValue == _initialEstimate.HasValue)
            return;

        try
        {
            await _setInitialEstimateAsync(next);
            _initialEstimate = next;
            _initialEstimateBox.Text = next is { } estimate ? EffortFormat.FormatDisplay(estimate) : "";
        }
        catch (Exception ex)
        {
            if (ResolveOwnerWindow() is { } owner)
                await ConfirmDialog.ShowMessageAsync(owner, "Could not save estimate", ex.Message);
        }
    }

    /// <summary>
    /// Redraws the totals and the table newest first, or a placeholder when there are no entries.
    /// The estimate lock is refreshed in either case.
    /// </summary>
    private void RebuildWorkEntries()
    {
        if (_workEntriesHost is null)
            return;
        _workEntriesHost.Children.Clear();
        RefreshWorkTotals();
        var newestFirst = CardWorkRules.OrderChronologically(_workEntries).Reverse().ToList();
        if (newestFirst.Count == 0)
        {
            _workEntriesHost.Children.Add(new TextBlock
            {
                Text = "No work entries yet.",
                Opacity = 0.7,
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 0)
            });
            RefreshInitialEstimateEnabled();
            return;
        }

        _workEntriesHost.Children.Add(CreateWorkTableHeader());
        foreach (var entry in newestFirst)
            _workEntriesHost.Children.Add(CreateWorkEntryRow(entry));
        RefreshInitialEstimateEnabled();
    }

    /// <summary>
    /// Totals come from CardWorkRules over the current estimate and entries, and are formatted with
    /// the effort suffix.
    /// </summary>
    private void RefreshWorkTotals()
    {
        if (_workTotalsText is null)
            return;
        var log = new CardWorkLog { InitialEstimate = _initialEstimate, Entries = _workEntries };
        var spent = CardWorkRules.SpentTotalOf(log);
        var remaining = CardWorkRules.RemainingOf(log);
        var projected = CardWorkRules.ProjectedOf(log);
        var spentText = EffortFormat.FormatWithSuffix(spent, _effortSuffix);
        var remainingText = EffortFormat.FormatWithSuffix(remaining, _effortSuffix);
        var projectedText = EffortFormat.FormatWithSuffix(projected, _effortSuffix);
        _workTotalsText.Text = $"Spent {spentText}  ·  Remaining {remainingText}  ·  Projected {projectedText}";
    }

    /// <summary>
    /// Returns new definitions for each grid. The three auto columns share size groups, so the
    /// header and every row grid get the same widths within the host's shared size scope.
    /// </summary>
    private static ColumnDefinitions WorkTableColumns() => new()
    {
        new ColumnDefinition(new GridLength(1, GridUnitType.Star)) { MinWidth = 88 },
        new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "WorkTime", MinWidth = 48 },
        new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "WorkSpent", MinWidth = 52 },
        new ColumnDefinition(GridLength.Auto) { SharedSizeGroup = "WorkRemains", MinWidth = 60 },
    };

    private Control CreateWorkTableHeader()
    {
        var grid = new Grid
        {
            ColumnSpacing = 12,
            Margin = new Thickness(0, 2, 0, 4),
            ColumnDefinitions = WorkTableColumns()
        };
        grid.Children.Add(CreateWorkTableCell("Date", 0, muted: true, header: true));
        grid.Children.Add(CreateWorkTableCell("Time", 1, muted: true, header: true, end: true));
        grid.Children.Add(CreateWorkTableCell("Spent", 2, muted: true, header: true, end: true));
        grid.Children.Add(CreateWorkTableCell("Remains", 3, muted: true, header: true, end: true));
        return grid;
    }

    /// <summary>
    /// A missing time is shown as "—". A left click opens the entry for editing; other buttons are
    /// ignored.
    /// </summary>
    private Control CreateWorkEntryRow(WorkEntry entry)
    {
        var timeText = string.IsNullOrWhiteSpace(entry.Time) ? "—" : entry.Time!;
        var spentText = EffortFormat.FormatWithSuffix(entry.Spent, _effortSuffix);
        var remainsText = EffortFormat.FormatWithSuffix(entry.Remaining, _effortSuffix);
        var grid = new Grid
        {
            ColumnSpacing = 12,
            ColumnDefinitions = WorkTableColumns()
        };
        grid.Children.Add(CreateWorkTableCell(entry.Date, 0));
        grid.Children.Add(CreateWorkTableCell(timeText, 1, end: true));
        grid.Children.Add(CreateWorkTableCell(spentText, 2, end: true));
        grid.Children.Add(CreateWorkTableCell(remainsText, 3, end: true));
        var row = new Border
        {
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Padding = new Thickness(0, 5),
            Child = grid
        };
        ToolTip.SetTip(row, "Edit work entry");
        row.PointerPressed += async (_, args) =>
        {
            if (!args.GetCurrentPoint(row).Properties.IsLeftButtonPressed)
                return;
            args.Handled = true;
            await EditWorkEntryAsync(entry);
        };
        return row;
    }

    private TextBlock CreateWorkTableCell(string text, int column, bool muted = false, bool header = false, bool end = false)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = header ? 11 : 12,
            FontWeight = header ? FontWeight.SemiBold : FontWeight.Normal,
            Opacity = muted ? 0.7 : 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = end ? HorizontalAlignment.Right : HorizontalAlignment.Left
        };
        Grid.SetColumn(block, column);
        return block;
    }

    /// <summary>
    /// Saves a pending estimate first so the autofill value reflects it. It then shows the dialog
    /// and appends the returned entry. Callback errors are shown as a message and leave the list
    /// unchanged.
    /// </summary>
    private async Task AddWorkEntryAsync()
    {
        if (_addWorkAsync is null)
            return;
        if (ResolveOwnerWindow() is not { } owner)
            return;

        await PersistInitialEstimateAsync();
        var previous = CardWorkRules.PreviousRemainingForAutofill(new CardWorkLog
        {
            InitialEstimate = _initialEstimate,
            Entries = _workEntries
        });
        var result = await RunWithHostLightDismissDisabledAsync(() =>
            AddWorkDialog.ShowAsync(owner, _addWorkButton, previous));
        if (result.Saved is null)
            return;

        try
        {
            var entry = await _addWorkAsync(result.Saved);
            if (entry is not null)
            {
                _workEntries.Add(entry);
                RebuildWorkEntries();
            }
        }
        catch (Exception ex)
        {
            await ConfirmDialog.ShowMessageAsync(owner, "Could not add work", ex.Message);
        }
    }

    /// <summary>
    /// Autofill is computed from a log without this entry. Choosing delete in the dialog goes
    /// through the confirmed delete. A saved result replaces the entry at its matched index and
    /// redraws the table.
    /// </summary>
    private async Task EditWorkEntryAsync(WorkEntry entry)
    {
        if (_updateWorkAsync is null)
            return;
        if (ResolveOwnerWindow() is not { } owner)
            return;

        await PersistInitialEstimateAsync();
        var others = _workEntries.Where(item => !string.Equals(item.Id, entry.Id, StringComparison.OrdinalIgnoreCase))
            .Select(item => item.Clone())
            .ToList();
        var previous = CardWorkRules.PreviousRemainingForAutofill(new CardWorkLog
        {
            InitialEstimate = _initialEstimate,
            Entries = others
        });
        var result = await RunWithHostLightDismissDisabledAsync(() =>
            AddWorkDialog.ShowAsync(owner, _addWorkButton, previous, entry));
        if (result.Deleted)
        {
            await DeleteWorkEntryAsync(entry, confirm: true);
            return;
        }

        if (result.Saved is null)
            return;

        try
        {
            var updated = await _updateWorkAsync(entry.Id, result.Saved);
            if (updated is not null)
            {
                var index = _workEntries.FindIndex(item => string.Equals(item.Id, entry.Id, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                    _workEntries[index] = updated;
                RebuildWorkEntries();
            }
        }
        catch (Exception ex)
        {
            await ConfirmDialog.ShowMessageAsync(owner, "Could not update work", ex.Message);
        }
    }

    /// <summary>
    /// Asks for confirmation when confirm is true. The local entry is removed only after the delete
    /// callback succeeds.
    /// </summary>
    private async Task DeleteWorkEntryAsync(WorkEntry entry, bool confirm = true)
    {
        if (_deleteWorkAsync is null)
            return;
        if (ResolveOwnerWindow() is not { } owner)
            return;

        if (confirm)
        {
            var delete = await RunWithHostLightDismissDisabledAsync(() =>
                ConfirmDialog.ShowAsync(owner, "Delete work entry?", "Remove this work entry from the card log.", "Delete", "Cancel"));
            if (!delete)
                return;
        }

        try
        {
            await _deleteWorkAsync(entry.Id);
            _workEntries.RemoveAll(item => string.Equals(item.Id, entry.Id, StringComparison.OrdinalIgnoreCase));
            RebuildWorkEntries();
        }
        catch (Exception ex)
        {
            await ConfirmDialog.ShowMessageAsync(owner, "Could not delete work", ex.Message);
        }
    }

    /// <summary>
    /// Overload for dialogs that return a value; unlike the other overload, it re-enables host
    /// light dismiss unconditionally.
    /// </summary>
    private async Task<T> RunWithHostLightDismissDisabledAsync<T>(Func<Task<T>> action)
    {
        _session?.SetLightDismissEnabled(false);
        try
        {
            return await action();
        }
        finally
        {
            _session?.SetLightDismissEnabled(true);
        }
    }

    /// <summary>
    /// Sends pastes in the title and summary to the attachment section first, so clipboard content
    /// it accepts becomes an attachment. Plain text still pastes otherwise. Nothing is wired when
    /// the section is absent.
    /// </summary>
    private void WireAttachmentPasteIntercept()
    {
        if (_attachmentsSection is null)
            return;

        _titleBox.AddHandler(
            TextBox.PastingFromClipboardEvent,
            (_, e) =>
            {
                // The default paste is replaced by the async path, which inserts the text itself
                // when no attachment is taken.
                e.Handled = true;
                _ = PasteTitleOrAttachAsync();
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        _summaryEditor.AddHandler(
            KeyDownEvent,
            (_, e) =>
            {
                // Catches Ctrl+V or Cmd+V in the summary through tunnel routing, before the editor
                // pastes. Events that are already handled are left alone.
                if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) && !e.KeyModifiers.HasFlag(KeyModifiers.Meta)
                    || e.Key != Key.V || e.Handled)
                    return;
                e.Handled = true;
                _ = PasteSummaryOrAttachAsync();
            },
            RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// Falls back to a text paste. A clipboard timeout drops the paste silently.
    /// </summary>
    private async Task PasteTitleOrAttachAsync()
    {
        if (_attachmentsSection is not null && await _attachmentsSection.TryPasteAttachmentAsync())
            return;

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
            return;
        string? text;
        try
        {
            text = await clipboard.TryGetTextAsync();
        }
        catch (TimeoutException)
        {
            return;
        }
        if (string.IsNullOrEmpty(text))
            return;

        InsertTextBoxText(_titleBox, text);
    }

    private async Task PasteSummaryOrAttachAsync()
    {
        if (_attachmentsSection is not null && await _attachmentsSection.TryPasteAttachmentAsync())
            return;

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
            return;
        string? text;
        try
        {
            text = await clipboard.TryGetTextAsync();
        }
        catch (TimeoutException)
        {
            return;
        }
        if (string.IsNullOrEmpty(text))
            return;

        // A non-empty selection is replaced and the caret moves past the pasted text. Otherwise
        // the text is inserted at the caret.
        var document = _summaryEditor.Document;
        var selection = _summaryEditor.TextArea.Selection;
        if (!selection.IsEmpty)
        {
            var seg = selection.SurroundingSegment;
            if (seg is not null)
            {
                document.Replace(seg.Offset, seg.Length, text);
                _summaryEditor.CaretOffset = seg.Offset + text.Length;
                return;
            }
        }

        document.Insert(_summaryEditor.CaretOffset, text);
    }

    /// <summary>
    /// Replaces the selection, whatever its direction, then cuts the result to MaxLength. For
    /// example, a 75-character title with the caret at the end, pasting 10 characters, gives 85,
    /// which is cut to 80 with the caret at 80.
    /// </summary>
    private static void InsertTextBoxText(TextBox box, string text)
    {
        var current = box.Text ?? "";
        var start = Math.Clamp(Math.Min(box.SelectionStart, box.SelectionEnd), 0, current.Length);
        var end = Math.Clamp(Math.Max(box.SelectionStart, box.SelectionEnd), 0, current.Length);
        var next = current.Remove(start, end - start).Insert(start, text);
        if (box.MaxLength > 0 && next.Length > box.MaxLength)
            next = next[..box.MaxLength];
        box.Text = next;
        box.CaretIndex = Math.Min(start + text.Length, box.Text?.Length ?? 0);
    }

    /// <summary>
    /// The section is hidden without a card id or any of the add-files, add-paste and remove
    /// callbacks. Otherwise it gets hooks that turn host light dismiss off and on around its own
    /// dialogs.
    /// </summary>
    private void ConfigureAttachmentsSection(IEnumerable<CardAttachment>? initialAttachments)
    {
        if (_attachmentsSection is null)
            return;

        if (string.IsNullOrWhiteSpace(_cardId)
            || _addAttachmentFilesAsync is null
            || _addAttachmentPasteAsync is null
            || _removeAttachmentAsync is null)
        {
            _attachmentsSection.IsVisible = false;
            return;
        }

        _attachmentsSection.Configure(
            _projectRoot,
            _cardId,
            _specDocumentsDirectory,
            initialAttachments,
            _addAttachmentFilesAsync,
            _addAttachmentPasteAsync,
            _removeAttachmentAsync,
            _setAttachmentShowOnFaceAsync,
            _confirmAttachmentCopyAsync,
            _reorderAttachmentsAsync,
            disableLightDismiss: async () =>
            {
                _session?.SetLightDismissEnabled(false);
                await Task.CompletedTask;
            },
            enableLightDismiss: async () =>
            {
                _session?.SetLightDismissEnabled(true);
                await Task.CompletedTask;
            });
    }

    /// <summary>
    /// Builds the dialog, opens it near the launcher as a session that defaults to false, and
    /// awaits the result. True means delete was chosen and nothing is flushed. Otherwise, pending
    /// field edits and, in effort mode, the estimate are saved before returning.
    /// </summary>
    public static async Task<bool> ShowLiveAsync(
        Window owner,
        string projectRoot,
        string? title,
        string? summary,
        string? backingDoc,
        IEnumerable<string>? selectedTagIds,
        IEnumerable<TagDefinition>? availableTags,
        Control launcher,
        Func<CardLiveEditPatch, Task> persistAsync,
        Func<Control, Task<IReadOnlyList<TagDefinition>>>? manageTagsAsync = null,
        Func<Task>? openSpecAsync = null,
        string? specDocumentsDirectory = null,
        int? summaryDisplayLength = null,
        bool allowDelete = true,
        bool useCardArchive = true,
        IEnumerable<StageDefinition>? stages = null,
        string? selectedStageId = null,
        bool useEffort = false,
        string? effortSuffix = null,
        string? cardId = null,
        decimal? initialEstimate = null,
        IEnumerable<WorkEntry>? workEntries = null,
        Func<decimal?, Task>? setInitialEstimateAsync = null,
        Func<AddWorkDialogResult, Task<WorkEntry>>? addWorkAsync = null,
        Func<string, AddWorkDialogResult, Task<WorkEntry>>? updateWorkAsync = null,
        Func<string, Task>? deleteWorkAsync = null,
        IEnumerable<CardAttachment>? initialAttachments = null,
        Func<IReadOnlyList<string>, string, Task<IReadOnlyList<CardAttachment>>>? addAttachmentFilesAsync = null,
        Func<byte[], string, Task<CardAttachment>>? addAttachmentPasteAsync = null,
        Func<string, bool, Task>? removeAttachmentAsync = null,
        Func<string, bool, Task>? setAttachmentShowOnFaceAsync = null,
        Func<IReadOnlyList<Entry>, Control, Task<bool>>? confirmAttachmentCopyAsync = null,
        Func<IReadOnlyList<string>, Task>? reorderAttachmentsAsync = null)
    {
        var dialog = new CardEditDialog(
            projectRoot,
            title,
            summary,
            backingDoc,
            selectedTagIds,
            availableTags,
            allowDelete,
            useCardArchive,
            specDocumentsDirectory,
            summaryDisplayLength,
            manageTagsAsync,
            persistAsync,
            openSpecAsync,
            stages,
            selectedStageId,
            useEffort,
            effortSuffix,
            cardId,
            initialEstimate,
            workEntries,
            setInitialEstimateAsync,
            addWorkAsync,
            updateWorkAsync,
            deleteWorkAsync,
            initialAttachments,
            addAttachmentFilesAsync,
            addAttachmentPasteAsync,
            removeAttachmentAsync,
            setAttachmentShowOnFaceAsync,
            confirmAttachmentCopyAsync,
            reorderAttachmentsAsync);
        // The minimum width follows the two-column layout chosen in the constructor when effort is on.
        var session = LightDismissPopupHelper.ShowNearAsync<bool>(owner, launcher, dialog, false, minWidth: useEffort ? 720 : 420);
        // The session is attached after construction, so any handler that runs before this line
        // sees a null session.
        dialog._session = session;
        dialog.FocusTitleBox();
        var deleted = await session.Task;
        if (!deleted)
        {
            await dialog.FlushPersistAsync();
            if (useEffort)
                await dialog.PersistInitialEstimateAsync();
        }
        return deleted;
    }
}
