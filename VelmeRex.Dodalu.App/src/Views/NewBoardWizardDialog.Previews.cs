/*
 * Builds the new-board wizard's preview panes and repaints its chrome and step timeline for the
 * current light or dark theme. The structure preview lists a template's stages with counts of
 * starter cards and shows its tags as coloured chips. The look preview loads a template's look
 * asynchronously, drops results that a newer request has superseded, and keeps the wallpaper
 * bitmap it got back so it can dispose it before the next render. The two loaders share one
 * content cache and one look cache keyed by template id, and one load fills both.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using VelmeRex.Dodalu.Core.Models;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Shapes = Avalonia.Controls.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Styling;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class NewBoardWizardDialog : Window
{
    /// <summary>
    /// Clears the host and rebuilds every time. Stages sort by Index, with case-insensitive title
    /// breaking ties, and archived cards are left out before any counting.
    /// </summary>
    private void RenderStructurePreview(DodaluContent content, IReadOnlyDictionary<string, string>? tagColors)
    {
        _structurePreviewHost.Children.Clear();

        List<ContentStage> stages = content.Stages
            .OrderBy(s => s.Index)
            .ThenBy(s => s.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
        List<CardRecord> activeCards = content.Cards
            .Where(c => !c.IsArchived)
            .ToList();

        _structurePreviewHost.Children.Add(PreviewSectionHeader("Stages"));
        if (stages.Count == 0)
        {
            _structurePreviewHost.Children.Add(MutedPreviewText("No stages."));
        }
        else
        {
            StackPanel stageList = new()
            {
                Spacing = 4,
            };
            foreach (ContentStage stage in stages)
            {
                int cardCount = CountStarterCardsInStage(activeCards, stage.Id);
                string title = BoardColorPalette.DisplayStageTitle(stage.Title);
                // The count suffix appears only when it is above zero, so stages with no starter
                // cards show just their display title.
                stageList.Children.Add(new TextBlock
                {
                    Text = cardCount > 0
                        ? $"{title} (with {cardCount} cards)"
                        : title,
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                });
            }

            _structurePreviewHost.Children.Add(stageList);
        }

        _structurePreviewHost.Children.Add(PreviewSectionHeader("Tags"));
        List<ContentTag> tags = content.Tags
            .OrderBy(t => t.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (tags.Count == 0)
        {
            _structurePreviewHost.Children.Add(MutedPreviewText("No tags."));
        }
        else
        {
            WrapPanel tagPanel = new()
            {
                Orientation = Orientation.Horizontal,
            };
            for (int i = 0; i < tags.Count; i++)
            {
                ContentTag tag = tags[i];
                // A tag with an entry in tagColors uses that colour. Otherwise it cycles through
                // the swatches by its position in the sorted list, so with 8 swatches the tenth
                // tag (i = 9) would get swatch 1.
                string storedColor = tagColors is not null && tagColors.TryGetValue(tag.Id, out string? mapped)
                    ? mapped
                    : TagColorPalette.Swatches[i % TagColorPalette.Swatches.Length];
                Border chip = new()
                {
                    Background = BoardColorPalette.BrushOrFallback(storedColor, "#64b5f6"),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(8, 3),
                    Margin = new Thickness(0, 0, 6, 6),
                    Child = new TextBlock
                    {
                        Text = string.IsNullOrWhiteSpace(tag.Title) ? tag.Id : tag.Title.Trim(),
                        FontSize = 11,
                        Foreground = BoardColorPalette.ContrastingInk(storedColor, "#64b5f6"),
                    },
                };
                tagPanel.Children.Add(chip);
            }

            _structurePreviewHost.Children.Add(tagPanel);
        }
    }

    /// <summary>
    /// A card counts as in the stage if its Parent is a stage with this id, or if it has no parent
    /// id and its StageId matches. All id and kind checks ignore case. A bucket card is not counted
    /// itself. Its non-bucket children are counted instead, so a stage holding one plain card and
    /// one bucket with three cards gives 4.
    /// </summary>
    private static int CountStarterCardsInStage(
        IReadOnlyList<CardRecord> cards,
        string stageId)
    {
        List<CardRecord> cardsInStage = cards.Where(c =>
            (c.Parent is not null
             && string.Equals(c.Parent.Type, "stage", StringComparison.OrdinalIgnoreCase)
             && string.Equals(c.Parent.Id, stageId, StringComparison.OrdinalIgnoreCase))
            || ((c.Parent is null || string.IsNullOrWhiteSpace(c.Parent.Id))
                && string.Equals(c.StageId, stageId, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        int starterCount = 0;
        foreach (CardRecord card in cardsInStage)
        {
            if (string.Equals(card.Kind, "bucket", StringComparison.OrdinalIgnoreCase))
            {
                // Children are looked up across the whole card list, not only this stage's cards.
                // Buckets nested in a bucket add nothing.
                starterCount += cards.Count(c =>
                    c.Parent is not null
                    && c.Parent.IsBucket(card.Id)
                    && !string.Equals(c.Kind, "bucket", StringComparison.OrdinalIgnoreCase));
                continue;
            }

            starterCount++;
        }

        return starterCount;
    }

    private async Task RefreshLookPreviewAsync()
    {
        // Each call takes a new generation number. After the await, a call whose number is no
        // longer current returns without rendering. For example, if the user selects A and then B
        // quickly, A's call holds 1 while the field is 2, so A's result never replaces B's.
        int generation = ++_lookPreviewGeneration;
        TemplateListItem? item = _lookList.SelectedItem as TemplateListItem;
        DodaluLook look;
        string? templateDir = null;
        try
        {
            if (item?.Info is { } info)
            {
                // A null look falls back to the default but keeps the template directory. An
                // exception also falls back to the default, but with no directory.
                look = await LoadLookAsync(info) ?? DodaluLook.CreateDefault("preview");
                templateDir = info.DirectoryPath;
            }
            else
            {
                look = DodaluLook.CreateDefault("preview");
            }
        }
        catch
        {
            look = DodaluLook.CreateDefault("preview");
        }

        if (generation != _lookPreviewGeneration)
        {
            return;
        }

        RenderLookPreview(look, templateDir);
    }

    private void RenderLookPreview(DodaluLook look, string? templateDirectory)
    {
        // The previous wallpaper is disposed before Build hands back a new one through its out
        // parameter. The field then keeps that new bitmap so it can be disposed on the next
        // render.
        DisposeLookPreviewWallpaper();
        _lookPreviewHost.Child = LookThemePreview.Build(look, templateDirectory, IsDark, _wallpapers, out Bitmap? box);
        _lookPreviewWallpaper = box;
        _lookPreviewHost.Background = null;
    }

    /// <summary>
    /// Nulling the field after disposing means repeated calls do nothing and never dispose twice.
    /// </summary>
    private void DisposeLookPreviewWallpaper()
    {
        if (_lookPreviewWallpaper is null)
        {
            return;
        }

        _lookPreviewWallpaper.Dispose();
        _lookPreviewWallpaper = null;
    }

    /// <summary>
    /// Reads from the content cache only. On a miss, the load also fills the look cache, so a later
    /// look request for the same template skips the reload. Null results are not cached, so a
    /// failed load is tried again next time. The third tuple item is discarded.
    /// </summary>
    private async Task<DodaluContent?> LoadStructureContentAsync(BoardTemplateInfo info)
    {
        if (_structureCache.TryGetValue(info.Id, out DodaluContent? cached))
        {
            return cached;
        }

        (DodaluContent? content, DodaluLook? look, _) =
            await _templates.LoadAsync(info.Id);
        if (content is not null)
        {
            _structureCache[info.Id] = content;
        }

        if (look is not null)
        {
            _lookCache[info.Id] = look;
        }

        return content;
    }

    /// <summary>
    /// Mirrors LoadStructureContentAsync but checks and returns the look. Both halves of a
    /// successful load are still cached.
    /// </summary>
    private async Task<DodaluLook?> LoadLookAsync(BoardTemplateInfo info)
    {
        if (_lookCache.TryGetValue(info.Id, out DodaluLook? cached))
        {
            return cached;
        }

        (DodaluContent? content, DodaluLook? look, _) =
            await _templates.LoadAsync(info.Id);
        if (content is not null)
        {
            _structureCache[info.Id] = content;
        }

        if (look is not null)
        {
            _lookCache[info.Id] = look;
        }

        return look;
    }

    private static TextBlock PreviewSectionHeader(string text) =>
        new()
        {
            Text = text,
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
        };

    /// <summary>
    /// This is an instance member because its colour depends on IsDark. The brush is fixed when the
    /// block is created, so a theme change only shows once the preview is rebuilt.
    /// </summary>
    private TextBlock MutedPreviewText(string text) =>
        new()
        {
            Text = text,
            FontSize = 12,
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.Parse(IsDark ? "#b8c0cc" : "#5a6572")),
        };

    /// <summary>
    /// For each node, current means its step equals _step and completed means it is earlier.
    /// Reached and available are measured against _furthestStep. A step after _step but not past
    /// _furthestStep keeps full opacity and a hand cursor, yet it is drawn in the muted style.
    /// Steps beyond _furthestStep fade to 0.55.
    /// </summary>
    private void RefreshTimelineVisuals()
    {
        bool dark = IsDark;
        Color accent = Color.Parse(dark ? "#6ea8fe" : "#2f6fed");
        SolidColorBrush accentBrush = new(accent);
        SolidColorBrush mutedBrush = new(Color.Parse(dark ? "#6b7585" : "#9aa3b0"));
        Color completedFill = Color.Parse(dark ? "#222832" : "#ffffff");
        Color availableFill = Color.Parse(dark ? "#243247" : "#e8f0ff");
        Color currentInk = Color.Parse(dark ? "#f7f9fc" : "#18202b");

        foreach (TimelineNode node in _timelineNodes)
        {
            bool isCurrent = node.Step == _step;
            bool isReached = node.Step <= _furthestStep;
            bool isCompleted = node.Step < _step;
            bool isAvailable = node.Step <= _furthestStep && node.Step != _step;

            node.Root.Cursor = isAvailable
                ? new Cursor(StandardCursorType.Hand)
                : new Cursor(StandardCursorType.Arrow);
            node.Root.Opacity = isReached ? 1.0 : 0.55;

            if (node.Circle.Child is TextBlock circleText)
            {
                // For the current step this foreground is replaced just below by the
                // window-background colour, which shows up against the accent fill.
                circleText.Foreground = isCurrent || isCompleted
                    ? new SolidColorBrush(isCurrent ? currentInk : accent)
                    : mutedBrush;
            }

            if (isCurrent)
            {
                node.Circle.Background = accentBrush;
                node.Circle.BorderBrush = accentBrush;
                if (node.Circle.Child is TextBlock activeText)
                {
                    activeText.Foreground = new SolidColorBrush(completedFill);
                }

                node.Label.FontWeight = FontWeight.SemiBold;
                node.Label.Foreground = new SolidColorBrush(currentInk);
            }
            else if (isCompleted)
            {
                node.Circle.Background = new SolidColorBrush(availableFill);
                node.Circle.BorderBrush = accentBrush;
                node.Label.FontWeight = FontWeight.Regular;
                node.Label.Foreground = accentBrush;
            }
            else
            {
                node.Circle.Background = Brushes.Transparent;
                node.Circle.BorderBrush = mutedBrush;
                node.Label.FontWeight = FontWeight.Regular;
                node.Label.Foreground = mutedBrush;
            }

            if (node.Connector is not null)
            {
                // A connector is accent-coloured only when its node comes before the current step.
                // Nodes without a connector are skipped.
                node.Connector.Fill = node.Step < _step ? accentBrush : mutedBrush;
            }
        }
    }

    /// <summary>
    /// Reads IsDark once and shares the resulting brushes across the window, the bars, the option
    /// groups and both preview frames.
    /// </summary>
    private void ApplyTheme()
    {
        bool dark = IsDark;
        SolidColorBrush windowBg = new(Color.Parse(dark ? "#222832" : "#ffffff"));
        SolidColorBrush groupBorder = new(Color.Parse(dark ? "#3a4352" : "#e2e7ef"));
        SolidColorBrush chromeBg = new(Color.Parse(dark ? "#1b212b" : "#f5f7fa"));
        SolidColorBrush cardBorder = new(Color.Parse(dark ? "#566173" : "#d8dee8"));

        Background = windowBg;
        _dialogRoot.Background = windowBg;
        _titleBar.Background = chromeBg;
        _titleBar.BorderBrush = groupBorder;
        _timelineBar.Background = windowBg;
        _timelineBar.BorderBrush = groupBorder;
        _footerBar.Background = chromeBg;
        _footerBar.BorderBrush = groupBorder;

        _titleText.Foreground = new SolidColorBrush(Color.Parse(dark ? "#f7f9fc" : "#18202b"));
        _subtitleText.Foreground = new SolidColorBrush(Color.Parse(dark ? "#b8c0cc" : "#5a6572"));

        _stagesGroup.BorderBrush = cardBorder;
        _cardsGroup.BorderBrush = cardBorder;
        _effortTrackingGroup.BorderBrush = cardBorder;
        _structurePreviewChrome.BorderBrush = cardBorder;
        _structurePreviewChrome.Background = chromeBg;
        _lookPreviewChrome.BorderBrush = cardBorder;
        _lookPreviewChrome.Background = chromeBg;
    }

    /// <summary>
    /// Any variant other than Dark, including Default, is treated as light.
    /// </summary>
    private bool IsDark => ActualThemeVariant == ThemeVariant.Dark;

    /// <summary>
    /// Pairs each wizard step with its timeline label. The Destination step is labelled "Location".
    /// </summary>
    private static readonly (Step Step, string Label)[] TimelineSteps =
    {
        (Step.Destination, "Location"),
        (Step.Name, "Name"),
        (Step.Structure, "Structure"),
        (Step.Look, "Look"),
        (Step.Settings, "Settings"),
    };
}
