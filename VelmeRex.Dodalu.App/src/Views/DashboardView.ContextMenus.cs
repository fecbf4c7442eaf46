/*
 * Builds the right-click menus for stage columns and cards on the dashboard board. Most menu items
 * change no board data themselves: their click handlers raise request events carrying stage ids,
 * card ids and the launching control, and subscribers carry out the actual edits. Tag filtering,
 * bucket open/close and paste-target resolution are handled in place. A column menu is built in
 * full by one call, while a card menu is cleared and refilled each time it opens, so it reflects
 * the selection and board editing mode at that moment. The code shares _state, _isBoardEditing,
 * _selectedCardIds and _stageTagFilters with the rest of the view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using VelmeRex.Dodalu;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class DashboardView : UserControl
{
    public string? OpenBucketId => _openBucketId;

    /// <summary>
    /// The column menu offers creation and Paste items only outside board editing, and Edit Stage
    /// in every mode. Bulk move and archive/delete items appear only when the column has visible
    /// cards, and a tag filter submenu appears when that feature is on. The handlers capture the
    /// visible card ids taken while the menu is built, so bulk actions act on the cards that were
    /// visible then, not at click time.
    /// </summary>
    private ContextMenu CreateColumnContextMenu(StageDefinition stage, Control launcher)
    {
        var contextMenu = new ContextMenu();

        if (!_isBoardEditing)
        {
            var addCardItem = new MenuItem
            {
                Header = "Add Card"
            };
            // Add Card and Add Bucket send the same CreateCardLaunchRequest with this stage id and
            // launcher; only the raised event differs.
            addCardItem.Click += (_, _) => CreateCardRequested?.Invoke(this, new CreateCardLaunchRequest(stage.Id, launcher));
            contextMenu.Items.Add(addCardItem);

            var addBucketItem = new MenuItem
            {
                Header = "Add Bucket"
            };
            addBucketItem.Click += (_, _) => CreateBucketRequested?.Invoke(this, new CreateCardLaunchRequest(stage.Id, launcher));
            contextMenu.Items.Add(addBucketItem);

            var pasteCardItem = new MenuItem
            {
                Header = "Paste"
            };
            // Pasting from a column targets the stage itself and passes a null before-card id.
            pasteCardItem.Click += (_, _) =>
                CardClipboardPasteRequested?.Invoke(
                    this,
                    new CardClipboardPasteRequest(CardParent.ForStage(stage.Id), null, launcher));
            contextMenu.Items.Add(pasteCardItem);
        }

        var editItem = new MenuItem
        {
            Header = "Edit Stage"
        };
        editItem.Click += (_, _) => UpdateColumnRequested?.Invoke(this, new ColumnEditLaunchRequest(stage, launcher));
        contextMenu.Items.Add(editItem);

        var visibleCardIds = GetVisibleCardIds(stage.Id);
        var availableTargetStages = GetMoveAllTargetStages(stage.Id);
        // If either list is empty the Move All submenu is left out, for example in an empty
        // column.
        if (visibleCardIds.Count > 0 && availableTargetStages.Count > 0)
        {
            var moveAllItem = new MenuItem
            {
                Header = "Move All Visible Cards"
            };
            foreach (var targetStage in availableTargetStages)
            {
                var item = CreateColoredStageMenuItem(targetStage);
                item.Click += (_, _) =>
                    MoveVisibleCardsRequested?.Invoke(this, new MoveVisibleCardsRequest(stage.Id, targetStage.Id, visibleCardIds));
                moveAllItem.Items.Add(item);
            }

            contextMenu.Items.Add(moveAllItem);
        }

        if (visibleCardIds.Count > 0)
        {
            // With no state loaded, the archive wording is used, since the fallback is true.
            var useArchive = _state?.Features.UsesCardArchive ?? true;
            var deleteAllItem = new MenuItem
            {
                Header = useArchive ? "Archive All Visible Cards" : "Delete All Visible Cards"
            };
            deleteAllItem.Click += (_, _) => RequestDeleteVisibleCards(stage, launcher);
            contextMenu.Items.Add(deleteAllItem);
        }

        // The condition is false whenever _state is null, because of the null-conditional and the
        // false fallback, so _state can be dereferenced safely inside.
        if (!_isBoardEditing && (_state?.Features.ShowsTagFilters ?? false))
        {
            // The filter choices come from every non-archived card whose stage matches
            // case-insensitively, read from the state rather than from GetVisibleCardIds. A tag
            // hidden by the current filter therefore still shows up as a choice.
            var cards = SortStageCards((_state.Cards ?? new List<CardRecord>()).Where(card => !card.IsArchived && string.Equals(card.StageId, stage.Id, StringComparison.OrdinalIgnoreCase)));

            var columnTags = CollectColumnTags(cards, _state.Tags ?? new List<TagDefinition>());
            var hasUntaggedCards = cards.Any(IsUntaggedCard);
            // The submenu is added only when there is at least one tag or one untagged card to
            // pick.
            if (columnTags.Count > 0 || hasUntaggedCards)
            {
                var filterItem = new MenuItem
                {
                    Header = "Filter by Tag"
                };

                if (hasUntaggedCards)
                {
                    var untaggedItem = new MenuItem
                    {
                        Header = "Untagged"
                    };
                    // The Untagged choice passes a null tag id with includeUntaggedOnly set to
                    // true.
                    untaggedItem.Click += (_, _) => ApplyStageTagFilterSelection(stage.Id, null, true, columnTags, hasUntaggedCards);
                    filterItem.Items.Add(untaggedItem);
                }

                foreach (var tagItem in columnTags)
                {
                    var tagMenuItem = CreateColoredTagMenuItem(tagItem);
                    tagMenuItem.Click += (_, _) => ApplyStageTagFilterSelection(stage.Id, tagItem.Id, false, columnTags, hasUntaggedCards);
                    filterItem.Items.Add(tagMenuItem);
                }

                contextMenu.Items.Add(filterItem);
            }
        }

        return contextMenu;
    }

    /// <summary>
    /// Replaces the stage's filter with a single-choice filter: either untagged only or exactly one
    /// tag. ShouldPersistStageFilter then decides whether the filter is stored or the stage's entry
    /// is removed. The board is re-rendered in both cases.
    /// </summary>
    private void ApplyStageTagFilterSelection(
        string stageId,
        string? selectedTagId,
        bool includeUntaggedOnly,
        IReadOnlyList<TagDefinition> columnTags,
        bool hasUntaggedCards)
    {
        // IncludeUntagged ends up true only when the Untagged choice was picked and the column
        // actually has untagged cards.
        var filter = new StageTagFilter
        {
            IncludeUntagged = includeUntaggedOnly && hasUntaggedCards
        };

        // A blank tag id adds nothing, so the filter stays empty.
        if (!includeUntaggedOnly && !string.IsNullOrWhiteSpace(selectedTagId))
        {
            filter.SelectedTagIds.Add(selectedTagId);
        }

        // A case-insensitive set matches the OrdinalIgnoreCase stage comparisons used for the
        // cards.
        var columnTagIds = columnTags.Select(tag => tag.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (ShouldPersistStageFilter(filter, columnTagIds, hasUntaggedCards))
        {
            _stageTagFilters[stageId] = filter;
        }
        else
        {
            _stageTagFilters.Remove(stageId);
        }

        RenderBoard();
    }

    /// <summary>
    /// The menu is returned empty and is filled only in Opening. Clearing first stops items from
    /// piling up across openings.
    /// </summary>
    private ContextMenu CreateCardContextMenuHost(CardRecord card, Control launcher)
    {
        var contextMenu = new ContextMenu();
        contextMenu.Opening += (_, e) =>
        {
            contextMenu.Items.Clear();
            if (!TryPopulateCardContextMenu(contextMenu, card, launcher))
            {
                // Cancelling when nothing was added keeps an empty menu from popping up.
                e.Cancel = true;
            }
        };
        return contextMenu;
    }

    private bool TryPopulateCardContextMenu(ContextMenu menu, CardRecord card, Control launcher)
    {
        // Multi-select applies only when the right-clicked card is itself selected and more than
        // one card is selected. Right-clicking an unselected card while others are selected gives
        // the single-card menu for that card.
        var isMultiSelectContext = IsCardSelected(card.Id) && _selectedCardIds.Count > 1;
        // During board editing a single card gets no menu, but a multi-selection still does.
        if (_isBoardEditing && !isMultiSelectContext)
        {
            return false;
        }

        if (isMultiSelectContext)
        {
            PopulateMultiSelectCardContextMenu(menu, card, launcher);
        }
        else
        {
            PopulateSingleCardContextMenu(menu, card, launcher);
        }

        return menu.Items.Count > 0;
    }

    private void PopulateMultiSelectCardContextMenu(ContextMenu menu, CardRecord card, Control launcher)
    {
        // The selection is copied when the menu opens, so the handlers act on the cards selected
        // at that moment.
        var selectedIds = _selectedCardIds.ToList();
        var features = _state?.Features ?? BoardFeatures.CreateDefault();

        var copyItem = new MenuItem
        {
            Header = "Copy Card Numbers"
        };
        copyItem.Click += async (_, _) =>
        {
            if (selectedIds.Count == 0)
            {
                return;
            }

            await CopySelectedCardNumbersAsync(launcher, selectedIds);
        };
        menu.Items.Add(copyItem);
        AppendClipboardMenuItems(menu, selectedIds, launcher, card);

        // Put In Bucket is disabled if any selected card is board-temporary. Ids not found in the
        // state count as not temporary.
        var anyTemp = selectedIds.Any(id => _state?.Cards.Any(c => c.Id == id && c.IsBoardTemporary) == true);
        var putInBucketItem = new MenuItem
        {
            Header = "Put In Bucket",
            IsEnabled = !anyTemp
        };
        putInBucketItem.Click += (_, _) =>
        {
            PutCardsInBucketRequested?.Invoke(this, new PutCardsInBucketLaunchRequest(selectedIds, launcher));
        };
        menu.Items.Add(putInBucketItem);

        var usesArchive = features.UsesCardArchive;
        var deleteItem = new MenuItem
        {
            Header = usesArchive ? "Archive" : "Delete"
        };
        // The right-clicked card's stage is sent as the source stage, with a null second argument
        // and the whole selection.
        deleteItem.Click += (_, _) => DeleteVisibleCardsRequested?.Invoke(this, new DeleteVisibleCardsRequest(card.StageId, null, selectedIds, launcher));
        menu.Items.Add(deleteItem);

        if (_state != null && _state.Stages.Count > 0)
        {
            var moveToItem = new MenuItem
            {
                Header = "Move to..."
            };

            // Unlike the single-card menu, this list keeps the clicked card's own stage, because
            // selected cards may sit in different stages.
            foreach (var stage in _state.Stages.OrderBy(stage => stage.Index))
            {
                var targetStage = stage;
                var item = CreateColoredStageMenuItem(targetStage);
                item.Click += (_, _) => MoveVisibleCardsRequested?.Invoke(this, new MoveVisibleCardsRequest(card.StageId, targetStage.Id, selectedIds));
                moveToItem.Items.Add(item);
            }

            if (moveToItem.Items.Count > 0)
            {
                menu.Items.Add(moveToItem);
            }
        }

        AppendCardTagAdjustMenuItems(menu, selectedIds);
    }

    private void PopulateSingleCardContextMenu(ContextMenu menu, CardRecord card, Control launcher)
    {
        var editItem = new MenuItem
        {
            Header = "Edit...",
        };
        editItem.Click += (_, _) => EditCardRequested?.Invoke(this, new CardEditLaunchRequest(card, launcher));
        menu.Items.Add(editItem);

        // A bucket gets Open or Close depending on whether it is the bucket currently open.
        if (DodaluBoardRules.IsBucket(card))
        {
            if (IsBucketOpen(card.Id))
            {
                var closeBucketItem = new MenuItem
                {
                    Header = "Close"
                };
                closeBucketItem.Click += (_, _) => CloseOpenBucket();
                menu.Items.Add(closeBucketItem);
            }
            else
            {
                var openBucketItem = new MenuItem
                {
                    Header = "Open"
                };
                openBucketItem.Click += (_, _) => OpenBucket(card.Id);
                menu.Items.Add(openBucketItem);
            }
        }

        var features = _state?.Features ?? BoardFeatures.CreateDefault();

        var copyCardItem = new MenuItem
        {
            Header = "Copy Card Number"
        };
        copyCardItem.Click += async (_, _) => await CopyCardReferenceAsync(launcher, card.Id);
        menu.Items.Add(copyCardItem);
        AppendClipboardMenuItems(menu, [card.Id], launcher, card);

        // A bucket gets neither Put In Bucket nor View Spec.
        if (!DodaluBoardRules.IsBucket(card))
        {
            var putInBucketItem = new MenuItem
            {
                Header = "Put In Bucket"
            };
            putInBucketItem.Click += (_, _) =>
                PutCardsInBucketRequested?.Invoke(this, new PutCardsInBucketLaunchRequest([card.Id], launcher));
            menu.Items.Add(putInBucketItem);
        }

        // View Spec appears only when the backing document path passes IsVersionedMarkdownPath.
        // Clicking it raises CardRequested with the card itself.
        if (BackingDocumentConventions.IsVersionedMarkdownPath(card.BackingDoc)
            && !DodaluBoardRules.IsBucket(card))
        {
            var viewSpecItem = new MenuItem
            {
                Header = "View Spec"
            };
            viewSpecItem.Click += (_, _) => CardRequested?.Invoke(this, card);
            menu.Items.Add(viewSpecItem);
        }

        var useArchive = features.UsesCardArchive;
        var deleteItem = new MenuItem
        {
            Header = useArchive ? "Archive" : "Delete",
        };
        deleteItem.Click += (_, _) => RemoveCardRequested?.Invoke(this, card);
        menu.Items.Add(deleteItem);

        if (_state != null && _state.Stages.Count > 0)
        {
            var moveToItem = new MenuItem
            {
                Header = "Move to..."
            };

            // The card's current stage is skipped, compared case-insensitively. For example, with
            // stages a, b and c ordered by Index and the card in b, the submenu lists a then c.
            foreach (var stage in _state.Stages.OrderBy(stage => stage.Index))
            {
                if (string.Equals(stage.Id, card.StageId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var targetStage = stage;
                var item = CreateColoredStageMenuItem(targetStage);
                item.Click += (_, _) => MoveCardStageRequested?.Invoke(this, new CardStageMoveRequest(card, targetStage.Id));
                moveToItem.Items.Add(item);
            }

            // On a board whose only stage is the card's own, the submenu would be empty and is
            // left out.
            if (moveToItem.Items.Count > 0)
            {
                menu.Items.Add(moveToItem);
            }
        }

        AppendCardTagAdjustMenuItems(menu, [card.Id]);
    }

    /// <summary>
    /// Adds Cut, Copy and Paste plus a Copy to submenu, and adds nothing during board editing or
    /// for an empty id list. When there are no stages, it returns after Paste without the Copy to
    /// submenu.
    /// </summary>
    private void AppendClipboardMenuItems(
        ContextMenu menu,
        IReadOnlyList<string> cardIds,
        Control launcher,
        CardRecord contextCard)
    {
        if (_isBoardEditing || cardIds.Count == 0)
        {
            return;
        }

        var cutItem = new MenuItem
        {
            Header = "Cut"
        };
        cutItem.Click += (_, _) =>
            CardClipboardCutRequested?.Invoke(this, new CardClipboardRequest(cardIds, launcher));
        menu.Items.Add(cutItem);

        var copyItem = new MenuItem
        {
            Header = "Copy"
        };
        copyItem.Click += (_, _) =>
            CardClipboardCopyRequested?.Invoke(this, new CardClipboardRequest(cardIds, launcher));
        menu.Items.Add(copyItem);

        var pasteItem = new MenuItem
        {
            Header = "Paste"
        };
        pasteItem.Click += (_, _) =>
        {
            // The paste target is worked out at click time, so it uses the board state as it is
            // when the item is chosen.
            var target = ResolvePasteTargetFromCard(contextCard);
            CardClipboardPasteRequested?.Invoke(this, new CardClipboardPasteRequest(target.Parent, target.BeforeCardId, launcher));
        };
        menu.Items.Add(pasteItem);

        if (_state == null || _state.Stages.Count == 0)
        {
            return;
        }

        var copyToItem = new MenuItem
        {
            Header = "Copy to…"
        };

        // Copy to lists every stage, including the card's own, and passes null as the second
        // request argument.
        foreach (var stage in _state.Stages.OrderBy(s => s.Index))
        {
            var targetStage = stage;
            var item = CreateColoredStageMenuItem(targetStage);
            item.Click += (_, _) => CardClipboardCopyToRequested?.Invoke(
                this,
                new CardClipboardCopyToRequest(cardIds, null, targetStage.Id, launcher));
            copyToItem.Items.Add(item);
        }

        var otherBoardsItem = new MenuItem
        {
            Header = "Other boards…"
        };
        // Other boards starts with a disabled placeholder. The event hands subscribers this menu
        // item so they can replace its children.
        otherBoardsItem.Items.Add(new MenuItem
        {
            Header = "(loading…)",
            IsEnabled = false
        });
        // The event fires each time the Copy to submenu opens, not only the first time.
        copyToItem.SubmenuOpened += (_, _) =>
            OtherBoardsCopyToSubmenuOpening?.Invoke(
                this,
                new OtherBoardsCopyToMenuEventArgs(otherBoardsItem, cardIds, launcher));

        copyToItem.Items.Add(otherBoardsItem);
        menu.Items.Add(copyToItem);
    }

    /// <summary>
    /// A bucket card makes the paste go inside that bucket. Any other card sends the paste into
    /// that card's parent, before the card id chosen by ResolveBeforeCardId.
    /// </summary>
    public CardClipboardPasteTarget ResolvePasteTargetFromCard(CardRecord card)
    {
        if (_state == null)
        {
            // With no state loaded, the target falls back to the stage id "to-do".
            return new CardClipboardPasteTarget { Parent = CardParent.ForStage("to-do") };
        }

        if (DodaluBoardRules.IsBucket(card))
        {
            return new CardClipboardPasteTarget
            {
                Parent = CardParent.ForBucket(card.Id),
                BeforeCardId = null
            };
        }

        // The parent is taken in this order: a clone of the card's parent, then its stage id, then
        // the lowest-Index stage, then "to-do". For example, a card with no Parent and StageId
        // "done" yields a stage parent of "done".
        var parent =
            card.Parent?.Clone()
            ?? CardParent.ForStage(card.StageId
                                   ?? _state.Stages.OrderBy(s => s.Index).FirstOrDefault()?.Id
                                   ?? "to-do");
        return new CardClipboardPasteTarget
        {
            Parent = parent,
            BeforeCardId = ResolveBeforeCardId(parent, card.Id)
        };
    }
}
