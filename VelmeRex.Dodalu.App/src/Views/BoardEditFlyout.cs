/*
 * Drives the wallpaper picker, theme-mode labels and saving of board appearance for the board edit
 * flyout. Initialization records the board's current wallpaper in the history, works out which
 * thumbnail is selected and builds a fixed grid of thumbnails. Each thumbnail click handler takes
 * _persistGate, updates _wallpaperFile and _selectedWallpaperKey, and saves the appearance at
 * once. Other control changes go through ScheduleAppearancePersist, which previews right away and
 * saves after a debounce. _suppressPersist stops mode changes made by code from starting their own
 * saves, and a signature string skips saves when nothing has changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Media.Immutable;
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core.Commands;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;
using Slider = Avalonia.Controls.Slider;
using TextBox = Avalonia.Controls.TextBox;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class BoardEditFlyout : UserControl
{
    /// <summary>
    /// The order matters: the current file must be in the history before ResolveSelectionKey looks
    /// up its id, and the key must be set before the rebuild paints the selection border.
    /// </summary>
    private async Task InitializeWallpaperPickerAsync(BoardAppearance appearance)
    {
        await EnsureCurrentWallpaperInHistoryAsync(appearance);
        _selectedWallpaperKey = ResolveSelectionKey(appearance);
        RebuildWallpaperThumbs();
        UpdateWallpaperModePanelVisibility();
    }

    /// <summary>
    /// Gives a board's existing wallpaper a history entry, so the picker can show it even if it was
    /// chosen elsewhere. A blank file or a path that cannot be resolved is left alone. The default
    /// tile only has its mode recorded.
    /// </summary>
    private async Task EnsureCurrentWallpaperInHistoryAsync(BoardAppearance appearance)
    {
        if (string.IsNullOrWhiteSpace(appearance.WallpaperFile))
            return;

        var mode = WallpaperModes.Normalize(appearance.WallpaperMode);
        if (IsDefaultWallpaper(appearance.WallpaperFile))
        {
            _wallpaperHistory.SetDefaultMode(mode);
            return;
        }

        var path = _wallpapers.ResolveWallpaperAbsolutePath(
            _projectRoot, _projectId, appearance.WallpaperFile);
        if (path is null)
            return;

        // A failure to remember the file is swallowed, so the picker still opens. In that case the
        // lookup that follows may find no id and nothing is highlighted.
        try
        {
            await _wallpaperHistory.RememberAsync(path, mode);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Maps the stored wallpaper to a thumbnail key. A blank file gives null, which
    /// RefreshThumbSelectionChrome compares as "" and so matches the None button's key. The default
    /// tile gives "__default__". Any other file gives its history id, or null when the path or id
    /// cannot be found.
    /// </summary>
    private string? ResolveSelectionKey(BoardAppearance appearance)
    {
        if (string.IsNullOrWhiteSpace(appearance.WallpaperFile))
            return null;

        if (IsDefaultWallpaper(appearance.WallpaperFile))
            return "__default__";

        var path = _wallpapers.ResolveWallpaperAbsolutePath(
            _projectRoot, _projectId, appearance.WallpaperFile);
        return path is null ? null : _wallpaperHistory.FindIdForFile(path);
    }

    /// <summary>
    /// Clears all three thumbnail collections before rebuilding, so stale buttons from an earlier
    /// build never keep receiving selection chrome.
    /// </summary>
    private void RebuildWallpaperThumbs()
    {
        _wallpaperThumbGrid.Children.Clear();
        _thumbBorders.Clear();
        _actionThumbs.Clear();

        // Each lambda captures its own entry, so every history thumbnail selects its own id.
        foreach (var entry in _wallpaperHistory.GetRecent())
        {
            var absolutePath = _wallpaperHistory.ResolveAbsolutePath(entry.Id);
            _wallpaperThumbGrid.Children.Add(CreateImageThumb(
                entry.Id,
                absolutePath,
                () => _ = SelectHistoryWallpaperAsync(entry.Id)));
        }

        // The default tile, "+" and "None" buttons always follow the history entries, in that
        // order.
        _wallpaperThumbGrid.Children.Add(CreateImageThumb(
            "__default__",
            LoadDefaultTileBitmap(),
            () => _ = SelectDefaultWallpaperAsync(),
            "Default tile"));
        _wallpaperThumbGrid.Children.Add(CreateActionThumb(
            "+",
            "Add wallpaper",
            () => _ = PickWallpaperAsync()));
        _wallpaperThumbGrid.Children.Add(CreateActionThumb(
            "None",
            "No wallpaper",
            () => _ = SelectNoneWallpaperAsync()));

        // Pads the grid to at least eight cells. For example, 3 history entries plus the three
        // fixed buttons make 6 cells, so 2 inert slots are added. With 5 or more entries no
        // padding is added.
        while (_wallpaperThumbGrid.Children.Count < 8)
            _wallpaperThumbGrid.Children.Add(CreateEmptyThumbSlot());

        RefreshThumbSelectionChrome();
        ApplyActionThumbBrushes();
    }

    /// <summary>
    /// Placeholder cell that ignores input and is drawn faint, so the grid keeps its shape.
    /// </summary>
    private Control CreateEmptyThumbSlot()
    {
        return new Border
        {
            Width = ThumbWidth,
            Height = ThumbHeight,
            Margin = new Thickness(3),
            IsHitTestVisible = false,
            Opacity = 0.2,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = DividerBrush(),
            Background = SubtleFillBrush(),
        };
    }

    /// <summary>
    /// A missing file or an image that fails to decode still produces a clickable thumbnail, just
    /// with no picture.
    /// </summary>
    private Control CreateImageThumb(
        string key,
        string? absolutePath,
        Action onSelect,
        string? tooltip = null)
    {
        Bitmap? bitmap = null;
        if (!string.IsNullOrWhiteSpace(absolutePath) && File.Exists(absolutePath))
        {
            try
            {
                bitmap = new Bitmap(absolutePath);
            }
            catch
            {
                bitmap = null;
            }
        }

        return CreateImageThumb(key, bitmap, onSelect, tooltip);
    }

    /// <summary>
    /// The key is stored in Tag and in _thumbBorders, so RefreshThumbSelectionChrome can find this
    /// button by key later.
    /// </summary>
    private Control CreateImageThumb(
        string key,
        Bitmap? bitmap,
        Action onSelect,
        string? tooltip = null)
    {
        var image = new Image
        {
            Source = bitmap,
            Stretch = Stretch.UniformToFill,
            Width = ThumbWidth,
            Height = ThumbHeight,
        };

        var button = new Button
        {
            Width = ThumbWidth,
            Height = ThumbHeight,
            Margin = new Thickness(3),
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = DividerBrush(),
            Background = Brushes.Transparent,
            ClipToBounds = true,
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Content = image,
            Tag = key,
            FocusAdorner = null,
        };

        if (!string.IsNullOrWhiteSpace(tooltip))
        {
            ToolTip.SetTip(button, tooltip);
        }

        button.Click += (_, _) => onSelect();
        _thumbBorders[key] = button;
        return button;
    }

    /// <summary>
    /// "None" gets the empty key and is registered in _thumbBorders, so it matches a null
    /// selection. "+" gets "__add__" but is never registered, so it is never drawn as selected.
    /// </summary>
    private Control CreateActionThumb(string label, string tooltip, Action onSelect)
    {
        var key = string.Equals(label, "None", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : "__add__";
        var content = new TextBlock
        {
            Text = label,
            FontSize = label == "+" ? 22 : 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = PrimaryBrush(),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var button = new Button
        {
            Width = ThumbWidth,
            Height = ThumbHeight,
            Margin = new Thickness(3),
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            BorderBrush = DividerBrush(),
            Background = SubtleFillBrush(),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = content,
            Tag = key,
            FocusAdorner = null,
        };

        ToolTip.SetTip(button, tooltip);
        button.Click += (_, _) => onSelect();
        // Every action button is tracked, so ApplyActionThumbBrushes can restyle them after each
        // refresh.
        _actionThumbs.Add(button);
        if (key.Length == 0)
            _thumbBorders[key] = button;
        return button;
    }

    /// <summary>
    /// Compares keys case-insensitively and treats a null selection as "". The selected thumbnail
    /// gets the accent brush and a 2-pixel border; all others get the divider brush and 1 pixel.
    /// </summary>
    private void RefreshThumbSelectionChrome()
    {
        foreach (var pair in _thumbBorders)
        {
            var border = pair.Value;
            var selected = string.Equals(pair.Key, _selectedWallpaperKey ?? "", StringComparison.OrdinalIgnoreCase);
            border.BorderBrush = selected ? DodaluBrand.AccentYellowBrush : DividerBrush();
            border.BorderThickness = new Thickness(selected ? 2 : 1);
        }

        ApplyActionThumbBrushes();
    }

    /// <summary>
    /// Resets the fill, border and text brushes of the action buttons. It runs after every
    /// selection refresh and rebuild.
    /// </summary>
    private void ApplyActionThumbBrushes()
    {
        var textBrush = PrimaryBrush();
        var fill = SubtleFillBrush();
        var border = DividerBrush();
        foreach (var button in _actionThumbs)
        {
            button.Background = fill;
            button.BorderBrush = border;
            if (button.Content is TextBlock text)
                text.Foreground = textBrush;
        }
    }

    /// <summary>
    /// The fit/fill mode only matters when a wallpaper file is set, so the mode panel is hidden
    /// when there is none.
    /// </summary>
    private void UpdateWallpaperModePanelVisibility()
    {
        _wallpaperModePanel.IsVisible = !string.IsNullOrWhiteSpace(_wallpaperFile);
    }

    /// <summary>
    /// Mode changes made by code under _suppressPersist are ignored. Otherwise the new mode is
    /// recorded against the selected history id or "__default__", and saving skips the debounce.
    /// </summary>
    private void OnWallpaperModeChanged()
    {
        if (_suppressPersist)
            return;

        if (!string.IsNullOrEmpty(_selectedWallpaperKey))
            _wallpaperHistory.TouchMode(_selectedWallpaperKey, SelectedWallpaperMode());

        ScheduleAppearancePersist(immediate: true);
    }

    /// <summary>
    /// Reapplies a history entry. Nothing happens if the entry no longer resolves to a path or
    /// there is no owner window to host an error dialog.
    /// </summary>
    private async Task SelectHistoryWallpaperAsync(string entryId)
    {
        var path = _wallpaperHistory.ResolveAbsolutePath(entryId);
        var owner = ResolveOwnerWindow();
        if (path is null || owner is null)
            return;

        var mode = _wallpaperHistory.GetMode(entryId);
        try
        {
            await _persistGate.WaitAsync();
            try
            {
                // Suppression covers the mode combo change, so it does not start a competing save
                // while the gate is held.
                _suppressPersist = true;
                SelectMode(_wallpaperModeBox, mode);
                // The source image is copied into the project, and the returned value becomes the
                // stored wallpaper file.
                var copied = await _wallpapers.CopyWallpaperAsync(
                    _projectRoot, _projectId, path);
                _wallpaperFile = copied;
                _selectedWallpaperKey = entryId;
                await _wallpaperHistory.RememberAsync(path, mode);
                // Suppression is lifted before the UI refresh. The finally block lifts it again in
                // case an earlier step threw.
                _suppressPersist = false;
                UpdateWallpaperModePanelVisibility();
                RefreshThumbSelectionChrome();
                RebuildWallpaperThumbs();
                await PersistAppearanceNowAsync();
            }
            finally
            {
                _suppressPersist = false;
                _persistGate.Release();
            }
        }
        catch (Exception ex)
        {
            await ConfirmDialog.ShowMessageAsync(
                owner,
                "Could not set wallpaper",
                ex.Message,
                "OK",
                placement: DialogPlacementMode.NearLauncher);
        }
    }

    /// <summary>
    /// Applies the bundled tile using the mode last recorded for the default entry.
    /// </summary>
    private async Task SelectDefaultWallpaperAsync()
    {
        var owner = ResolveOwnerWindow();
        if (owner is null)
            return;

        var mode = _wallpaperHistory.GetDefaultMode();
        try
        {
            await _persistGate.WaitAsync();
            try
            {
                _suppressPersist = true;
                SelectMode(_wallpaperModeBox, mode);
                // Checked inside the try, so a missing project id is reported in the error dialog
                // rather than escaping.
                if (string.IsNullOrWhiteSpace(_projectId))
                    throw new InvalidOperationException(
                        "Board project id is required to set the default wallpaper.");

                // The asset stream stays open until ApplyDefaultTileAsync has finished with it,
                // and is then disposed.
                await using var tile = AssetLoader.Open(DefaultTileAssetUri);
                _wallpaperFile = await _wallpapers.ApplyDefaultTileAsync(_projectId, tile);
                _selectedWallpaperKey = "__default__";
                _wallpaperHistory.SetDefaultMode(mode);
                _suppressPersist = false;
                UpdateWallpaperModePanelVisibility();
                RefreshThumbSelectionChrome();
                await PersistAppearanceNowAsync();
            }
            finally
            {
                _suppressPersist = false;
                _persistGate.Release();
            }
        }
        catch (Exception ex)
        {
            await ConfirmDialog.ShowMessageAsync(
                owner,
                "Could not set wallpaper",
                ex.Message,
                "OK",
                placement: DialogPlacementMode.NearLauncher);
        }
    }

    /// <summary>
    /// Clears the current wallpaper file, and a null selection key lets the None button match. The
    /// owner window is only looked up when an error has to be shown.
    /// </summary>
    private async Task SelectNoneWallpaperAsync()
    {
        try
        {
            await _persistGate.WaitAsync();
            try
            {
                _wallpapers.ClearWallpaper(_projectRoot, _projectId, _wallpaperFile);
                _wallpaperFile = null;
                _selectedWallpaperKey = null;
                UpdateWallpaperModePanelVisibility();
                RefreshThumbSelectionChrome();
                await PersistAppearanceNowAsync();
            }
            finally
            {
                _persistGate.Release();
            }
        }
        catch (Exception ex)
        {
            var owner = ResolveOwnerWindow();
            if (owner is not null)
            {
                await ConfirmDialog.ShowMessageAsync(
                    owner,
                    "Could not clear wallpaper",
                    ex.Message,
                    "OK",
                    placement: DialogPlacementMode.NearLauncher);
            }
        }
    }

    /// <summary>
    /// Lets the user add an image. A cancelled picker, or a file with no local path, returns
    /// without any change.
    /// </summary>
    private async Task PickWallpaperAsync()
    {
        var provider = ResolveStorageProvider();
        var owner = ResolveOwnerWindow();
        if (provider is null || owner is null)
            return;

        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose board wallpaper",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Images")
                {
                    Patterns = ["*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif", "*.webp"],
                },
            ],
        });

        var file = files.FirstOrDefault();
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
            return;

        // A newly added file uses whichever mode is currently selected in the combo.
        var mode = SelectedWallpaperMode();
        try
        {
            await _persistGate.WaitAsync();
            try
            {
                var entry = await _wallpaperHistory.RememberAsync(path, mode);
                var relative = await _wallpapers.CopyWallpaperAsync(
                    _projectRoot, _projectId, path);
                _wallpaperFile = relative;
                _selectedWallpaperKey = entry.Id;
                UpdateWallpaperModePanelVisibility();
                // The rebuild also refreshes selection chrome, so the new entry's thumbnail
                // appears highlighted.
                RebuildWallpaperThumbs();
                await PersistAppearanceNowAsync();
            }
            finally
            {
                _persistGate.Release();
            }
        }
        catch (Exception ex)
        {
            await ConfirmDialog.ShowMessageAsync(
                owner,
                "Could not set wallpaper",
                ex.Message,
                "OK",
                placement: DialogPlacementMode.NearLauncher);
        }
    }

    /// <summary>
    /// Saves without the signature check and does not take _persistGate itself. Callers must
    /// already hold the gate. The signature is stored after the save succeeds, so a later debounced
    /// save of the same state is skipped.
    /// </summary>
    private async Task PersistAppearanceNowAsync()
    {
        var appearance = BuildAppearance();
        var signature = BuildAppearanceSignature(appearance);
        await _mediator.Send(new UpdateBoardAppearanceRequest(_projectRoot, appearance));
        _lastAppearanceSignature = signature;
        await _previewAsync(appearance, null);
    }

    private void UpdateColumnOpacityLabel()
    {
        // Shows the slider value rounded to a whole percent, so 84.6 is shown as "85%".
        _columnOpacityValueText.Text = $"{(int)Math.Round(_columnOpacitySlider.Value)}%";
    }

    /// <summary>
    /// Turns the slider's percent into a fraction before normalizing, so 85 becomes 0.85.
    /// </summary>
    private double SelectedColumnOpacity =>
        BoardAppearance.NormalizeColumnOpacity(_columnOpacitySlider.Value / 100.0);

    /// <summary>
    /// The preview runs at once, while the save is debounced. Cancelling the previous token means
    /// that, of a burst of changes, only the last one reaches PersistAppearanceAsync.
    /// </summary>
    private void ScheduleAppearancePersist(bool immediate = false)
    {
        if (_suppressPersist)
            return;

        _ = PreviewAsync();
        _persistCts?.Cancel();
        _persistCts?.Dispose();
        _persistCts = new CancellationTokenSource();
        var token = _persistCts.Token;
        _ = PersistAppearanceDebouncedAsync(immediate, token);
    }

    /// <summary>
    /// A cancelled delay throws OperationCanceledException, which is swallowed here. The token is
    /// not passed on, so a save that has already started always runs to completion.
    /// </summary>
    private async Task PersistAppearanceDebouncedAsync(bool immediate, CancellationToken token)
    {
        try
        {
            if (!immediate)
                await Task.Delay(PersistDebounceMs, token);
            await PersistAppearanceAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Waits on the gate, so it never overlaps a wallpaper selection. It returns early when the
    /// built signature equals the last saved one. Save failures are shown in a dialog when there is
    /// an owner window, and the gate is always released.
    /// </summary>
    private async Task PersistAppearanceAsync()
    {
        await _persistGate.WaitAsync();
        try
        {
            var appearance = BuildAppearance();
            var signature = BuildAppearanceSignature(appearance);
            if (string.Equals(signature, _lastAppearanceSignature, StringComparison.Ordinal))
                return;

            await _mediator.Send(new UpdateBoardAppearanceRequest(_projectRoot, appearance));
            _lastAppearanceSignature = signature;
            await _previewAsync(appearance, null);
        }
        catch (Exception ex)
        {
            var owner = ResolveOwnerWindow();
            if (owner is not null)
            {
                await ConfirmDialog.ShowMessageAsync(
                    owner,
                    "Could not save board settings",
                    ex.Message,
                    "OK",
                    placement: DialogPlacementMode.NearLauncher);
            }
        }
        finally
        {
            _persistGate.Release();
        }
    }

    /// <summary>
    /// Previews without saving. It can overlay one colour that is still being edited.
    /// </summary>
    private async Task PreviewAsync(ColorField? liveField = null, string? liveHex = null)
    {
        await _previewAsync(BuildAppearance(liveField, liveHex), null);
    }

    /// <summary>
    /// For the field whose id matches liveField, a non-blank liveHex replaces the stored colour.
    /// Every other field uses its stored value.
    /// </summary>
    private BoardAppearance BuildAppearance(ColorField? liveField = null, string? liveHex = null)
    {
        string Value(AppearanceColorId id)
        {
            if (liveField is not null && liveField.Id == id && !string.IsNullOrWhiteSpace(liveHex))
                return liveHex!;
            return StoredColor(Field(id));
        }

        return new BoardAppearance
        {
            BackgroundColor = Value(AppearanceColorId.BoardBackground),
            CardBackgroundColor = Value(AppearanceColorId.CardBackground),
            CardForegroundColor = Value(AppearanceColorId.CardForeground),
            SelectionColor = Value(AppearanceColorId.SelectionBackground),
            SelectionForegroundColor = Value(AppearanceColorId.SelectionForeground),
            ChangeSelectedCardColors = _changeSelectedCardColorsSwitch.IsChecked == true,
            BucketColor = Value(AppearanceColorId.BucketBackground),
            BucketForegroundColor = Value(AppearanceColorId.BucketForeground),
            BucketCardColor = Value(AppearanceColorId.BucketCardBackground),
            BucketCardForegroundColor = Value(AppearanceColorId.BucketCardForeground),
            WallpaperFile = _wallpaperFile,
            WallpaperMode = SelectedWallpaperMode(),
            ColumnOpacity = SelectedColumnOpacity,
        };
    }

    /// <summary>
    /// Falls back to "fit" when no mode option is selected.
    /// </summary>
    private string SelectedWallpaperMode()
    {
        return (_wallpaperModeBox.SelectedItem as ModeOption)?.Value ?? "fit";
    }
    /// <summary>
    /// Falls back to "system" when no theme option is selected.
    /// </summary>
    private string SelectedThemeMode()
    {
        return _themeModeBox.SelectedItem is ModeOption option
            ? ProjectThemeModes.Normalize(option.Value)
            : "system";
    }

    /// <summary>
    /// The "system" label depends on whether the OS is currently dark. Other modes use their plain
    /// display name.
    /// </summary>
    private static string ThemeModeLabel(string? mode)
    {
        return ProjectThemeModes.Normalize(mode) switch
        {
            "system" => ProjectThemeModes.SystemDisplayName(IsOsDarkTheme()),
            _ => ProjectThemeModes.DisplayName(mode),
        };
    }

    /// <summary>
    /// Reads the platform colour values. If that throws, it falls back to the application's actual
    /// theme variant. With no current application it returns false.
    /// </summary>
    private static bool IsOsDarkTheme()
    {
        try
        {
            var theme = Application.Current?.PlatformSettings?.GetColorValues().ThemeVariant;
            return theme == PlatformThemeVariant.Dark;
        }
        catch
        {
            return Application.Current?.ActualThemeVariant == ThemeVariant.Dark;
        }
    }

    /// <summary>
    /// Relabels the "system" entry when the OS theme changes. It returns early when the label is
    /// already right.
    /// </summary>
    private void RefreshSystemThemeOptionLabel()
    {
        var systemLabel = ProjectThemeModes.SystemDisplayName(IsOsDarkTheme());
        for (var i = 0; i < _themeModeBox.Items.Count; i++)
        {
            if (_themeModeBox.Items[i] is not ModeOption option ||
                !string.Equals(option.Value, "system", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (string.Equals(option.Label, systemLabel, StringComparison.Ordinal))
                return;

            // The item is replaced rather than edited. The selection is captured first and
            // restored under suppression, so relabelling does not trigger a save.
            var selected = SelectedThemeMode();
            _themeModeBox.Items[i] = new ModeOption("system", systemLabel);
            _suppressPersist = true;
            SelectMode(_themeModeBox, selected);
            _suppressPersist = false;
            return;
        }
    }

    /// <summary>
    /// Cancels any pending debounced save and saves at once. Unchanged state is still skipped by
    /// the signature check. The tags editor is flushed only after the appearance save has finished.
    /// </summary>
    public async Task FlushAsync()
    {
        _persistCts?.Cancel();
        _persistCts?.Dispose();
        _persistCts = null;
        await PersistAppearanceAsync();
        if (_tagsEditor is not null)
            await _tagsEditor.FlushPersistAsync();
    }

    /// <summary>
    /// Selects the first option whose value matches case-insensitively. An unknown value falls back
    /// to the first item, so "tile2" selects index 0.
    /// </summary>
    private static void SelectMode(ComboBox box, string value)
    {
        foreach (var item in box.Items)
        {
            if (item is ModeOption option &&
                string.Equals(option.Value, value, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = item;
                return;
            }
        }

        if (box.Items.Count > 0)
            box.SelectedIndex = 0;
    }

    /// <summary>
    /// Trims and ignores case, so " BG_Tile.png " counts as the default tile.
    /// </summary>
    private static bool IsDefaultWallpaper(string? wallpaperFile) =>
        string.Equals(wallpaperFile?.Trim(), "bg_tile.png", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// If the bundled tile cannot be loaded, the default thumbnail shows no image.
    /// </summary>
    private static Bitmap? LoadDefaultTileBitmap()
    {
        try
        {
            return new Bitmap(AssetLoader.Open(DefaultTileAssetUri));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Joins every saved field with the record separator character, so adjacent values cannot run
    /// together. Opacity keeps at most three decimals, so 0.8 gives "0.8" and 0.12345 gives
    /// "0.123".
    /// </summary>
    private static string BuildAppearanceSignature(BoardAppearance appearance)
    {
        return string.Join('\u001e',
            appearance.BackgroundColor,
            appearance.CardBackgroundColor,
            appearance.CardForegroundColor,
            appearance.SelectionColor,
            appearance.SelectionForegroundColor,
            appearance.ChangeSelectedCardColors ? "1" : "0",
            appearance.BucketColor,
            appearance.BucketForegroundColor,
            appearance.BucketCardColor,
            appearance.BucketCardForegroundColor,
            appearance.WallpaperFile,
            appearance.WallpaperMode,
            appearance.ColumnOpacity.ToString("0.###"));
    }
}
