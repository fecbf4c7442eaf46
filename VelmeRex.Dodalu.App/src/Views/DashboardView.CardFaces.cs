/*
 * Builds the Avalonia controls for each card face and inline stage-title editing, and keeps the
 * dashboard's card selection in step with clicks. CreateCard sends bucket records to
 * CreateBucketFace, which sends open buckets to a faded ghost face. Each face is wrapped in an
 * outer Border tagged with the card id and given the "dodalu-card" class, which the board-level
 * pointer handler uses to tell card presses from presses on empty canvas. Selection lives in
 * _selectedCardIds, a case-insensitive ordered list, and in the _lastSelectedCardId anchor; the
 * methods that change them also update each card's chrome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VelmeRex.Dodalu.App.Services;
using Path = Avalonia.Controls.Shapes.Path;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class DashboardView : UserControl
{
    /// <summary>
    /// Dropping both references makes OnInlineTitleEditPointerPressed ignore later presses and
    /// stops BeginInlineTitleEdit from committing a finished edit again.
    /// </summary>
    private void ClearInlineTitleEditTracking()
    {
        _inlineTitleEditBox = null;
        _commitInlineTitleEdit = null;
    }

    /// <summary>
    /// Stage title text for display, or null when the label should collapse (e.g. untitled stage in browse mode).
    /// </summary>
    internal static string? VisibleStageTitle(string title, bool isBoardEditing)
    {
        // Blank titles show the palette's placeholder only while the board is being edited; in
        // browse mode the label collapses. For example, "  Plan " becomes "Plan", and "   " in
        // browse mode gives null.
        if (string.IsNullOrWhiteSpace(title))
            return isBoardEditing
                ? BoardColorPalette.DisplayStageTitle(title)
                : null;

        return title.Trim();
    }

    private Control CreateTitleDisplay(StageDefinition stage)
    {
        var visibleTitle = VisibleStageTitle(stage.Title, _isBoardEditing);
        if (visibleTitle is null)
        {
            // A hidden TextBlock is returned instead of null so the caller always has a control to
            // place in its host.
            return new TextBlock { IsVisible = false };
        }

        var untitled = string.IsNullOrWhiteSpace(stage.Title);
        return new TextBlock
        {
            Text = visibleTitle,
            FontSize = 17,
            FontWeight = untitled ? FontWeight.Normal : FontWeight.Bold,
            Foreground = untitled ? ColumnMutedInk(stage.BackgroundColor) : ColumnInk(stage.BackgroundColor),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        };
    }

    private void BeginInlineTitleEdit(StageDefinition stage, ContentControl host)
    {
        // Any edit already open on another stage is committed first, so only one edit box is
        // tracked at a time.
        _commitInlineTitleEdit?.Invoke();

        var box = new TextBox
        {
            Text = stage.Title ?? "",
            FontSize = 17,
            FontWeight = FontWeight.Bold,
            MinHeight = 32
        };
        var committed = false;

        void Commit()
        {
            // Commit can be reached more than once, for example by Enter and then by LostFocus
            // when the box leaves the tree. This flag makes ColumnTitleChangedRequested fire at most
            // once per edit.
            if (committed)
                return;

            committed = true;
            var newTitle = box.Text ?? "";
            // The comparison is ordinal and untrimmed, so a change in case or spacing alone still
            // counts as a new title and raises the request.
            if (!string.Equals(newTitle, stage.Title, StringComparison.Ordinal))
            {
                stage.Title = newTitle;
                ColumnTitleChangedRequested?.Invoke(this, new StageTitleChangedRequest(stage.Id, newTitle));
            }

            // The display label is rebuilt from the updated stage, which also drops the box and
            // ends the edit.
            host.Content = CreateTitleDisplay(stage);
            ClearInlineTitleEditTracking();
        }

        box.LostFocus += (_, _) => Commit();
        box.KeyDown += (_, args) =>
        {
            switch (args.Key)
            {
                case Key.Enter:
                    args.Handled = true;
                    Commit();
                    break;
                case Key.Escape:
                    args.Handled = true;
                    // Escape discards the typed text. Marking the edit finished first makes the
                    // Commit guard ignore the LostFocus that replacing the box raises, so the
                    // discarded text is not saved.
                    committed = true;
                    host.Content = CreateTitleDisplay(stage);
                    ClearInlineTitleEditTracking();
                    break;
            }
        };

        _inlineTitleEditBox = box;
        // Stored so a pointer press elsewhere on the board, or a new edit, can commit this box
        // from outside.
        _commitInlineTitleEdit = Commit;

        host.Content = box;
        // Focus and select-all are posted to run later at input priority rather than right away,
        // after the box has been placed in the host.
        Dispatcher.UIThread.Post(() =>
        {
            box.Focus();
            box.SelectAll();
        }, DispatcherPriority.Input);
    }

    private void OnInlineTitleEditPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_commitInlineTitleEdit is null || _inlineTitleEditBox is null)
            return;

        // Presses on the edit box or any of its visual descendants leave the edit open; any other
        // press commits it.
        if (e.Source is Visual source &&
            (ReferenceEquals(source, _inlineTitleEditBox) ||
             _inlineTitleEditBox.IsVisualAncestorOf(source)))
        {
            return;
        }

        _commitInlineTitleEdit();
    }

    private Control CreateCard(CardRecord card)
    {
        if (DodaluBoardRules.IsBucket(card))
        {
            return CreateBucketFace(card);
        }

        var content = new StackPanel
        {
            Spacing = 6
        };

        // With no board state loaded, the default feature set decides which parts the face shows.
        var features = _state?.Features ?? BoardFeatures.CreateDefault();
        var showsNumbers = features.UsesNumbers;
        var tagChips = features.ShowsTagsOnCards ? CreateCardTagChips(card) : null;
        var showsTags = tagChips is not null;

        var hasVersionedDocument = features.UsesSpecs &&
            BackingDocumentConventions.IsVersionedMarkdownPath(card.BackingDoc);

        var effortCluster = CreateCardEffortCluster(card);
        var showsEffortMetadata = effortCluster is not null;

        // Layout has three cases: a metadata row (which carries the document button) above the
        // title; the document button alone beside the title in a two-column grid; or the title
        // alone.
        var showsMetadataRow = showsNumbers || showsTags || showsEffortMetadata;

        Action<bool>? setDocumentExpanded = null;
        Control? docBtn = null;
        if (hasVersionedDocument)
        {
            docBtn = CreateCardDocumentButton(card, !_isBoardEditing, out setDocumentExpanded);
            // The negative right margin pulls the button slightly toward the card edge.
            docBtn.Margin = new Thickness(4, 0, -2, 0);
        }

        if (showsMetadataRow)
        {
            var metaRow = CreateCardMetaRow(card, showsNumbers, effortCluster, tagChips, docBtn);
            // CreateCardMetaRow may still return null, and then only the title is added.
            if (metaRow is not null)
            {
                content.Children.Add(metaRow);
            }

            content.Children.Add(CreateCardTitleBlock(card));
        }
        else if (docBtn is not null)
        {
            var titleRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ClipToBounds = false
            };
            var titleBlock = CreateCardTitleBlock(card);
            titleBlock.VerticalAlignment = VerticalAlignment.Center;
            titleBlock.Margin = new Thickness(0, 0, 4, 0);
            Grid.SetColumn(titleBlock, 0);
            docBtn.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(docBtn, 1);
            titleRow.Children.Add(titleBlock);
            titleRow.Children.Add(docBtn);
            content.Children.Add(titleRow);
        }
        else
        {
            content.Children.Add(CreateCardTitleBlock(card));
        }

        AppendCardFaceImage(content, card);

        if (!string.IsNullOrWhiteSpace(card.Summary))
        {
            content.Children.Add(CreateCardSummaryControl(card.Summary));
        }

        AppendCardAttachmentCount(content, card, features);

        Control container = new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(ColumnStackSpacing),
            ClipToBounds = false,
            Child = content,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        var isSelected = IsCardSelected(card.Id);

        var outer = new Border
        {
            Background = SurfaceBrush(),
            BorderBrush = DividerBrush(),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            ClipToBounds = false,
            Child = container,
            Tag = card.Id
        };
        outer.ContextMenu = CreateCardContextMenuHost(card, outer);
        outer.Classes.Add("dodalu-card");
        ApplyCardChrome(outer, isSelected);
        WireCardKeyboard(outer, card, false);

        // Hover expands the document button only in browse mode, the same mode in which the button
        // is created interactive.
        if (!_isBoardEditing && setDocumentExpanded is not null)
        {
            outer.PointerEntered += (_, _) => setDocumentExpanded(true);
            outer.PointerExited += (_, _) => setDocumentExpanded(false);
        }

        var parent = card.Parent;
        // A card inside a bucket takes drops on behalf of that parent bucket (type compared
        // case-insensitively); any other card takes drops for its own stage.
        if (parent is not null &&
            string.Equals(parent.Type, "bucket", StringComparison.OrdinalIgnoreCase))
        {
            AttachParentDropHandlers(outer, parent);
        }
        else
        {
            AttachCardDropHandlers(outer, card.StageId);
        }

        // The drag-source wiring receives the click callback, so a press that doesn't become a
        // drag selects the card and may open the editor.
        WireDragSource(container, CardDragPrefix + card.Id, outer, modifiers =>
        {
            HandleCardClick(card, outer, modifiers);
        });

        return outer;
    }

    private Control CreateBucketFace(CardRecord bucket)
    {
        // An open bucket is shown as a ghost in place of its usual face.
        if (IsBucketOpen(bucket.Id))
        {
            return CreateOpenBucketGhostFace(bucket);
        }

        var content = new StackPanel
        {
            Spacing = 6
        };

        var identity = CreateBucketIdentityContent(bucket, interactiveMeta: true);
        if (identity is not null)
        {
            content.Children.Add(identity);
        }

        content.Children.Add(CreateCardTitleBlock(bucket));

        // Without board state the child count is zero.
        var childCount = _state is null ? 0 : DodaluBoardRules.ActiveChildCount(_state, bucket.Id);
        content.Children.Add(CreateBucketOpenRow(bucket, childCount));

        Control container = new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(ColumnStackSpacing),
            ClipToBounds = false,
            Child = content,
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        var isSelected = IsCardSelected(bucket.Id);

        var outer = new Border
        {
            Background = BucketSurfaceBrush(),
            BorderBrush = DividerBrush(),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            ClipToBounds = false,
            Child = container,
            Tag = bucket.Id
        };
        outer.ContextMenu = CreateCardContextMenuHost(bucket, outer);
        outer.Classes.Add("dodalu-card");
        outer.Classes.Add("dodalu-bucket");
        ApplyCardChrome(outer, isSelected);
        WireCardKeyboard(outer, bucket, false);
        AttachCardDropHandlers(outer, bucket.StageId);

        WireDragSource(container, CardDragPrefix + bucket.Id, outer, modifiers =>
        {
            HandleCardClick(bucket, outer, modifiers);
        });

        return outer;
    }

    /// <summary>
    /// The ghost face has no context menu, no card keyboard wiring and no click callback, so it can
    /// only be dragged, focused and selected by other means; its 0.42 opacity and move cursor mark
    /// it as a placeholder.
    /// </summary>
    private Control CreateOpenBucketGhostFace(CardRecord bucket)
    {
        var content = new StackPanel
        {
            Spacing = 6
        };

        var identity = CreateBucketIdentityContent(bucket, interactiveMeta: false);
        if (identity is not null)
        {
            content.Children.Add(identity);
        }

        content.Children.Add(CreateCardTitleBlock(bucket));

        Control container = new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(ColumnStackSpacing),
            ClipToBounds = false,
            Child = content,
            Cursor = new Cursor(StandardCursorType.SizeAll)
        };

        var isSelected = IsCardSelected(bucket.Id);

        var outer = new Border
        {
            Background = BucketSurfaceBrush(),
            BorderBrush = DividerBrush(),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            ClipToBounds = false,
            Child = container,
            Tag = bucket.Id,
            Opacity = 0.42
        };
        outer.Classes.Add("dodalu-card");
        outer.Classes.Add("dodalu-bucket");
        outer.Classes.Add("dodalu-bucket-ghost");
        ToolTip.SetTip(outer, "Drag to move · edit from the open bucket title below");
        ApplyCardChrome(outer, isSelected);

        KeyboardFocusNavigation.MarkTarget(outer);
        // Focus handling is wired by hand here: focusing the ghost makes it the keyboard-focus
        // card and clears the focused stage, and both focus changes reapply chrome.
        outer.GotFocus += (_, _) =>
        {
            _keyboardFocusCardId = bucket.Id;
            _keyboardFocusStageId = null;
            ApplyCardChrome(outer, IsCardSelected(bucket.Id));
        };
        outer.LostFocus += (_, _) => ApplyCardChrome(outer, IsCardSelected(bucket.Id));

        AttachCardDropHandlers(outer, bucket.StageId);
        WireDragSource(container, CardDragPrefix + bucket.Id, outer, null);

        return outer;
    }

    private void HandleCardClick(CardRecord card, Control launcher, KeyModifiers modifiers)
    {
        // Shift and Ctrl/Meta clicks only change selection; a plain click selects the card
        // exclusively and then, outside board editing, asks for the editor.
        if (ApplyCardSelectionModifiers(card, modifiers))
            return;

        if (_isBoardEditing)
            return;

        EditCardRequested?.Invoke(this, new CardEditLaunchRequest(card, launcher));
    }

    /// <summary>
    /// Archived cards support toggle and exclusive selection only; a Shift click on them acts like
    /// a plain click.
    /// </summary>
    private void HandleArchivedCardClick(string cardId, KeyModifiers modifiers)
    {
        if (IsMultiSelectModifier(modifiers))
        {
            ToggleCardSelection(cardId);
            return;
        }

        SelectCardExclusive(cardId);
    }

    private bool ApplyCardSelectionModifiers(CardRecord card, KeyModifiers modifiers)
    {
        // Shift is tested first, so Shift+Ctrl performs a range selection rather than a toggle.
        if (IsRangeSelectModifier(modifiers))
        {
            SelectCardRangeTo(card);
            return true;
        }

        if (IsMultiSelectModifier(modifiers))
        {
            ToggleCardSelection(card.Id);
            return true;
        }

        // Returns false after an exclusive select so the caller goes on to its plain-click action.
        SelectCardExclusive(card.Id);
        return false;
    }

    private void AppendCardFaceImage(StackPanel content, CardRecord card)
    {
        // Only the first attachment marked for the face is drawn, and only when a project root is
        // known.
        var attachment = card.Attachments?.FirstOrDefault(a => a.ShowOnFace);
        if (attachment is null || string.IsNullOrWhiteSpace(_projectRoot))
            return;

        // Stored attachment paths use forward slashes; they are converted to the platform
        // separator and resolved against the project root.
        var path = System.IO.Path.GetFullPath(System.IO.Path.Combine(_projectRoot, attachment.Path.Replace('/', System.IO.Path.DirectorySeparatorChar)));
        if (!File.Exists(path) || !CardAttachmentService.IsImagePath(attachment.Path))
            return;

        // If the bitmap can't be loaded, the exception is swallowed and the card renders without
        // an image.
        try
        {
            var image = new Image
            {
                Source = new Bitmap(path),
                Stretch = Stretch.UniformToFill,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MaxHeight = 96
            };

            // The clipping border with rounded corners crops the UniformToFill image to a strip at
            // most 96 pixels tall.
            content.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(6),
                ClipToBounds = true,
                MaxHeight = 96,
                Child = image
            });
        }
        catch
        {
        }
    }

    private void AppendCardAttachmentCount(StackPanel content, CardRecord card, BoardFeatures features)
    {
        if (!features.ShowsAttachmentCount)
            return;

        // The count covers every attachment, including one shown as the face image; zero or a
        // missing list shows no badge.
        var count = card.Attachments?.Count ?? 0;
        if (count <= 0)
            return;

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        row.Children.Add(CreatePaperclipIcon());
        row.Children.Add(CreateBubbleText(count.ToString()));

        content.Children.Add(CreateRoundBubble(row, true, false));
    }

    private Control CreatePaperclipIcon()
    {
        var muted = MutedBrush();
        // The 24×24 icon geometry is scaled down to 9×9 by the Viewbox and ignores hit testing, so
        // clicks fall through to the card.
        return new Viewbox
        {
            Width = 9,
            Height = 9,
            Stretch = Stretch.Uniform,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new Path
            {
                Width = 24,
                Height = 24,
                Stretch = Stretch.Uniform,
                Fill = muted,
                Data = Geometry.Parse(PaperclipIconPath)
            }
        };
    }

    public bool HasCardSelection => _selectedCardIds.Count > 0;

    public IReadOnlyList<string> SelectedCardIds => _selectedCardIds;

    public string? LastSelectedCardId => _lastSelectedCardId;

    public void ClearCardSelection()
    {
        // Even with nothing selected, the anchor is reset; no change event is raised in that case.
        if (_selectedCardIds.Count == 0)
        {
            _lastSelectedCardId = null;
            return;
        }

        // Ids are copied before clearing so each previously selected card's chrome can still be
        // reset afterwards.
        var previous = _selectedCardIds.ToList();
        _selectedCardIds.Clear();
        _lastSelectedCardId = null;
        foreach (var id in previous)
        {
            ApplyCardSelectionChrome(id, selected: false);
        }

        RaiseCardSelectionChanged();
    }

    public void RestoreCardSelection(IEnumerable<string>? cardIds, string? lastSelectedCardId)
    {
        var previous = _selectedCardIds.ToList();
        var restored = new List<string>();
        // Restored ids are de-duplicated case-insensitively with first occurrence and order kept,
        // and blanks are skipped. For example, ["a","A"," ","b"] with last "x" restores ["a","b"]
        // with anchor "b".
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var id in cardIds ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(id) || !seen.Add(id))
                continue;

            restored.Add(id);
        }

        _selectedCardIds.Clear();
        _selectedCardIds.AddRange(restored);

        if (!string.IsNullOrWhiteSpace(lastSelectedCardId)
            && restored.Exists(id => string.Equals(id, lastSelectedCardId, StringComparison.OrdinalIgnoreCase)))
        {
            _lastSelectedCardId = lastSelectedCardId.Trim();
        }
        else
        {
            _lastSelectedCardId = restored.Count > 0 ? restored[^1] : null;
        }

        // Only cards that are no longer selected are unmarked; every restored card is then marked.
        // This method raises no selection-changed notification.
        foreach (var id in previous)
        {
            if (!seen.Contains(id))
            {
                ApplyCardSelectionChrome(id, selected: false);
            }
        }

        foreach (var id in restored)
        {
            ApplyCardSelectionChrome(id, selected: true);
        }
    }

    /// <summary>
    /// Normal click on empty board canvas (outside stage/lane chrome and card faces) clears multi-selection.
    /// </summary>
    private void OnBoardPointerPressedClearSelection(object? sender, PointerPressedEventArgs e)
    {
        // Only a plain left press clears selection; modified presses are left to range or toggle
        // selection.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        if (IsMultiSelectModifier(e.KeyModifiers) || IsRangeSelectModifier(e.KeyModifiers))
            return;

        var source = e.Source as Visual;

        // Presses anywhere inside a card face are ignored here because the card's own handlers
        // manage selection.
        if (IsDodaluCardVisual(source))
            return;

        if (HasCardSelection)
        {
            ClearCardSelection();
        }

        // Board keyboard focus is dropped unless the press landed on a control that takes focus
        // itself.
        if (!IsPointerFocusTarget(source))
        {
            TryClearBoardKeyboardFocus();
        }
    }

    private static bool IsPointerFocusTarget(Visual? visual)
    {
        // Walks from the pressed visual up through its ancestors; buttons, text boxes, combo boxes
        // and menu items count, as do focusable tab stops other than a scroll viewer or the
        // dashboard itself.
        for (var current = visual; current is not null; current = current.GetVisualParent())
        {
            switch (current)
            {
                case ToggleButton or Button or TextBox or ComboBox or MenuItem:
                    return true;
                case InputElement input when input.Focusable:
                    if (KeyboardNavigation.GetIsTabStop(input) && current is not ScrollViewer && current is not DashboardView)
                    {
                        return true;
                    }

                    break;
            }
        }

        return false;
    }

    private static bool IsDodaluCardVisual(Visual? visual)
    {
        for (var current = visual; current is not null; current = current.GetVisualParent())
        {
            // Matches the class added to every outer card Border built in this file, including
            // bucket ghosts.
            if (current.Classes?.Contains("dodalu-card") == true)
                return true;
        }

        return false;
    }

    private static bool IsBucketExpandVisual(Visual? visual)
    {
        for (var current = visual; current is not null; current = current.GetVisualParent())
        {
            if (current.Classes?.Contains("dodalu-bucket-expand") == true)
                return true;
        }

        return false;
    }

    private void PruneCardSelection()
    {
        // With no board state, all selection is dropped.
        if (_state is null)
        {
            _selectedCardIds.Clear();
            _lastSelectedCardId = null;
            return;
        }

        if (_selectedCardIds.Count == 0)
        {
            _lastSelectedCardId = null;
            return;
        }

        // Ids no longer present on the board are removed (compared case-insensitively); if the
        // anchor was removed, it moves to the last remaining id, or null.
        var existing = _state.Cards.Select(card => card.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _selectedCardIds.RemoveAll(id => !existing.Contains(id));

        if (_lastSelectedCardId is not null && !existing.Contains(_lastSelectedCardId))
        {
            _lastSelectedCardId = _selectedCardIds.Count > 0 ? _selectedCardIds[^1] : null;
        }
    }

    private bool IsCardSelected(string cardId)
    {
        // Blank ids are never selected; lookup is a linear case-insensitive scan.
        return !string.IsNullOrWhiteSpace(cardId)
            && _selectedCardIds.Exists(id => string.Equals(id, cardId, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsMultiSelectModifier(KeyModifiers modifiers)
    {
        return modifiers.HasFlag(KeyModifiers.Control) || modifiers.HasFlag(KeyModifiers.Meta);
    }

    private static bool IsRangeSelectModifier(KeyModifiers modifiers)
    {
        return modifiers.HasFlag(KeyModifiers.Shift);
    }

    private void ToggleCardSelection(string cardId)
    {
        if (string.IsNullOrWhiteSpace(cardId))
            return;

        // An id already selected is removed and unmarked; if it was the anchor, the anchor moves
        // to the last id still selected, or null.
        var index = _selectedCardIds.FindIndex(id => string.Equals(id, cardId, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            _selectedCardIds.RemoveAt(index);
            ApplyCardSelectionChrome(cardId, selected: false);
            if (string.Equals(_lastSelectedCardId, cardId, StringComparison.OrdinalIgnoreCase))
            {
                MoveLastSelected(_selectedCardIds.Count > 0 ? _selectedCardIds[^1] : null);
            }

            RaiseCardSelectionChanged();
            return;
        }

        // A newly toggled-on id goes to the end of the list and becomes the anchor.
        _selectedCardIds.Add(cardId);
        MoveLastSelected(cardId);
        RaiseCardSelectionChanged();
    }
}
