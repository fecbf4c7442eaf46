/*
 * Builds a window that asks the user to confirm a setup, showing titled sections with optional
 * descriptions, file paths, code snippets and footers. The Confirm button closes it with true and
 * Cancel closes it with false. The static ShowAsync builds the dialog with its content and hands
 * it to DialogPlacementHelper, which positions it and returns the awaited result. While content is
 * built, each text block and code border is recorded in a list for its role, so ApplyThemeBrushes
 * can recolor all of them whenever the theme variant changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using VelmeRex.Dodalu.App.Models;

namespace VelmeRex.Dodalu.App.Views;

public sealed record AgentSetupConfirmFile(string Path, string? Code = null, string? Note = null);

public sealed record AgentSetupConfirmSection(
    string Title,
    string? Description = null,
    IReadOnlyList<AgentSetupConfirmFile>? Files = null,
    string? Footer = null)
{
    /// <summary>
    /// Computed once when the record is constructed; a null Files becomes an empty array, so
    /// BuildSection can loop over it without a null check.
    /// </summary>
    public IReadOnlyList<AgentSetupConfirmFile> ResolvedFiles { get; } = Files ?? Array.Empty<AgentSetupConfirmFile>();
}

public sealed partial class AgentSetupConfirmDialog : Window
{
    private readonly Border _dialogRoot;
    private readonly StackPanel _sectionsPanel;
    private readonly Button _confirmButton;
    private readonly Button _cancelButton;
    /// <summary>
    /// These four lists group the generated controls by the brush each one receives. BuildContent
    /// fills them and ApplyThemeBrushes reads them.
    /// </summary>
    private readonly List<TextBlock> _headers = new();
    private readonly List<TextBlock> _bodyText = new();
    private readonly List<SelectableTextBlock> _paths = new();
    private readonly List<Border> _codeBlocks = new();

    public AgentSetupConfirmDialog()
    {
        InitializeComponent();
        // The null-forgiving operators assume the markup defines these names; a missing one would
        // show up later as a NullReferenceException rather than here.
        _dialogRoot = this.FindControl<Border>("DialogRoot")!;
        _sectionsPanel = this.FindControl<StackPanel>("SectionsPanel")!;
        _confirmButton = this.FindControl<Button>("ConfirmButton")!;
        _cancelButton = this.FindControl<Button>("CancelButton")!;

        _confirmButton.Click += (_, _) => Close(true);
        _cancelButton.Click += (_, _) => Close(false);
        // Brushes are built from fixed colors picked at call time, not from theme resources, so
        // existing controls only change color when this handler reapplies them.
        ActualThemeVariantChanged += (_, _) => ApplyThemeBrushes();
        // The content lists are still empty here, so this call only sets the window and root
        // backgrounds.
        ApplyThemeBrushes();
    }

    /// <summary>
    /// Chaining to the public constructor loads the markup and wires the buttons before content is
    /// built.
    /// </summary>
    private AgentSetupConfirmDialog(string title, string intro, IReadOnlyList<AgentSetupConfirmSection> sections) : this()
    {
        Title = title;
        BuildContent(intro, sections);
        // Needed again because the earlier call in the chained constructor ran before any content
        // controls existed.
        ApplyThemeBrushes();
    }

    private void BuildContent(string intro, IReadOnlyList<AgentSetupConfirmSection> sections)
    {
        // Clearing the lists together with the panel stops ApplyThemeBrushes from recoloring
        // controls that are no longer shown.
        _sectionsPanel.Children.Clear();
        _headers.Clear();
        _bodyText.Clear();
        _paths.Clear();
        _codeBlocks.Clear();

        // An empty or whitespace-only intro adds nothing, not even an empty spacer block.
        if (!string.IsNullOrWhiteSpace(intro))
        {
            var introText = new TextBlock
            {
                Text = intro,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4),
            };
            _bodyText.Add(introText);
            _sectionsPanel.Children.Add(introText);
        }

        foreach (var section in sections)
            _sectionsPanel.Children.Add(BuildSection(section));
    }

    private Control BuildSection(AgentSetupConfirmSection section)
    {
        // The left margin indents a section's body 16 pixels under its header.
        var sectionStack = new StackPanel { Spacing = 10, Margin = new Thickness(16, 0, 0, 0) };

        if (!string.IsNullOrWhiteSpace(section.Description))
        {
            var description = new TextBlock
            {
                Text = section.Description,
                TextWrapping = TextWrapping.Wrap,
            };
            _bodyText.Add(description);
            sectionStack.Children.Add(description);
        }

        foreach (var file in section.ResolvedFiles)
            sectionStack.Children.Add(BuildFileBlock(file));

        if (!string.IsNullOrWhiteSpace(section.Footer))
        {
            var footer = new TextBlock
            {
                Text = section.Footer,
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.9,
            };
            _bodyText.Add(footer);
            sectionStack.Children.Add(footer);
        }

        // The header is created last but placed first in the returned stack. It goes into _headers
        // so it gets the primary brush, not the muted one.
        var header = new TextBlock
        {
            Text = section.Title,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
        };
        _headers.Add(header);

        return new StackPanel
        {
            Children =
            {
                header,
                sectionStack,
            },
        };
    }

    private Control BuildFileBlock(AgentSetupConfirmFile file)
    {
        var stack = new StackPanel { Spacing = 6 };

        if (!string.IsNullOrWhiteSpace(file.Note))
        {
            var note = new TextBlock
            {
                Text = file.Note,
                TextWrapping = TextWrapping.Wrap,
            };
            _bodyText.Add(note);
            stack.Children.Add(note);
        }

        // The fixed "File" label is added to _bodyText, so it gets the same muted brush as
        // descriptions.
        var pathLabel = new TextBlock
        {
            Text = "File",
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            Opacity = 0.9,
        };
        var pathText = new SelectableTextBlock
        {
            Text = file.Path,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Cascadia Mono, Consolas, Courier New, monospace"),
            FontSize = 12,
        };
        _bodyText.Add(pathLabel);
        _paths.Add(pathText);

        stack.Children.Add(pathLabel);
        stack.Children.Add(pathText);

        if (!string.IsNullOrWhiteSpace(file.Code))
        {
            var codeText = new SelectableTextBlock
            {
                Text = file.Code.TrimEnd() + "\n",
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Cascadia Mono, Consolas, Courier New, monospace"),
                FontSize = 12,
                LineHeight = 18,
            };

            var codeBorder = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 10),
                Child = codeText,
            };

            _codeBlocks.Add(codeBorder);
            stack.Children.Add(codeBorder);
        }

        return stack;
    }

    private void ApplyThemeBrushes()
    {
        var dialogBackground = SurfaceBrush();
        Background = dialogBackground;
        _dialogRoot.Background = dialogBackground;

        var mutedBrush = MutedBrush();
        var primaryBrush = PrimaryBrush();
        var codeBackdrop = CodeBackgroundBrush();
        var codeForeground = CodeForegroundBrush();

        foreach (var header in _headers)
            header.Foreground = primaryBrush;

        foreach (var text in _bodyText)
            text.Foreground = mutedBrush;

        foreach (var path in _paths)
            path.Foreground = mutedBrush;

        foreach (var code in _codeBlocks)
        {
            code.Background = codeBackdrop;
            // The pattern check recolors the text only when the border still holds the
            // SelectableTextBlock set in BuildFileBlock.
            if (code.Child is SelectableTextBlock text)
                text.Foreground = codeForeground;
        }
    }

    /// <summary>
    /// Only the Dark variant counts as dark; Light and any other variant get the light colors.
    /// </summary>
    private bool IsDark => ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;

    /// <summary>
    /// Each call creates a new brush instance instead of sharing one.
    /// </summary>
    private IBrush SurfaceBrush() => new SolidColorBrush(Color.Parse(IsDark ? "#222832" : "#ffffff"));
    private IBrush PrimaryBrush() => new SolidColorBrush(Color.Parse(IsDark ? "#f7f9fc" : "#18202b"));
    private IBrush MutedBrush() => new SolidColorBrush(Color.Parse(IsDark ? "#b8c0cc" : "#3d4754"));
    private IBrush CodeBackgroundBrush() => new SolidColorBrush(Color.Parse(IsDark ? "#151a21" : "#f0f3f7"));
    private IBrush CodeForegroundBrush() => new SolidColorBrush(Color.Parse(IsDark ? "#e6edf5" : "#1f2937"));

    /// <summary>
    /// The launcher and screen bounds are passed to the placement helper unchanged, and placement
    /// defaults to NearLauncher.
    /// </summary>
    public static Task<bool> ShowAsync(
        Window owner,
        string title,
        string intro,
        IReadOnlyList<AgentSetupConfirmSection> sections,
        DialogPlacementMode placement = DialogPlacementMode.NearLauncher,
        Control? launcher = null,
        PixelRect? launcherScreenBounds = null)
    {
        var dialog = new AgentSetupConfirmDialog(title, intro, sections);
        return DialogPlacementHelper.ShowAsync<bool>(dialog, owner, placement, launcher, launcherScreenBounds);
    }
}
