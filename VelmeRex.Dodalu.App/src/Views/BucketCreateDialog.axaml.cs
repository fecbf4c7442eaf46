/*
 * An Avalonia control that edits a bucket's title, tag selection and stage, writing each change
 * back through a caller-supplied callback while it is still open. The constructor copies the tag
 * list, fills the controls and records a baseline signature. Every edit then calls
 * SchedulePersist, which cancels any pending write and either waits the debounce delay or writes
 * at once. PersistAsync runs one write at a time behind a semaphore and skips blank titles and
 * unchanged signatures. ShowLiveAsync hosts the control in a light-dismiss popup, and a nested tag
 * picker and tag manager share that popup's session.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

/// <summary>
/// Focused bucket editor: stage, title, tag toggles, and an archive (or delete)
/// control. <see cref="ShowLiveAsync"/> runs inside a light-dismiss popup with
/// debounced per-field writes through <see cref="BucketLiveEditPatch"/>.
/// </summary>
public sealed partial class BucketCreateDialog : UserControl
{
    /// <summary>
    /// Delay in milliseconds between the last title keystroke and its write; tag and stage changes
    /// skip it.
    /// </summary>
    private const int PersistDebounceMs = 280;
    private const string GearIconPath = "M19.43 12.98 C19.47 12.66 19.5 12.34 19.5 12 C19.5 11.66 19.47 11.33 19.42 11.02 L21.54 9.37 L19.54 5.91 L17.04 6.92 C16.52 6.52 15.97 6.2 15.34 5.95 L14.96 3.29 L10.96 3.29 L10.58 5.95 C9.96 6.2 9.39 6.53 8.89 6.92 L6.38 5.91 L4.38 9.37 L6.5 11.02 C6.45 11.34 6.42 11.67 6.42 12 C6.42 12.33 6.45 12.66 6.5 12.98 L4.38 14.63 L6.38 18.09 L8.89 17.08 C9.4 17.48 9.96 17.8 10.58 18.05 L10.96 20.71 L14.96 20.71 L15.34 18.05 C15.96 17.8 16.53 17.47 17.04 17.08 L19.54 18.09 L21.54 14.63 Z M12.96 15.5 C11.03 15.5 9.46 13.93 9.46 12 C9.46 10.07 11.03 8.5 12.96 8.5 C14.89 8.5 16.46 10.07 16.46 12 C16.46 13.93 14.89 15.5 12.96 15.5 Z";
    private const string TrashIconPath = "M6 19 C6 20.1 6.9 21 8 21 H16 C17.1 21 18 20.1 18 19 V7 H6 V19 Z M19 4 H15.5 L14.5 3 H9.5 L8.5 4 H5 V6 H19 V4 Z";
    private const string CloseIconPath = "M19 6.41 L17.59 5 L12 10.59 L6.41 5 L5 6.41 L10.59 12 L5 17.59 L6.41 19 L12 13.41 L17.59 19 L19 17.59 L13.41 12 Z";
    private readonly Border _dialogRoot;
    private readonly TextBox _titleBox;
    private readonly WrapPanel _selectedTagsPanel;
    private readonly StackPanel _stagePanel;
    private readonly Button _stageBox;
    private readonly Button _deleteButton;
    /// <summary>
    /// Selected tag ids in the order they were added, stored with the casing from _availableTags.
    /// Their order feeds the signature, so reordering counts as a change.
    /// </summary>
    private readonly List<string> _selectedTagIds = [];
    private readonly List<TagDefinition> _availableTags;
    private readonly Func<Control, Task<IReadOnlyList<TagDefinition>>>? _manageTagsAsync;
    private readonly Func<BucketLiveEditPatch, Task>? _persistAsync;
    /// <summary>
    /// Lets only one PersistAsync run at a time, so debounced and flushed writes cannot overlap.
    /// </summary>
    private readonly SemaphoreSlim _persistGate = new(1, 1);
    /// <summary>
    /// Set by ShowLiveAsync after the popup opens. While it is null, the delete button and Enter do
    /// nothing.
    /// </summary>
    private LightDismissPopupSession<bool>? _session;
    private Popup? _addTagPopup;
    /// <summary>
    /// Token source for the latest scheduled write. Replacing it cancels the one before.
    /// </summary>
    private CancellationTokenSource? _persistCts;
    /// <summary>
    /// True while the constructor seeds the controls, so those initial values are not written back.
    /// </summary>
    private bool _suppressPersist;
    /// <summary>
    /// Signature of the last state written, or of the initial state. A write whose signature
    /// matches it is skipped.
    /// </summary>
    private string? _lastPersistedSignature;

    /// <summary>
    /// With no callbacks, every write is skipped, the tag gear is not offered and the delete button
    /// is hidden.
    /// </summary>
    public BucketCreateDialog()
        : this(null, null, null, allowDelete: false, useCardArchive: true,
            persistAsync: null, manageTagsAsync: null)
    {
    }

    private BucketCreateDialog(
        string? title,
        IEnumerable<string>? selectedTagIds,
        IEnumerable<TagDefinition>? availableTags,
        bool allowDelete,
        bool useCardArchive,
        Func<BucketLiveEditPatch, Task>? persistAsync,
        Func<Control, Task<IReadOnlyList<TagDefinition>>>? manageTagsAsync,
        IEnumerable<StageDefinition>? stages = null,
        string? selectedStageId = null)
    {
        _persistAsync = persistAsync;
        _manageTagsAsync = manageTagsAsync;
        // Copies the tags, drops those with blank titles and keeps the first tag for each id
        // compared case-insensitively. For example, ids "Bug" and "bug" leave only "Bug".
        _availableTags = (availableTags ?? [])
            .Select(CloneTag)
            .Where(tag => !string.IsNullOrWhiteSpace(tag.Title))
            .GroupBy(tag => tag.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();

        InitializeComponent();

        _dialogRoot = this.FindControl<Border>("DialogRoot")!;
        _titleBox = this.FindControl<TextBox>("TitleBox")!;
        _selectedTagsPanel = this.FindControl<WrapPanel>("SelectedTagsPanel")!;
        _stagePanel = this.FindControl<StackPanel>("StagePanel")!;
        _stageBox = this.FindControl<Button>("StageBox")!;
        _deleteButton = this.FindControl<Button>("DeleteButton")!;
        ConfigureTrashButton(_deleteButton,
            useCardArchive ? TrashIconPath : CloseIconPath,
            useCardArchive ? "Archive bucket" : "Delete bucket");

        // Any SchedulePersist reached while seeding, such as the stage callback handed to
        // Populate, returns early.
        _suppressPersist = true;
        _titleBox.Text = title ?? "";
        _titleBox.MaxLength = 80;
        _deleteButton.IsVisible = allowDelete;

        foreach (var tagId in selectedTagIds ?? [])
            TrySelectExistingTagId(tagId);

        RebuildSelectedTags();
        // The stage row is shown only when Populate reports at least one stage. Picking a stage
        // writes at once, without the debounce delay.
        _stagePanel.IsVisible = StageComboHelper.Populate(
            _stageBox, stages, selectedStageId, () => SchedulePersist(immediate: true)) > 0;
        // Taking the baseline here means closing the editor without changes produces no write.
        _lastPersistedSignature = BuildSignature();
        _suppressPersist = false;

        // Completing with true tells ShowLiveAsync the bucket was archived or deleted, so no
        // pending edits are flushed.
        _deleteButton.Click += (_, _) => _session?.Complete(true);
        _titleBox.TextChanged += (_, _) => SchedulePersist();

        // Enter closes the editor with false, which makes ShowLiveAsync flush the current fields.
        _titleBox.KeyDown += (_, args) =>
        {
            if (args.Key != Key.Enter)
                return;

            args.Handled = true;
            _session?.Complete(false);
        };

        // Brushes are built for the theme in force when they are created, so the chips and the
        // stage display are rebuilt to pick up the new theme.
        ActualThemeVariantChanged += (_, _) =>
        {
            ApplyTheme();
            RebuildSelectedTags();
            StageComboHelper.RefreshDisplay(_stageBox);
        };
        ApplyTheme();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Ignores blank ids, ids already selected and ids not among the available tags, and stores the
    /// available tag's own id casing.
    /// </summary>
    private void TrySelectExistingTagId(string tagId)
    {
        if (string.IsNullOrWhiteSpace(tagId) ||
            _selectedTagIds.Contains(tagId, StringComparer.OrdinalIgnoreCase))
            return;

        var tag = _availableTags.FirstOrDefault(tag =>
            string.Equals(tag.Id, tagId, StringComparison.OrdinalIgnoreCase));
        if (tag is null)
            return;

        _selectedTagIds.Add(tag.Id);
    }

    /// <summary>
    /// Chips follow the order of _availableTags, not the selection order. Selected ids with no
    /// matching available tag are pruned from the selection here.
    /// </summary>
    private void RebuildSelectedTags()
    {
        _selectedTagsPanel.Children.Clear();

        var selected = _selectedTagIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var tag in _availableTags)
        {
            if (!selected.Contains(tag.Id))
                continue;

            selected.Remove(tag.Id);
            _selectedTagsPanel.Children.Add(CreateEditableTagChip(tag));
        }

        if (selected.Count > 0)
            _selectedTagIds.RemoveAll(id => selected.Contains(id));

        // The add chip appears only while fewer than 12 tags are selected. At 12, the panel holds
        // tag chips alone.
        if (_selectedTagIds.Count < 12)
            _selectedTagsPanel.Children.Add(CreateAddTagChip());
    }

    /// <summary>
    /// Shows the tag title plus a remove mark in an ink that contrasts with the tag color. Clicking
    /// the chip, or pressing Delete or Backspace on it, removes the tag.
    /// </summary>
    private Control CreateEditableTagChip(TagDefinition tag)
    {
        var ink = BoardColorPalette.ContrastingInk(tag.Color, "#64b5f6");

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(new TextBlock
        {
            Text = tag.Title,
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = ink,
            VerticalAlignment = VerticalAlignment.Center
        });
        content.Children.Add(new TextBlock
        {
            Text = "×",
            FontSize = 14,
            Foreground = ink,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, -1, 0, 0)
        });

        var chip = CreateTagChipButton(
            content,
            BoardColorPalette.BrushOrFallback(tag.Color, fallback: "#64b5f6"),
            Brushes.Transparent,
            new Thickness(0),
            new Thickness(8, 2, 6, 2),
            $"Remove {tag.Title}");
        chip.Click += (_, _) => RemoveSelectedTag(tag.Id);
        chip.KeyDown += (_, args) =>
        {
            if (args.Key != Key.Delete && args.Key != Key.Back)
                return;

            RemoveSelectedTag(tag.Id);
            args.Handled = true;
        };
        return chip;
    }

    private Control CreateAddTagChip()
    {
        var content = new TextBlock
        {
            Text = "+ Add",
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = MutedBrush(),
            VerticalAlignment = VerticalAlignment.Center
        };

        var chip = CreateTagChipButton(
            content,
            Brushes.Transparent,
            DividerBrush(),
            new Thickness(1),
            new Thickness(10, 4),
            "Add tag");
        chip.Click += (_, _) => ShowAddTagPopup(chip);
        return chip;
    }

    /// <summary>
    /// Removes the tag whatever its casing, redraws the chips, writes without delay and then moves
    /// focus to the panel's last button.
    /// </summary>
    private void RemoveSelectedTag(string tagId)
    {
        _selectedTagIds.RemoveAll(id => string.Equals(id, tagId, StringComparison.OrdinalIgnoreCase));
        RebuildSelectedTags();
        SchedulePersist(immediate: true);
        FocusAddTagChip();
    }

    /// <summary>
    /// Posted at input priority so focus is set after the rebuilt chips have joined the tree. The
    /// last button is the add chip, or the last tag chip once 12 tags are selected.
    /// </summary>
    private void FocusAddTagChip()
    {
        Dispatcher.UIThread.Post(() =>
        {
            var addChip = _selectedTagsPanel.Children.OfType<Button>().LastOrDefault();
            addChip?.Focus();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Focus swaps in an accent border. LostFocus restores the brush and thickness this chip was
    /// created with, which the closure keeps.
    /// </summary>
    private static Button CreateTagChipButton(object content, IBrush background, IBrush borderBrush,
        Thickness borderThickness, Thickness padding, string tooltip)
    {
        const double chipMargin = 6;
        var chip = new Button
        {
            Content = content,
            Background = background,
            BorderBrush = borderBrush,
            BorderThickness = borderThickness,
            CornerRadius = new CornerRadius(10),
            Padding = padding,
            Margin = new Thickness(0, 0, chipMargin, chipMargin),
            MinHeight = 0,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            FocusAdorner = null
        };
        ToolTip.SetTip(chip, tooltip);
        chip.GotFocus += (_, _) =>
        {
            chip.BorderBrush = DodaluBrand.AccentYellowBrush;
            chip.BorderThickness = new Thickness(1.5);
        };
        chip.LostFocus += (_, _) =>
        {
            chip.BorderBrush = borderBrush;
            chip.BorderThickness = borderThickness;
        };
        return chip;
    }

    /// <summary>
    /// Does nothing when no owner window can be found. Any picker that is already open is closed
    /// first, so only one is shown at a time.
    /// </summary>
    private void ShowAddTagPopup(Control launcher)
    {
        var owner = ResolveOwnerWindow();
        if (owner is null)
            return;

        if (_addTagPopup is { IsOpen: true })
            _addTagPopup.Close();

        // Only tags that are not yet selected are offered.
        var available = _availableTags
            .Where(tag => !_selectedTagIds.Contains(tag.Id, StringComparer.OrdinalIgnoreCase))
            .ToList();

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        header.Children.Add(new TextBlock
        {
            Text = available.Count > 0 ? "Add a tag" : "No unused tags",
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });

        if (_manageTagsAsync is not null)
        {
            var gearButton = CreateGearButton();
            // The picker is closed before the tag manager runs. Light dismiss on the host is
            // switched off meanwhile, so clicks in the manager do not close the editor.
            gearButton.Click += async (_, args) =>
            {
                args.Handled = true;
                _addTagPopup?.Close();
                await RunWithHostLightDismissDisabledAsync(async () =>
                {
                    var updated = await _manageTagsAsync(this);
                    // A null result leaves the tags and selection as they were.
                    if (updated is null)
                        return;

                    ApplyManagedTags(updated);
                });
            };
            Grid.SetColumn(gearButton, 1);
            header.Children.Add(gearButton);
        }

        var chips = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var tag in available)
        {
            // Choosing a tag selects it, redraws the chips, closes the picker and writes at once.
            chips.Children.Add(CreatePickerTagChip(tag, pressed: () =>
            {
                TrySelectExistingTagId(tag.Id);
                RebuildSelectedTags();
                _addTagPopup?.Close();
                SchedulePersist(immediate: true);
            }));
        }

        if (available.Count == 0)
        {
            chips.Children.Add(new TextBlock
            {
                Text = _manageTagsAsync is null ? "No tags available." : "Use the gear to manage tags.",
                Opacity = 0.75,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            });
        }

        var picker = new Border
        {
            Background = SurfaceBrush(),
            BorderBrush = DividerBrush(),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14),
            Child = new StackPanel
            {
                Spacing = 10,
                Children = { header, chips }
            },
            MaxWidth = 420
        };

        // When the picker closes, the field is cleared so later checks see no open picker, and
        // focus goes back to the add chip.
        _addTagPopup = LightDismissPopupHelper.ShowNear(owner, launcher, picker, minWidth: 220, minHeight: 80,
            () =>
            {
                _addTagPopup = null;
                FocusAddTagChip();
            }, true);

        // Focus starts on the first tag chip, or on the gear button when there are no tags to
        // offer.
        Dispatcher.UIThread.Post(() =>
        {
            var firstSelectable = chips.Children.OfType<Button>().FirstOrDefault()
                ?? header.Children.OfType<Button>().FirstOrDefault();
            firstSelectable?.Focus();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// Replaces the tag list using the same cloning, blank-title filter and case-insensitive
    /// de-duplication as the constructor.
    /// </summary>
    private void ApplyManagedTags(IReadOnlyList<TagDefinition> updated)
    {
        _availableTags.Clear();
        _availableTags.AddRange(updated
            .Select(CloneTag)
            .Where(tag => !string.IsNullOrWhiteSpace(tag.Title))
            .GroupBy(tag => tag.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First()));

        // Drops selected ids that the managed list no longer contains, so the write below sends
        // only tags that still exist.
        _selectedTagIds.RemoveAll(id =>
            !_availableTags.Any(tag => string.Equals(tag.Id, id, StringComparison.OrdinalIgnoreCase)));

        RebuildSelectedTags();
        SchedulePersist(immediate: true);
    }

    private Button CreateGearButton()
    {
        var button = new Button
        {
            Width = 28,
            MinWidth = 28,
            Height = 28,
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        button.Content = new PathIcon
        {
            Data = Geometry.Parse(GearIconPath),
            Width = 16,
            Height = 16,
            Foreground = PrimaryBrush(),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(button, "Board tags");
        return button;
    }

    private Control CreatePickerTagChip(TagDefinition tag, Action pressed)
    {
        var chip = CreateTagChipButton(
            new TextBlock
            {
                Text = tag.Title,
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = BoardColorPalette.ContrastingInk(tag.Color, "#64b5f6"),
                VerticalAlignment = VerticalAlignment.Center
            },
            BoardColorPalette.BrushOrFallback(tag.Color, fallback: "#64b5f6"),
            Brushes.Transparent,
            new Thickness(0),
            new Thickness(10, 4),
            $"Add {tag.Title}");
        chip.Click += (_, _) => pressed();
        return chip;
    }

    /// <summary>
    /// Only the icon and tooltip are set here. ApplyTheme later recolors this icon.
    /// </summary>
    private void ConfigureTrashButton(Button button, string iconPath, string tooltip)
    {
        button.Content = new PathIcon
        {
            Data = Geometry.Parse(iconPath),
            Width = 16,
            Height = 16,
            Foreground = PrimaryBrush(),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(button, tooltip);
    }

    /// <summary>
    /// Selecting the whole title lets the first keystroke replace it. Posting the call defers it
    /// until the popup has shown the control.
    /// </summary>
    private void FocusTitleBox()
    {
        Dispatcher.UIThread.Post(() =>
        {
            _titleBox.Focus();
            _titleBox.SelectAll();
        }, DispatcherPriority.Input);
    }

    private void ApplyTheme()
    {
        _dialogRoot.Background = SurfaceBrush();
        _dialogRoot.BorderBrush = DividerBrush();

        // Only the delete icon is recolored. Gear and chip visuals are rebuilt each time they are
        // shown.
        if (_deleteButton.Content is PathIcon deletePath)
            deletePath.Foreground = PrimaryBrush();
    }

    /// <summary>
    /// Each brush method reads the current theme and returns a new brush on every call.
    /// </summary>
    private bool IsDark => ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
    private IBrush SurfaceBrush() => new SolidColorBrush(Color.Parse(IsDark ? "#222832" : "#ffffff"));
    private IBrush DividerBrush() => new SolidColorBrush(Color.Parse(IsDark ? "#566173" : "#d8dee8"));
    private IBrush MutedBrush() => new SolidColorBrush(Color.Parse(IsDark ? "#a8b1bf" : "#667085"));
    private IBrush PrimaryBrush() => new SolidColorBrush(Color.Parse(IsDark ? "#f7f9fc" : "#18202b"));

    /// <summary>
    /// Each call cancels and disposes the previous token, so rapid typing leaves one pending write.
    /// Typing "abc" quickly cancels the first two delays, and only "abc" is written, 280 ms after
    /// the last key.
    /// </summary>
    private void SchedulePersist(bool immediate = false)
    {
        if (_suppressPersist || _persistAsync is null)
            return;

        _persistCts?.Cancel();
        _persistCts?.Dispose();
        _persistCts = new CancellationTokenSource();
        var token = _persistCts.Token;

        // The task is not awaited, so an immediate write also cancels any pending debounced title
        // write. The immediate write reads the current title anyway.
        _ = PersistDebouncedAsync(immediate, token);
    }

    private async Task PersistDebouncedAsync(bool immediate, CancellationToken token)
    {
        try
        {
            // Cancellation can only cut short this delay. Once PersistAsync starts, it runs to the
            // end.
            if (!immediate)
                await Task.Delay(PersistDebounceMs, token);

            await PersistAsync();
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer edit or flush.
        }
    }

    /// <summary>
    /// Reads the live control values inside the gate. A blank title skips the write altogether,
    /// including any tag or stage changes made while it is blank.
    /// </summary>
    private async Task PersistAsync()
    {
        if (_persistAsync is null)
            return;

        await _persistGate.WaitAsync();
        try
        {
            var title = _titleBox.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(title))
                return;

            var signature = BuildSignature(title);
            if (string.Equals(signature, _lastPersistedSignature, StringComparison.Ordinal))
                return;

            // The tag ids are copied into the patch, so later selection changes do not alter it.
            var patch = new BucketLiveEditPatch(title, [.. _selectedTagIds],
                StageComboHelper.SelectedStageId(_stageBox));
            await _persistAsync(patch);

            // Recorded only after the callback succeeds. If it throws, the old signature stays and
            // the next write tries again.
            _lastPersistedSignature = signature;
        }
        finally
        {
            _persistGate.Release();
        }
    }

    /// <summary>
    /// Drops any pending debounce and writes now. If a write is already running, the gate makes
    /// this one wait for it.
    /// </summary>
    private async Task FlushPersistAsync()
    {
        _persistCts?.Cancel();
        _persistCts?.Dispose();
        _persistCts = null;
        await PersistAsync();
    }

    private string BuildSignature()
        => BuildSignature(_titleBox.Text?.Trim() ?? "");

    /// <summary>
    /// Joins the fields with control characters. For example, title "Bugs", tags t1 and t2 and no
    /// stage give "Bugs", a record separator, "t1", a unit separator, "t2", then a record separator
    /// and an empty stage part.
    /// </summary>
    private string BuildSignature(string title)
    {
        var tagPart = string.Join('\u001f', _selectedTagIds);
        var stagePart = StageComboHelper.SelectedStageId(_stageBox) ?? "";
        return $"{title}\u001e{tagPart}\u001e{stagePart}";
    }

    /// <summary>Runs a nested modal (tag manager) without closing the live dialog on outside taps.</summary>
    private async Task RunWithHostLightDismissDisabledAsync(Func<Task> action)
    {
        // Light dismiss is switched back on only when no tag picker is open. If a picker is still
        // showing, it stays off.
        _session?.SetLightDismissEnabled(false);
        try
        {
            await action();
        }
        finally
        {
            if (_addTagPopup is null or { IsOpen: false })
                _session?.SetLightDismissEnabled(true);
        }
    }

    /// <summary>
    /// Returns the window directly when the control sits in one. Inside popups, it climbs parent
    /// top levels or follows a popup's placement target. As a last resort it tries an ancestor
    /// window and then the desktop main window, and it may return null.
    /// </summary>
    private Window? ResolveOwnerWindow()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is Window window)
            return window;

        var current = topLevel;
        while (current is PopupRoot popupRoot)
        {
            if (popupRoot.ParentTopLevel is Window ownerWindow)
                return ownerWindow;

            if (popupRoot.Parent is Popup { PlacementTarget: { } placement })
            {
                return TopLevel.GetTopLevel(placement) as Window
                       ?? placement.FindAncestorOfType<Window>();
            }

            current = popupRoot.ParentTopLevel;
        }

        return this.FindAncestorOfType<Window>()
               ?? (Application.Current?.ApplicationLifetime as
                        Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
                   ?.MainWindow;
    }

    /// <summary>
    /// Copies only Id, Title and Color into a new instance, so the dialog never changes the
    /// caller's objects.
    /// </summary>
    private static TagDefinition CloneTag(TagDefinition tag)
        => new()
        {
            Id = tag.Id,
            Title = tag.Title,
            Color = tag.Color
        };

    /// <summary>
    /// Shows the compact editor in a <see cref="LightDismissPopupHelper"/> popup,
    /// flushing debounced field writes when dismissed. Returns true when the bucket
    /// was archived or deleted.
    /// </summary>
    public static async Task<bool> ShowLiveAsync(
        Window owner,
        string title,
        IEnumerable<string>? selectedTagIds,
        IEnumerable<TagDefinition> availableTags,
        Control launcher,
        Func<BucketLiveEditPatch, Task> persistAsync,
        Func<Control, Task<IReadOnlyList<TagDefinition>>>? manageTagsAsync = null,
        bool allowDelete = true,
        bool useCardArchive = true,
        IEnumerable<StageDefinition>? stages = null,
        string? selectedStageId = null)
    {
        // The dialog is built before the popup. Its session is stored only after the popup opens.
        var dialog = new BucketCreateDialog(title, selectedTagIds, availableTags, allowDelete, useCardArchive,
            persistAsync, manageTagsAsync, stages, selectedStageId);
        var session = LightDismissPopupHelper.ShowNearAsync<bool>(
            owner, launcher, dialog, dismissResult: false, minWidth: 360, minHeight: 160);
        dialog._session = session;

        // Title focus and select-all are posted, so they run once the popup is showing.
        dialog.FocusTitleBox();
        var deleted = await session.Task;
        // A close with false, whether from Enter or a dismissal, flushes pending edits. An archive
        // or delete skips the flush.
        if (!deleted)
            await dialog.FlushPersistAsync();

        return deleted;
    }
}
