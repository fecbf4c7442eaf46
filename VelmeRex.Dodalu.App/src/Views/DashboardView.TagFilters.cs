/*
 * Builds the tag chips and document button shown on each card, copies card references to the
 * clipboard, and decides which cards each stage panel shows. Stage cards go through a tag filter
 * and then through the board-wide text search. The board tag filter lives in _boardTagFilter and
 * per-stage overrides live in _stageTagFilters. A board filter counts only while it is narrowed,
 * meaning it selects less than, or differs from, the tags and untagged cards actually present. The
 * Sync methods reconcile stored filters with the tags currently available and drop filters that no
 * longer earn their place. Changing the board filter through its popup clears every stage
 * override.
 */
using System;
using System.Linq;
using MarkView.Avalonia;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using VelmeRex.MetalChain;
using Markdig;
using Markdig.Extensions.Emoji;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core.Models;
using System.Collections.Generic;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class DashboardView : UserControl
{
    /// <summary>
    /// Builds a small colored chip for each tag on <paramref name="card"/>.
    /// Returns <c>null</c> when the card has no resolvable tags so the caller
    /// can omit the row entirely (no empty placeholder gaps on the card).
    /// </summary>
    private Control? CreateCardTagChips(CardRecord card)
    {
        // A missing state or an empty tag list returns null before any panel is allocated.
        if (_state is null || card.Tags is not { Count: > 0 })
        {
            return null;
        }

        // Blank ids are dropped and matching ignores case, so a card tag "Bug" finds a definition
        // with id "bug".
        var ids = card.Tags
            .Where(tagId => !string.IsNullOrWhiteSpace(tagId))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (ids.Count == 0)
        {
            return null;
        }

        var panel = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
        };

        // Looping over the board's definitions, not the card's ids, puts chips in board order. It
        // also skips ids that have no definition and collapses duplicate ids on the card into one
        // chip.
        foreach (var definition in _state.Tags)
        {
            if (!ids.Contains(definition.Id))
            {
                continue;
            }

            var title = definition.Title;
            // A definition with a blank title gets no chip, even when the card carries its id.
            if (string.IsNullOrWhiteSpace(title))
            {
                continue;
            }

            // The background and the ink get the same fallback colour, so the contrasting ink is
            // worked out against whichever colour the background actually uses.
            var backgroundBrush = BoardColorPalette.BrushOrFallback(definition.Color, "#64b5f6", 1d);
            var foregroundBrush = BoardColorPalette.ContrastingInk(definition.Color, "#64b5f6");
            panel.Children.Add(new Border
            {
                Background = backgroundBrush,
                CornerRadius = new CornerRadius(8),
                Height = CardTagChipHeight,
                Padding = new Thickness(6, 1),
                Margin = new Thickness(0, 0, 4, 4),
                Child = new TextBlock
                {
                    Text = title,
                    FontSize = ColumnStackSpacing,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = foregroundBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            });
        }

        // If every matching definition lacked a title, the panel stays empty and null is returned.
        return panel.Children.Count == 0 ? null : panel;
    }

    /// <summary>
    /// The card's document button. A non-interactive card gets a plain,
    /// non-hit-testable document glyph in a chip-sized slot. An interactive
    /// card gets a larger slot holding a chrome-less button that opens the
    /// card on a left click; <paramref name="setExpanded"/> grows or shrinks
    /// the glyph.
    /// </summary>
    private Control CreateCardDocumentButton(CardRecord card, bool interactive, out Action<bool>? setExpanded)
    {
        // The same icon serves both branches: it sits bare in the slot when the card is not
        // interactive, and inside the button when it is.
        var icon = new PathIcon
        {
            Data = Geometry.Parse(DocumentIconPath),
            Width = CardDocumentIconRestGlyph,
            Height = CardDocumentIconRestGlyph,
            Foreground = PrimaryBrush(),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.Classes.Add("dodalu-card-ink");

        // The hover slot is larger than the chip and overlaps its surroundings
        // by the difference in half-extents.
        double chipExpansion = CardDocumentIconHoverSize / 2d - CardTagChipHeight / 2d;
        var slot = new Panel
        {
            Width = interactive ? CardDocumentIconHoverSize : CardTagChipHeight,
            Height = interactive ? CardDocumentIconHoverSize : CardTagChipHeight,
            Margin = interactive ? new Thickness(-chipExpansion) : default,
            ClipToBounds = false,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // A non-interactive glyph is made invisible to hit testing, so pointer input passes
        // through to whatever lies beneath it.
        if (!interactive)
        {
            setExpanded = null;
            icon.IsHitTestVisible = false;
            slot.Children.Add(icon);
            return slot;
        }

        // ZIndex 20 draws the button above the neighbours that its enlarged slot overlaps.
        var button = new Button
        {
            Width = CardDocumentIconHoverSize - 1d,
            MinWidth = CardDocumentIconHoverSize - 1d,
            Height = CardDocumentIconHoverSize * 0.9d,
            Padding = new Thickness(0d),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            Content = icon,
            Cursor = new Cursor(StandardCursorType.Hand),
            ZIndex = 20,
        };
        button.Classes.Add("dodalu-ghost-icon");
        // Leaving it out of tab order keeps keyboard focus moving between cards rather than
        // stopping on their icons.
        KeyboardNavigation.SetIsTabStop(button, false);
        ToolTip.SetTip(button, "Open document");
        // Set only by a left press that starts on this button. The press, release and capture-lost
        // handlers below all share it.
        var armed = false;
        // Registering with handledEventsToo lets this handler run even after the Button marks the
        // press handled. Capturing the pointer sends the release here even if the pointer has
        // moved off.
        button.AddHandler(InputElement.PointerPressedEvent, (_, args) =>
        {
            var point = args.GetCurrentPoint(button);
            // Right and middle presses leave the button disarmed, so their release does nothing.
            if (!point.Properties.IsLeftButtonPressed)
            {
                return;
            }

            armed = true;
            args.Pointer.Capture(button);
            // Marking the press handled stops ordinary ancestor handlers, such as the card's own
            // press logic, from reacting to it as well.
            args.Handled = true;
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        button.AddHandler(InputElement.PointerReleasedEvent, (_, args) =>
        {
            // Only a release that follows an armed left press counts as a click.
            if (!armed || args.InitialPressMouseButton != MouseButton.Left)
            {
                return;
            }

            armed = false;
            args.Pointer.Capture(null);
            args.Handled = true;
            // A click with modifier keys may be used as a selection gesture instead. When
            // ApplyCardSelectionModifiers returns true, the card is not opened.
            if (ApplyCardSelectionModifiers(card, args.KeyModifiers))
            {
                return;
            }

            CardRequested?.Invoke(this, card);
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        // If capture is taken away mid-press, disarming makes sure a later release cannot open the
        // card.
        button.PointerCaptureLost += (_, _) => armed = false;

        // Lets the caller switch the glyph between its rest size and 16 while the button's slot
        // keeps its size.
        setExpanded = expanded =>
        {
            icon.Width = expanded ? 16d : CardDocumentIconRestGlyph;
            icon.Height = expanded ? 16d : CardDocumentIconRestGlyph;
        };

        slot.Children.Add(button);
        return slot;
    }

    /// <summary>
    /// Writes the friendly card reference (see <see cref="FormatCardReference"/>)
    /// to the system clipboard and shows a brief "Copied!" tooltip on
    /// <paramref name="host"/>, then restores the reference-aware tooltip.
    /// </summary>
    private async System.Threading.Tasks.Task CopyCardReferenceAsync(Control host, string cardId)
    {
        var reference = FormatCardReference(cardId);
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        // With no top level or no clipboard, nothing is copied and no tooltip appears.
        if (clipboard is null)
        {
            return;
        }

        await clipboard.SetTextAsync(reference);

        ToolTip.SetTip(host, "Copied!");
        ToolTip.SetIsOpen(host, true);
        // The "Copied!" tip stays open for 1200 ms and is then replaced by the reference-bearing
        // tip, using the reference computed above.
        await System.Threading.Tasks.Task.Delay(1200);
        ToolTip.SetIsOpen(host, false);
        ToolTip.SetTip(host, $"Copy card reference ({reference})");
    }

    /// <summary>
    /// Copies the friendly card references for every id in
    /// <paramref name="cardIds"/> (joined by ", ") to the system clipboard and
    /// shows a brief "Copied!" tooltip on <paramref name="host"/>, clearing it
    /// afterward — the multi-card analogue of
    /// <see cref="CopyCardReferenceAsync"/>. No-op when
    /// <paramref name="cardIds"/> is empty.
    /// </summary>
    private async System.Threading.Tasks.Task CopySelectedCardNumbersAsync(Control host, IReadOnlyList<string> cardIds)
    {
        // An empty list returns before the clipboard is even looked up.
        if (cardIds.Count == 0)
        {
            return;
        }

        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        // For example, ids "12" and "#7" become "#12, #7".
        var text = string.Join(", ", cardIds.Select(FormatCardReference));
        await clipboard.SetTextAsync(text);

        ToolTip.SetTip(host, "Copied!");
        ToolTip.SetIsOpen(host, true);
        await System.Threading.Tasks.Task.Delay(1200);
        ToolTip.SetIsOpen(host, false);
        // Unlike the single-card version, the tip is cleared afterwards rather than restored.
        ToolTip.SetTip(host, null);
    }

    /// <summary>
    /// Canonical clipboard form of a card reference: the id prefixed with '#'.
    /// Shared by the trigger hover tooltip ("Copy card reference (#id)") and
    /// <see cref="CopyCardReferenceAsync"/>. A leading '#' already on the id is
    /// not doubled.
    /// </summary>
    internal static string FormatCardReference(string cardId)
    {
        // For example, " ##42 " becomes "##42" after Trim, and TrimStart then strips every leading
        // '#' to give "42", so the result is "#42". Null or whitespace gives a bare "#".
        var trimmed = (cardId ?? string.Empty).Trim().TrimStart('#');
        return string.IsNullOrWhiteSpace(trimmed) ? "#" : "#" + trimmed;
    }

    private IReadOnlyList<CardRecord> FilterStageCards(
        string stageId,
        IReadOnlyList<CardRecord> cards)
    {
        // While the board is being edited, or before state exists, every card is shown unfiltered.
        if (_state is null || _isBoardEditing)
        {
            return cards;
        }

        // The tag filter runs first, and the text search only sees the cards that survive it.
        var scoped = FilterCardsByTags(stageId, cards);
        return FilterCardsByTextSearch(scoped);
    }

    /// <summary>
    /// Applies the board-wide text query (Advanced Text Search) as a per-card
    /// predicate. The whole board shares one query and document-inclusion
    /// setting, so the predicate is uniform across panes. Buckets match either
    /// on their own fields or when any of their active children match — so a
    /// search hit inside a bucket keeps the bucket visible instead of hiding
    /// the parent container from rendering.
    /// </summary>
    private IReadOnlyList<CardRecord> FilterCardsByTextSearch(IReadOnlyList<CardRecord> cards)
    {
        // Without a query, the input list itself is returned.
        if (!HasTextSearch)
        {
            return cards;
        }

        // A bucket stays if its own fields match or any of its active children match. Children are
        // looked up in the board state, not in the filtered list.
        return cards.Where(card =>
            BoardTextSearch.CardMatches(card, _textSearchQuery, _textSearchIncludeDocs, _textSearchDocMatches)
            || (DodaluBoardRules.IsBucket(card)
                && _state is not null
                && DodaluBoardRules.ActiveChildren(_state, card.Id)
                    .Any(child => BoardTextSearch.CardMatches(child, _textSearchQuery, _textSearchIncludeDocs, _textSearchDocMatches)))).ToList();
    }

    private IReadOnlyList<CardRecord> FilterCardsByTags(
        string stageId,
        IReadOnlyList<CardRecord> cards)
    {
        if (_state is null)
        {
            return cards;
        }

        var boardTags = CollectBoardTags(_state);
        var boardTagIds = boardTags
            .Select(tag => tag.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var boardHasUntagged = _state.Cards.Any(IsUntaggedCard);
        // A stage entry takes precedence over the board filter inside ResolveEffectiveTagFilter.
        var hasStageOverride = _stageTagFilters.TryGetValue(stageId, out var stageFilter);
        var effective = ResolveEffectiveTagFilter(stageFilter, hasStageOverride, _boardTagFilter, boardTagIds, boardHasUntagged);
        // A cleared effective filter shows the whole column. This includes a cleared stage
        // override, which hides the board filter for that stage.
        if (effective is null || IsTagFilterCleared(effective))
        {
            return cards;
        }

        // A stage override applies without being checked for narrowing against the board's tags,
        // but a filter that came from the board must narrow it.
        if (!hasStageOverride && !IsTagFilterNarrowed(boardTagIds, boardHasUntagged, effective))
        {
            return cards;
        }

        return cards
            .Where(card => CardMatchesTagFilter(
                card,
                effective.SelectedTagIds,
                effective.IncludeUntagged))
            .ToList();
    }

    internal static StageTagFilter? ResolveEffectiveTagFilter(
        StageTagFilter? stageOverride,
        bool hasStageOverride,
        StageTagFilter? boardFilter,
        IReadOnlyCollection<string> boardTagIds,
        bool boardHasUntaggedCards)
    {
        // A stored but null override falls through to the board filter.
        if (hasStageOverride && stageOverride is not null)
        {
            return stageOverride;
        }

        // A board filter that selects everything present is treated as no filter and yields null.
        if (boardFilter is not null
            && IsTagFilterNarrowed(boardTagIds, boardHasUntaggedCards, boardFilter))
        {
            return boardFilter;
        }

        return null;
    }

    private static bool CardPassesFilter(
        CardRecord card,
        StageTagFilter filter,
        IReadOnlyList<TagDefinition> availableTags,
        bool hasUntaggedCards)
    {
        // The available id set is rebuilt on every call. A filter that does not narrow it passes
        // every card.
        var availableIds = availableTags
            .Select(tag => tag.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!IsTagFilterNarrowed(availableIds, hasUntaggedCards, filter))
        {
            return true;
        }

        return CardMatchesTagFilter(
            card,
            filter.SelectedTagIds,
            filter.IncludeUntagged);
    }

    internal static bool CardMatchesTagFilter(
        CardRecord card,
        IReadOnlyCollection<string> selectedTagIds,
        bool includeUntagged)
    {
        // An empty selection that also excludes untagged cards means no filter at all, so every
        // card passes.
        if (selectedTagIds.Count == 0 && !includeUntagged)
        {
            return true;
        }

        // Untagged cards are judged only by the untagged flag, never by the selected ids.
        if (IsUntaggedCard(card))
        {
            return includeUntagged;
        }

        // A tagged card passes if any one of its tags is selected, ignoring case. For example,
        // tags ["ui","db"] with "DB" selected pass.
        return card.Tags.Any(tagId => selectedTagIds.Contains(
            tagId,
            StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A null or empty list counts as untagged. A list holding only blank strings does not.
    /// </summary>
    internal static bool IsUntaggedCard(CardRecord card) =>
        card.Tags is null or { Count: 0 };

    /// <summary>
    /// Null, or no selected ids combined with untagged excluded, counts as cleared.
    /// </summary>
    internal static bool IsTagFilterCleared(StageTagFilter? filter) =>
        filter is null
        || (!filter.IncludeUntagged && filter.SelectedTagIds.Count == 0);

    /// <summary>
    /// For example, with available {a,b} and untagged cards present, the filter {a,b} plus untagged
    /// is not narrowed. The filter {a} plus untagged is narrowed because the counts differ.
    /// </summary>
    internal static bool IsTagFilterNarrowed(
        IReadOnlyCollection<string> availableTagIds,
        bool hasUntaggedCards,
        StageTagFilter? filter)
    {
        if (IsTagFilterCleared(filter))
        {
            return false;
        }

        // Hiding untagged cards when some exist narrows the view.
        if (hasUntaggedCards && !filter!.IncludeUntagged)
        {
            return true;
        }

        // Including untagged when none exist is also reported as narrowed, so this filter is not
        // treated as select-all.
        if (!hasUntaggedCards && filter!.IncludeUntagged)
        {
            return true;
        }

        // Differing counts report narrowed whether ids are missing or extra.
        if (filter!.SelectedTagIds.Count != availableTagIds.Count)
        {
            return true;
        }

        // With equal counts, the filter is narrowed if any available id is not selected.
        return availableTagIds.Any(tagId => !filter.SelectedTagIds.Contains(tagId));
    }

    /// <summary>
    /// Opens the board-wide tag filter popup. Every stage panel
    /// honors it. Changing the board filter clears the per-stage overrides.
    /// </summary>
    public void ShowBoardTagFilter(Control launcher)
    {
        // Does nothing while editing, before state exists, or when the board's features turn tag
        // filters off.
        if (_state is null || _isBoardEditing || !_state.Features.ShowsTagFilters) { return; }

        var tags = CollectBoardTags(_state);
        var hasUntagged = _state.Cards.Any(IsUntaggedCard);
        // With no tags and no untagged cards there is nothing to filter, so the launcher opens
        // Manage Tags instead.
        if (tags.Count == 0 && !hasUntagged)
        {
            // No tags exist yet: open Manage Tags with the launcher as the
            // popup anchor.
            ManageTagsRequested?.Invoke(this, launcher);
            return;
        }

        // Remembered only when it is active, so that the callback can tell whether the board
        // filter really changed.
        var previousBoard = TryGetActiveBoardFilter(out var existing)
            ? CloneTagFilter(existing!)
            : null;
        var filter = GetOrCreateBoardTagFilter(tags, hasUntagged);
        ShowTagFilterPopup(launcher, filter, tags, hasUntagged, () =>
        {
            // A filter that no longer narrows anything is stored as null, which means no board
            // filter.
            var board = IsTagFilterNarrowed(
                tags.Select(tag => tag.Id).ToHashSet(StringComparer.OrdinalIgnoreCase),
                hasUntagged,
                filter)
                ? filter
                : null;
            // When there was no earlier filter, it changed if one is now active. When there was
            // one, it changed if it is now gone or differs.
            var boardChanged = previousBoard is null
                ? board is not null
                : board is null || !TagFiltersEqual(previousBoard, board);
            _boardTagFilter = board;
            // The cards are filtered anew when the popup closes.
            _tagFilterRenderPending = true;

            if (boardChanged)
            {
                // Stage overrides are cleared only on a real change, so reopening and closing the
                // popup without edits keeps them.
                _stageTagFilters.Clear();
            }

            // Raised on every callback, even when nothing changed.
            BoardTagFilterChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>
    /// Toolbar chip row for the board tag filter. Returns <c>null</c> when
    /// the board filter is cleared.
    /// Per-stage overrides use chips inside the active stage panel.
    /// </summary>
    public Control? CreateBoardFilterChips()
    {
        if (_state is null || _boardTagFilter is null || _isBoardEditing)
        {
            return null;
        }

        var tags = CollectBoardTags(_state);
        var hasUntagged = _state.Cards.Any(IsUntaggedCard);
        // A stored board filter that no longer narrows the current tags shows no chips.
        if (!IsTagFilterNarrowed(
            tags.Select(tag => tag.Id).ToHashSet(StringComparer.OrdinalIgnoreCase),
            hasUntagged,
            _boardTagFilter))
        {
            return null;
        }

        return CreateFilterChips(_boardTagFilter, tags, hasUntagged);
    }

    /// <summary>
    /// Takes a snapshot list of the board's tag definitions in board order.
    /// </summary>
    private static IReadOnlyList<TagDefinition> CollectBoardTags(DodaluState state) => [.. state.Tags];

    private bool IsTagFilterNarrowed(
        string stageId,
        IReadOnlyCollection<string> availableTagIds,
        bool hasUntaggedCards)
    {
        // A stage without an entry looks up a null filter, which counts as cleared and so never
        // narrowed.
        _stageTagFilters.TryGetValue(stageId, out var filter);
        return IsTagFilterNarrowed(availableTagIds, hasUntaggedCards, filter);
    }

    internal static IReadOnlyList<TagDefinition> CollectColumnTags(
        IReadOnlyList<CardRecord> cards,
        IEnumerable<TagDefinition> projectTags)
    {
        // Ids are trimmed and compared without case. Only definitions actually used by these cards
        // come back, in the definitions' order.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var card in cards)
        {
            foreach (var tagId in card.Tags ?? [])
            {
                if (!string.IsNullOrWhiteSpace(tagId))
                {
                    used.Add(tagId.Trim());
                }
            }
        }

        return projectTags.Where(tag => used.Contains(tag.Id)).ToList();
    }

    private void SyncBoardTagFilter()
    {
        if (_state is null || _boardTagFilter is null)
        {
            return;
        }

        var availableIds = CollectBoardTags(_state)
            .Select(tag => tag.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var hasUntagged = _state.Cards.Any(IsUntaggedCard);
        // After the filter is reconciled, it is dropped and listeners are told if it no longer
        // narrows the board.
        SyncFilterAgainstAvailable(_boardTagFilter, availableIds, hasUntagged);
        if (!IsTagFilterNarrowed(availableIds, hasUntagged, _boardTagFilter))
        {
            _boardTagFilter = null;
            BoardTagFilterChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void SyncStageTagFilter(string stageId, IReadOnlyList<CardRecord> cards)
    {
        if (!_stageTagFilters.TryGetValue(stageId, out var filter))
        {
            return;
        }

        // A stage filter is measured against the tags used by this column's cards, not against
        // every board tag.
        var tags = CollectColumnTags(cards, _state?.Tags ?? []);
        var availableIds = tags
            .Select(tag => tag.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var hasUntagged = cards.Any(IsUntaggedCard);
        SyncFilterAgainstAvailable(filter, availableIds, hasUntagged);
        // The override is removed when ShouldPersistStageFilter decides it adds nothing.
        if (!ShouldPersistStageFilter(filter, availableIds, hasUntagged))
        {
            _stageTagFilters.Remove(stageId);
        }
    }

    private static void SyncFilterAgainstAvailable(
        StageTagFilter filter,
        HashSet<string> availableIds,
        bool hasUntagged)
    {
        // Measured against the current available set. A cleared filter also counts as all-selected
        // here.
        var wasAllSelected = !IsTagFilterNarrowed(availableIds, hasUntagged, filter);
        // Ids whose tags no longer exist are dropped.
        filter.SelectedTagIds.RemoveWhere(tagId => !availableIds.Contains(tagId));
        // For example, a cleared filter (no ids, untagged false) is refilled with every available
        // id, and its untagged flag follows whether untagged cards exist.
        if (wasAllSelected)
        {
            filter.SelectedTagIds.Clear();
            foreach (var tagId in availableIds)
            {
                filter.SelectedTagIds.Add(tagId);
            }

            filter.IncludeUntagged = hasUntagged;
            return;
        }

        // With no untagged cards left, the untagged flag is turned off.
        if (!hasUntagged)
        {
            filter.IncludeUntagged = false;
        }
    }

    private StageTagFilter GetOrCreateStageTagFilter(
        string stageId,
        IReadOnlyList<TagDefinition> columnTags,
        bool hasUntaggedCards)
    {
        // An existing override is returned as is. A newly built filter is not stored here.
        if (_stageTagFilters.TryGetValue(stageId, out var existing))
        {
            return existing;
        }

        if (!TryGetActiveBoardFilter(out var boardFilter))
        {
            // With no active board filter, a new stage filter starts with everything in the column
            // selected.
            return CreateFullySelectedFilter(columnTags, hasUntaggedCards);
        }

        return ProjectBoardFilterOntoColumn(
            boardFilter!,
            columnTags.Select(tag => tag.Id).ToHashSet(StringComparer.OrdinalIgnoreCase),
            hasUntaggedCards);
    }

    private bool TryGetActiveBoardFilter(out StageTagFilter? boardFilter)
    {
        // The out value is assigned even when the result is false, so callers must check the
        // return value before using it.
        boardFilter = _boardTagFilter;
        if (_state is null || _boardTagFilter is null)
        {
            return false;
        }

        var boardTagIds = CollectBoardTags(_state)
            .Select(tag => tag.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var boardHasUntagged = _state.Cards.Any(IsUntaggedCard);
        return IsTagFilterNarrowed(boardTagIds, boardHasUntagged, _boardTagFilter);
    }

    private bool ShouldPersistStageFilter(
        StageTagFilter filter,
        IReadOnlyCollection<string> columnTagIds,
        bool columnHasUntagged)
    {
        // With no active board filter, a stage override is kept only while it narrows its own
        // column.
        if (!TryGetActiveBoardFilter(out var boardFilter))
        {
            return IsTagFilterNarrowed(columnTagIds, columnHasUntagged, filter);
        }

        // With a board filter active, a cleared override is kept because it is what lets this
        // column show every card.
        if (IsTagFilterCleared(filter))
        {
            return true;
        }

        // Inherit/drop while tracking the board; exact match keeps explicit overrides.
        var snapped = ProjectBoardFilterOntoColumn(boardFilter!, columnTagIds, columnHasUntagged);
        // An override equal to the board filter projected onto this column adds nothing and is
        // dropped. One that differs is kept.
        return !TagFiltersEqual(filter, snapped);
    }
}
