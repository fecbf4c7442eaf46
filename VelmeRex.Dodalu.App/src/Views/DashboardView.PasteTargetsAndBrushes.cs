/*
 * Decides where pasted cards go, builds the colored tag menus for card context menus, and supplies
 * card sorting, titles, summaries, icon buttons and theme-aware brushes for the dashboard.
 * ResolvePasteTarget tries, in order, the open bucket, the last selected card, the control under
 * the mouse pointer, and then the lowest-index stage. ResolveBeforeCardId turns "after this card"
 * into "before its next sibling". The brush helpers read IsDark on every call and return new
 * brushes, so each result follows the theme active at the moment it is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class DashboardView : UserControl
{
    /// <summary>
    /// One shared instance of the horizontal resize cursor, reused for column resizing instead of
    /// creating a cursor on each use.
    /// </summary>
    private static readonly Cursor ColumnResizeCursor = new(StandardCursorType.SizeWestEast);

    private void OnCloseBucketRequested(object? sender, RoutedEventArgs e)
    {
        CloseOpenBucket();
    }
    /// <summary>
    /// Returns the first rule that matches, in this order: no state, an open bucket, the selection
    /// (when preferSelectionParent), the pointer (when allowPointerFallback), and finally the first
    /// stage.
    /// </summary>
    public CardClipboardPasteTarget ResolvePasteTarget(
        bool preferSelectionParent = false,
        bool allowPointerFallback = false)
    {
        // Without board state there is nothing to check, so the fixed stage id "to-do" is used.
        if (_state is null)
        {
            return new CardClipboardPasteTarget
            {
                Parent = CardParent.ForStage("to-do")
            };
        }

        // An open bucket wins only while its id still matches a bucket card that is not archived;
        // an id that no longer matches falls through to the later rules.
        if (!string.IsNullOrWhiteSpace(_openBucketId) &&
            _state.Cards.Any(c =>
                string.Equals(c.Id, _openBucketId, StringComparison.OrdinalIgnoreCase) &&
                DodaluBoardRules.IsBucket(c) &&
                !c.IsArchived))
        {
            // Gives the id of the selected card's next sibling inside the bucket, so the paste
            // lands right after the selection; it is null when the selection is not in this bucket
            // or is its last child.
            var bucketBeforeId = ResolveBeforeCardId(
                CardParent.ForBucket(_openBucketId),
                _lastSelectedCardId);
            return new CardClipboardPasteTarget
            {
                Parent = CardParent.ForBucket(_openBucketId),
                BeforeCardId = bucketBeforeId
            };
        }

        if (preferSelectionParent && !string.IsNullOrWhiteSpace(_lastSelectedCardId))
        {
            var lastSelected = _state.Cards.FirstOrDefault(c =>
                string.Equals(c.Id, _lastSelectedCardId, StringComparison.OrdinalIgnoreCase));

            if (lastSelected is not null)
            {
                // A selected bucket that is open takes the paste inside itself, with no position
                // given.
                if (DodaluBoardRules.IsBucket(lastSelected) && IsBucketOpen(lastSelected.Id))
                {
                    return new CardClipboardPasteTarget
                    {
                        Parent = CardParent.ForBucket(lastSelected.Id),
                        BeforeCardId = null
                    };
                }

                // Otherwise the paste joins the selected card's siblings: its parent, then its
                // stage, then the stage with the lowest Index.
                var parent = lastSelected.Parent?.Clone()
                    ?? CardParent.ForStage(lastSelected.StageId ?? _state.Stages.OrderBy(s => s.Index).First().Id);

                return new CardClipboardPasteTarget
                {
                    Parent = parent,
                    BeforeCardId = ResolveBeforeCardId(parent, lastSelected.Id)
                };
            }
        }

        // Each step in this chain can fail: no top level, no screen position, a point that cannot
        // be mapped, or no tagged control under it. Any failure falls through to the stage
        // fallback.
        if (allowPointerFallback &&
            TopLevel.GetTopLevel(this) is { } topLevel &&
            ScreenMouse.TryGetPosition(out var screenPosition) &&
            TryMapScreenToDashboard(topLevel, screenPosition, out var dashboardPoint) &&
            TryHitTaggedPasteTarget(dashboardPoint, out var hitTarget))
        {
            return hitTarget;
        }

        // Lowest-index stage, or "to-do" when the board has no stages.
        var fallbackStageId = _state.Stages
            .OrderBy(s => s.Index)
            .Select(s => s.Id)
            .FirstOrDefault() ?? "to-do";

        return new CardClipboardPasteTarget
        {
            Parent = CardParent.ForStage(fallbackStageId),
            BeforeCardId = null
        };
    }
    /// <summary>
    /// Walks up from the deepest visual under the point toward the root. The first Control whose
    /// string Tag matches a card that is not archived, or else a stage id, decides the target. At
    /// each level a card match is checked before a stage match.
    /// </summary>
    private bool TryHitTaggedPasteTarget(Point point, out CardClipboardPasteTarget target)
    {
        // Callers read target only when this returns true.
        target = null!;

        if (_state is null)
        {
            return false;
        }

        for (Visual? current = this.InputHitTest(point) as Visual;
             current is not null;
             current = current.GetVisualParent())
        {
            if (current is not Control control || control.Tag is not string id || string.IsNullOrWhiteSpace(id))
            {
                continue;
            }

            var card = _state.Cards.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase) && !c.IsArchived);
            if (card is not null)
            {
                target = ResolvePasteTargetFromCard(card);
                return true;
            }

            if (_state.Stages.Any(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)))
            {
                target = new CardClipboardPasteTarget
                {
                    Parent = CardParent.ForStage(id)
                };
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Example: siblings A (Index 0), B (1), C (2). afterCardId "B" returns "C"; "C" returns null
    /// because it is last; an id not among the siblings also returns null. Archived cards are
    /// skipped, and ties in Index are broken by Id, ignoring case.
    /// </summary>
    private string? ResolveBeforeCardId(CardParent parent, string? afterCardId)
    {
        if (_state is null || string.IsNullOrWhiteSpace(afterCardId))
        {
            return null;
        }

        var siblingIds = _state.Cards
            .Where(c => !c.IsArchived && c.Parent is not null && c.Parent.EqualsParent(parent))
            .OrderBy(c => c.Index)
            .ThenBy(c => c.Id, StringComparer.OrdinalIgnoreCase)
            .Select(c => c.Id)
            .ToList();

        var index = siblingIds.FindIndex(id => string.Equals(id, afterCardId, StringComparison.OrdinalIgnoreCase));
        if (index < 0 || index + 1 >= siblingIds.Count)
        {
            return null;
        }

        return siblingIds[index + 1];
    }

    private static MenuItem CreateColoredStageMenuItem(StageDefinition stage)
    {
        var item = new MenuItem();
        item.Header = StageComboHelper.CreateStageChip(stage);
        item.Padding = new Thickness(2);
        return item;
    }

    private static MenuItem CreateColoredTagMenuItem(TagDefinition tag)
    {
        var item = new MenuItem();
        item.Header = CreateTagMenuChip(tag);
        item.Padding = new Thickness(2);
        return item;
    }

    /// <summary>
    /// A blank tag color falls back to the default blue. The same hex drives both the fill and the
    /// contrasting text color, so the text stays readable on the chip.
    /// </summary>
    private static Control CreateTagMenuChip(TagDefinition tag)
    {
        var backgroundHex = string.IsNullOrWhiteSpace(tag.Color) ? "#64b5f6" : tag.Color;
        return new Border
        {
            Background = BoardColorPalette.BrushOrFallback(backgroundHex, "#64b5f6"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsHitTestVisible = false,
            Child = new TextBlock
            {
                Text = tag.Title,
                FontSize = CardDocumentIconRestGlyph,
                FontWeight = FontWeight.SemiBold,
                Foreground = BoardColorPalette.ContrastingInk(backgroundHex, "#64b5f6"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            }
        };
    }

    /// <summary>
    /// Adds "Add Tag" and "Remove Tag" submenus for the given cards; each one appears only when it
    /// has at least one entry.
    /// </summary>
    private void AppendCardTagAdjustMenuItems(ContextMenu menu, IReadOnlyList<string> cardIds)
    {
        if (_state is null || cardIds.Count == 0)
        {
            return;
        }

        // Ids that match no card are dropped here. The click handlers still send the full original
        // cardIds list.
        var cards = cardIds
            .Select(id => _state.Cards.FirstOrDefault(candidate => string.Equals(candidate.Id, id, StringComparison.OrdinalIgnoreCase)))
            .Where(candidate => candidate is not null)
            .Cast<CardRecord>()
            .ToList();

        if (cards.Count == 0)
        {
            return;
        }

        // Tags with no id or no title are never offered.
        var availableTags = (_state.Tags ?? new List<TagDefinition>())
            .Where(tag => !string.IsNullOrWhiteSpace(tag.Id) && !string.IsNullOrWhiteSpace(tag.Title))
            .ToList();

        // A tag can be added when at least one selected card lacks it. With a mixed selection, the
        // same tag can therefore appear under both Add and Remove.
        var addableTags = availableTags
            .Where(tag => cards.Any(card => card.Tags is null || !card.Tags.Contains(tag.Id, StringComparer.OrdinalIgnoreCase)))
            .ToList();

        if (addableTags.Count > 0)
        {
            var addRoot = new MenuItem { Header = "Add Tag" };
            foreach (var tag in addableTags)
            {
                var tagItem = tag;
                var item = CreateColoredTagMenuItem(tagItem);
                item.Click += (_, _) =>
                {
                    // An add request carries the tag id in the first slot and null in the second.
                    AdjustSelectedCardTagsRequested?.Invoke(
                        this,
                        new SelectedCardsTagAdjustRequest(cardIds, tagItem.Id, null));
                };

                addRoot.Items.Add(item);
            }

            menu.Items.Add(addRoot);
        }

        // Takes the union of tag ids across all selected cards. Intersecting it with the defined
        // tags below means ids with no definition are not offered for removal.
        var removableIds = cards
            .SelectMany(card => card.Tags ?? new List<string>())
            .Where(tagId => !string.IsNullOrWhiteSpace(tagId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var removableTags = availableTags
            .Where(tag => removableIds.Contains(tag.Id))
            .ToList();

        if (removableTags.Count > 0)
        {
            var removeRoot = new MenuItem { Header = "Remove Tag" };
            foreach (var tag in removableTags)
            {
                var tagItem = tag;
                var item = CreateColoredTagMenuItem(tagItem);
                item.Click += (_, _) =>
                {
                    // A remove request leaves the add slot null and puts the tag id in the second
                    // slot.
                    AdjustSelectedCardTagsRequested?.Invoke(
                        this,
                        new SelectedCardsTagAdjustRequest(cardIds, null, tagItem.Id));
                };

                removeRoot.Items.Add(item);
            }

            menu.Items.Add(removeRoot);
        }
    }

    /// <summary>
    /// path is vector path markup parsed by Geometry.Parse; the icon is always 16×16 inside a
    /// square button of the given size. The foreground defaults to the theme's primary ink.
    /// </summary>
    private Button CreateIconButton(string path, string tooltip, double size, IBrush? foreground = null)
    {
        var icon = new PathIcon
        {
            Data = Geometry.Parse(path),
            Width = 16,
            Height = 16,
            Foreground = foreground ?? PrimaryBrush(),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        var button = new Button
        {
            Width = size,
            MinWidth = size,
            Height = size,
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Content = icon
        };
        ToolTip.SetTip(button, tooltip);
        return button;
    }

    /// <summary>
    /// Orders by Index, then by Title using the default string comparer. This differs from the
    /// case-insensitive ordinal comparison used for archived cards.
    /// </summary>
    internal static IReadOnlyList<CardRecord> SortStageCards(IEnumerable<CardRecord> cards)
    {
        return cards
            .OrderBy(card => card.Index)
            .ThenBy(card => card.Title)
            .ToList();
    }

    /// <summary>
    /// Most recently archived first. Cards with no archive time sort last because they are treated
    /// as MinValue. Ties go to the higher Index first, then to Title ignoring case.
    /// </summary>
    internal static IReadOnlyList<CardRecord> SortArchivedCards(IEnumerable<CardRecord> cards)
    {
        return cards
            .OrderByDescending(card => card.ArchivedAtUtc ?? DateTimeOffset.MinValue)
            .ThenByDescending(card => card.Index)
            .ThenBy(card => card.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Blank or whitespace titles show the card id instead.
    /// </summary>
    internal static string DisplayCardTitle(CardRecord card)
    {
        if (!string.IsNullOrWhiteSpace(card.Title))
        {
            return card.Title;
        }

        return card.Id;
    }

    private Control CreateCardSummaryControl(string? summary)
    {
        // Uses the board's summary length, or 160 without a value, after passing it through
        // NormalizeSummaryDisplayLength.
        var maxLength = DodaluBoardRules.NormalizeSummaryDisplayLength(_state?.SummaryDisplayLength ?? 160);
        return CardSummaryMarkdown.Create(
            summary,
            maxLength,
            CardSummaryFontSize,
            MutedBrush(),
            "dodalu-card-muted");
    }

    /// <summary>
    /// Returns null for blank input, and also when truncation leaves only whitespace.
    /// </summary>
    internal static string? TruncateSummary(string? summary, int? maxDisplayLength = null)
    {
        if (string.IsNullOrWhiteSpace(summary))
        {
            return null;
        }

        var maxLength = DodaluBoardRules.NormalizeSummaryDisplayLength(maxDisplayLength ?? 160);
        var markdown = CardSummaryMarkdown.TruncatePlain(summary, maxLength);
        return string.IsNullOrWhiteSpace(markdown) ? null : markdown;
    }
    /// <summary>
    /// A Default variant on this control defers to the application's actual variant, falling back
    /// to the control's own value when there is no application.
    /// </summary>
    private bool IsDark =>
        (ActualThemeVariant == ThemeVariant.Default
            ? Application.Current?.ActualThemeVariant ?? ActualThemeVariant
            : ActualThemeVariant) == ThemeVariant.Dark;

    /// <summary>
    /// A new brush is built on each call, so no brush is shared between controls.
    /// </summary>
    private IBrush PrimaryBrush()
    {
        return new SolidColorBrush(Color.Parse(IsDark ? "#f7f9fc" : "#18202b"));
    }

    private IBrush SurfaceBrush()
    {
        return new SolidColorBrush(Color.Parse(IsDark ? "#1c2128" : "#ffffff"));
    }

    private IBrush BucketSurfaceBrush()
    {
        // Uses the bucket card color, falling back to the card background color when the bucket
        // color cannot be used.
        return BoardColorPalette.BrushOrFallback(EffectiveBucketCardColor(), EffectiveCardBackgroundColor());
    }

    private IBrush SubtleSurfaceBrush()
    {
        return new SolidColorBrush(Color.Parse(IsDark ? "#151a20" : "#f8fafc"));
    }

    private IBrush DividerBrush()
    {
        return new SolidColorBrush(Color.Parse(IsDark ? "#343d4a" : "#d8dee8"));
    }

    private IBrush MutedBrush()
    {
        return new SolidColorBrush(Color.Parse(IsDark ? "#a8b1bf" : "#667085"));
    }

    private string ColumnInkFallback => IsDark ? "#202732" : "#eef2f6";

    private string BoardInkFallback => IsDark ? "#1b1f24" : "#f5f7fa";

    /// <summary>Board face: explicit color when set, otherwise theme canvas - not the root window's theme colors.</summary>
    private Color ResolveBoardFaceColor()
    {
        // Color.FromRgb drops alpha, so a translucent setting such as "#80112233" renders as
        // opaque #112233; translucency comes only from the column opacity blend.
        var appearance = EffectiveAppearance;
        if (!string.IsNullOrWhiteSpace(appearance.BackgroundColor) && Color.TryParse(appearance.BackgroundColor.Trim(), out var parsed))
        {
            return Color.FromRgb(parsed.R, parsed.G, parsed.B);
        }

        return Color.Parse(BoardInkFallback);
    }

    /// <summary>
    /// The column's own color (with alpha stripped, or the theme fallback) is blended over the
    /// board face at EffectiveColumnOpacity. The result is the color the user actually sees.
    /// </summary>
    private Color ResolveColumnFaceColor(string? backgroundColor)
    {
        var surface = Color.Parse(ColumnInkFallback);
        if (!string.IsNullOrWhiteSpace(backgroundColor) && Color.TryParse(backgroundColor.Trim(), out var parsed))
        {
            surface = Color.FromRgb(parsed.R, parsed.G, parsed.B);
        }

        return BoardColorPalette.BlendOver(surface, ResolveBoardFaceColor(), EffectiveColumnOpacity);
    }

    /// <summary>
    /// Picks its contrast against the blended face, not the raw column color, so text stays
    /// readable at low column opacity.
    /// </summary>
    private IBrush ColumnInk(string? backgroundColor)
    {
        return BoardColorPalette.ContrastingInk(ResolveColumnFaceColor(backgroundColor));
    }

    /// <summary>
    /// The muted variant for secondary text, chosen against the same blended face.
    /// </summary>
    private IBrush ColumnMutedInk(string? backgroundColor)
    {
        return BoardColorPalette.ContrastingMutedInk(ResolveColumnFaceColor(backgroundColor));
    }
}
