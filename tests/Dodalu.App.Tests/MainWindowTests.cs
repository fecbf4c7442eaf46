/*
 * Headless Avalonia tests that drive the main window the way a user would and check what it shows.
 * The tests cover four cases: opening a board folder gives one column per stage in stage order, a
 * board that fails to load shows an error and then the welcome view, the F1 help pane opens and
 * closes and leaves the workspace with one column, and Ctrl+C in the search box copies its own
 * text while a card is selected. Each test skips unless the home folder is redirected, works in a
 * new folder, and closes its window in a finally block.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.App.Views;
using VelmeRex.Dodalu.Core.Commands;
using VelmeRex.MetalChain;
using VelmeRex.MetalOculus.Avalonia;
using static VelmeRex.Dodalu.App.Tests.WelcomeViewTests;

namespace VelmeRex.Dodalu.App.Tests;

/// <summary>
/// xUnit runs tests of one collection one after another, so these windows and the shared
/// App.Services are never used by two tests at once.
/// </summary>
[Collection(nameof(MainWindowCollection))]
public sealed class MainWindowTests
{
    [AvaloniaFact]
    public async Task A_folder_opened_with_open_becomes_a_board_with_a_column_for_each_stage()
    {
        TestEnvironment.SkipWhereHomeIsNotRedirected();
        var board = TestEnvironment.NewFolder("open-board");
        var window = await OpenBoardWindowAsync(board);
        try
        {
            // The expected stages come from the board's own loaded state through the app's
            // service, not from a fixed list.
            var stages = (await App.Services.GetRequiredService<DodaluProjectService>().LoadStateAsync(board)).Stages;
            Assert.NotEmpty(stages);
            var columns = window.FindControl<ContentControl>("DashboardContentHost")!.GetLogicalDescendants()
                .OfType<Border>()
                .Where(border => border.Classes.Contains("dodalu-column"))
                .Select(border => (string)border.Tag!)
                // The archived cards have a column of their own, which is no stage.
                .Where(stageId => stageId != "__archived__");
            // Assert.Equal on sequences also compares order, so the columns must follow stage
            // Index; stages with Index 0, 1 and 2 must show their ids in that same order.
            Assert.Equal(stages.OrderBy(stage => stage.Index).Select(stage => stage.Id), columns);
            Assert.False(window.FindControl<ContentControl>("WelcomeHost")!.IsVisible);
        }
        finally
        {
            await CloseAsync(window);
        }
    }

    [AvaloniaFact]
    public async Task A_board_that_fails_to_load_shows_its_error_and_then_the_boards_page()
    {
        TestEnvironment.SkipWhereHomeIsNotRedirected();
        var board = TestEnvironment.NewFolder("broken-board");
        // The board file holds a single card with nothing but a numeric id, which this test
        // expects to fail to load.
        await File.WriteAllTextAsync(Path.Combine(board, "dodalu.json"), """{"cards":[{"id":7}]}""");
        var window = await StartPastTheNagAsync(["--open", board]);
        try
        {
            // The error appears as a ConfirmDialog owned by the window, and the welcome view is
            // only checked after it has been confirmed.
            await UntilAsync(() => window.OwnedWindows.OfType<ConfirmDialog>().Any());
            Click(window.OwnedWindows.OfType<ConfirmDialog>().Single().FindControl<Button>("ConfirmButton")!);

            var welcomeHost = window.FindControl<ContentControl>("WelcomeHost")!;
            await UntilAsync(() => welcomeHost.Content is WelcomeView);
            Assert.True(welcomeHost.IsVisible);
        }
        finally
        {
            await CloseAsync(window);
        }
    }

    [AvaloniaFact]
    public async Task Help_opened_with_F1_beside_a_board_closes_again_and_the_window_still_lays_out()
    {
        TestEnvironment.SkipWhereHomeIsNotRedirected();
        var window = await OpenBoardWindowAsync(TestEnvironment.NewFolder("help-board"));
        try
        {
            var help = window.FindControl<MetalOculusPane>("HelpPanel")!;
            window.KeyPress(Key.F1, RawInputModifiers.None, PhysicalKey.F1, null);
            await UntilAsync(() => help.IsOpen && help.PaneContent is not null);
            window.UpdateLayout();

            // This raises Click on the pane's close button directly instead of sending pointer
            // input.
            help.CloseButton.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            window.UpdateLayout();

            Assert.False(help.IsOpen);
            // A single column definition means the column the help pane added has been removed
            // again.
            Assert.Single(window.FindControl<MetalOculusPaneContainer>("WorkspacePaneContainer")!.ColumnDefinitions);
        }
        finally
        {
            await CloseAsync(window);
        }
    }

    [AvaloniaFact]
    public async Task Ctrl_C_in_the_search_box_copies_its_text_while_a_card_is_selected()
    {
        TestEnvironment.SkipWhereHomeIsNotRedirected();
        var board = TestEnvironment.NewFolder("copy-text");
        // The card is created through the mediator of a fresh service provider before the window
        // opens, so the board already holds a card to select.
        var card = (await App.BuildServices().GetRequiredService<IMediator>()
            .Send(new CreateCardRequest(board, new BoardCardInput { Title = "Alpha" }))).Card;
        var window = await OpenBoardWindowAsync(board);
        try
        {
            var dashboard = (DashboardView)window.FindControl<ContentControl>("DashboardContentHost")!.Content!;
            var search = window.FindControl<TextBox>("BoardSearchBox")!;
            // The search box shows once the header has read the board.
            await UntilAsync(() => search.IsEffectivelyVisible);
            // With a card selected, Ctrl+C could copy either the card or the text, and the test
            // expects the search box's text.
            dashboard.RestoreCardSelection([card.Id], card.Id);
            search.Focus();
            window.KeyTextInput("Alp");
            search.SelectAll();

            // Clearing first means any text read afterwards can only come from this key press.
            await window.Clipboard!.ClearAsync();

            window.KeyPress(Key.C, RawInputModifiers.Control, PhysicalKey.C, "c");
            string? copied = null;
            // This polls every 20 ms for up to 10,000 ms, which is about 500 rounds, and runs
            // dispatcher jobs each time so that a copy queued on the UI thread can finish.
            for (var waited = 0; copied is null && waited < 10_000; waited += 20)
            {
                await Task.Delay(20);
                Dispatcher.UIThread.RunJobs();
                copied = await window.Clipboard.TryGetTextAsync();
            }

            Assert.Equal("Alp", copied);
        }
        finally
        {
            await CloseAsync(window);
        }
    }
}
