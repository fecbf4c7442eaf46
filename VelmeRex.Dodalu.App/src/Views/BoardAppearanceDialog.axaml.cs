/*
 * Lets the user edit a board's background color, column opacity and wallpaper with a live preview,
 * then saves the result. The constructor keeps a snapshot of the starting appearance and wires
 * each control so that any change builds a draft appearance and hands it, with any pending
 * wallpaper source path, to the preview callback. Picking or clearing a wallpaper only records
 * intent; files are copied or removed only in SaveAsync, which then sends the new appearance
 * through the mediator. Closing without saving reverts the preview to the snapshot, and _committed
 * keeps that revert from running after Save or Cancel.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Commands;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.Dodalu.App;
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.MetalChain;
using Avalonia.Platform.Storage;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class BoardAppearanceDialog : Window
{
    private readonly string _projectRoot;
    private readonly IMediator _mediator;
    private readonly BoardWallpaperService _wallpapers;
    /// <summary>
    /// Snapshot taken at construction: RevertPreview restores it, and every color field the dialog
    /// does not edit is copied from it into drafts and the saved appearance.
    /// </summary>
    private readonly BoardAppearance _originalAppearance;
    private readonly Action<BoardAppearance, string?>? _preview;
    private readonly ColorSwatchPicker _backgroundColorPicker;
    private readonly Slider _columnOpacitySlider;
    private readonly TextBlock _columnOpacityValueText;
    private readonly ComboBox _wallpaperModeBox;
    /// <summary>
    /// Stored wallpaper name to keep; set to null as soon as a new image is picked or the wallpaper
    /// is cleared.
    /// </summary>
    private string? _wallpaperFile;
    /// <summary>
    /// Local path of a picked image that has not been copied into the project yet.
    /// </summary>
    private string? _pendingWallpaperSourcePath;
    private bool _clearWallpaperOnSave;
    /// <summary>
    /// Set once the outcome is settled by Save or Cancel, so OnClosing does not revert a second
    /// time.
    /// </summary>
    private bool _committed;

    /// <summary>
    /// Parameterless form delegates with the current directory as root, a default appearance and no
    /// preview callback.
    /// </summary>
    public BoardAppearanceDialog()
        : this(".", null!, new BoardWallpaperService(), new BoardAppearance(), null)
    {
    }

    public BoardAppearanceDialog(
        string projectRoot,
        IMediator mediator,
        BoardWallpaperService wallpapers,
        BoardAppearance appearance,
        Action<BoardAppearance, string?>? preview)
    {
        _projectRoot = projectRoot;
        _mediator = mediator;
        _wallpapers = wallpapers;
        _originalAppearance = CloneAppearance(appearance);
        _preview = preview;

        InitializeComponent();

        _backgroundColorPicker = this.FindControl<ColorSwatchPicker>("BackgroundColorPicker")!;
        _columnOpacitySlider = this.FindControl<Slider>("ColumnOpacitySlider")!;
        _columnOpacityValueText = this.FindControl<TextBlock>("ColumnOpacityValueText")!;
        _wallpaperModeBox = this.FindControl<ComboBox>("WallpaperModeBox")!;

        foreach (var mode in WallpaperModes.All)
            _wallpaperModeBox.Items.Add(mode);

        // A blank color leaves the picker on its own default.
        if (!string.IsNullOrWhiteSpace(appearance.BackgroundColor))
            _backgroundColorPicker.SelectedColor = appearance.BackgroundColor;
        _wallpaperFile = appearance.WallpaperFile;
        // Normalized so the selection matches one of the items added above.
        _wallpaperModeBox.SelectedItem = WallpaperModes.Normalize(appearance.WallpaperMode);
        // The slider works in percent: an opacity of 0.85 becomes 85 after normalizing, scaling
        // and rounding.
        _columnOpacitySlider.Value = Math.Round(BoardAppearance.NormalizeColumnOpacity(appearance.ColumnOpacity) * 100);
        UpdateColumnOpacityLabel();
        // The live hex overrides SelectedColor in the draft only, so the preview follows the
        // picker before a color is chosen.
        _backgroundColorPicker.LiveColorPreview = hex => PublishPreview(hex);
        _backgroundColorPicker.SelectedColorChanged += (_, _) => PublishPreview();
        // PropertyChanged fires for every property, so only Value changes update the label and
        // preview.
        _columnOpacitySlider.PropertyChanged += (_, args) =>
        {
            if (args.Property == RangeBase.ValueProperty)
            {
                UpdateColumnOpacityLabel();
                PublishPreview();
            }
        };
        _wallpaperModeBox.SelectionChanged += (_, _) => PublishPreview();

        this.FindControl<Button>("PickWallpaperButton")!.Click += async (_, _) => await PickWallpaperAsync();
        this.FindControl<Button>("ClearWallpaperButton")!.Click += (_, _) => ClearWallpaperPreview();
        this.FindControl<Button>("CancelButton")!.Click += (_, _) => CancelAndClose();
        this.FindControl<Button>("SaveButton")!.Click += async (_, _) => await SaveAsync();
        Closing += OnClosing;
    }

    private void UpdateColumnOpacityLabel()
    {
        // Shows a whole percent, e.g. 72.6 becomes "73%".
        _columnOpacityValueText.Text = $"{(int)Math.Round(_columnOpacitySlider.Value)}%";
    }

    /// <summary>
    /// Converts back from percent, e.g. 85 becomes 0.85, then normalizes.
    /// </summary>
    private double SelectedColumnOpacity => BoardAppearance.NormalizeColumnOpacity(_columnOpacitySlider.Value / 100);

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (!_committed)
            RevertPreview();
    }

    /// <summary>
    /// Reverts here and sets _committed first so OnClosing does not revert again; false becomes
    /// ShowAsync's result.
    /// </summary>
    private void CancelAndClose()
    {
        RevertPreview();
        _committed = true;
        Close(false);
    }

    private void RevertPreview()
    {
        // Passes no wallpaper source, so a pending pick disappears from the preview.
        _preview?.Invoke(CloneAppearance(_originalAppearance), null);
    }

    private void PublishPreview(string? backgroundColorOverride = null)
    {
        _preview?.Invoke(BuildDraftAppearance(backgroundColorOverride), _pendingWallpaperSourcePath);
    }

    /// <summary>
    /// WallpaperFile is null while a clear or a new pick is pending, so the preview shows no stored
    /// file and can use the pending path instead; the mode falls back to "fit".
    /// </summary>
    private BoardAppearance BuildDraftAppearance(string? backgroundColorOverride = null) => new()
    {
        BackgroundColor = backgroundColorOverride ?? _backgroundColorPicker.SelectedColor,
        SelectionColor = _originalAppearance.SelectionColor,
        SelectionForegroundColor = _originalAppearance.SelectionForegroundColor,
        ChangeSelectedCardColors = _originalAppearance.ChangeSelectedCardColors,
        CardBackgroundColor = _originalAppearance.CardBackgroundColor,
        CardForegroundColor = _originalAppearance.CardForegroundColor,
        BucketColor = _originalAppearance.BucketColor,
        BucketForegroundColor = _originalAppearance.BucketForegroundColor,
        BucketCardColor = _originalAppearance.BucketCardColor,
        BucketCardForegroundColor = _originalAppearance.BucketCardForegroundColor,
        WallpaperFile = _clearWallpaperOnSave || _pendingWallpaperSourcePath is not null ? null : _wallpaperFile,
        WallpaperMode = _wallpaperModeBox.SelectedItem as string ?? "fit",
        ColumnOpacity = SelectedColumnOpacity
    };

    private async Task PickWallpaperAsync()
    {
        var provider = StorageProvider;
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose board wallpaper",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("Images")
                {
                    Patterns = ["*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif", "*.webp"]
                }
            ]
        });
        // A cancelled picker gives no file and a file without a local path gives null, and both
        // leave the current state unchanged.
        var file = files.FirstOrDefault();
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
            return;

        // A new pick overrides an earlier clear request and drops the stored file.
        _pendingWallpaperSourcePath = path;
        _clearWallpaperOnSave = false;
        _wallpaperFile = null;
        PublishPreview();
    }

    /// <summary>
    /// Only marks the wallpaper for removal; the stored file stays until Save.
    /// </summary>
    private void ClearWallpaperPreview()
    {
        _pendingWallpaperSourcePath = null;
        _clearWallpaperOnSave = true;
        _wallpaperFile = null;
        PublishPreview();
    }

    private async Task SaveAsync()
    {
        try
        {
            // Project state is loaded for its ProjectId, which the wallpaper service needs.
            var store = new DodaluBoardStore();
            var state = await store.LoadStateAsync(_projectRoot);
            var wallpaperFile = _wallpaperFile;
            // Clearing wins over a pick and removes the wallpaper that was stored when the dialog
            // opened; otherwise a pending image is copied and the name the service returns is
            // saved.
            if (_clearWallpaperOnSave)
            {
                _wallpapers.ClearWallpaper(_projectRoot, state.ProjectId, _originalAppearance.WallpaperFile);
                wallpaperFile = null;
            }
            else if (!string.IsNullOrWhiteSpace(_pendingWallpaperSourcePath))
            {
                wallpaperFile = await _wallpapers.CopyWallpaperAsync(_projectRoot, state.ProjectId, _pendingWallpaperSourcePath);
            }

            var appearance = new BoardAppearance
            {
                BackgroundColor = _backgroundColorPicker.SelectedColor,
                SelectionColor = _originalAppearance.SelectionColor,
                SelectionForegroundColor = _originalAppearance.SelectionForegroundColor,
                ChangeSelectedCardColors = _originalAppearance.ChangeSelectedCardColors,
                CardBackgroundColor = _originalAppearance.CardBackgroundColor,
                CardForegroundColor = _originalAppearance.CardForegroundColor,
                BucketColor = _originalAppearance.BucketColor,
                BucketForegroundColor = _originalAppearance.BucketForegroundColor,
                BucketCardColor = _originalAppearance.BucketCardColor,
                BucketCardForegroundColor = _originalAppearance.BucketCardForegroundColor,
                WallpaperFile = wallpaperFile,
                WallpaperMode = _wallpaperModeBox.SelectedItem as string ?? "fit",
                ColumnOpacity = SelectedColumnOpacity
            };

            await _mediator.Send(new UpdateBoardAppearanceRequest(_projectRoot, appearance));
            // The preview gets the saved appearance and no source path, since the wallpaper now
            // lives in the project.
            _preview?.Invoke(appearance, null);
            _committed = true;
            Close(true);
        }
        catch (Exception ex)
        {
            // On any failure the dialog stays open with _committed false, so a later close still
            // reverts the preview.
            await ConfirmDialog.ShowMessageAsync(this, "Could not save appearance", ex.Message);
        }
    }

    private static BoardAppearance CloneAppearance(BoardAppearance appearance) => appearance.Clone();

    public static async Task<bool> ShowAsync(
        Window owner,
        string projectRoot,
        IMediator mediator,
        BoardWallpaperService wallpapers,
        BoardAppearance appearance,
        DialogPlacementMode placement = DialogPlacementMode.NearLauncher,
        Control? launcher = null,
        Action<BoardAppearance, string?>? preview = null)
    {
        var dialog = new BoardAppearanceDialog(projectRoot, mediator, wallpapers, appearance, preview);
        // Yields the value passed to Close: true after a save, false after Cancel.
        return await DialogPlacementHelper.ShowAsync<bool>(dialog, owner, placement, launcher, null);
    }
}
