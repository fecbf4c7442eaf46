/*
 * Builds the new-board wizard window: the steps it walks through, the controls that draw each step
 * in its timeline, the entries shown in its template list, and the result it hands back. The
 * structure preview reloads asynchronously, and a shared generation counter lets only the newest
 * request change the preview host. The result class, outcome enum and destination enum carry the
 * user's choices out of the dialog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;
using Shapes = Avalonia.Controls.Shapes;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class NewBoardWizardDialog : Window
{
    private enum Step
    {
        Destination,
        Name,
        Structure,
        Look,
        Settings
    }

    /// <summary>
    /// Keeps together the controls that draw one step's circle, label and connector in the
    /// timeline.
    /// </summary>
    private sealed class TimelineNode
    {
        public TimelineNode(Step step, Grid root, Border circle, TextBlock label, Shapes.Rectangle connector)
        {
            Step = step;
            Root = root;
            Circle = circle;
            Label = label;
            Connector = connector;
        }

        public Step Step { get; }
        public Grid Root { get; }
        public Border Circle { get; }
        public TextBlock Label { get; }
        public Shapes.Rectangle Connector { get; }
    }

    private sealed class TemplateListItem
    {
        public TemplateListItem(BoardTemplateInfo info)
            : this(info, BuildLabel(info))
        {
        }

        public TemplateListItem(BoardTemplateInfo info, string label)
        {
            Info = info;
            Label = label;
        }

        public BoardTemplateInfo Info { get; }
        public string Label { get; }

        /// <summary>
        /// List controls that show items through ToString display the built label.
        /// </summary>
        public override string ToString() => Label;

        /// <summary>
        /// For example, a template named "Kanban" with starter cards gives "Kanban — starter
        /// cards"; without starter cards the label is just the name.
        /// </summary>
        private static string BuildLabel(BoardTemplateInfo info)
        {
            var suffix = new List<string> { info.Name };
            if (info.HasStarterCards)
                suffix.Add("starter cards");
            return string.Join(" — ", suffix);
        }
    }

    private async Task RefreshStructurePreviewAsync()
    {
        // Each call takes a new generation number, so a slower earlier call sees the mismatch
        // after an await and leaves the newer preview alone.
        var generation = ++_structurePreviewGeneration;
        var template = SelectedStructure();
        // The old preview is cleared at once, so it never stays visible while a different template
        // loads.
        _structurePreviewHost.Children.Clear();
        if (template is null)
        {
            _structurePreviewHost.Children.Add(MutedPreviewText("Select a structure template."));
            return;
        }

        DodaluContent? content;
        try
        {
            content = await LoadStructureContentAsync(template);
        }
        catch (Exception ex)
        {
            if (generation == _structurePreviewGeneration)
                _structurePreviewHost.Children.Add(MutedPreviewText("Could not load template: " + ex.Message));
            return;
        }

        if (generation != _structurePreviewGeneration || content is null)
            return;

        Dictionary<string, string>? tagColors = null;
        if (template.HasLook)
        {
            try
            {
                var look = await LoadLookAsync(template);
                // Tags with blank ids are skipped and blank colors fall back to a fixed blue;
                // duplicate ids, compared ignoring case, make ToDictionary throw.
                tagColors = look?.Tags
                    .Where(t => !string.IsNullOrWhiteSpace(t.Id))
                    .ToDictionary(
                        t => t.Id,
                        t => string.IsNullOrWhiteSpace(t.Color) ? "#64b5f6" : t.Color,
                        StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
            }
        }

        // Checked again because loading the look awaited, and a newer request may have started
        // meanwhile.
        if (generation != _structurePreviewGeneration)
            return;

        RenderStructurePreview(content, tagColors);
    }
}

public sealed class NewBoardWizardResult
{
    public NewBoardWizardOutcome Outcome { get; init; }
    public string DisplayName { get; init; } = "";
    public string? ExistingRoot { get; init; }
    public string? DestinationRoot { get; init; }
    public string? StructureTemplateId { get; init; }
    public string? LookTemplateId { get; init; }
    public BoardTemplateCreateOverrides Overrides { get; init; } = new();
    public bool IsTrelloImport { get; init; }
    public TrelloBoardImportResult? TrelloImport { get; init; }

    /// <summary>
    /// Only the outcome and root are set; every other property keeps its default.
    /// </summary>
    public static NewBoardWizardResult OpenExisting(string root) => new()
    {
        Outcome = NewBoardWizardOutcome.OpenExisting,
        ExistingRoot = root
    };
}

public enum NewBoardWizardOutcome
{
    Create,
    OpenExisting
}

public enum NewBoardWizardDestination
{
    Quick,
    NewFolder,
    ExistingFolder
}
