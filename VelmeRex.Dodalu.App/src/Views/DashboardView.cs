/*
 * Renders a board snapshot (`DodaluState`) into stage columns, an optional archived column and an
 * add-column placeholder, and keeps view-only state such as collapsed stages, text search,
 * appearance preview and keyboard focus anchors. Public setters compare the new value with the
 * stored one and call `RenderBoard`, which clears and rebuilds the whole control tree and then
 * posts a focus restore. The live-preview methods patch existing controls in place instead, so an
 * open editor and focus survive. Controls are found again after each rebuild by walking the visual
 * tree and matching a style class plus a `Tag` holding the stage or card id, case-insensitively.
 * The events carry user intents out to the host.
 */
using System.Collections;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Media.TextFormatting;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class DashboardView : UserControl
{
    /// <summary>
    /// The events hand requests to the host rather than changing board data here;
    /// `CreateCardLaunchRequest`, for example, is built below from a stage id and the ghost-add
    /// control that launched it.
    /// </summary>
    public event EventHandler<CardRecord>? CardRequested;
    public event EventHandler<CardEditLaunchRequest>? EditCardRequested;
    public event EventHandler<CardRecord>? RemoveCardRequested;
    public event EventHandler<CardRecord>? DeleteArchivedCardRequested;
    public event EventHandler<Control?>? DeleteAllArchivedCardsRequested;
    public event EventHandler<CreateCardLaunchRequest>? CreateCardRequested;
    public event EventHandler<CreateCardLaunchRequest>? CreateBucketRequested;
    public event EventHandler<PutCardsInBucketLaunchRequest>? PutCardsInBucketRequested;
    public event EventHandler<CreateCardInBucketLaunchRequest>? CreateCardInBucketRequested;
    public event EventHandler<CardStageMoveRequest>? MoveCardStageRequested;
    public event EventHandler<CardFilesDropRequest>? CardFilesDropped;
    public event EventHandler<MoveVisibleCardsRequest>? MoveVisibleCardsRequested;
    public event EventHandler<DeleteVisibleCardsRequest>? DeleteVisibleCardsRequested;
    public event EventHandler<SelectedCardsTagAdjustRequest>? AdjustSelectedCardTagsRequested;
    public event EventHandler<CardClipboardRequest>? CardClipboardCutRequested;
    public event EventHandler<CardClipboardRequest>? CardClipboardCopyRequested;
    public event EventHandler<CardClipboardPasteRequest>? CardClipboardPasteRequested;
    public event EventHandler<CardClipboardCopyToRequest>? CardClipboardCopyToRequested;
    public event EventHandler<OtherBoardsCopyToMenuEventArgs>? OtherBoardsCopyToSubmenuOpening;
    public event EventHandler<CardClipboardDropRequest>? CardClipboardDropRequested;
    public event EventHandler? CardSelectionChanged;
    public event EventHandler<Control?>? AddColumnRequested;
    public event EventHandler<ColumnEditLaunchRequest>? UpdateColumnRequested;
    public event EventHandler<StageTitleChangedRequest>? ColumnTitleChangedRequested;
    public event EventHandler<StageWidthChangedRequest>? ColumnWidthChangedRequested;
    public event EventHandler<IReadOnlyList<StageDefinition>>? ReorderColumnsRequested;
    public event EventHandler<string>? MoveColumnLeftRequested;
    public event EventHandler<string>? MoveColumnRightRequested;
    public event EventHandler<IReadOnlyList<string>>? CollapsedStagesChanged;
    public event EventHandler<bool>? ArchivedColumnCollapsedChanged;

    /// <summary>Raised after the top tag filter changes.</summary>
    public event EventHandler? BoardTagFilterChanged;
    public event EventHandler<Control?>? ManageTagsRequested;
    public event EventHandler? LicensePayRequested;
    public event EventHandler<AddWorkLaunchRequest>? AddWorkRequested;

    /// <summary>Show or refresh the "pay" corner nag and welcome-period indicator from host UI.</summary>
    public void SetLicensePayVisible(bool visible, bool welcomePeriod = false)
    {
        // Delegates entirely to the corner nag; callers that pass only visibility get the
        // non-welcome state because `welcomePeriod` defaults to false.
        _licenseCornerNag.SetVisible(visible, welcomePeriod);
    }

    public bool ArchivedColumnCollapsed
    {
        get => _archivedColumnCollapsed;
        set
        {
            // The guard skips the full tree rebuild when the value is unchanged, so repeated
            // assignments are cheap.
            if (_archivedColumnCollapsed == value)
                return;
            _archivedColumnCollapsed = value;
            RenderBoard();
        }
    }

    // ---------- Free-floating text search ----------
    /// <summary>
    /// Highlights visible match spans for <paramref name="query"/>; <paramref name="docMatchCardIds"/>
    /// are cards whose files match (used only when <paramref name="includeDocs"/> is set).
    /// Does not change collapsed column state.
    /// </summary>
    public void SetTextSearch(string? query, bool includeDocs, IReadOnlySet<string>? docMatchCardIds)
    {
        // The document id set is only built when docs are included and ids were given. It is
        // copied into a new case-insensitive set, so later changes to the caller's set do not
        // affect the stored one.
        var normalized = BoardTextSearch.NormalizeQuery(query);
        HashSet<string>? docSet = null;
        if (includeDocs && docMatchCardIds != null)
        {
            docSet = new HashSet<string>(docMatchCardIds, StringComparer.OrdinalIgnoreCase);
        }

        // A render happens only if the query, the include-docs flag or the matched id set differs.
        // Example: the same query, the same flag and an equal set in a new instance all compare
        // equal, so the method returns early.
        var queryChanged = !string.Equals(_textSearchQuery, normalized, StringComparison.Ordinal);
        var docsChanged = _textSearchIncludeDocs != includeDocs;
        var docSetChanged = !SameStringSet(_textSearchDocMatches, docSet);
        if (!queryChanged && !docsChanged && !docSetChanged)
            return;

        // An empty normalized query is stored as null, and include-docs is forced off without a
        // query. Example: query "" with includeDocs true leaves the flag false and the document
        // matches null.
        _textSearchQuery = string.IsNullOrEmpty(normalized) ? null : normalized;
        _textSearchIncludeDocs = includeDocs && _textSearchQuery != null;
        _textSearchDocMatches = _textSearchIncludeDocs ? docSet : null;
        RenderBoard();
    }

    /// <summary>Clears the free-floating search (no-op when none is set). Restores the normal, non-search view.</summary>
    public void ClearTextSearch() => SetTextSearch(null, includeDocs: false, docMatchCardIds: null);

    public bool HasTextSearch => BoardTextSearch.HasQuery(_textSearchQuery);

    /// <summary>
    /// Two nulls or the same instance are equal. A single null or different counts are unequal, and
    /// otherwise `SetEquals` decides using the left set's comparer.
    /// </summary>
    private static bool SameStringSet(HashSet<string>? left, HashSet<string>? right)
    {
        if (ReferenceEquals(left, right))
            return true;
        if (left == null || right == null || left.Count != right.Count)
            return false;
        return left.SetEquals(right);
    }

    // ---------- Structural keyboard focus anchor ----------
    /// <summary>
    /// Re-applies focus to the card (<c>_keyboardFocusCardId</c>) or column header (<c>_keyboardFocusStageId</c>)
    /// after a structural render, and brings it into view. Posted at <c>Loaded</c> priority so the
    /// re-rendered controls exist when the lookup runs.
    /// </summary>
    public void FocusDefaultTarget()
    {
        // Posted at Loaded priority and prefers the card anchor over the stage anchor. If the card
        // is no longer rendered, it falls through to the stage. If neither resolves, nothing is
        // focused.
        Dispatcher.UIThread.Post(() =>
        {
            if (_keyboardFocusCardId is { } cardId)
            {
                var cardControl = FindCardControl(cardId);
                if (cardControl != null)
                {
                    cardControl.Focus();
                    cardControl.BringIntoView();
                    return;
                }
            }
            if (_keyboardFocusStageId is { } stageId && FindKeyboardStageTarget(stageId) is { } stageTarget)
            {
                stageTarget.Focus();
                stageTarget.BringIntoView();
            }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Matches keyboard-focusable controls whose tag is the stage id. The dodalu-card exclusion
    /// stops a card control from matching even if it carries the same class and tag.
    /// </summary>
    private Control? FindKeyboardStageTarget(string stageId) =>
        this.GetVisualDescendants()
            .OfType<Control>()
            .FirstOrDefault(control => control.Classes.Contains("dodalu-kb")
                && control.Tag is string tag
                && string.Equals(tag, stageId, StringComparison.OrdinalIgnoreCase)
                && !control.Classes.Contains("dodalu-card"));

    /// <summary>True when the board is in edit mode; changing it re-renders the board.</summary>
    public bool IsBoardEditing
    {
        get => _isBoardEditing;
        set
        {
            // Same guard as `ArchivedColumnCollapsed`: edit mode changes the column layout, so a
            // real change always rebuilds.
            if (_isBoardEditing == value)
                return;
            _isBoardEditing = value;
            RenderBoard();
        }
    }

    /// <summary>The currently rendered board snapshot (never null once <see cref="SetBoard"/> has been called).</summary>
    public DodaluState? BoardState => _state;

    public DodaluWorkFile? WorkFile => _workFile;

    /// <summary>
    /// The project root comparison is case-insensitive, so a different casing of the same path
    /// keeps the open bucket. Any appearance preview is dropped so the committed board appearance
    /// shows, and the collapsed and bucket state are pruned before rendering.
    /// </summary>
    public void SetBoard(string? projectRoot, DodaluState state, DodaluWorkFile? workFile = null)
    {
        // Opening a different board forgets which bucket was open.
        if (!string.Equals(_projectRoot, projectRoot, StringComparison.OrdinalIgnoreCase))
            _openBucketId = null;
        _projectRoot = projectRoot;
        _state = state;
        // A null work file keeps the previous one here, whereas `SetWorkFile` replaces null with
        // an empty file.
        if (workFile != null)
            _workFile = workFile;
        _appearanceOverride = null;
        PruneCollapsedStages();
        PruneOpenBucket();
        RenderBoard();
    }

    public void SetWorkFile(DodaluWorkFile? workFile)
    {
        // Null becomes an empty work file, so later renders never see a missing work file after
        // this call.
        _workFile = workFile ?? DodaluWorkFile.CreateEmpty();
        RenderBoard();
    }

    /// <summary>
    /// Walks the entire visual tree on each call and returns the first control with the dodalu-card
    /// class whose tag equals the id, ignoring case. Blank ids return null without searching.
    /// </summary>
    public Control? FindCardControl(string cardId)
    {
        if (string.IsNullOrWhiteSpace(cardId))
        {
            return null;
        }

        return this.GetVisualDescendants()
            .OfType<Control>()
            .FirstOrDefault(control => control.Classes.Contains("dodalu-card") &&
                                       control.Tag is string tag &&
                                       string.Equals(tag, cardId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Retries up to four rounds. Each round waits for the dispatcher to reach Loaded priority,
    /// finds the card, brings it into view, waits again and looks it up anew. It returns only a
    /// control that is visible, has non-zero size and is attached to a `TopLevel`; after four
    /// failures it returns whatever the plain lookup finds, which may be null or not laid out.
    /// </summary>
    public async Task<Control?> PrepareCardEditLauncherAsync(string cardId)
    {
        if (string.IsNullOrWhiteSpace(cardId))
        {
            return null;
        }

        for (var attempt = 0; attempt < 4; attempt++)
        {
            // The empty `InvokeAsync` at Loaded priority lets pending layout and render work
            // finish before the lookup runs.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Loaded);
            var launcher = FindCardControl(cardId);
            if (launcher != null)
            {
                launcher.BringIntoView();
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                // Looked up again rather than reusing the earlier reference, so a control replaced
                // during the wait is not returned.
                launcher = FindCardControl(cardId);
                if (launcher?.IsVisible == true && launcher.Bounds.Width > 0 && launcher.Bounds.Height > 0 &&
                    TopLevel.GetTopLevel(launcher) != null)
                {
                    return launcher;
                }
            }
        }

        return FindCardControl(cardId);
    }

    /// <summary>
    /// Same retry pattern as the card launcher, applied to the column header control.
    /// </summary>
    public async Task<Control?> PrepareColumnEditLauncherAsync(string stageId)
    {
        if (string.IsNullOrWhiteSpace(stageId))
        {
            return null;
        }

        for (var attempt = 0; attempt < 4; attempt++)
        {
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Loaded);
            var launcher = FindColumnEditLauncher(stageId);
            if (launcher != null)
            {
                launcher.BringIntoView();
                await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                launcher = FindColumnEditLauncher(stageId);
                if (launcher?.IsVisible == true && launcher.Bounds.Width > 0 && launcher.Bounds.Height > 0 &&
                    TopLevel.GetTopLevel(launcher) != null)
                {
                    return launcher;
                }
            }
        }

        return FindColumnEditLauncher(stageId);
    }

    /// <summary>
    /// Returns the header inside the column if one has the dodalu-column-header class; otherwise
    /// the column border itself serves as the launcher.
    /// </summary>
    public Control? FindColumnEditLauncher(string stageId)
    {
        var stageControl = FindColumnControl(stageId);
        if (stageControl == null)
        {
            return null;
        }

        return stageControl.GetVisualDescendants()
                   .OfType<Control>()
                   .FirstOrDefault(control => control.Classes.Contains("dodalu-column-header")) ??
               stageControl;
    }

    /// <summary>
    /// Only `Border` controls with the dodalu-column class count. Other controls tagged with the
    /// same stage id, such as keyboard targets, are ignored.
    /// </summary>
    public Control? FindColumnControl(string stageId)
    {
        if (string.IsNullOrWhiteSpace(stageId))
        {
            return null;
        }

        return this.GetVisualDescendants()
            .OfType<Border>()
            .FirstOrDefault(border => border.Classes.Contains("dodalu-column") &&
                                      border.Tag is string tag &&
                                      string.Equals(tag, stageId, StringComparison.OrdinalIgnoreCase));
    }

    // ---------- Collapsed stages (per-user, UI only) ----------
    /// <summary>Replaces the per-project UI-only set of collapsed stage IDs.</summary>
    public void SetCollapsedStages(IEnumerable<string>? stageIds)
    {
        // The set is cleared first, so the call replaces rather than merges. Blank ids are skipped
        // and the rest are trimmed, then pruned and rendered.
        _collapsedStageIds.Clear();
        if (stageIds != null)
        {
            foreach (var id in stageIds)
            {
                if (!string.IsNullOrWhiteSpace(id))
                    _collapsedStageIds.Add(id.Trim());
            }
        }
        PruneCollapsedStages();
        RenderBoard();
    }

    /// <summary>
    /// Returns a sorted copy, so callers get a deterministic order and cannot modify the internal
    /// set.
    /// </summary>
    public IReadOnlyList<string> CollapsedStageIds =>
        _collapsedStageIds.OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// A full rebuild is needed on the first preview or when any card, selection or bucket color or
    /// the selected-card flag changes. Other fields are applied in place through
    /// `ApplyBoardAppearance` and `RefreshColumnBackgrounds`. Example: changing only the column
    /// opacity refreshes backgrounds without rebuilding. The override stays until `SetBoard` clears
    /// it.
    /// </summary>
    public void PreviewAppearance(BoardAppearance appearance, string? wallpaperAbsolutePathOverride = null)
    {
        ArgumentNullException.ThrowIfNull(appearance);

        var needsStructuralRefresh = _appearanceOverride == null ||
                                     !ColorsEqual(_appearanceOverride.CardBackgroundColor, appearance.CardBackgroundColor) ||
                                     !ColorsEqual(_appearanceOverride.CardForegroundColor, appearance.CardForegroundColor) ||
                                     _appearanceOverride.ChangeSelectedCardColors != appearance.ChangeSelectedCardColors ||
                                     !ColorsEqual(_appearanceOverride.SelectionColor, appearance.SelectionColor) ||
                                     !ColorsEqual(_appearanceOverride.SelectionForegroundColor, appearance.SelectionForegroundColor) ||
                                     !ColorsEqual(_appearanceOverride.BucketColor, appearance.BucketColor) ||
                                     !ColorsEqual(_appearanceOverride.BucketForegroundColor, appearance.BucketForegroundColor) ||
                                     !ColorsEqual(_appearanceOverride.BucketCardColor, appearance.BucketCardColor) ||
                                     !ColorsEqual(_appearanceOverride.BucketCardForegroundColor, appearance.BucketCardForegroundColor);

        _appearanceOverride = appearance;
        ApplyBoardAppearance(appearance, wallpaperAbsolutePathOverride);
        RefreshColumnBackgrounds();
        if (needsStructuralRefresh)
            RenderBoard();
    }

    public void PreviewStageBackground(string stageId, string? backgroundColor)
    {
        foreach (var column in EnumerateStageColumnFaces())
        {
            if (column.Tag is string tag && string.Equals(tag, stageId, StringComparison.OrdinalIgnoreCase))
            {
                // The fallback color depends on the theme, and the effective column opacity
                // applies either way. Only the first matching column face is updated.
                column.Background = BoardColorPalette.BrushOrFallback(backgroundColor, IsDark ? "#202732" : "#eef2f6", EffectiveColumnOpacity);
                return;
            }
        }
    }

    /// <summary>
    /// Replaces the snapshot without calling `RenderBoard`. Only the named card and stage are
    /// patched, so every other control keeps its current state until the next full render.
    /// </summary>
    public void ApplyLiveEditPreview(DodaluState state, string? cardId, string? stageId)
    {
        ArgumentNullException.ThrowIfNull(state);
        _state = state;

        if (!string.IsNullOrWhiteSpace(cardId))
        {
            var card = state.Cards.FirstOrDefault(candidate => string.Equals(candidate.Id, cardId, StringComparison.OrdinalIgnoreCase));
            if (card != null)
                PatchLiveCardFace(card);
        }

        if (!string.IsNullOrWhiteSpace(stageId))
        {
            var stage = state.Stages.FirstOrDefault(candidate => string.Equals(candidate.Id, stageId, StringComparison.OrdinalIgnoreCase));
            if (stage != null)
                PatchLiveStageFace(stage);
        }
    }

    /// <summary>
    /// Builds a fresh card with `CreateCard` and moves its inner content into the existing card
    /// borders. The existing card control, with its handlers and focus, stays in the tree, and the
    /// selection chrome is reapplied afterwards.
    /// </summary>
    private void PatchLiveCardFace(CardRecord card)
    {
        if (FindCardControl(card.Id) is not Border cardBorder || cardBorder.Child is not Border cardInner)
            return;

        if (CreateCard(card) is not Border rebuilt || rebuilt.Child is not Border rebuiltInner)
            return;

        var content = rebuiltInner.Child;
        // The content must be detached from the rebuilt border first, because an Avalonia control
        // cannot have two parents and the reassignment would throw.
        rebuiltInner.Child = null;
        cardInner.Child = content;
        ApplyCardChrome(cardBorder, IsCardSelected(card.Id));
    }

    private void PatchLiveStageFace(StageDefinition stage)
    {
        PreviewStageBackground(stage.Id, stage.BackgroundColor);
        ApplyLiveStageWidth(stage);

        // The title is replaced only when the host is not showing a `TextBox`, so an inline title
        // edit in progress is not overwritten by the preview.
        if (this.GetVisualDescendants()
                .OfType<ContentControl>()
                .FirstOrDefault(control => control.Classes.Contains("dodalu-stage-title-host") &&
                                          control.Tag is string tag &&
                                          string.Equals(tag, stage.Id, StringComparison.OrdinalIgnoreCase)) is not { Content: not TextBox } titleHost)
        {
            return;
        }

        titleHost.Content = CreateTitleDisplay(stage);
    }

    private void ApplyLiveStageWidth(StageDefinition stage)
    {
        // Collapsed columns have their own fixed width, so the stage width does not apply to them.
        if (IsStageCollapsed(stage.Id))
        {
            return;
        }

        // Width units are normalized first and then converted to pixels, and the same unit count
        // is passed on to the card layout.
        var widthUnits = DodaluBoardRules.NormalizeStageWidth(stage.Width);
        var columnPixelWidth = ResolveStageColumnPixelWidth(widthUnits);
        if (FindColumnControl(stage.Id) is not Border column)
            return;

        column.Width = columnPixelWidth;
        // Walks up from the column to the direct child of `_board`, copying the new width onto
        // every wrapper that has an explicit positive width. Auto-sized wrappers (NaN) follow the
        // column by themselves.
        for (var parent = column.Parent as Control; parent != null && parent != _board; parent = parent.Parent as Control)
        {
            if (parent is Layoutable { Width: > 0 and not double.NaN } layoutable)
                layoutable.Width = columnPixelWidth;
            if (ReferenceEquals(parent.Parent, _board))
                break;
        }

        // The cards body is rebuilt because its layout depends on the width units, not only on the
        // column's pixel width.
        RebuildLiveStageCardsBody(stage, column, widthUnits);
    }

    private void RebuildLiveStageCardsBody(StageDefinition stage, Border column, int widthUnits)
    {
        if (_state == null || column.Child is not Grid grid)
            return;

        // Grid row of the cards body: edit mode adds a row above it, so the body is in row 2 there
        // and in row 1 otherwise.
        var bodyRow = _isBoardEditing ? 2 : 1;
        Control? oldBody = null;
        foreach (var child in grid.Children.OfType<Control>())
        {
            if (Grid.GetRow(child) == bodyRow)
            {
                oldBody = child;
                break;
            }
        }

        // With no child in the body row, nothing is rebuilt and the column keeps its old cards.
        if (oldBody == null)
            return;

        // Uses the same card selection as `RenderBoard`: non-archived cards of this stage, sorted
        // and then passed through the stage filters.
        var stageCards = SortStageCards(_state.Cards
            .Where(card => !card.IsArchived && string.Equals(card.StageId, stage.Id, StringComparison.OrdinalIgnoreCase)));
        var visibleCards = FilterStageCards(stage.Id, stageCards);
        Control? ghostAdd = null;
        // The ghost add card exists only outside edit mode. It is revealed on hover over the
        // column and raises `CreateCardRequested` with the stage id and itself as the launcher.
        if (!_isBoardEditing)
        {
            ghostAdd = CreateGhostAddCard("Add card", launcher =>
            {
                CreateCardRequested?.Invoke(this, new CreateCardLaunchRequest(stage.Id, launcher));
            });
            WireHoverReveal(column, ghostAdd);
        }

        var newBody = CreateStageCardsHost(stage, visibleCards, widthUnits, ghostAdd);
        var wrappedBody = WrapStageCardsScroll(newBody);
        Grid.SetRow(wrappedBody, bodyRow);

        // The new body goes in at the old index, so the order of the grid's children is preserved.
        var oldIndex = grid.Children.IndexOf(oldBody);
        grid.Children.RemoveAt(oldIndex);
        grid.Children.Insert(oldIndex, wrappedBody);
    }

    /// <summary>
    /// Preview override first, then the committed board appearance, then the defaults when no board
    /// is loaded.
    /// </summary>
    private BoardAppearance EffectiveAppearance => _appearanceOverride ?? _state?.Appearance ?? BoardAppearance.CreateDefault();

    /// <summary>Lane column opacity from the effective appearance (live swatch preview or committed board state).</summary>
    private double EffectiveColumnOpacity => BoardAppearance.NormalizeColumnOpacity(EffectiveAppearance.ColumnOpacity);

    /// <summary>
    /// Null and empty compare equal and case is ignored, so "#FFF" and "#fff" count as the same
    /// color.
    /// </summary>
    private static bool ColorsEqual(string? left, string? right) =>
        string.Equals(left ?? "", right ?? "", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Clears the inline title edit tracking, the drag ghost, all columns and the archived host
    /// first, so a null state leaves an empty board. The order matters: appearance and selection
    /// pruning happen before columns are built, and focus is restored last.
    /// </summary>
    private void RenderBoard()
    {
        ClearInlineTitleEditTracking();
        HideDragGhost();

        _board.Children.Clear();
        _archivedColumnHost.Content = null;
        _archivedColumnHost.IsVisible = false;

        if (_state == null)
        {
            return;
        }

        ApplyBoardAppearance(EffectiveAppearance);
        PruneCardSelection();
        // With tag filters off, both the per-stage and board filters are cleared so stale filters
        // cannot hide cards.
        if (_state.Features.ShowsTagFilters)
        {
            PruneStageTagFilters();
            SyncBoardTagFilter();
        }
        else
        {
            _stageTagFilters.Clear();
            _boardTagFilter = null;
        }

        // Stages are laid out by `Index`, and each stage's tag filter is synced with its own cards
        // before its column is created.
        foreach (var stage in _state.Stages.OrderBy(stage => stage.Index))
        {
            var stageCards = SortStageCards(_state.Cards.Where(card =>
                !card.IsArchived && string.Equals(card.StageId, stage.Id, StringComparison.OrdinalIgnoreCase)));
            SyncStageTagFilter(stage.Id, stageCards);
            _board.Children.Add(CreateStageColumn(stage, stageCards));
        }

        if (_isBoardEditing)
        {
            _board.Children.Add(CreateAddColumnPlaceholder());
        }

        if (!_isBoardEditing && _state.Features.UsesCardArchive)
        {
            // Archived cards are filtered only by the text search, not by tag filters. The
            // collapsed flag picks which column variant is shown.
            var archivedCards = SortArchivedCards(_state.Cards.Where(card => card.IsArchived));
            var archivedVisible = FilterCardsByTextSearch(archivedCards);
            var archivedColumn = _archivedColumnCollapsed ? CreateCollapsedArchivedColumn(archivedVisible) : CreateArchivedColumn(archivedVisible);
            // The 16-pixel left margin separates the archived column from the stage lanes.
            archivedColumn.Margin = new Thickness(16, 0, 0, 0);
            _archivedColumnHost.Content = archivedColumn;
            _archivedColumnHost.IsVisible = true;
        }

        RestoreKeyboardFocus();
    }

    /// <summary>
    /// Re-applies focus to whatever structural anchor was last asserted. Posted (not synchronous)
    /// so the new control tree is fully built — FindCardControl can only resolve the <em>new</em>
    /// card instance, never the disposed one.
    /// </summary>
    private void RestoreKeyboardFocus()
    {
        // Posted at Input priority, unlike `FocusDefaultTarget`, and it does not scroll into view.
        // The card anchor again wins over the stage anchor.
        Dispatcher.UIThread.Post(() =>
        {
            if (_keyboardFocusCardId is { } cardId && FindCardControl(cardId) is { } cardControl)
            {
                cardControl.Focus();
                return;
            }
            if (_keyboardFocusStageId is { } stageId && FindKeyboardStageTarget(stageId) is { } stageTarget)
                stageTarget.Focus();
        }, DispatcherPriority.Input);
    }
}
