using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

/// <summary>
/// Edits the board's tag catalog: each tag's title and colour, removal, and new tags. It is
/// embedded in the board edit flyout's Tags tab, and every edit saves the whole catalog, debounced,
/// through the persist callback.
/// </summary>
public sealed class ManageTagsDialog : UserControl
{
    private const int PersistDebounceMs = 280;
    private readonly List<TagDefinition> _tags;
    private readonly IReadOnlyDictionary<string, int> _usageById;
    private readonly Func<IReadOnlyList<TagDefinition>, Task> _persistTagsAsync;
    private readonly StackPanel _rows = new() { Spacing = 6 };
    private CancellationTokenSource? _persistCts;
    private bool _dirty;

    private ManageTagsDialog(
        IReadOnlyList<TagDefinition> tags,
        IReadOnlyDictionary<string, int>? tagUsageById,
        Func<IReadOnlyList<TagDefinition>, Task> persistTagsAsync)
    {
        // Copies, so edits never reach the caller's catalog before they are saved.
        _tags = tags.Select(Copy).ToList();
        _usageById = tagUsageById ?? new Dictionary<string, int>();
        _persistTagsAsync = persistTagsAsync;

        var addButton = new Button { Content = "Add tag", HorizontalAlignment = HorizontalAlignment.Left };
        addButton.Click += (_, _) => AddTag();
        Content = new StackPanel { Spacing = 10, Margin = new Thickness(0, 8), Children = { _rows, addButton } };
        RebuildRows();
    }

    public static ManageTagsDialog CreateEmbedded(
        IReadOnlyList<TagDefinition> tags,
        IReadOnlyDictionary<string, int>? tagUsageById,
        Func<IReadOnlyList<TagDefinition>, Task> persistTagsAsync) =>
        new(tags, tagUsageById, persistTagsAsync);

    /// <summary>
    /// Drops any pending delay and saves now, but only when an edit is still unsaved.
    /// </summary>
    public async Task FlushPersistAsync()
    {
        _persistCts?.Cancel();
        _persistCts = null;
        if (_dirty)
            await PersistAsync();
    }

    private void AddTag()
    {
        // The id is fixed here, unique among the current ids, so later title edits keep the
        // cards that use the tag.
        var title = "New tag";
        var baseId = DodaluBoardRules.NormalizeTagId(null, title);
        var id = baseId;
        for (var suffix = 2; _tags.Any(tag => string.Equals(tag.Id, id, StringComparison.OrdinalIgnoreCase)); suffix++)
            id = $"{baseId}-{suffix}";
        _tags.Add(new TagDefinition
        {
            Id = id,
            Title = title,
            Color = DodaluBoardRules.PickUniqueTagColor(_tags.Select(tag => tag.Color))
        });
        RebuildRows();
        QueuePersist();
    }

    private void RebuildRows()
    {
        _rows.Children.Clear();
        foreach (var tag in _tags)
            _rows.Children.Add(CreateRow(tag));
    }

    private Control CreateRow(TagDefinition tag)
    {
        var colorButton = new Button
        {
            Width = 24,
            Height = 24,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(4),
            Background = BoardColorPalette.BrushOrFallback(tag.Color, "#64b5f6"),
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(colorButton, "Tag color");
        colorButton.Click += async (_, _) =>
        {
            if (TopLevel.GetTopLevel(this) is not Window owner)
                return;
            var picked = await ColorSwatchPicker.PickAsync(owner, colorButton, tag.Color);
            if (string.IsNullOrWhiteSpace(picked))
                return;
            tag.Color = picked;
            colorButton.Background = BoardColorPalette.BrushOrFallback(picked, "#64b5f6");
            QueuePersist();
        };

        // 24 is the title length the board keeps.
        var titleBox = new TextBox { Text = tag.Title, MaxLength = 24, VerticalAlignment = VerticalAlignment.Center };
        titleBox.TextChanged += (_, _) =>
        {
            // A blank title is not saved: the board would drop the tag and take it off its cards.
            if (string.IsNullOrWhiteSpace(titleBox.Text))
                return;
            tag.Title = titleBox.Text;
            QueuePersist();
        };

        _usageById.TryGetValue(tag.Id, out var used);
        var usage = new TextBlock
        {
            Text = used == 1 ? "1 card" : $"{used} cards",
            Opacity = 0.75,
            VerticalAlignment = VerticalAlignment.Center
        };

        var removeButton = new Button { Content = "×", Padding = new Thickness(8, 2), VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(removeButton, "Remove tag (also removes it from its cards)");
        removeButton.Click += (_, _) =>
        {
            _tags.Remove(tag);
            RebuildRows();
            QueuePersist();
        };

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), ColumnSpacing = 8 };
        row.Children.Add(colorButton);
        Grid.SetColumn(titleBox, 1);
        row.Children.Add(titleBox);
        Grid.SetColumn(usage, 2);
        row.Children.Add(usage);
        Grid.SetColumn(removeButton, 3);
        row.Children.Add(removeButton);
        return row;
    }

    private void QueuePersist()
    {
        _dirty = true;
        _persistCts?.Cancel();
        _persistCts = new CancellationTokenSource();
        _ = PersistDebouncedAsync(_persistCts.Token);
    }

    private async Task PersistDebouncedAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(PersistDebounceMs, token);
            await PersistAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task PersistAsync()
    {
        _dirty = false;
        await _persistTagsAsync(_tags.Select(Copy).ToList());
    }

    private static TagDefinition Copy(TagDefinition tag) => new()
    {
        Id = tag.Id,
        Title = tag.Title,
        Color = tag.Color,
        ShowOnCards = tag.ShowOnCards
    };
}
