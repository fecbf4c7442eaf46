/*
 * Drives the real main window headlessly and checks that edits made in the board edit pane, the
 * card editor and the new-board wizard reach the stored board. Each UI test calls
 * SkipWhereHomeIsNotRedirected, opens a window with the statically imported WelcomeViewTests
 * helpers, and acts on named controls. It then polls the stored state with StoredAsync, because
 * the save lands some time after the gesture, and closes the window in finally. The tests share
 * MainWindowCollection, so xUnit does not run them in parallel with each other. One plain test
 * moves a quick board through DodaluProjectService with no window.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.App.Views;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Commands;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;
using static VelmeRex.Dodalu.App.Tests.WelcomeViewTests;

namespace VelmeRex.Dodalu.App.Tests;

/// <summary>The board edit pane, the card editor and the new-board wizard, opened in the main window as a user opens them.</summary>
[Collection(nameof(MainWindowCollection))]
public sealed class BoardDialogsTests
{
    /// <summary>
    /// The switch is turned off while the pane stays open. StoredAsync then polls until the stored
    /// Features.UsesNumbers reads false.
    /// </summary>
    [AvaloniaFact]
    public async Task A_feature_turned_off_in_the_board_edit_pane_is_stored_on_the_board()
    {
        TestEnvironment.SkipWhereHomeIsNotRedirected();
        var board = TestEnvironment.NewFolder("edit-features");
        var window = await OpenBoardWindowAsync(board);
        try
        {
            var flyout = await OpenBoardEditPaneAsync(window);
            Named<ToggleSwitch>(flyout, "UseNumbersSwitch").IsChecked = false;

            await StoredAsync(board, state => !state.Features.UsesNumbers);
        }
        finally
        {
            await CloseAsync(window);
        }
    }

    /// <summary>
    /// The colour section is found by its header text "Card Background Color", so a changed header
    /// makes First throw before any assertion.
    /// </summary>
    [AvaloniaFact]
    public async Task A_colour_picked_in_the_board_edit_pane_is_stored_on_the_board()
    {
        TestEnvironment.SkipWhereHomeIsNotRedirected();
        var board = TestEnvironment.NewFolder("edit-colours");
        var window = await OpenBoardWindowAsync(board);
        try
        {
            var flyout = await OpenBoardEditPaneAsync(window);
            var section = flyout.GetLogicalDescendants().OfType<Expander>().First(expander =>
                expander.Header is Panel header && header.Children.OfType<TextBlock>().Any(text => text.Text == "Card Background Color"));
            var picker = section.GetLogicalDescendants().OfType<ColorSwatchPicker>().Single();
            // The first swatch is the theme default; the second is the palette's first colour.
            Click(picker.GetLogicalDescendants().OfType<Button>().ElementAt(1));

            // The comparison ignores case, so a stored colour counts whether its hex letters are
            // upper or lower case.
            await StoredAsync(board, state =>
                string.Equals(state.Appearance.CardBackgroundColor, picker.SelectedColor, StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            await CloseAsync(window);
        }
    }

    /// <summary>
    /// Seeds the board through the mediator before the window opens: one tag with Id "bug", and one
    /// card carrying it.
    /// </summary>
    [AvaloniaFact]
    public async Task A_tag_renamed_in_the_board_edit_pane_stays_on_its_cards()
    {
        TestEnvironment.SkipWhereHomeIsNotRedirected();
        var board = TestEnvironment.NewFolder("edit-tags");
        var mediator = App.BuildServices().GetRequiredService<IMediator>();
        await mediator.Send(new ReplaceTagsRequest(board, [new TagDefinition { Id = "bug", Title = "Bug" }]));
        await mediator.Send(new CreateCardRequest(board, new BoardCardInput { Title = "Crash", Tags = ["bug"] }));
        var window = await OpenBoardWindowAsync(board);
        try
        {
            var flyout = await OpenBoardEditPaneAsync(window);
            var tags = (ManageTagsDialog)Named<ContentControl>(flyout, "TagsHost").Content!;
            // The tags dialog is expected to hold exactly one TextBox, the title of the single
            // tag.
            tags.GetLogicalDescendants().OfType<TextBox>().Single().Text = "Defect";
            // Leaving edit mode closes the pane, which saves what is still pending.
            window.FindControl<ToggleButton>("BoardEditButton")!.IsChecked = false;

            // After the rename, the tag keeps Id "bug" and the card still refers to "bug", so only
            // Title changed.
            var state = await StoredAsync(board, state => state.Tags.Any(tag => tag.Title == "Defect"));
            Assert.Equal("bug", Assert.Single(state.Tags).Id);
            Assert.Equal(["bug"], Assert.Single(state.Cards).Tags);
        }
        finally
        {
            await CloseAsync(window);
        }
    }

    /// <summary>
    /// The card is created before the window opens, so the board shows exactly that one card for
    /// OpenCardEditorAsync to find.
    /// </summary>
    [AvaloniaFact]
    public async Task A_title_typed_in_the_card_editor_is_saved_to_the_card()
    {
        TestEnvironment.SkipWhereHomeIsNotRedirected();
        var board = TestEnvironment.NewFolder("edit-card");
        await App.BuildServices().GetRequiredService<IMediator>()
            .Send(new CreateCardRequest(board, new BoardCardInput { Title = "Draft" }));
        var window = await OpenBoardWindowAsync(board);
        try
        {
            // The new title is expected to be stored while the editor is still open.
            Named<TextBox>(await OpenCardEditorAsync(window), "TitleBox").Text = "Final";

            await StoredAsync(board, state => state.Cards.Single().Title == "Final");
        }
        finally
        {
            await CloseAsync(window);
        }
    }

    [AvaloniaFact]
    public async Task A_card_editor_taller_than_the_window_scrolls()
    {
        TestEnvironment.SkipWhereHomeIsNotRedirected();
        var board = TestEnvironment.NewFolder("edit-tall-card");
        var mediator = App.BuildServices().GetRequiredService<IMediator>();
        var card = (await mediator.Send(new CreateCardRequest(board, new BoardCardInput { Title = "Many files" }))).Card;
        // Forty linked empty files give the card editor enough rows to grow taller than the
        // window.
        for (var i = 0; i < 40; i++)
        {
            File.WriteAllText(Path.Combine(board, $"note-{i}.txt"), "");
            await mediator.Send(new LinkCardAttachmentRequest(board, card.Id, $"note-{i}.txt"));
        }
        var window = await OpenBoardWindowAsync(board);
        try
        {
            var editor = await OpenCardEditorAsync(window);
            // The popup corrects its size once the editor is laid out.
            await Task.Delay(200);
            Dispatcher.UIThread.RunJobs();

            var scroller = editor.GetVisualAncestors().OfType<ScrollViewer>().First();
            // The 1-pixel margin keeps a rounding difference from counting as overflow. On
            // failure, the message shows both heights.
            Assert.True(scroller.Extent.Height > scroller.Viewport.Height + 1, $"{scroller.Extent.Height} within {scroller.Viewport.Height}");
        }
        finally
        {
            await CloseAsync(window);
        }
    }

    [AvaloniaFact]
    public async Task A_quick_board_made_in_the_new_board_wizard_opens_with_its_name_and_template_stages()
    {
        TestEnvironment.SkipWhereHomeIsNotRedirected();
        var window = await OpenBoardWindowAsync(null);
        try
        {
            var welcome = (WelcomeView)window.FindControl<ContentControl>("WelcomeHost")!.Content!;
            // Clicks "New Board" on the welcome view and waits until the wizard appears as a
            // window owned by the main window.
            Click(welcome.GetLogicalDescendants().OfType<Button>().Single(button => button.Content as string == "New Board"));
            await UntilAsync(() => window.OwnedWindows.OfType<NewBoardWizardDialog>().Any());
            var wizard = window.OwnedWindows.OfType<NewBoardWizardDialog>().Single();
            var next = wizard.FindControl<Button>("NextButton")!;
            var title = wizard.FindControl<TextBlock>("TitleText")!;
            // The first Next leaves the opening step, and the title must read "Name your board"
            // before the name is typed.
            Click(next);
            await UntilAsync(() => title.Text == "Name your board");
            wizard.FindControl<TextBox>("NameBox")!.Text = "Trial";
            // Each Next waits for the matching step title, so clicks cannot outrun the wizard. The
            // Next after "Settings" finishes the wizard.
            foreach (var step in new[] { "Structure", "Look", "Settings" })
            {
                Click(next);
                await UntilAsync(() => title.Text == step);
            }
            Click(next);

            await UntilAsync(() => window.FindControl<ContentControl>("DashboardContentHost")!.Content is DashboardView);
            // A quick board lives in the local state folder, and opening it enrolled it.
            var projects = App.Services.GetRequiredService<DodaluProjectService>();
            var made = new List<DodaluState>();
            // Only known boards that IsAppDataBoard accepts are loaded, and exactly one of them
            // must be named "Trial".
            foreach (var root in App.Services.GetRequiredService<AppOptionsService>().Current.KnownBoards.Where(DodaluLocalState.IsAppDataBoard))
                made.Add(await projects.LoadStateAsync(root));
            var state = Assert.Single(made, board => board.DisplayName == "Trial");
            // Sorted by Index, the stages must be exactly the three template titles.
            Assert.Equal(["To Do", "Doing", "Done"], state.Stages.OrderBy(stage => stage.Index).Select(stage => stage.Title));
        }
        finally
        {
            await CloseAsync(window);
        }
    }

    [Fact]
    public async Task A_quick_board_moved_into_a_folder_that_holds_one_of_its_names_is_refused_with_nothing_moved()
    {
        // Uses a fresh service container directly, with no window.
        var projects = App.BuildServices().GetRequiredService<DodaluProjectService>();
        var board = await projects.CreateLocalBoardAsync("Move me");
        Directory.CreateDirectory(Path.Combine(board, "docs"));
        File.WriteAllText(Path.Combine(board, "notes.md"), "");
        var folder = TestEnvironment.NewFolder("move-clash");
        Directory.CreateDirectory(Path.Combine(folder, "docs"));

        // The target folder already holds "docs", which the board also has, so the move throws
        // InvalidOperationException.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => projects.MoveLocalBoardToFolderAsync(board, folder));

        // The message names the clashing entry in curly quotes. The folder still holds only "docs"
        // and the board keeps notes.md, which shows nothing was moved.
        Assert.Contains("“docs”", refused.Message);
        Assert.Equal(["docs"], Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName));
        Assert.True(File.Exists(Path.Combine(board, "notes.md")));
    }

    /// <summary>Enter on the board's only card opens its editor, as a click does.</summary>
    private static async Task<CardEditDialog> OpenCardEditorAsync(MainWindow window)
    {
        // Single requires exactly one card border on the board.
        var card = window.GetVisualDescendants().OfType<Border>().Single(border => border.Classes.Contains("dodalu-card"));
        card.Focus();
        // The card is focused first so the Enter key goes to it.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await UntilAsync(() => window.GetVisualDescendants().OfType<CardEditDialog>().Any());
        return window.GetVisualDescendants().OfType<CardEditDialog>().Single();
    }

    /// <summary>The header's edit toggle opens the board edit pane.</summary>
    private static async Task<BoardEditFlyout> OpenBoardEditPaneAsync(MainWindow window)
    {
        window.FindControl<ToggleButton>("BoardEditButton")!.IsChecked = true;
        var host = window.FindControl<ContentControl>("BoardEditHost")!;
        // The pane only counts as open once BoardEditHost holds a BoardEditFlyout.
        await UntilAsync(() => host.Content is BoardEditFlyout);
        return (BoardEditFlyout)host.Content!;
    }

    /// <summary>Reads the stored board until the condition holds (10 s at most).</summary>
    private static async Task<DodaluState> StoredAsync(string board, Func<DodaluState, bool> condition)
    {
        var projects = App.Services.GetRequiredService<DodaluProjectService>();
        // Loads the state, then waits 20 ms and runs queued UI-thread jobs before the next read,
        // so work dispatched by the gesture can run between reads.
        for (var waited = 0; ; waited += 20)
        {
            var state = await projects.LoadStateAsync(board);
            if (condition(state))
                return state;
            // waited adds up only the 20 ms delays, not the load time, so the real wait can run
            // past 10 s before this assertion fails.
            Assert.True(waited < 10_000, "Timed out waiting for the board to be stored.");
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
    }
}
