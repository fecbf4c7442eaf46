/*
 * Builds the board's archived column in two forms, expanded and collapsed, and applies the board's
 * background colour and wallpaper. The expanded form shows a header, a count badge and the
 * archived cards split across two stacks inside a vertical scroll viewer. The collapsed form shows
 * a narrow strip with the count and a rotated title. Clicking either title area goes through
 * SetArchivedCollapsed, which stores the flag, moves keyboard focus, raises
 * ArchivedColumnCollapsedChanged and calls RenderBoard. Both forms attach the same drop handlers,
 * so cards can be dropped on the column whether it is expanded or collapsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

/// <summary>
/// Kanban-style project board: stage columns with draggable cards and a persistent archived column.
/// </summary>
public sealed partial class DashboardView : UserControl
{
    private Control CreateArchivedColumn(
        IReadOnlyList<CardRecord> cards)
    {
        // The width is asked for 2, the same count as the card stacks that CreateArchivedCardsHost
        // lays out.
        var width = ResolveStageColumnPixelWidth(2);
        var list = CreateArchivedCardsHost(cards);

        var header = CreateArchivedColumnHeader(cards.Count, out var hoverActions);

        var content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = ColumnStackSpacing
        };
        // The outer border has no right padding, so the scroll viewer reaches the border's right
        // edge. The header here and the card grid in CreateArchivedCardsHost each add the same
        // right margin back, so the content keeps its inset.
        header.Margin = new Thickness(0, 0, CardDocumentIconRestGlyph, 0);
        content.Children.Add(header.WithGridRow(0));
        content.Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = list
        }.WithGridRow(1));

        var outer = new Border
        {
            Width = width,
            Padding = new Thickness(CardDocumentIconRestGlyph, CardDocumentIconRestGlyph, 0, CardDocumentIconRestGlyph),
            Background = CreateArchivedColumnBackgroundBrush(),
            BorderBrush = DividerBrush(),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = content
        };
        outer.Classes.Add("dodalu-column");
        outer.Classes.Add("dodalu-archived-column");
        // hoverActions comes from the header builder and is passed on as the set of controls tied
        // to hovering over the whole column.
        WireHoverReveal(outer, hoverActions);
        // The collapsed form attaches the same drop handlers, so either form accepts dropped
        // cards.
        AttachArchivedColumnDropHandlers(outer);
        return outer;
    }

    private IBrush CreateArchivedColumnBackgroundBrush()
    {
        // If the resolved brush is not a solid colour, it is returned as it is and the column
        // opacity is not applied to it.
        var fallback = BoardColorPalette.BrushOrFallback(ArchivedColumnBackground, ArchivedColumnBackground, 1);
        if (fallback is not SolidColorBrush solid)
        {
            return fallback;
        }

        var c = solid.Color;
        // The opacity is scaled to a byte and clamped. For example, 0.5 gives 127.5, which
        // Math.Round rounds to even, giving 128. A value of 1.2 gives 306, which is clamped to
        // 255.
        var alpha = (byte)Math.Clamp((int)Math.Round(255 * EffectiveColumnOpacity), 0, 255);
        return new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
    }

    private Control CreateArchivedColumnHeader(int count, out Control[] hoverActions)
    {
        var countBadge = new Border
        {
            Padding = new Thickness(8, 0),
            MinHeight = 22,
            MinWidth = 28,
            Background = SurfaceBrush(),
            CornerRadius = new CornerRadius(ColumnStackSpacing),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = count.ToString(),
                FontSize = CardDocumentIconRestGlyph,
                Foreground = MutedBrush(),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        var titleText = new TextBlock
        {
            Text = $"Archived",
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            Foreground = ColumnInk(ArchivedColumnBackground),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        // The transparent background makes the whole title area, including the gaps, respond to
        // the pointer. Without it, only the badge and the text would catch clicks.
        var titleArea = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8,
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        titleArea.Children.Add(countBadge);
        titleArea.Children.Add(titleText.WithGridColumn(1));

        ToolTip.SetTip(titleArea, "Collapse Archived");
        titleArea.PointerPressed += (_, args) =>
        {
            // Only a left-button press collapses the column. Marking the event handled stops it
            // from reaching handlers on the parent controls.
            if (!args.GetCurrentPoint(titleArea).Properties.IsLeftButtonPressed)
            {
                return;
            }

            SetArchivedCollapsed(true);
            args.Handled = true;
        };

        var header = new Grid { MinHeight = 28, ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(titleArea);

        // An empty archive gets no delete-all button. Its header is only the clickable title,
        // still tagged and wired for keyboard focus the same way as in the non-empty case.
        if (count <= 0)
        {
            hoverActions = [];
            titleArea.Tag = ArchivedStageId;
            WireStageKeyboardTarget(titleArea, ArchivedStageId, () => SetArchivedCollapsed(true));
            return header;
        }

        var deleteAll = CreateIconButton(
            DeleteAllIconPath,
            "Delete all archived cards",
            28,
            ColumnInk(ArchivedColumnBackground));
        // The button itself is passed with the event, so the handler knows which control raised
        // the request.
        deleteAll.Click += (_, args) =>
        {
            DeleteAllArchivedCardsRequested?.Invoke(this, deleteAll);
            args.Handled = true;
        };

        deleteAll.IsVisible = true;
        var actionBox = new Panel
        {
            Width = 28,
            Height = 28,
            VerticalAlignment = VerticalAlignment.Center
        };
        actionBox.Children.Add(deleteAll);

        // The action box takes the Auto column on the right, and the title area fills the
        // remaining width.
        header.Children.Add(actionBox.WithGridColumn(1));
        hoverActions = [];
        titleArea.Tag = ArchivedStageId;
        WireStageKeyboardTarget(titleArea, ArchivedStageId, () => SetArchivedCollapsed(true));
        return header;
    }

    private Control CreateCollapsedArchivedColumn(
        IReadOnlyList<CardRecord> cards)
    {
        var countBadge = new Border
        {
            Padding = new Thickness(4, 2),
            MinHeight = 22,
            MinWidth = 28,
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = SurfaceBrush(),
            CornerRadius = new CornerRadius(ColumnStackSpacing),
            Child = new TextBlock
            {
                Text = cards.Count.ToString(),
                FontSize = CardDocumentIconRestGlyph,
                FontWeight = FontWeight.SemiBold,
                Foreground = MutedBrush(),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        var columnInk = ColumnInk(ArchivedColumnBackground);

        var contentStack = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            RowSpacing = 8
        };
        contentStack.Children.Add(countBadge);

        var titleText = new TextBlock
        {
            Text = "Archived",
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            Foreground = columnInk,
            TextAlignment = Avalonia.Media.TextAlignment.Left,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 220
        };
        // A LayoutTransformControl rotates its child during layout, not only when drawing. The
        // 90-degree title is therefore measured as a tall, narrow element that fits the strip's
        // fixed width.
        var titleRotation = new LayoutTransformControl
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 4, 0, 0),
            LayoutTransform = new RotateTransform(90),
            Child = titleText
        };
        contentStack.Children.Add(titleRotation.WithGridRow(1));

        var outer = new Border
        {
            Width = CollapsedColumnWidth,
            Padding = new Thickness(6, ColumnStackSpacing, 6, ColumnStackSpacing),
            Background = CreateArchivedColumnBackgroundBrush(),
            BorderBrush = DividerBrush(),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Stretch,
            Cursor = new Cursor(StandardCursorType.Hand),
            Tag = ArchivedStageId,
            Child = contentStack
        };
        outer.Classes.Add("dodalu-column");
        outer.Classes.Add("dodalu-archived-column");
        // The tooltip uses the singular for exactly one card, for example "Archived · 1 card", and
        // the plural otherwise, including for zero cards.
        ToolTip.SetTip(outer, cards.Count == 1 ? "Archived · 1 card · click to expand" : $"Archived · {cards.Count} cards · click to expand");
        // A left-button press anywhere on the strip expands the column. Marking the event handled
        // stops the press from reaching handlers on the parent controls.
        outer.PointerPressed += (_, args) =>
        {
            if (!args.GetCurrentPoint(outer).Properties.IsLeftButtonPressed)
            {
                return;
            }

            SetArchivedCollapsed(false);
            args.Handled = true;
        };
        // Tag and keyboard wiring use ArchivedStageId, the stage id that SetArchivedCollapsed
        // gives to keyboard focus when the column collapses.
        WireStageKeyboardTarget(outer, ArchivedStageId, () => SetArchivedCollapsed(false));
        AttachArchivedColumnDropHandlers(outer);
        return outer;
    }

    private void SetArchivedCollapsed(bool collapsed)
    {
        // Returning early when nothing changes avoids raising the event and rebuilding the board
        // for a repeated click.
        if (_archivedColumnCollapsed == collapsed)
        {
            return;
        }

        // Collapsing moves stage focus to the archived strip and clears the focused card, since
        // the archived cards are no longer drawn. Expanding clears stage focus. The field is set
        // before the event is raised and the board is redrawn.
        _keyboardFocusStageId = collapsed ? ArchivedStageId : null;
        _keyboardFocusCardId = null;
        _archivedColumnCollapsed = collapsed;
        ArchivedColumnCollapsedChanged?.Invoke(this, collapsed);
        RenderBoard();
    }

    private Control CreateArchivedCardsHost(IReadOnlyList<CardRecord> cards)
    {
        // With no cards, a muted message is shown in place of the stack grid. It keeps the same
        // right margin as the grid, so it lines up with the header.
        if (cards.Count == 0)
        {
            var empty = new TextBlock
            {
                Text = "No archived cards",
                Foreground = ColumnInk(ArchivedColumnBackground),
                Opacity = 0.85,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, CardDocumentIconRestGlyph, 0)
            };
            return empty;
        }

        const int stackCount = 2;
        var colDefs = string.Join(",", Enumerable.Repeat("*", stackCount));
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(colDefs),
            ColumnSpacing = ColumnStackSpacing,
            Margin = new Thickness(0, 0, CardDocumentIconRestGlyph, 0)
        };

        var stacks = new StackPanel[stackCount];
        for (var i = 0; i < stackCount; i++)
        {
            stacks[i] = new StackPanel { Spacing = ColumnStackSpacing };
            grid.Children.Add(stacks[i].WithGridColumn(i));
        }

        // Each card is measured before it is placed, at the inner stack width with unlimited
        // height, to get its natural height. AssignCardsToStacks then returns one stack index per
        // card, in the same order as cards. Each index must be below stackCount, and each stack
        // receives its cards in their original order.
        var cardControls = cards.Select(CreateArchivedCard).ToList<Control>();
        var measureSize = new Size(ColumnStackInnerWidth, double.PositiveInfinity);
        var heights = new double[cardControls.Count];
        for (var i = 0; i < cardControls.Count; i++)
        {
            cardControls[i].Measure(measureSize);
            heights[i] = cardControls[i].DesiredSize.Height;
        }

        var assignments = AssignCardsToStacks(heights, stackCount, ColumnStackSpacing);
        for (var i = 0; i < cardControls.Count; i++)
        {
            stacks[assignments[i]].Children.Add(cardControls[i]);
        }

        return grid;
    }

    private Control CreateArchivedCard(CardRecord card)
    {
        var content = new StackPanel { Spacing = 6 };
        // Without board state, the default feature set decides whether numbers and tag chips are
        // shown.
        var features = _state?.Features ?? BoardFeatures.CreateDefault();
        var hasNumber = features.UsesNumbers;
        var tagChips = features.ShowsTagsOnCards ? CreateCardTagChips(card) : null;
        // When a number or tag chips are shown, the delete button sits at the end of that meta row
        // above the title. Otherwise it sits to the right of the title in a two-column row.
        var hasMetaRow = hasNumber || tagChips is not null;

        const double archivedDeleteSlotSize = 22;
        var deleteBtn = CreateIconButton(CloseIconPath, "Delete forever", archivedDeleteSlotSize);
        deleteBtn.Click += (_, args) =>
        {
            DeleteArchivedCardRequested?.Invoke(this, card);
            args.Handled = true;
        };

        var deleteSlot = new Panel
        {
            Width = archivedDeleteSlotSize,
            Height = archivedDeleteSlotSize,
            VerticalAlignment = VerticalAlignment.Center
        };
        deleteSlot.Children.Add(deleteBtn);

        if (hasMetaRow)
        {
            var metaRow = CreateArchivedCardMetaRow(card, hasNumber, tagChips, deleteSlot);
            content.Children.Add(metaRow);
            content.Children.Add(CreateCardTitleBlock(card));
        }
        else
        {
            var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ClipToBounds = false };
            var titleBlock = CreateCardTitleBlock(card);
            titleBlock.VerticalAlignment = VerticalAlignment.Center;
            titleBlock.Margin = new Thickness(0, 0, 4, 0);
            Grid.SetColumn(titleBlock, 0);
            // In the title-only layout, the delete slot is aligned to the top, so it stays beside
            // the first line of a title that wraps.
            deleteSlot.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(deleteSlot, 1);
            titleRow.Children.Add(titleBlock);
            titleRow.Children.Add(deleteSlot);
            content.Children.Add(titleRow);
        }

        AppendCardFaceImage(content, card);
        if (!string.IsNullOrWhiteSpace(card.Summary))
        {
            content.Children.Add(CreateCardSummaryControl(card.Summary));
        }

        AppendCardAttachmentCount(content, card, features);

        var cardTapSurface = new Border
        {
            Background = Brushes.Transparent,
            Padding = new Thickness(ColumnStackSpacing),
            ClipToBounds = false,
            Child = content,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // Selection is read when the card is built, and ApplyCardChrome styles the card from it.
        // The card's Tag holds its id.
        var isSelected = IsCardSelected(card.Id);
        var cardOuter = new Border
        {
            Background = SurfaceBrush(),
            BorderBrush = DividerBrush(),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            ClipToBounds = false,
            Child = cardTapSurface,
            Tag = card.Id,
            Opacity = 0.92
        };
        cardOuter.Classes.Add("dodalu-card");
        cardOuter.Classes.Add("dodalu-archived-card");
        ApplyCardChrome(cardOuter, isSelected);
        WireCardKeyboard(cardOuter, card, archived: true);
        // deleteBtn is passed as the control tied to hovering over the card.
        WireHoverReveal(cardOuter, deleteBtn);
        // The tap surface is the drag source and carries CardDragPrefix followed by the card id as
        // its payload. The click callback forwards the pressed modifiers to
        // HandleArchivedCardClick.
        WireDragSource(
            cardTapSurface,
            CardDragPrefix + card.Id,
            cardOuter,
            modifiers => HandleArchivedCardClick(card.Id, modifiers));
        return cardOuter;
    }

    /// <summary>Number, tags, and delete button in one row.</summary>
    private Control CreateArchivedCardMetaRow(
        CardRecord card,
        bool hasNumber,
        Control? tags,
        Control deleteSlot)
    {
        // The columns are number, tags and delete. When there is no number, the first Auto column
        // has zero width, and the tags start at the left.
        var metaRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ClipToBounds = false,
            MinHeight = CardTagChipHeight
        };
        if (hasNumber)
        {
            metaRow.Children.Add(new TextBlock
            {
                Text = FormatCardReference(card.Id),
                FontSize = CardSummaryFontSize,
                Foreground = MutedBrush(),
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        if (tags is not null)
        {
            tags.Margin = new Thickness(6, 0, 0, 0);
            tags.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(tags, 1);
            metaRow.Children.Add(tags);
        }

        Grid.SetColumn(deleteSlot, 2);
        metaRow.Children.Add(deleteSlot);
        return metaRow;
    }

    private void ApplyBoardAppearance(
        BoardAppearance appearance,
        string? wallpaperAbsolutePathOverride = null)
    {
        // When the appearance gives no usable colour, a fallback picked by the dark or light theme
        // is used. The same brush paints both the control and the background layer.
        var fallback = IsDark ? "#1b1f24" : "#f5f7fa";
        var bg = BoardColorPalette.BrushOrFallback(appearance.BackgroundColor, fallback);
        Background = bg;
        _boardBackgroundLayer.Background = bg;
        // Both wallpaper hosts are cleared first, so a wallpaper that is missing or fails to load
        // leaves only the colour and never the previous image.
        _tiledWallpaperHost.SetBitmap(null);
        _wallpaperImage.Source = null;
        _wallpaperImage.IsVisible = false;

        // An override path wins. Otherwise the path is resolved from the project root, and with no
        // root there is no path.
        var wallpaperPath = !string.IsNullOrWhiteSpace(wallpaperAbsolutePathOverride)
            ? wallpaperAbsolutePathOverride
            : string.IsNullOrWhiteSpace(_projectRoot)
                ? null
                : _wallpapers.ResolveWallpaperAbsolutePath(_projectRoot, appearance.WallpaperFile);

        Avalonia.Media.Imaging.Bitmap? wallpaper = null;
        // The built-in default bitmap is used only when no override is given. An override always
        // goes through the file path.
        if (BoardWallpaperService.IsBuiltInDefault(appearance.WallpaperFile)
            && string.IsNullOrWhiteSpace(wallpaperAbsolutePathOverride))
        {
            wallpaper = BoardWallpaperService.LoadBuiltInDefaultBitmap();
        }
        else if (wallpaperPath is not null && System.IO.File.Exists(wallpaperPath))
        {
            try
            {
                wallpaper = new Avalonia.Media.Imaging.Bitmap(wallpaperPath);
            }
            catch
            {
                wallpaper = null;
            }
        }

        if (wallpaper is null)
        {
            return;
        }

        // Each mode maps to a host and a Stretch value. "tile" goes to the tiled host. "center"
        // draws the image at its own size. "zoom" fills the area and may crop. "stretch" fills the
        // area and may distort. Any other normalized value fits the whole image with Uniform.
        switch (WallpaperModes.Normalize(appearance.WallpaperMode))
        {
            case "tile":
                _tiledWallpaperHost.SetBitmap(wallpaper);
                break;
            case "center":
                _wallpaperImage.Source = wallpaper;
                _wallpaperImage.Stretch = Stretch.None;
                _wallpaperImage.HorizontalAlignment = HorizontalAlignment.Center;
                _wallpaperImage.VerticalAlignment = VerticalAlignment.Center;
                _wallpaperImage.IsVisible = true;
                break;
            case "zoom":
                _wallpaperImage.Source = wallpaper;
                _wallpaperImage.Stretch = Stretch.UniformToFill;
                _wallpaperImage.HorizontalAlignment = HorizontalAlignment.Stretch;
                _wallpaperImage.VerticalAlignment = VerticalAlignment.Stretch;
                _wallpaperImage.IsVisible = true;
                break;
            case "stretch":
                _wallpaperImage.Source = wallpaper;
                _wallpaperImage.Stretch = Stretch.Fill;
                _wallpaperImage.HorizontalAlignment = HorizontalAlignment.Stretch;
                _wallpaperImage.VerticalAlignment = VerticalAlignment.Stretch;
                _wallpaperImage.IsVisible = true;
                break;
            default:
                _wallpaperImage.Source = wallpaper;
                _wallpaperImage.Stretch = Stretch.Uniform;
                _wallpaperImage.HorizontalAlignment = HorizontalAlignment.Stretch;
                _wallpaperImage.VerticalAlignment = VerticalAlignment.Stretch;
                _wallpaperImage.IsVisible = true;
                break;
        }
    }
}
