/*
 * Builds the board's stage columns. Each stage becomes either a narrow collapsed strip or a full
 * column face with a header, a scrolling card host and an add-card tile. When a bucket in the
 * stage is open, a bucket pane is stacked under the face, and in edit mode the column also gets a
 * drag row and resize grips. Faces and bucket panes carry the CSS classes "dodalu-column" and
 * "dodalu-bucket-pane", and faces also carry a stage-id Tag. RefreshColumnBackgrounds walks the
 * built tree by these markers to repaint brushes in place. Everything else (_state,
 * _isBoardEditing, _openBucketId, _stageTagFilters) is read only at build time, so a change to it
 * needs a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class DashboardView : UserControl
{
    /// <summary>
    /// Repaints backgrounds on the existing controls instead of rebuilding the board. It relies on
    /// the class names and stage-id Tags set in CreateStageColumnFace, CreateCollapsedStageColumn
    /// and CreateBucketSplitPane, so those markers must stay in step with the lookups here.
    /// </summary>
    private void RefreshColumnBackgrounds()
    {
        // Without board state there are no stage definitions to match the Tags against, so nothing
        // is repainted.
        if (_state is null)
            return;

        foreach (var face in EnumerateStageColumnFaces())
        {
            // A face whose Tag names a stage that no longer exists in _state is skipped and keeps
            // its old brush. Ids are compared case-insensitively, as elsewhere in this class.
            if (face.Tag is string stageId &&
                _state.Stages.FirstOrDefault(candidate => string.Equals(candidate.Id, stageId, StringComparison.OrdinalIgnoreCase)) is { } stage)
            {
                // Uses the same factory as the build path, so a refreshed face looks exactly like
                // a freshly built one.
                face.Background = CreateColumnBackgroundBrush(stage);
            }
        }

        // Bucket panes share one colour rather than a per-stage one, so every pane found gets the
        // same brush.
        foreach (var bucketPane in EnumerateBoardBordersWithClass("dodalu-bucket-pane"))
            bucketPane.Background = CreateBucketPaneBackgroundBrush();

        // The archived column sits in its own host outside _board, so the walks above never reach
        // it. The class check ignores any other content placed in that host.
        if (_archivedColumnHost.Content is Border archived && archived.Classes.Contains("dodalu-archived-column"))
            archived.Background = CreateArchivedColumnBackgroundBrush();
    }

    private IBrush CreateColumnBackgroundBrush(StageDefinition stage)
    {
        // The stage's own colour is passed with a dark or light theme fallback and the effective
        // column opacity; BoardColorPalette.BrushOrFallback decides which colour ends up in the
        // brush.
        return BoardColorPalette.BrushOrFallback(
            stage.BackgroundColor,
            IsDark ? "#202732" : "#eef2f6",
            EffectiveColumnOpacity);
    }

    private IBrush CreateBucketPaneBackgroundBrush()
    {
        // Same pattern as the column brush, but the preferred colour comes from
        // EffectiveBucketColor() and the fallbacks are darker (dark theme) or slightly cooler
        // (light theme).
        return BoardColorPalette.BrushOrFallback(
            EffectiveBucketColor(),
            IsDark ? "#14191f" : "#e8edf3",
            EffectiveColumnOpacity);
    }

    /// <summary>
    /// Builds the dashed add-stage tile, as wide as a default column. A left click or keyboard
    /// activation raises AddColumnRequested with the tile itself as the launcher.
    /// </summary>
    private Control CreateAddColumnPlaceholder()
    {
        var ink = MutedBrush();
        // The outline and the icon ignore hit testing, so every press lands on the host Border,
        // which owns all the handlers.
        var outline = new Rectangle
        {
            Stroke = ink,
            StrokeThickness = 2,
            StrokeDashArray = new AvaloniaList<double> { 6, 4 },
            RadiusX = 8,
            RadiusY = 8,
            Fill = Brushes.Transparent,
            IsHitTestVisible = false,
        };
        var plus = new PathIcon
        {
            Data = Geometry.Parse(PlusIconPath),
            Width = 28,
            Height = 28,
            Foreground = ink,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        // The resting tint has alpha 80 of 255. A press or focus raises it to 120, and losing
        // focus sets it back to 80.
        var host = new Border
        {
            Width = ColumnWidth,
            MinHeight = 220,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = new SolidColorBrush(Color.FromArgb(80, 128, 128, 128)),
            CornerRadius = new CornerRadius(8),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new Panel
            {
                Children =
                {
                    outline,
                    plus,
                },
            },
        };
        // This is the same class the add-card tiles use, so keyboard navigation can treat both
        // kinds of tile alike.
        host.Classes.Add("dodalu-ghost-add");
        ToolTip.SetTip(host, "Add stage");
        host.PointerPressed += (_, args) =>
        {
            // With the pointer captured, PointerReleased is delivered to this host even if the
            // pointer was dragged off the tile. The release handler checks only the button, not
            // the position.
            args.Pointer.Capture(host);
            host.Background = new SolidColorBrush(Color.FromArgb(120, 128, 128, 128));
        };
        host.PointerReleased += (_, args) =>
        {
            // InitialPressMouseButton is the button that started the press, so a right-button
            // press followed by release does nothing here.
            if (args.InitialPressMouseButton == MouseButton.Left)
                AddColumnRequested?.Invoke(this, host);
        };
        host.GotFocus += (_, _) =>
            host.Background = new SolidColorBrush(Color.FromArgb(120, 128, 128, 128));
        host.LostFocus += (_, _) =>
            host.Background = new SolidColorBrush(Color.FromArgb(80, 128, 128, 128));
        // Focusable lets Tab reach the tile. MarkTarget registers the same AddColumnRequested call
        // for keyboard activation, so mouse and keyboard raise identical requests.
        host.Focusable = true;
        KeyboardFocusNavigation.MarkTarget(host, () => AddColumnRequested?.Invoke(this, host));
        return host;
    }

    private IEnumerable<Border> EnumerateStageColumnFaces()
    {
        // Lazily yields every column face under each top-level board child. Both collapsed strips
        // and expanded faces match, since both carry "dodalu-column".
        foreach (var card in _board.Children.OfType<Control>())
            foreach (var face in EnumerateStageColumnFaces(card))
                yield return face;
    }

    /// <summary>
    /// Descends only through Panel children. A matching Border is yielded, and because a Border is
    /// not a Panel the walk stops there, so faces are never searched for nested faces. Faces
    /// wrapped in a Decorator or ContentControl are not found by this walk.
    /// </summary>
    private static IEnumerable<Border> EnumerateStageColumnFaces(Control root)
    {
        if (root is Border column && column.Classes.Contains("dodalu-column"))
            yield return column;

        if (root is not Panel panel)
            yield break;

        foreach (var child in panel.Children.OfType<Control>())
            foreach (var face in EnumerateStageColumnFaces(child))
                yield return face;
    }

    /// <summary>
    /// Same outer walk over _board as the face enumeration, but it uses the broader recursion below
    /// so it can reach panes inside grids, borders and content controls.
    /// </summary>
    private IEnumerable<Border> EnumerateBoardBordersWithClass(string className)
    {
        foreach (var child in _board.Children.OfType<Control>())
            foreach (var border in EnumerateBordersWithClass(child, className))
                yield return border;
    }

    private static IEnumerable<Border> EnumerateBordersWithClass(Control root, string className)
    {
        // A matching Border is yielded and then still searched further, because Border is a
        // Decorator and the switch below reaches its Child.
        if (root is Border border && border.Classes.Contains(className))
            yield return border;

        // Example: for the split Grid built in CreateStageColumn, the Grid is a Panel, so both the
        // column face and the bucket pane are visited, and the pane matches "dodalu-bucket-pane".
        // Any control that is not a Panel, Decorator or ContentControl ends the descent.
        IEnumerable<Control> children = root switch
        {
            Panel panel => panel.Children.OfType<Control>(),
            Decorator decorator => decorator.Child is { } decorated ? [decorated] : [],
            ContentControl content => content.Content is Control content2 ? [content2] : [],
            _ => [],
        };

        foreach (var child in children)
        foreach (var borderChild in EnumerateBordersWithClass(child, className))
            yield return borderChild;
    }

    /// <summary>
    /// Picks one of three shapes for a stage: a collapsed strip, a plain column face, or a face
    /// stacked over the open bucket's pane. Edit mode wraps the result in resize grips.
    /// </summary>
    private Control CreateStageColumn(StageDefinition stage, IReadOnlyList<CardRecord> cards)
    {
        if (IsStageCollapsed(stage.Id))
            return CreateCollapsedStageColumn(stage, cards);

        // The filtered list drives what is shown, while the unfiltered cards still go to the face
        // so the header can show "visible of total" counts.
        var visibleCards = FilterStageCards(stage.Id, cards);
        var widthUnits = ResolveStageWidthUnits(stage);
        var pixelWidth = ResolveStageColumnPixelWidth(widthUnits);
        // This is non-null only when the open bucket is a live top-level bucket of this stage, so
        // at most one stage shows a bucket pane.
        var openBucket = ResolveOpenBucketInStage(stage.Id);
        var column = CreateStageColumnFace(stage, cards, visibleCards, visibleCards, widthUnits, pixelWidth);
        Control content = column;
        if (openBucket is not null)
        {
            // The bucket's active children go through the stage's sort, then the stage's tag
            // filter, then the text search, matching how the stage's own cards are narrowed.
            var bucketChildren = FilterCardsByTextSearch(FilterCardsByTags(stage.Id, SortStageCards(DodaluBoardRules.ActiveChildren(_state, openBucket.Id))));
            // Rows "*,16,*" give the face and the bucket pane equal shares of the height with a
            // 16-pixel gap between them. MinHeight stops the pair from shrinking below 160.
            content = new Grid
            {
                Width = pixelWidth,
                MinHeight = 160,
                VerticalAlignment = VerticalAlignment.Stretch,
                RowDefinitions = new RowDefinitions("*,16,*"),
                Children =
                {
                    column.WithGridRow(0),
                    CreateBucketSplitPane(stage, openBucket, bucketChildren, widthUnits).WithGridRow(2),
                },
            };
        }

        if (_isBoardEditing)
        {
            // Column drop handlers go on the face only. The resize grips wrap the whole content,
            // so with a bucket open they span both the face and the pane.
            AttachColumnDropHandlers(column, stage.Id);
            return WrapColumnWithWidthResizeGrips(content, stage, pixelWidth);
        }

        return content;
    }

    /// <summary>
    /// Builds the expanded column Border. In edit mode the rows are drag handle (0), header (1) and
    /// cards (2); otherwise header (0) and cards (1). The star row takes the leftover height, so
    /// the card list scrolls inside the column.
    /// </summary>
    private Border CreateStageColumnFace(
        StageDefinition stage,
        IReadOnlyList<CardRecord> cards,
        IReadOnlyList<CardRecord> visibleCards,
        IReadOnlyList<CardRecord> bodyCards,
        int widthUnits,
        double pixelWidth)
    {
        var rowDefinitions = _isBoardEditing
            ? new RowDefinitions("Auto,Auto,*")
            : new RowDefinitions("Auto,*");
        var layout = new Grid
        {
            RowDefinitions = rowDefinitions,
            RowSpacing = ColumnStackSpacing,
        };

        // stageClickTargets receives the header buttons that should appear only on hover, for
        // WireHoverReveal below.
        var header = CreateStageHeader(stage, cards, visibleCards, out var stageClickTargets);
        // The column's padding has no right inset. Giving the header the same right margin lines
        // it up with the padded edges, while the card scroll area runs up to the border.
        header.Margin = new Thickness(0, 0, CardDocumentIconRestGlyph, 0);
        layout.Children.Add(header.WithGridRow(_isBoardEditing ? 1 : 0));

        // RefreshColumnBackgrounds and EnumerateStageColumnFaces find this Border by its Tag and
        // its "dodalu-column" class, so both must stay.
        var columnCardsScroll = new Border
        {
            Width = pixelWidth,
            Padding = new Thickness(CardDocumentIconRestGlyph, CardDocumentIconRestGlyph, 0, CardDocumentIconRestGlyph),
            Background = CreateColumnBackgroundBrush(stage),
            BorderBrush = DividerBrush(),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Stretch,
            Tag = stage.Id,
            Child = layout,
        };
        columnCardsScroll.Classes.Add("dodalu-column");
        // Hovering anywhere on the face reveals the header's hover-only actions.
        WireHoverReveal(columnCardsScroll, stageClickTargets, true);

        // This stays null in edit mode, so CreateStageCardsHost gets no tile and no card can be
        // added while the board is being edited.
        Control ghostAdd = null;
        if (!_isBoardEditing)
        {
            // The tile passes itself as the launcher alongside the stage id, giving the card
            // editor an anchor control.
            ghostAdd = CreateGhostAddCard("Add card", launcher =>
                CreateCardRequested?.Invoke(this, new CreateCardLaunchRequest(stage.Id, launcher)));
            WireHoverReveal(columnCardsScroll, new[] { ghostAdd });
        }

        // Horizontal scrolling is disabled, so the card host is measured at the column's width and
        // only scrolls vertically.
        var cardsScroll = WrapStageCardsScroll(CreateStageCardsHost(stage, bodyCards, widthUnits, ghostAdd));

        if (_isBoardEditing)
        {
            var reorder = CreateColumnDragHandle(stage, columnCardsScroll);
            reorder.Margin = new Thickness(0, 0, CardDocumentIconRestGlyph, 0);
            layout.Children.Add(reorder.WithGridRow(0));
            layout.Children.Add(cardsScroll.WithGridRow(2));
        }
        else
        {
            layout.Children.Add(cardsScroll.WithGridRow(1));
        }

        // Cards can be dropped on the face in both modes, in addition to the column drops added in
        // edit mode.
        AttachCardDropHandlers(columnCardsScroll, stage.Id);
        columnCardsScroll.ContextMenu = CreateColumnContextMenu(stage, columnCardsScroll);
        return columnCardsScroll;
    }

    /// <summary>
    /// Builds the narrow strip for a collapsed stage: optional count and effort bubbles on top,
    /// with the title rotated below. A left press or keyboard activation expands it again, and
    /// cards can still be dropped onto it.
    /// </summary>
    private Control CreateCollapsedStageColumn(StageDefinition stage, IReadOnlyList<CardRecord> cards)
    {
        // When VisibleStageTitle returns null the strip shows no title text, and its tooltip
        // leaves out the stage name.
        var title = VisibleStageTitle(stage.Title, false);
        var hasTitle = title is not null;
        var storedTitle = BoardColorPalette.DisplayStageTitle(stage.Title);
        var visibleCards = FilterStageCards(stage.Id, cards);
        // Example: two plain cards plus a bucket holding three active children count as 2 + 3 = 5.
        // The bucket itself adds nothing.
        var visibleWorkCount = CountWorkCardsInStageList(visibleCards);
        var totalWorkCount = CountWorkCardsInStageList(cards);
        // With no board state the counts default to shown.
        var showsCounts = _state?.Features.ShowsStageCardCounts ?? true;

        var topRow = new StackPanel
        {
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        if (showsCounts)
            topRow.Children.Add(CreateCardCountBubble(visibleWorkCount, false));
        AppendStageEffortBubbles(topRow, stage, true);

        // When counts are hidden and the stage has no effort bubbles, the top row is empty. The
        // grid then has a single star row, and the title goes into row 0.
        var hasTopRow = topRow.Children.Count > 0;
        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions(hasTopRow ? "Auto,*" : "*"),
            RowSpacing = 8,
        };

        if (hasTopRow)
            layout.Children.Add(topRow);

        var inkBrush = ColumnInk(stage.BackgroundColor);

        if (hasTitle)
        {
            var titleText = new TextBlock
            {
                Text = title,
                FontSize = 15,
                FontWeight = FontWeight.Bold,
                Foreground = inkBrush,
                TextAlignment = TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 220,
            };
            // LayoutTransformControl rotates during layout rather than at render, so the strip
            // measures the title by its rotated size. The 220-pixel MaxWidth therefore caps the
            // title's height.
            var rotatedTitle = new LayoutTransformControl
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 4, 0, 0),
                LayoutTransform = new RotateTransform(90),
                Child = titleText,
            };
            layout.Children.Add(rotatedTitle.WithGridRow(hasTopRow ? 1 : 0));
        }

        var collapsedColumn = new Border
        {
            Width = CollapsedColumnWidth,
            Padding = new Thickness(3, ColumnStackSpacing),
            Background = CreateColumnBackgroundBrush(stage),
            BorderBrush = DividerBrush(),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Stretch,
            Cursor = new Cursor(StandardCursorType.Hand),
            Tag = stage.Id,
            Child = layout,
        };
        collapsedColumn.Classes.Add("dodalu-column");

        var countSuffix = visibleWorkCount == totalWorkCount
            ? $"{totalWorkCount} work cards"
            : $"{visibleWorkCount} of {totalWorkCount} work cards";
        ToolTip.SetTip(
            collapsedColumn,
            hasTitle
                ? $"{storedTitle} · {countSuffix} · click to expand"
                : $"{countSuffix} · click to expand");
        collapsedColumn.PointerPressed += (_, args) =>
        {
            // Only a left press toggles. Other buttons are left unhandled, so the column's context
            // menu can open.
            if (!args.GetCurrentPoint(collapsedColumn).Properties.IsLeftButtonPressed)
                return;
            ToggleStageCollapsed(stage.Id);
            args.Handled = true;
        };
        WireStageKeyboardTarget(collapsedColumn, stage.Id, () => ToggleStageCollapsed(stage.Id));
        AttachCardDropHandlers(collapsedColumn, stage.Id);
        collapsedColumn.ContextMenu = CreateColumnContextMenu(stage, collapsedColumn);
        return collapsedColumn;
    }

    /// <summary>
    /// Shared by column faces and bucket panes so both scroll the same way: vertically only, with
    /// the bar shown only on overflow.
    /// </summary>
    private static ScrollViewer WrapStageCardsScroll(Control content)
        => new()
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = content,
        };

    /// <summary>
    /// Looks up _openBucketId among all cards. It returns the card only if it still exists, is not
    /// archived, is a bucket and sits at the top level of this stage; a stale id just yields null
    /// and no pane.
    /// </summary>
    private CardRecord ResolveOpenBucketInStage(string stageId)
    {
        if (_state is null || string.IsNullOrWhiteSpace(_openBucketId))
            return null;

        var bucket = _state.Cards.FirstOrDefault(card =>
            string.Equals(card.Id, _openBucketId, StringComparison.OrdinalIgnoreCase));
        if (bucket is null || bucket.IsArchived || !DodaluBoardRules.IsBucket(bucket))
            return null;
        return DodaluBoardRules.IsTopLevelInStage(bucket, stageId) ? bucket : null;
    }

    /// <summary>
    /// Builds the bucket pane: a toolbar row above a scrolling packed card host. Drops on the pane
    /// itself or on any card inside it target the bucket as parent.
    /// </summary>
    private Control CreateBucketSplitPane(
        StageDefinition stage,
        CardRecord bucket,
        IReadOnlyList<CardRecord> children,
        int widthUnits)
    {
        // The same parent descriptor is used for the per-card drop handlers and for the pane's own
        // drop handler, so both file dropped cards into this bucket.
        var bucketParent = CardParent.ForBucket(bucket.Id);

        var bucketToolbar = CreateBucketSplitToolbar(bucket);
        // Same right-margin alignment as the column header, because the pane uses the same
        // left-top-bottom-only padding.
        bucketToolbar.Margin = new Thickness(0, 0, CardDocumentIconRestGlyph, 0);

        Control bucketGhostAdd = null;
        if (!_isBoardEditing)
        {
            bucketGhostAdd = CreateGhostAddCard("Add card in bucket", launcher =>
                CreateCardInBucketRequested?.Invoke(this, new CreateCardInBucketLaunchRequest(bucket.Id, launcher)));
        }

        // The remove link is offered only while the bucket has no active children at all, not
        // when a filter hides them.
        var cardsHost = CreatePackedCardsHost(stage, children, widthUnits, control => AttachParentDropHandlers(control, bucketParent),
            null,
            _state is not null && DodaluBoardRules.ActiveChildCount(_state, bucket.Id) == 0 ? CreateEmptyBucketRemoveLink(bucket) : null,
            MutedBrush(),
            bucketGhostAdd);

        var bucketLayout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 8,
        };
        bucketLayout.Children.Add(bucketToolbar.WithGridRow(0));
        // Row 1 is a star row, so the card list takes whatever height the toolbar leaves.
        bucketLayout.Children.Add(WrapStageCardsScroll(cardsHost).WithGridRow(1));

        // With ClipToBounds off, children may draw past the pane's rounded border.
        var split = new Border
        {
            Background = CreateBucketPaneBackgroundBrush(),
            BorderBrush = DividerBrush(),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(CardDocumentIconRestGlyph, CardDocumentIconRestGlyph, 0, CardDocumentIconRestGlyph),
            VerticalAlignment = VerticalAlignment.Stretch,
            ClipToBounds = false,
            Child = bucketLayout,
        };
        // This class lets RefreshColumnBackgrounds find the pane and repaint it with the bucket
        // brush.
        split.Classes.Add("dodalu-bucket-pane");
        AttachParentDropHandlers(split, bucketParent);
        // In edit mode there is no add tile, so there is nothing to reveal on hover.
        if (bucketGhostAdd is not null)
            WireHoverReveal(split, new[] { bucketGhostAdd });

        return split;
    }

    /// <summary>
    /// Laid out like the archived column's header: a focusable title area, the stage's count and
    /// effort bubbles, and the actions at the right, which are handed back in
    /// <paramref name="stageClickTargets"/> for hover reveal. A left press or Enter on the title area
    /// collapses the stage, or in edit mode starts the inline title edit. With StageTitleOnOwnRow
    /// the title takes a row of its own above the bubbles and actions. A narrowed stage tag filter
    /// adds its chip row below and keeps the filter button in view.
    /// </summary>
    private Control CreateStageHeader(
        StageDefinition stage,
        IReadOnlyList<CardRecord> cards,
        IReadOnlyList<CardRecord> visibleCards,
        out Control[] stageClickTargets)
    {
        // Without board state the default feature set is used, so the header can still be built.
        var features = _state?.Features ?? BoardFeatures.CreateDefault();
        var ink = ColumnInk(stage.BackgroundColor);
        // Column 0 (star) holds the title area; column 1 (Auto) holds the action buttons. Rows are
        // added further down, depending on the layout chosen.
        var header = new Grid { MinHeight = 28, ColumnDefinitions = new ColumnDefinitions("*,Auto"), RowSpacing = 6 };
        header.Classes.Add("dodalu-column-header");

        // BeginInlineTitleEdit receives this host, and the Tag and class identify it as the title
        // slot of this stage.
        var titleHost = new ContentControl
        {
            Content = CreateTitleDisplay(stage),
            Tag = stage.Id,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = features.CentersStageTitles ? HorizontalAlignment.Center : HorizontalAlignment.Left,
        };
        titleHost.Classes.Add("dodalu-stage-title-host");

        var metrics = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        if (features.ShowsStageCardCounts)
        {
            var visibleCount = CountWorkCardsInStageList(visibleCards);
            var totalCount = CountWorkCardsInStageList(cards);
            // The bubble shows the visible count; its tooltip adds the total when a filter hides
            // some cards.
            var countBubble = CreateCardCountBubble(visibleCount);
            // The same wording as the collapsed strip's tooltip.
            ToolTip.SetTip(countBubble, visibleCount == totalCount ? $"{totalCount} work cards" : $"{visibleCount} of {totalCount} work cards");
            metrics.Children.Add(countBubble);
        }
        AppendStageEffortBubbles(metrics, stage, false);

        // Every action goes into this row. Only those also added to hoverActions are handed back
        // for hover reveal, and the edit button never is.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        var hoverActions = new List<Control>();
        Control? filterChips = null;
        if (_isBoardEditing)
        {
            var editButton = CreateIconButton(EditIconPath, "Edit stage", 28, ink);
            editButton.Click += (_, args) =>
            {
                UpdateColumnRequested?.Invoke(this, new ColumnEditLaunchRequest(stage, header));
                args.Handled = true;
            };
            actions.Children.Add(editButton);
        }
        else
        {
            if (features.ShowsTagFilters && _state is not null)
            {
                // Tags are collected from all of the stage's cards, not only the visible ones, so
                // the filter can offer a tag even after a filter has hidden every card carrying
                // it.
                var columnTags = CollectColumnTags(cards, _state.Tags);
                var columnTagIds = columnTags.Select(tag => tag.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var hasUntagged = cards.Any(IsUntaggedCard);
                // Offered only when the filter would have at least one entry, as in the column menu.
                if (columnTags.Count > 0 || hasUntagged)
                {
                    var filterButton = CreateIconButton(TagIconPath, "Filter by tag", 28, ink);
                    filterButton.Click += (_, args) =>
                    {
                        // The filter is fetched when the button is clicked, so the popup always
                        // starts from the latest stored filter for this stage.
                        var filter = GetOrCreateStageTagFilter(stage.Id, columnTags, hasUntagged);
                        ShowTagFilterPopup(filterButton, filter, columnTags, hasUntagged, () =>
                        {
                            // A filter that should not be persisted is dropped from
                            // _stageTagFilters, which returns the stage to unfiltered.
                            if (ShouldPersistStageFilter(filter, columnTagIds, hasUntagged))
                                _stageTagFilters[stage.Id] = filter;
                            else
                                _stageTagFilters.Remove(stage.Id);
                            // The board is rebuilt once the popup closes, so the launcher stays put
                            // while it is open.
                            _tagFilterRenderPending = true;
                        });
                        args.Handled = true;
                    };
                    actions.Children.Add(filterButton);
                    // While the filter narrows the stage, the button stays permanently visible
                    // instead of appearing only on hover.
                    if (!IsTagFilterNarrowed(stage.Id, columnTagIds, hasUntagged))
                        hoverActions.Add(filterButton);
                    filterChips = CreateStageFilterChips(stage.Id, columnTags, hasUntagged);
                }
            }

            // The bulk buttons are offered only while at least one card is visible, and they act
            // on the visible cards only.
            if (features.UsesColumnHeaderCardOps && visibleCards.Count > 0)
            {
                // Move-all is offered only when at least one other stage could receive the cards.
                if (GetMoveAllTargetStages(stage.Id).Count > 0)
                {
                    var moveAllButton = CreateIconButton(MoveAllIconPath, "Move all visible cards", 28, ink);
                    moveAllButton.Click += (_, args) =>
                    {
                        ShowMoveAllFlyout(moveAllButton, stage.Id);
                        args.Handled = true;
                    };
                    actions.Children.Add(moveAllButton);
                    hoverActions.Add(moveAllButton);
                }

                // The label switches between archive and delete to follow the board's archive
                // feature.
                var deleteAllButton = CreateIconButton(
                    DeleteAllIconPath,
                    features.UsesCardArchive ? "Archive all visible cards" : "Delete all visible cards",
                    28,
                    ink);
                deleteAllButton.Click += (_, args) =>
                {
                    RequestDeleteVisibleCards(stage, deleteAllButton);
                    args.Handled = true;
                };
                actions.Children.Add(deleteAllButton);
                hoverActions.Add(deleteAllButton);
            }
        }

        // A transparent background, unlike a null one, makes the whole title area hit-testable,
        // including the gaps between its children.
        var titleArea = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8,
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(_isBoardEditing ? StandardCursorType.Ibeam : StandardCursorType.Hand),
            Tag = stage.Id,
        };
        ToolTip.SetTip(titleArea, _isBoardEditing ? "Rename stage" : "Collapse stage");
        // Pointer and keyboard paths share this, so a press and Enter always do the same thing in
        // each mode.
        void Activate()
        {
            if (_isBoardEditing)
                BeginInlineTitleEdit(stage, titleHost);
            else
                ToggleStageCollapsed(stage.Id);
        }
        titleArea.PointerPressed += (_, args) =>
        {
            // Only the left button acts; other buttons bubble on to the column's context menu.
            if (!args.GetCurrentPoint(titleArea).Properties.IsLeftButtonPressed)
                return;
            Activate();
            args.Handled = true;
        };
        WireStageKeyboardTarget(titleArea, stage.Id, Activate);

        var row = 0;
        // With the title on its own row: row 0 holds the title spanning both columns, and row 1
        // holds the metrics on the left and the actions on the right. Otherwise a single row has
        // the metrics then the title inside the title area, with the actions on the right.
        if (features.PutsStageTitleOnOwnRow)
        {
            titleArea.Children.Add(titleHost);
            Grid.SetColumnSpan(titleHost, 2);
            Grid.SetColumnSpan(titleArea, 2);
            header.Children.Add(titleArea);
            header.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            header.Children.Add(metrics.WithGridRow(1));
            header.Children.Add(actions.WithGridPosition(1, 1));
            row = 1;
        }
        else
        {
            titleArea.Children.Add(metrics);
            titleArea.Children.Add(titleHost.WithGridColumn(1));
            header.Children.Add(titleArea);
            header.Children.Add(actions.WithGridColumn(1));
        }
        // Adds the row the branch above fills. The header ends up with two Auto rows in the
        // own-row layout and one otherwise.
        header.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        // The chips span both columns in the row after the last title row: row 2 in the own-row
        // layout, row 1 otherwise.
        if (filterChips is not null)
        {
            Grid.SetColumnSpan(filterChips, 2);
            header.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            header.Children.Add(filterChips.WithGridRow(row + 1));
        }

        stageClickTargets = [.. hoverActions];
        return header;
    }

    /// <summary>
    /// The edit-mode row above a column: a grip that drags the whole column face (dropped on
    /// another column it reorders the stages) between buttons that move the stage one place left
    /// or right.
    /// </summary>
    private Control CreateColumnDragHandle(StageDefinition stage, Control column)
    {
        // Arrows and grip use the stage's column ink so they stay readable on its background
        // colour.
        var ink = ColumnInk(stage.BackgroundColor);
        var moveLeft = CreateIconButton(ChevronLeftIconPath, "Move stage left", 28, ink);
        moveLeft.Click += (_, args) =>
        {
            MoveColumnLeftRequested?.Invoke(this, stage.Id);
            args.Handled = true;
        };
        var moveRight = CreateIconButton(ChevronRightIconPath, "Move stage right", 28, ink);
        moveRight.Click += (_, args) =>
        {
            MoveColumnRightRequested?.Invoke(this, stage.Id);
            args.Handled = true;
        };

        var grip = new Border
        {
            Height = 28,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.SizeAll),
            Child = new PathIcon
            {
                Data = Geometry.Parse(GripBarIconPath),
                Width = 20,
                Height = 12,
                Foreground = ColumnMutedInk(stage.BackgroundColor),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        ToolTip.SetTip(grip, "Drag to reorder stages");
        // The drag payload is ColumnDragPrefix followed by the stage id, which lets drop handlers
        // tell a column drag from a card drag. The whole column face is passed as the dragged
        // visual.
        WireDragSource(grip, ColumnDragPrefix + stage.Id, column);

        var handle = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 4 };
        handle.Children.Add(moveLeft);
        handle.Children.Add(grip.WithGridColumn(1));
        handle.Children.Add(moveRight.WithGridColumn(2));
        return handle;
    }

    /// <summary>
    /// A dashed "+ label" tile that ends a card list. A left click, Enter or Space calls
    /// <paramref name="activate"/> with the tile as launcher. Its "dodalu-ghost-add" class makes it
    /// the last Tab stop of its column.
    /// </summary>
    private Control CreateGhostAddCard(string label, Action<Control> activate)
    {
        // The tile draws only in muted ink on a transparent fill, so the column background shows
        // through.
        var ink = MutedBrush();
        var ghost = new Border
        {
            MinHeight = 36,
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(8),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new Panel
            {
                Children =
                {
                    new Rectangle
                    {
                        Stroke = ink,
                        StrokeThickness = 1,
                        StrokeDashArray = new AvaloniaList<double> { 4, 3 },
                        RadiusX = 8,
                        RadiusY = 8,
                        IsHitTestVisible = false,
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Margin = new Thickness(ColumnStackSpacing, 8),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new PathIcon { Data = Geometry.Parse(PlusIconPath), Width = 12, Height = 12, Foreground = ink },
                            new TextBlock { Text = label, Foreground = ink, VerticalAlignment = VerticalAlignment.Center },
                        },
                    },
                },
            },
        };
        ghost.Classes.Add("dodalu-ghost-add");
        // Unlike the add-stage placeholder, this tile does not capture the pointer. The release
        // must therefore land on the tile to count.
        ghost.PointerReleased += (_, args) =>
        {
            if (args.InitialPressMouseButton != MouseButton.Left)
                return;
            // The event is marked handled before activating, so the column underneath does not
            // also react to the release.
            args.Handled = true;
            activate(ghost);
        };
        KeyboardFocusNavigation.MarkTarget(ghost, () => activate(ghost));
        return ghost;
    }

    /// <summary>
    /// Work cards are the plain cards in the list plus the active cards inside its buckets; a
    /// bucket itself is not counted.
    /// </summary>
    private int CountWorkCardsInStageList(IReadOnlyList<CardRecord> cards) =>
        cards.Sum(card => !DodaluBoardRules.IsBucket(card) ? 1 : _state is null ? 0 : DodaluBoardRules.ActiveChildCount(_state, card.Id));
}
