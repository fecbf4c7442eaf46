/*
 * Keeps the dashboard's multi-card selection and repaints card and stage chrome when selection,
 * the last-selected card or keyboard focus changes. Selection entry points update the ordered
 * `_selectedCardIds` list and `_lastSelectedCardId`. They then repaint through
 * `ApplyCardSelectionChrome`, `ApplyCardChrome` and `ApplyCardInk`, which walks a card's control
 * tree and recolors text by style class. Every brush comes from `EffectiveAppearance` through
 * fallback chains whose defaults depend on `IsDark`. The file also builds card title, effort
 * bubble, meta row and card number controls. Their pointer handlers either raise
 * `AddWorkRequested` or apply selection modifiers before copying the card reference.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain.Abstractions;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class DashboardView : UserControl
{
    // ── Multi-card selection ───────────────────────────────────────────────────

    private void SelectCardExclusive(string cardId)
    {
        // Blank ids are ignored, so the selection never gains an empty entry.
        if (string.IsNullOrWhiteSpace(cardId))
        {
            return;
        }

        // When the card is already the only selection (ids compare ignoring case, so "a" matches
        // "A"), no chrome is cleared or reapplied. Only the last-selected marker is refreshed, and
        // the event still fires so listeners see the click.
        if (_selectedCardIds.Count == 1 && string.Equals(_selectedCardIds[0], cardId, StringComparison.OrdinalIgnoreCase))
        {
            MoveLastSelected(cardId);
            RaiseCardSelectionChanged();
            return;
        }

        // This clears chrome on every other previously selected card and raises the selection
        // event itself.
        ReplaceCardSelection([cardId]);
        // This runs after the replace so the marker's repaint reads the new selection state.
        MoveLastSelected(cardId);
    }

    private void SelectCardRangeTo(CardRecord target)
    {
        // Extends the selection from the last-selected card (the anchor) to the target, like a
        // shift-click. It only ever adds cards and never removes existing ones.
        if (_state == null || string.IsNullOrWhiteSpace(target.Id))
        {
            return;
        }

        // Clicking a card that is already selected only moves the anchor to it, so the next range
        // starts there.
        if (IsCardSelected(target.Id))
        {
            MoveLastSelected(target.Id);
            RaiseCardSelectionChanged();
            return;
        }

        // The range is abandoned and only the target is added when there is no anchor, the anchor
        // is archived or gone, or the two cards differ in parent. A null anchor parent also counts
        // as different, because the comparison must be exactly true.
        var anchorId = _lastSelectedCardId;
        if (string.IsNullOrWhiteSpace(anchorId)
            || !TryGetLiveCard(anchorId, out var anchor)
            || anchor!.Parent?.EqualsParent(target.Parent) != true)
        {
            AddCardsToSelection([target.Id]);
            MoveLastSelected(target.Id);
            RaiseCardSelectionChanged();
            return;
        }

        // Both ends must appear in the sibling id list the range is cut from. If either end is
        // missing, only the target is added.
        var siblingIds = SiblingIdsForRange(target);
        var anchorIx = IndexOfCardId(siblingIds, anchorId);
        var targetIx = IndexOfCardId(siblingIds, target.Id);
        if (anchorIx < 0 || targetIx < 0)
        {
            AddCardsToSelection([target.Id]);
            MoveLastSelected(target.Id);
            RaiseCardSelectionChanged();
            return;
        }

        // The range is inclusive and is walked from the anchor toward the target. For example,
        // with siblings [A,B,C,D,E], anchor D and target B give [D,C,B], while anchor B and target
        // D give [B,C,D].
        var rangeIds = new List<string>();
        if (anchorIx <= targetIx)
        {
            for (var ix = anchorIx; ix <= targetIx; ix++)
            {
                rangeIds.Add(siblingIds[ix]);
            }
        }
        else
        {
            for (var ix = anchorIx; ix >= targetIx; ix--)
            {
                rangeIds.Add(siblingIds[ix]);
            }
        }

        // New ids are appended in walk order after the existing selection, and that order is what
        // a drag later uses.
        AddCardsToSelection(rangeIds);
        // The target becomes the new anchor, so a following range click extends from here.
        MoveLastSelected(target.Id);
        RaiseCardSelectionChanged();
    }

    /// <summary>
    /// Appends ids in the given order and skips blank or already selected ones, so existing order
    /// is kept. The event fires only if at least one id was added, so empty input, or input that is
    /// all already selected, stays silent.
    /// </summary>
    private void AddCardsToSelection(IReadOnlyList<string> cardIds)
    {
        var changed = false;
        foreach (var id in cardIds)
        {
            if (string.IsNullOrWhiteSpace(id) || IsCardSelected(id))
            {
                continue;
            }

            _selectedCardIds.Add(id);
            ApplyCardSelectionChrome(id, selected: true);
            changed = true;
        }

        if (changed)
        {
            RaiseCardSelectionChanged();
        }
    }

    private bool TryGetLiveCard(string cardId, out CardRecord? card)
    {
        // A card is live only if it exists in the current state and is not archived, with ids
        // compared ignoring case. When `_state` is null the result is false and `card` is null.
        card = _state?.Cards.FirstOrDefault(candidate =>
            !candidate.IsArchived
            && string.Equals(candidate.Id, cardId, StringComparison.OrdinalIgnoreCase));
        return card != null;
    }

    private static int IndexOfCardId(IReadOnlyList<string> cardIds, string cardId)
    {
        // Linear search ignoring case; it returns the first match or -1 when the id is absent.
        for (var ix = 0; ix < cardIds.Count; ix++)
        {
            if (string.Equals(cardIds[ix], cardId, StringComparison.OrdinalIgnoreCase))
            {
                return ix;
            }
        }

        return -1;
    }

    /// <summary>
    /// Replaces the whole selection in the given order and drops blanks and duplicates that differ
    /// only in case. For example, ["A","a","","B"] becomes ["A","B"].
    /// </summary>
    private void ReplaceCardSelection(IReadOnlyList<string> cardIds)
    {
        // The old ids are copied before clearing because they are needed to find cards that lose
        // their chrome.
        var previous = _selectedCardIds.ToList();
        var ordered = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in cardIds)
        {
            if (!string.IsNullOrWhiteSpace(id) && seen.Add(id))
            {
                ordered.Add(id);
            }
        }

        _selectedCardIds.Clear();
        _selectedCardIds.AddRange(ordered);

        // Clear chrome only on cards that are falling out of the batch.
        foreach (var id in previous)
        {
            if (!seen.Contains(id))
            {
                ApplyCardSelectionChrome(id, selected: false);
            }
        }

        // Every new member is repainted, including cards that were already selected. The event is
        // raised even when the set did not change.
        foreach (var id in ordered)
        {
            ApplyCardSelectionChrome(id, selected: true);
        }

        RaiseCardSelectionChanged();
    }

    private void RaiseCardSelectionChanged()
    {
        CardSelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private IReadOnlyList<string> GetDragMoveOrderedCardIds(string draggedCardId)
    {
        // A drag carries the whole selection only when the dragged card belongs to a selection of
        // two or more. The returned list is a copy in selection order, so later selection edits do
        // not change an in-flight drag.
        if (!IsCardSelected(draggedCardId) || _selectedCardIds.Count <= 1)
        {
            return [draggedCardId];
        }

        return _selectedCardIds.ToList();
    }

    private void ApplyCardSelectionChrome(string cardId, bool selected)
    {
        if (string.IsNullOrWhiteSpace(cardId))
        {
            return;
        }

        // Selected ids with no rendered Border are skipped silently, so the selection may include
        // cards that are not currently shown.
        if (FindCardControl(cardId) is not Border border)
        {
            return;
        }

        ApplyCardChrome(border, selected);
    }

    private void WireCardKeyboard(Border border, CardRecord card, bool archived)
    {
        // Keyboard activation acts like a plain click with no modifiers, and archived cards go
        // through their own handler. `archived` is captured when the card is wired, not read at
        // activation.
        KeyboardFocusNavigation.MarkTarget(border, () =>
        {
            if (archived)
            {
                HandleArchivedCardClick(card.Id, KeyModifiers.None);
            }
            else
            {
                HandleCardClick(card, border, KeyModifiers.None);
            }
        });

        border.GotFocus += (_, _) =>
        {
            // Card and stage keyboard focus are mutually exclusive: focusing a card clears the
            // stage id.
            _keyboardFocusCardId = card.Id;
            _keyboardFocusStageId = null;
            // Chrome is rebuilt from the current selection on focus and on blur, so focus never
            // leaves stale colors.
            ApplyCardChrome(border, IsCardSelected(card.Id));
        };
        border.LostFocus += (_, _) => ApplyCardChrome(border, IsCardSelected(card.Id));
    }

    private void ApplyCardChrome(Border border, bool selected)
    {
        // Only borders carrying the bucket class use the bucket surface when not filled.
        var bucket = border.Classes.Contains("dodalu-bucket");
        var fillSelection = selected && UsesSelectionFill;
        border.Background = fillSelection ? SelectionFillBrush() : bucket ? BucketSurfaceBrush() : CardSurfaceBrush();
        // A selection shown as a fill keeps the normal 1px divider border. Only an unfilled
        // selection gets the 2px selection-colored border.
        if (selected && !fillSelection)
        {
            border.BorderBrush = SelectionBorderBrush();
            border.BorderThickness = new Thickness(2);
        }
        else
        {
            border.BorderBrush = DividerBrush();
            border.BorderThickness = new Thickness(1);
        }

        ApplyCardInk(border, selected, bucket);
    }

    private void ApplyCardInk(Control root, bool selected, bool bucket)
    {
        // Text on a filled selection uses the selection foreground; all other cases use the card
        // or bucket foreground.
        var primary = selected && UsesSelectionFill
            ? SelectionForegroundBrush()
            : CardForegroundBrush(bucket);
        var muted = FadeInk(primary);

        ApplyCardInkRecursive(root, primary, muted);
    }

    private static void ApplyCardInkRecursive(Control root, IBrush primary, IBrush muted)
    {
        // A fixed-ink class stops the walk for that control and its entire subtree.
        if (root.Classes.Contains("dodalu-fixed-ink"))
        {
            return;
        }

        if (root.Classes.Contains("dodalu-card-ink"))
        {
            SetControlForeground(root, primary);
        }
        else if (root.Classes.Contains("dodalu-card-muted"))
        {
            SetControlForeground(root, muted);
        }

        // Descent follows only Panel children, a Decorator's child and a ContentControl's control
        // content. Any other container ends the walk even if its children carry ink classes.
        if (root is Panel panel)
        {
            foreach (var child in panel.Children.OfType<Control>())
            {
                ApplyCardInkRecursive(child, primary, muted);
            }
        }
        else if (root is Decorator { Child: Control decoratedChild })
        {
            ApplyCardInkRecursive(decoratedChild, primary, muted);
        }
        else if (root is ContentControl content && content.Content is Control contentChild)
        {
            ApplyCardInkRecursive(contentChild, primary, muted);
        }
    }

    private static void SetControlForeground(Control control, IBrush brush)
    {
        // Only TextBlock and PathIcon take the brush; other controls carrying an ink class keep
        // their foreground.
        switch (control)
        {
            case TextBlock text:
                text.Foreground = brush;
                break;
            case PathIcon icon:
                icon.Foreground = brush;
                break;
        }
    }

    private void WireStageKeyboardTarget(Control control, string stageId, Action activate)
    {
        KeyboardFocusNavigation.MarkTarget(control, activate);
        control.GotFocus += (_, e) =>
        {
            // Stage focus clears card focus, mirroring how card focus clears stage focus.
            _keyboardFocusStageId = stageId;
            _keyboardFocusCardId = null;
            // Keyboard navigation onto a stage shows the keyboard-focus ring; a click grabs focus
            // without the ring.
            if (e is { } focusArgs)
            {
                if (focusArgs.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional)
                {
                    _stageFocusChromeFromKeyboard = true;
                }
                else if (focusArgs.NavigationMethod == NavigationMethod.Pointer)
                {
                    _stageFocusChromeFromKeyboard = false;
                }
            }

            // Other navigation methods leave the flag as the last Tab, arrow or pointer focus set
            // it, so focus moved from code inherits that choice.
            ApplyStageFocusChrome(control, _stageFocusChromeFromKeyboard);
        };
        // Blur always removes the ring but leaves the keyboard flag as it was.
        control.LostFocus += (_, _) => ApplyStageFocusChrome(control, focused: false);
    }

    private void ApplyStageFocusChrome(Control control, bool focused)
    {
        // Only Border stages can show the focus ring; other controls are left untouched.
        if (control is not Border border)
        {
            return;
        }

        border.BorderBrush = focused ? DodaluBrand.AccentYellowBrush : DividerBrush();
        border.BorderThickness = new Thickness(focused ? 2 : 1);
    }

    /// <summary>
    /// This switches selected cards between a filled background and a thick colored border.
    /// </summary>
    private bool UsesSelectionFill => EffectiveAppearance.ChangeSelectedCardColors;

    private IBrush CardSurfaceBrush()
        => BoardColorPalette.BrushOrFallback(
            EffectiveCardBackgroundColor(),
            IsDark ? "#1c2128" : "#ffffff");

    private IBrush SelectionFillBrush()
        => BoardColorPalette.BrushOrFallback(
            EffectiveSelectionColor(),
            "#fec33d");

    private IBrush SelectionBorderBrush()
        => BoardColorPalette.BrushOrFallback(
            EffectiveSelectionColor(),
            "#fec33d");

    private IBrush CardForegroundBrush(bool bucket)
    {
        if (bucket)
        {
            return BoardColorPalette.BrushOrFallback(EffectiveBucketCardForegroundColor(), DefaultCardForegroundHex());
        }

        return BoardColorPalette.BrushOrFallback(EffectiveCardForegroundColor(), DefaultCardForegroundHex());
    }

    private IBrush SelectionForegroundBrush()
    {
        // An explicit selection foreground wins; otherwise the ink is chosen to contrast with the
        // selection color.
        if (!string.IsNullOrWhiteSpace(EffectiveAppearance.SelectionForegroundColor))
        {
            return BoardColorPalette.BrushOrFallback(EffectiveAppearance.SelectionForegroundColor, DefaultCardForegroundHex());
        }

        return BoardColorPalette.ContrastingInk(EffectiveSelectionColor(), "#fec33d");
    }

    private static IBrush FadeInk(IBrush primary)
    {
        // Muted ink is the primary color at alpha 168 of 255, about 66% opacity; for example,
        // #18202b becomes ARGB(168,0x18,0x20,0x2b). Non-solid brushes are returned unchanged, so
        // muted text then matches primary.
        if (primary is SolidColorBrush solid)
        {
            var c = solid.Color;
            return new SolidColorBrush(Color.FromArgb(168, c.R, c.G, c.B));
        }

        return primary;
    }

    private string EffectiveSelectionColor()
        => DodaluBoardRules.NormalizeColor(EffectiveAppearance.SelectionColor, "#fec33d");

    private string EffectiveCardBackgroundColor()
    {
        // A set color is normalized against the dark or light default, and an unset one falls
        // straight to that default.
        if (!string.IsNullOrWhiteSpace(EffectiveAppearance.CardBackgroundColor))
        {
            return DodaluBoardRules.NormalizeColor(
                EffectiveAppearance.CardBackgroundColor,
                IsDark ? "#1c2128" : "#ffffff");
        }

        return IsDark ? "#1c2128" : "#ffffff";
    }

    private string EffectiveCardForegroundColor()
    {
        if (!string.IsNullOrWhiteSpace(EffectiveAppearance.CardForegroundColor))
        {
            return DodaluBoardRules.NormalizeColor(EffectiveAppearance.CardForegroundColor, DefaultCardForegroundHex());
        }

        return DefaultCardForegroundHex();
    }

    private string DefaultCardForegroundHex()
        => IsDark ? "#f7f9fc" : "#18202b";

    private string EffectiveBucketColor()
    {
        if (!string.IsNullOrWhiteSpace(EffectiveAppearance.BucketColor))
        {
            return DodaluBoardRules.NormalizeColor(
                EffectiveAppearance.BucketColor,
                IsDark ? "#14191f" : "#e8edf3");
        }

        return IsDark ? "#14191f" : "#e8edf3";
    }

    private string EffectiveBucketCardColor()
    {
        // Bucket card backgrounds fall back in the order BucketCardColor, then BucketColor, then
        // the card background. For example, with only BucketColor set, bucket cards take the
        // bucket color.
        if (!string.IsNullOrWhiteSpace(EffectiveAppearance.BucketCardColor))
        {
            return DodaluBoardRules.NormalizeColor(
                EffectiveAppearance.BucketCardColor,
                EffectiveCardBackgroundColor());
        }

        if (!string.IsNullOrWhiteSpace(EffectiveAppearance.BucketColor))
        {
            return DodaluBoardRules.NormalizeColor(
                EffectiveAppearance.BucketColor,
                IsDark ? "#14191f" : "#e8edf3");
        }

        return EffectiveCardBackgroundColor();
    }

    private string EffectiveBucketCardForegroundColor()
    {
        // Bucket card text falls back in the order BucketCardForegroundColor, then
        // BucketForegroundColor, then the card foreground.
        if (!string.IsNullOrWhiteSpace(EffectiveAppearance.BucketCardForegroundColor))
        {
            return DodaluBoardRules.NormalizeColor(
                EffectiveAppearance.BucketCardForegroundColor,
                DefaultCardForegroundHex());
        }

        if (!string.IsNullOrWhiteSpace(EffectiveAppearance.BucketForegroundColor))
        {
            return DodaluBoardRules.NormalizeColor(
                EffectiveAppearance.BucketForegroundColor,
                DefaultCardForegroundHex());
        }

        return EffectiveCardForegroundColor();
    }

    private IBrush OpenBucketForegroundBrush()
    {
        // Open bucket text checks BucketForegroundColor and then the card foreground. Unlike
        // bucket cards, it never consults BucketCardForegroundColor.
        if (!string.IsNullOrWhiteSpace(EffectiveAppearance.BucketForegroundColor))
        {
            return BoardColorPalette.BrushOrFallback(
                EffectiveAppearance.BucketForegroundColor,
                DefaultCardForegroundHex());
        }

        return BoardColorPalette.BrushOrFallback(
            EffectiveCardForegroundColor(),
            DefaultCardForegroundHex());
    }

    private bool IsLastSelectedCard(string cardId)
        => string.Equals(_lastSelectedCardId, cardId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Repaints both the old and the new last-selected cards with their current selection state; a
    /// null or blank id clears the marker. When the marker is unchanged, only that card is
    /// repainted.
    /// </summary>
    private void MoveLastSelected(string? cardId)
    {
        var prev = _lastSelectedCardId;
        var next = string.IsNullOrWhiteSpace(cardId) ? null : cardId;
        if (string.Equals(prev, next, StringComparison.OrdinalIgnoreCase))
        {
            if (next != null)
            {
                ApplyCardSelectionChrome(next, IsCardSelected(next));
            }

            return;
        }

        _lastSelectedCardId = next;
        if (prev != null)
        {
            ApplyCardSelectionChrome(prev, IsCardSelected(prev));
        }

        if (next != null)
        {
            ApplyCardSelectionChrome(next, IsCardSelected(next));
        }
    }

    private TextBlock CreateCardTitleBlock(CardRecord card)
    {
        var title = new TextBlock
        {
            Text = DisplayCardTitle(card),
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = PrimaryBrush(),
            TextWrapping = TextWrapping.Wrap
        };
        // This class lets `ApplyCardInk` recolor the title when selection changes; `PrimaryBrush`
        // is only its initial color.
        title.Classes.Add("dodalu-card-ink");
        return title;
    }

    private Control? CreateCardEffortCluster(CardRecord card)
    {
        // Effort is shown only when the board uses effort and the card is not a bucket.
        if (_state?.Features.UsesEffort != true || DodaluBoardRules.IsBucket(card))
        {
            return null;
        }

        // This requires `_workFile` to be loaded whenever effort is enabled. A card with no work
        // entry passes null to the effort checks and snapshot.
        _workFile!.Cards.TryGetValue(card.Id, out var work);
        if (!ShouldShowEffortBubbles(CardWorkRules.HasEffortSet(work)))
        {
            return null;
        }

        var snapshot = CardWorkRules.Snapshot(card.Id, work);
        var footer = CreateEffortSummaryBubble(
            snapshot.Remaining,
            snapshot.SpentTotal,
            _state.EffortSuffix,
            _state.Features.ShowsRemainingEffort,
            _state.Features.ShowsSpentEffort,
            elevateOnCard: true,
            BuildCardRemainingEffortTooltip(snapshot, _state.EffortSuffix),
            BuildCardSpentEffortTooltip(snapshot, _state.EffortSuffix),
            BuildCardCombinedEffortTooltip(snapshot, _state.EffortSuffix));
        // The bubble builder may return null, in which case the card gets no effort control.
        if (footer == null)
        {
            return null;
        }

        WireCardEffortBubbleClick(footer, card);
        return footer;
    }

    private void WireCardEffortBubbleClick(Control bubble, CardRecord card)
    {
        // While the board is being edited, the bubble ignores the pointer so gestures reach the
        // card underneath.
        if (_isBoardEditing)
        {
            bubble.IsHitTestVisible = false;
            return;
        }

        bubble.Cursor = new Cursor(StandardCursorType.Hand);
        // Tunnel routing runs this before handlers that bubble up from the card, and marking the
        // press handled keeps the card's own click logic from also running. Only the left button
        // opens the work request; other buttons pass through.
        bubble.AddHandler(InputElement.PointerPressedEvent, (_, args) =>
        {
            if (!args.GetCurrentPoint(bubble).Properties.IsLeftButtonPressed)
            {
                return;
            }

            args.Handled = true;
            AddWorkRequested?.Invoke(this, new AddWorkLaunchRequest(card, bubble));
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    private static string BuildCardRemainingEffortTooltip(CardEffortSnapshot snapshot, string suffix)
    {
        var remaining = EffortFormat.FormatWithSuffix(snapshot.Remaining, suffix, withLeadingSpace: false);
        var lastWork = FormatLastWorkRelative(snapshot);
        var line = $"Remaining effort {remaining}";
        // The last-work line is appended only when the snapshot has a work date; this applies to
        // all three tooltips.
        return lastWork is null ? line : $"{line}\nLast work {lastWork}";
    }

    private static string BuildCardSpentEffortTooltip(CardEffortSnapshot snapshot, string suffix)
    {
        var spent = EffortFormat.FormatWithSuffix(snapshot.SpentTotal, suffix, withLeadingSpace: false);
        var lastWork = FormatLastWorkRelative(snapshot);
        var line = $"Spent effort {spent}";
        return lastWork is null ? line : $"{line}\nLast work {lastWork}";
    }

    private static string BuildCardCombinedEffortTooltip(CardEffortSnapshot snapshot, string suffix)
    {
        var remaining = EffortFormat.FormatWithSuffix(snapshot.Remaining, suffix, withLeadingSpace: false);
        var spent = EffortFormat.FormatWithSuffix(snapshot.SpentTotal, suffix, withLeadingSpace: false);
        var lastWork = FormatLastWorkRelative(snapshot);
        var line = $"Remaining effort {remaining}\nSpent effort {spent}";
        return lastWork is null ? line : $"{line}\nLast work {lastWork}";
    }

    private static string? FormatLastWorkRelative(CardEffortSnapshot snapshot)
    {
        if (snapshot.LastWorkDate is not { } workDate)
        {
            return null;
        }

        // A work date without a recorded time is treated as local midnight of that day before
        // being formatted as a relative time.
        var time = snapshot.LastWorkHasTime && snapshot.LastWorkTime is { } workTime
            ? workTime
            : TimeOnly.MinValue;
        return new DateTime(workDate, time, DateTimeKind.Local).ToRelativeTime();
    }

    private Control CreateCardMetaRow(
        CardRecord card,
        bool hasNumber,
        Control? effort,
        Control? tags,
        Control? document)
    {
        if (effort == null)
        {
            return CreateCardMetaRowWithoutEffort(card, hasNumber, tags, document);
        }

        // Columns hold the number (0), the effort (1), a star spacer (2) and the document (3). The
        // number stays in column 0 because it gets no column set.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            ColumnSpacing = 6,
            MinHeight = CardTagChipHeight,
            ClipToBounds = false
        };
        if (hasNumber)
        {
            row.Children.Add(CreateCardNumberControl(card));
        }

        effort.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(effort, 1);
        row.Children.Add(effort);
        if (document != null)
        {
            document.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(document, 3);
            row.Children.Add(document);
        }

        if (tags == null)
        {
            return row;
        }

        // When tags exist they go on their own full-width line below the number and effort row.
        tags.HorizontalAlignment = HorizontalAlignment.Stretch;
        return new StackPanel
        {
            Spacing = 4,
            Children = { row, tags }
        };
    }

    private Control? CreateCardMetaRowWithoutEffort(
        CardRecord card,
        bool hasNumber,
        Control? tags,
        Control? document)
    {
        var leftRow = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            MinHeight = CardTagChipHeight
        };
        if (hasNumber)
        {
            var cardNumber = CreateCardNumberControl(card);
            cardNumber.Margin = new Thickness(0, 0, 6, 4);
            cardNumber.VerticalAlignment = VerticalAlignment.Center;
            leftRow.Children.Add(cardNumber);
        }

        // Tag chips are moved out of their panel so they wrap on the same line as the number. A
        // control can have only one parent, so each chip is removed before it is added, and
        // `ToList` keeps the loop stable while the collection changes.
        if (tags is Panel tagPanel)
        {
            foreach (var tag in tagPanel.Children.ToList())
            {
                tagPanel.Children.Remove(tag);
                leftRow.Children.Add(tag);
            }
        }
        else if (tags != null)
        {
            leftRow.Children.Add(tags);
        }

        // Returns null when there is no number, no tag and no document, so the card shows no empty
        // row.
        if (leftRow.Children.Count == 0 && document == null)
        {
            return null;
        }

        if (document == null)
        {
            return new FiniteWidthWrapHost { Child = leftRow };
        }

        // The document is pinned to the right column while the number and tags wrap in the star
        // column.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 4,
            ClipToBounds = false
        };
        var host = new FiniteWidthWrapHost { Child = leftRow };
        row.Children.Add(host);
        document.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(document, 1);
        row.Children.Add(document);
        return row;
    }

    private Control CreateCardNumberControl(CardRecord card)
    {
        var reference = FormatCardReference(card.Id);
        var label = new TextBlock
        {
            Text = reference,
            FontSize = CardSummaryFontSize,
            Foreground = MutedBrush(),
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Classes.Add("dodalu-card-muted");

        // While the board is being edited, the number is a plain label that ignores the pointer.
        if (_isBoardEditing)
        {
            label.IsHitTestVisible = false;
            return label;
        }

        var button = new Button
        {
            Content = label,
            Padding = new Thickness(0),
            MinWidth = 0,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        button.Classes.Add("dodalu-ghost-icon");
        KeyboardNavigation.SetIsTabStop(button, false);
        ToolTip.SetTip(button, $"Copy card reference ({reference})");
        var clickModifiers = KeyModifiers.None;
        // Modifiers are captured on press because the Click event does not carry them. The button
        // marks the press handled, so the handler is added for handled events too.
        button.AddHandler(PointerPressedEvent, (_, args) => clickModifiers = args.KeyModifiers, handledEventsToo: true);
        button.Click += async (_, args) =>
        {
            args.Handled = true;
            // A modified click handled as a selection gesture skips the copy; a plain click copies
            // the card reference.
            if (ApplyCardSelectionModifiers(card, clickModifiers))
            {
                return;
            }

            await CopyCardReferenceAsync(button, card.Id);
        };
        return button;
    }
}
