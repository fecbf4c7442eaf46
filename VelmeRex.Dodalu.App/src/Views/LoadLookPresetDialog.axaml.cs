/*
 * Shows a light-dismiss popup that lists saved board templates carrying a look, previews the
 * selected one, and hands the chosen template back through a LightDismissPopupSession. ShowAsync
 * fills and opens the dialog, then awaits the session task. The Apply button, a double-tap on the
 * list and the Cancel button all end in Complete, which only acts on its first call. Selection and
 * theme changes start RefreshLookPreviewAsync, which loads the look (cached per template id),
 * falls back to a default look, and renders only if no newer request has started. The dialog owns
 * the preview wallpaper bitmap and disposes it before each re-render and when it closes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

/// <summary>
/// Light-dismiss picker for applying a saved look theme (colors, wallpaper, stage) in one action.
/// </summary>
public sealed partial class LoadLookPresetDialog : UserControl
{
    private readonly Border _dialogRoot;
    private readonly Border _lookPreviewChrome;
    private readonly Border _lookPreviewHost;
    private readonly ListBox _lookList;
    private readonly Button _applyButton;
    private readonly Button _cancelButton;
    private readonly BoardTemplateStore _templates = new();
    private readonly BoardWallpaperService _wallpapers = new();
    /// <summary>
    /// Keyed case-insensitively by template id. Only non-null looks are stored, so a template whose
    /// look loads as null is loaded again on every selection.
    /// </summary>
    private readonly Dictionary<string, DodaluLook> _lookCache = new(StringComparer.OrdinalIgnoreCase);
    private LightDismissPopupSession<BoardTemplateInfo>? _session;
    private Avalonia.Media.Imaging.Bitmap? _lookPreviewWallpaper;
    /// <summary>
    /// Bumped by each refresh. A refresh renders only if its number still matches, so a slow
    /// earlier load cannot overwrite the preview of a later selection.
    /// </summary>
    private int _lookPreviewGeneration;
    /// <summary>
    /// Set by Complete. It blocks any further completion and stops pending refreshes from rendering
    /// after the dialog has closed.
    /// </summary>
    private bool _closed;

    public LoadLookPresetDialog()
    {
        InitializeComponent();
        _dialogRoot = this.FindControl<Border>("DialogRoot")!;
        _lookPreviewChrome = this.FindControl<Border>("LookPreviewChrome")!;
        _lookPreviewHost = this.FindControl<Border>("LookPreviewHost")!;
        _lookList = this.FindControl<ListBox>("LookList")!;
        _applyButton = this.FindControl<Button>("ApplyButton")!;
        _cancelButton = this.FindControl<Button>("CancelButton")!;

        _applyButton.Click += OnApplyClick;
        _cancelButton.Click += OnCancelClick;
        _lookList.DoubleTapped += OnLookListDoubleTapped;
        _lookList.SelectionChanged += OnLookListSelectionChanged;
        // The preview is rebuilt here as well as the chrome, because RenderLookPreview passes the
        // dark flag into LookThemePreview.Build.
        ActualThemeVariantChanged += (_, _) =>
        {
            ApplyTheme();
            _ = RefreshLookPreviewAsync();
        };
        ApplyTheme();
    }

    private void OnApplyClick(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        TryComplete();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        Complete(null);
    }

    private void OnLookListDoubleTapped(object? sender, TappedEventArgs e)
    {
        e.Handled = true;
        TryComplete();
    }

    private void OnLookListSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        _ = RefreshLookPreviewAsync();
    }

    private void TryComplete()
    {
        var selected = ResolveSelectedTemplate();
        if (selected is null)
        {
            // With nothing selected, for example when the list is empty, the dialog stays open and
            // focus goes back to the list.
            _lookList.Focus();
            return;
        }
        Complete(selected);
    }

    /// <summary>
    /// SelectedItem may be the TemplateItem itself or a ListBoxItem that wraps one. Anything else
    /// yields null.
    /// </summary>
    private BoardTemplateInfo? ResolveSelectedTemplate() => _lookList.SelectedItem switch
    {
        TemplateItem item => item.Info,
        ListBoxItem list when list.Content is TemplateItem item => item.Info,
        _ => null
    };

    private void Complete(BoardTemplateInfo? result)
    {
        // Apply, Cancel and double-tap can all fire, but only the first result reaches the
        // session.
        if (_closed) return;
        _closed = true;
        DisposeLookPreviewWallpaper();
        _session?.Complete(result);
    }

    /// <summary>Shows the look picker and returns the chosen template, or null on cancel.</summary>
    public static async Task<BoardTemplateInfo?> ShowAsync(Window owner, Control launcher)
    {
        var store = new BoardTemplateStore();
        store.EnsureBuiltInDefault();
        var all = await store.ListAsync();
        // Only templates with a look are offered, sorted by name ignoring case.
        var templates = all
            .Where(t => t.HasLook)
            .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var dialog = new LoadLookPresetDialog();
        foreach (var info in templates)
            dialog._lookList.Items.Add(new TemplateItem(info));

        if (dialog._lookList.Items.Count > 0)
            dialog._lookList.SelectedIndex = 0;
        else
        {
            dialog._applyButton.IsEnabled = false;
            dialog._lookPreviewHost.Child = new TextBlock
            {
                Text = "No look templates saved yet.\nUse Save as template… on the Appearance tab.",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Opacity = 0.75,
                Margin = new Avalonia.Thickness(8)
            };
        }

        // Passing null as dismissResult makes a light dismiss return the same result as Cancel.
        var session = LightDismissPopupHelper.ShowNearAsync<BoardTemplateInfo>(owner, null, dialog, dismissResult: null, 560, 380);
        dialog._session = session;
        dialog._lookList.Focus();
        // Not awaited. The first preview renders once its load finishes, while the method goes on
        // to wait for the session.
        _ = dialog.RefreshLookPreviewAsync();
        try
        {
            return await session.Task;
        }
        finally
        {
            // A light dismiss completes the session without going through Complete, so the bitmap
            // is also released here. DisposeLookPreviewWallpaper nulls the field, so calling it a
            // second time does nothing.
            dialog.DisposeLookPreviewWallpaper();
        }
    }

    private async Task RefreshLookPreviewAsync()
    {
        if (_closed) return;
        // This request's number is captured before any await and compared again once the load has
        // finished.
        var generation = ++_lookPreviewGeneration;
        var selected = ResolveSelectedTemplate();
        DodaluLook look;
        string? templateDir = null;
        try
        {
            if (selected is null)
            {
                look = DodaluLook.CreateDefault("preview");
            }
            else
            {
                // A null look falls back to a default look named "preview". templateDir is set
                // only when a template is selected and stays null for the default look.
                look = await LoadLookAsync(selected) ?? DodaluLook.CreateDefault("preview");
                templateDir = selected.DirectoryPath;
            }
        }
        catch
        {
            look = DodaluLook.CreateDefault("preview");
        }

        // Checked again after the await, because the dialog may have closed or a newer selection
        // may have started meanwhile.
        if (_closed || generation != _lookPreviewGeneration) return;
        RenderLookPreview(look, templateDir);
    }

    private void RenderLookPreview(DodaluLook look, string? templateDirectory)
    {
        // The previous bitmap is released before Build returns a new one, which this method then
        // takes ownership of.
        DisposeLookPreviewWallpaper();
        var dark = ActualThemeVariant == ThemeVariant.Dark;
        var control = LookThemePreview.Build(look, templateDirectory, dark, _wallpapers, out var wallpaper);
        _lookPreviewWallpaper = wallpaper;
        _lookPreviewHost.Child = control;
        _lookPreviewHost.Background = null;
    }

    private async Task<DodaluLook?> LoadLookAsync(BoardTemplateInfo info)
    {
        if (_lookCache.TryGetValue(info.Id, out var cached))
            return cached;
        var (_, look, _) = await _templates.LoadAsync(info.Id);
        if (look is not null)
            _lookCache[info.Id] = look;
        return look;
    }

    private void DisposeLookPreviewWallpaper()
    {
        if (_lookPreviewWallpaper is null) return;
        _lookPreviewWallpaper.Dispose();
        _lookPreviewWallpaper = null;
    }

    private void ApplyTheme()
    {
        var dark = ActualThemeVariant == ThemeVariant.Dark;
        // Each brush is picked per theme variant; ApplyTheme runs at construction and again on
        // every variant change.
        var panel = new SolidColorBrush(Color.Parse(dark ? "#222832" : "#ffffff"));
        var stageAreaBg = new SolidColorBrush(Color.Parse(dark ? "#1b212b" : "#f5f7fa"));
        var border = new SolidColorBrush(Color.Parse(dark ? "#566173" : "#d8dee8"));
        _dialogRoot.Background = panel;
        _dialogRoot.BorderBrush = border;
        _lookPreviewChrome.BorderBrush = border;
        _lookPreviewChrome.Background = stageAreaBg;
    }

    private sealed class TemplateItem(BoardTemplateInfo info)
    {
        public BoardTemplateInfo Info { get; } = info;
        /// <summary>
        /// Items are added as plain objects, so this supplies the text that the list displays.
        /// </summary>
        public override string ToString() => Info.Name;
    }
}
