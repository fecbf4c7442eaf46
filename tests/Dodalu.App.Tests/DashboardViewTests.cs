/*
 * Exercises DashboardView in a headless window with pointer, keyboard, drag-and-drop and menu
 * events, and checks which cards each column shows. OpenAsync seeds a fresh board folder through
 * ProjectDashboardController, then builds the view with a DashboardActions set. Most of its
 * actions do nothing, a few forward to the controller and set the returned state on the view, and
 * two only record what they were given. The view is shown in a 1400×800 window. Tests whose
 * gesture starts a controller command wrap it in GestureAsync, which waits until that command's
 * state is on the view. Other tests read the view straight after raising events.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.App.Views;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.App.Tests;

public sealed class DashboardViewTests
{
    /// <summary>
    /// A board opened as ShowDashboardAsync opens it: ProjectDashboardController, over the app's own
    /// service container, builds the view, and each action runs the controller's command and then
    /// hands the state it returns to SetBoard, as MainWindow does.
    /// </summary>
    private sealed class OpenBoard(string root, ProjectDashboardController controller)
    {
        /// <summary>
        /// Completed by ApplyAsync and replaced by GestureAsync before each gesture. TrySetResult
        /// ignores a second completion, so a later command finishing does not throw.
        /// </summary>
        private TaskCompletionSource _applied = new();

        public string Root => root;
        public ProjectDashboardController Controller => controller;
        /// <summary>
        /// Set by OpenAsync once the controller has built the view. It is null until then.
        /// </summary>
        public DashboardView View { get; set; } = null!;
        /// <summary>
        /// Title edits are recorded here instead of being saved, so tests can see exactly what the
        /// view handed on.
        /// </summary>
        public List<(string StageId, string Title)> TitleEdits { get; } = [];
        /// <summary>
        /// Holds the control passed with each add-column request.
        /// </summary>
        public List<Control?> AddColumnLaunchers { get; } = [];

        public async Task ApplyAsync(Task<DashboardCardCommandResult> command)
        {
            // The view is updated only when the command returns a state. The gesture completes
            // either way.
            var result = await command;
            if (result.State is not null)
                View.SetBoard(root, result.State);
            _applied.TrySetResult();
        }

        /// <summary>Runs a gesture and waits until the command it set off has reached the view.</summary>
        public async Task GestureAsync(Action gesture)
        {
            // A new source is set before the gesture runs, so the wait below starts incomplete.
            _applied = new TaskCompletionSource();
            gesture();
            // Throws TimeoutException if no forwarded command reaches ApplyAsync within 10
            // seconds, for example when a click misses its target.
            await _applied.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
    }

    /// <summary>
    /// arrange runs against the stored board before the view exists, so the view's first load
    /// already holds the seeded cards and buckets.
    /// </summary>
    private static async Task<OpenBoard> OpenAsync(Func<ProjectDashboardController, string, Task>? arrange = null)
    {
        var root = TestEnvironment.NewFolder("dashboard");
        // Each call builds a new container from App.BuildServices, so boards do not share
        // controller or service instances across tests.
        var services = App.BuildServices();
        var projects = services.GetRequiredService<DodaluProjectService>();
        var board = new OpenBoard(root, new ProjectDashboardController(
            projects,
            services.GetRequiredService<IMediator>(),
            services.GetRequiredService<CardDocumentService>()));
        if (arrange is not null)
            await arrange(board.Controller, root);

        // One completed task is shared by every action that does nothing.
        var none = Task.CompletedTask;
        board.View = board.Controller.CreateDashboard(root, await projects.LoadStateAsync(root), new DashboardActions(
            OpenCardDocumentAsync: _ => none,
            EditCardAsync: (_, _) => none,
            RemoveCardAsync: _ => none,
            DeleteArchivedCardAsync: _ => none,
            DeleteAllArchivedCardsAsync: _ => none,
            // With the archive on, MainWindow hands the ids straight to the controller.
            DeleteVisibleCardsAsync: (_, ids, _) => board.ApplyAsync(board.Controller.DeleteVisibleCardsAsync(root, ids)),
            CreateCardAsync: (stageId, _) => board.ApplyAsync(board.Controller.CreateCardAsync(root, stageId, "New card", "")),
            CreateBucketAsync: (_, _) => none,
            PutCardsInBucketAsync: (_, _) => none,
            CreateCardInBucketAsync: (_, _) => none,
            MoveCardsIntoBucketAsync: (ids, bucketId, before) =>
                board.ApplyAsync(board.Controller.MoveCardsIntoBucketAsync(root, ids, bucketId, before)),
            MoveCardStageAsync: (_, _, _, _) => none,
            MoveVisibleCardsAsync: (ids, stageId, before, insert) =>
                board.ApplyAsync(board.Controller.MoveVisibleCardsAsync(root, ids, stageId, before, insert)),
            AdjustSelectedCardTagsAsync: (_, _, _) => none,
            AddColumnAsync: launcher => { board.AddColumnLaunchers.Add(launcher); return none; },
            UpdateColumnAsync: (_, _) => none,
            UpdateColumnTitleAsync: (stageId, title) => { board.TitleEdits.Add((stageId, title)); return none; },
            UpdateColumnWidthAsync: (_, _) => none,
            ReorderColumnsAsync: _ => none,
            MoveColumnLeftAsync: _ => none,
            MoveColumnRightAsync: _ => none,
            SaveCollapsedStagesAsync: _ => none,
            SaveArchivedColumnCollapsedAsync: _ => none,
            AddWorkAsync: (_, _) => none));
        // The view is placed in a shown window so layout, pointer and keyboard input work on it.
        new Window { Width = 1400, Height = 800, Content = board.View }.Show();
        return board;
    }

    /// <summary>
    /// A column is the Border with class "dodalu-column" whose Tag equals the stage id. Single
    /// throws unless exactly one matches.
    /// </summary>
    private static Border Column(DashboardView view, string stageId) =>
        view.GetLogicalDescendants().OfType<Border>().Single(border =>
            border.Classes.Contains("dodalu-column") && Equals(border.Tag, stageId));

    /// <summary>
    /// Returns card ids in visual tree order, read from the Tag of each Border with class
    /// "dodalu-card", including cards nested anywhere inside the column.
    /// </summary>
    private static List<string> CardsIn(ILogical column) =>
        column.GetLogicalDescendants().OfType<Border>()
            .Where(border => border.Classes.Contains("dodalu-card"))
            .Select(border => (string)border.Tag!)
            .ToList();

    /// <summary>
    /// Raises the item's Click event directly, without opening the menu.
    /// </summary>
    private static void Click(ItemsControl menu, string header) =>
        menu.Items.OfType<MenuItem>().Single(item => Equals(item.Header, header))
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    /// <summary>
    /// Single requires the title to be unique on the board.
    /// </summary>
    private static string IdOf(DashboardView view, string title) =>
        view.BoardState!.Cards.Single(card => card.Title == title).Id;

    [AvaloniaFact]
    public async Task A_card_added_from_a_column_is_created_through_the_mediator_and_shows_in_that_column()
    {
        var board = await OpenAsync();
        var window = TopLevel.GetTopLevel(board.View)!;
        // The default board holds the stages to-do, doing and done, as the column-order test
        // shows.
        var column = Column(board.View, "doing");
        // The "Add card" tile shows while the pointer is over its column.
        window.MouseMove(column.TranslatePoint(new Point(column.Bounds.Width / 2, 300), window)!.Value);
        var addCard = column.GetLogicalDescendants().OfType<Control>().Single(control => control.Classes.Contains("dodalu-ghost-add"));
        Assert.True(addCard.IsVisible);
        // Layout runs again after the tile appears, so its Bounds are real before the click point
        // is worked out.
        window.UpdateLayout();
        var onAddCard = addCard.TranslatePoint(new Point(addCard.Bounds.Width / 2, addCard.Bounds.Height / 2), window)!.Value;

        // A press and release on the tile make the click. It reaches CreateCardAsync, which
        // forwards to the controller.
        await board.GestureAsync(() =>
        {
            window.MouseDown(onAddCard, MouseButton.Left);
            window.MouseUp(onAddCard, MouseButton.Left);
        });

        // The new card must sit in the clicked column and nowhere else.
        var card = Assert.Single(board.View.BoardState!.Cards);
        Assert.Equal(("New card", "doing"), (card.Title, card.StageId));
        Assert.Equal([card.Id], CardsIn(Column(board.View, "doing")));
        Assert.Empty(CardsIn(Column(board.View, "to-do")));
    }

    [AvaloniaFact]
    public async Task A_card_dropped_on_a_closed_bucket_tile_is_put_in_the_bucket()
    {
        string bucketId = "", cardId = "";
        var board = await OpenAsync(async (controller, root) =>
        {
            // The bucket is created first, so it is then the board's only card. The loose card is
            // picked out by title afterwards.
            bucketId = (await controller.CreateBucketAsync(root, "doing", "Later")).State!.Cards.Single().Id;
            cardId = (await controller.CreateCardAsync(root, "to-do", "Loose", "")).State!.Cards.Single(card => card.Title == "Loose").Id;
        });
        var window = TopLevel.GetTopLevel(board.View)!;
        var tile = board.View.GetLogicalDescendants().OfType<Border>()
            .Single(border => border.Classes.Contains("dodalu-card") && Equals(border.Tag, bucketId));
        var onTile = tile.TranslatePoint(new Point(tile.Bounds.Width / 2, tile.Bounds.Height / 2), window)!.Value;
        // What the view's own card drag carries: the clipboard payload and the in-process drag route.
        var data = new DataTransfer();
        CardClipboardUiService.PackPayload(
            data,
            await new CardClipboardUiService().Operations.BuildPayloadAsync(board.Root, [cardId], "copy"),
            "dodalu-card:" + cardId);

        await board.GestureAsync(() =>
        {
            // DragOver comes before Drop, as a real drag sends them. GestureAsync finishes only
            // when a forwarding action calls ApplyAsync.
            window.DragDrop(onTile, RawDragEventType.DragOver, data, DragDropEffects.Move);
            window.DragDrop(onTile, RawDragEventType.Drop, data, DragDropEffects.Move);
        });

        // Parent.IsBucket confirms the card now sits under that bucket.
        Assert.True(board.View.BoardState!.Cards.Single(card => card.Id == cardId).Parent!.IsBucket(bucketId));
    }

    [AvaloniaFact]
    public async Task Columns_follow_the_stage_index_and_cards_their_index_whatever_the_stored_order()
    {
        var board = await OpenAsync(async (controller, root) =>
        {
            await controller.CreateCardAsync(root, "to-do", "First", "");
            await controller.CreateCardAsync(root, "to-do", "Second", "");
        });
        // BoardState is reversed in place, without saving, so only the view's own sorting can
        // restore the order.
        var state = board.View.BoardState!;
        // As a board file written by another program may hold them.
        state.Stages.Reverse();
        state.Cards.Reverse();

        board.View.SetBoard(board.Root, state);

        // The archived column also has "dodalu-column", so it is left out by its extra class.
        var columns = board.View.GetLogicalDescendants().OfType<Border>()
            .Where(border => border.Classes.Contains("dodalu-column") && !border.Classes.Contains("dodalu-archived-column"))
            .Select(border => border.Tag).ToList();
        // Columns come out as to-do, doing, done, and the cards as First, Second, even though both
        // lists were handed in reversed.
        Assert.Equal(["to-do", "doing", "done"], columns);
        Assert.Equal([IdOf(board.View, "First"), IdOf(board.View, "Second")], CardsIn(Column(board.View, "to-do")));
    }

    [AvaloniaFact]
    public async Task Archive_on_a_multi_selection_archives_each_selected_card_into_the_archived_column()
    {
        var board = await OpenAsync(async (controller, root) =>
        {
            await controller.CreateCardAsync(root, "to-do", "First", "");
            await controller.CreateCardAsync(root, "doing", "Second", "");
            await controller.CreateCardAsync(root, "doing", "Stays", "");
        });
        string[] selected = [IdOf(board.View, "First"), IdOf(board.View, "Second")];
        // Both cards are selected with the second as the current one. The menu is then opened on
        // that card, so the action covers the whole selection.
        board.View.RestoreCardSelection(selected, selected[1]);
        var cardFace = board.View.FindCardControl(selected[1])!;
        var menu = cardFace.ContextMenu!;
        // ContextRequested is raised on the card face before Archive is clicked, as a right-click
        // would raise it.
        cardFace.RaiseEvent(new ContextRequestedEventArgs());

        await board.GestureAsync(() => Click(menu, "Archive"));

        // Both source columns lose the archived cards, and Stays remains in doing.
        Assert.Empty(CardsIn(Column(board.View, "to-do")));
        Assert.Equal([IdOf(board.View, "Stays")], CardsIn(Column(board.View, "doing")));
        // The archived column is expanded so its host is visible and its cards can be read.
        board.View.ArchivedColumnCollapsed = false;
        var archived = board.View.GetLogicalDescendants().OfType<ContentControl>().Single(host => host.Name == "ArchivedColumnHost");
        Assert.True(archived.IsVisible);
        // The archived cards are compared as sorted sets, so their order in the column does not
        // matter.
        Assert.Equal(selected.Order(), CardsIn(archived).Order());
    }

    [AvaloniaFact]
    public async Task A_column_tag_filter_shows_only_that_columns_cards_with_the_tag()
    {
        TagDefinition[] bug = [new() { Id = "bug", Title = "Bug", Color = "#e53935" }];
        var board = await OpenAsync(async (controller, root) =>
        {
            // The first card brings the "bug" tag into the board through newTags, so later cards
            // can refer to it by id alone.
            await controller.CreateCardAsync(root, "to-do", "Tagged", "", tagIds: ["bug"], newTags: bug);
            await controller.CreateCardAsync(root, "to-do", "Plain", "");
            await controller.CreateCardAsync(root, "doing", "Elsewhere", "");
        });
        // The filter lives on the column's own context menu, under "Filter by Tag".
        var filterBy = Column(board.View, "to-do").ContextMenu!.Items.OfType<MenuItem>().Single(item => Equals(item.Header, "Filter by Tag"));

        // The last entry is the column's one tag, after "Untagged".
        filterBy.Items.OfType<MenuItem>().Last().RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

        // The untagged card in to-do is hidden, and the doing column keeps its card, so the filter
        // is per column.
        Assert.Equal([IdOf(board.View, "Tagged")], CardsIn(Column(board.View, "to-do")));
        Assert.Equal([IdOf(board.View, "Elsewhere")], CardsIn(Column(board.View, "doing")));
    }

    [AvaloniaFact]
    public async Task Move_to_on_a_multi_selection_moves_each_selected_card_to_that_stage()
    {
        var board = await OpenAsync(async (controller, root) =>
        {
            await controller.CreateCardAsync(root, "to-do", "First", "");
            await controller.CreateCardAsync(root, "doing", "Second", "");
        });
        string[] selected = [IdOf(board.View, "First"), IdOf(board.View, "Second")];
        // Both cards are selected with the first as the current one, and the menu opened on it
        // applies to the whole selection.
        board.View.RestoreCardSelection(selected, selected[0]);
        var cardFace = board.View.FindCardControl(selected[0])!;
        var menu = cardFace.ContextMenu!;
        cardFace.RaiseEvent(new ContextRequestedEventArgs());
        var moveTo = menu.Items.OfType<MenuItem>().Single(item => Equals(item.Header, "Move to..."));

        // The stages are listed by index, so the last is "Done".
        await board.GestureAsync(() => moveTo.Items.OfType<MenuItem>().Last().RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent)));

        // Compared as sorted sets, since both cards land in done in whatever order the move gives.
        Assert.Equal(selected.Order(), CardsIn(Column(board.View, "done")).Order());
    }

    [AvaloniaFact]
    public async Task The_board_tag_filter_narrows_every_column_once_its_popup_closes()
    {
        TagDefinition[] bug = [new() { Id = "bug", Title = "Bug", Color = "#e53935" }];
        var board = await OpenAsync(async (controller, root) =>
        {
            await controller.CreateCardAsync(root, "to-do", "Tagged", "", tagIds: ["bug"], newTags: bug);
            await controller.CreateCardAsync(root, "to-do", "Plain", "");
            // "bug" already exists from the first card, so no newTags are needed here.
            await controller.CreateCardAsync(root, "doing", "Also tagged", "", tagIds: ["bug"]);
            await controller.CreateCardAsync(root, "doing", "Also plain", "");
        });
        var window = TopLevel.GetTopLevel(board.View)!;

        // Opens the board-wide tag popup anchored on the view. Its buttons are looked up in the
        // window's visual tree.
        board.View.ShowBoardTagFilter(board.View);
        var buttons = window.GetVisualDescendants().OfType<Button>().ToList();
        // "Select none" clears all tags first, then the Bug chip is clicked, so Bug is the only
        // tag chosen.
        buttons.Single(button => Equals(button.Content, "Select none")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var bugChip = buttons.Single(button => button.Content is TextBlock { Text: "Bug" });
        bugChip.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The filter takes effect when the popup closes, so closing it is the step that must
        // narrow both columns.
        bugChip.FindLogicalAncestorOfType<Popup>()!.Close();

        Assert.Equal([IdOf(board.View, "Tagged")], CardsIn(Column(board.View, "to-do")));
        Assert.Equal([IdOf(board.View, "Also tagged")], CardsIn(Column(board.View, "doing")));
    }

    [AvaloniaFact]
    public async Task A_stage_title_edited_in_place_is_handed_on_for_saving()
    {
        var board = await OpenAsync();
        // Board editing is switched on before the title area is looked up.
        board.View.IsBoardEditing = true;
        var window = TopLevel.GetTopLevel(board.View)!;
        // The title area is the first control in the column with class "dodalu-kb" and a Tag equal
        // to the stage id.
        var titleArea = Column(board.View, "doing").GetLogicalDescendants().OfType<Control>()
            .First(control => control.Classes.Contains("dodalu-kb") && Equals(control.Tag, "doing"));

        titleArea.Focus();
        // Enter starts the edit, and RunJobs lets the editor appear before the text is typed. The
        // second Enter commits.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Dispatcher.UIThread.RunJobs();
        window.KeyTextInput("Ready");
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);

        // UpdateColumnTitleAsync only records, so this checks the exact stage id and title handed
        // on, and that there was just one call.
        Assert.Equal([("doing", "Ready")], board.TitleEdits);
    }

    [AvaloniaFact]
    public async Task A_click_on_the_add_stage_placeholder_asks_for_a_new_stage()
    {
        var board = await OpenAsync();
        board.View.IsBoardEditing = true;
        var window = TopLevel.GetTopLevel(board.View)!;
        // Layout runs first so the placeholder has real Bounds before the click point is taken.
        window.UpdateLayout();
        var placeholder = board.View.GetLogicalDescendants().OfType<Border>().Single(border => border.Classes.Contains("dodalu-ghost-add"));
        // Aims at the horizontal middle, 40 px below the placeholder's top, to land inside it.
        var center = placeholder.TranslatePoint(new Point(placeholder.Bounds.Width / 2, 40), window)!.Value;

        window.MouseDown(center, MouseButton.Left);
        window.MouseUp(center, MouseButton.Left);

        // AddColumnAsync receives the placeholder itself as the launcher control, and only once.
        Assert.Equal([placeholder], board.AddColumnLaunchers);
    }

    [AvaloniaFact]
    public async Task A_stage_title_edit_left_with_Escape_is_not_saved()
    {
        var board = await OpenAsync();
        board.View.IsBoardEditing = true;
        var window = TopLevel.GetTopLevel(board.View)!;
        Column(board.View, "doing").GetLogicalDescendants().OfType<Control>()
            .First(control => control.Classes.Contains("dodalu-kb") && Equals(control.Tag, "doing")).Focus();
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Dispatcher.UIThread.RunJobs();
        window.KeyTextInput("Ready");

        // Escape leaves the edit after text was typed, so UpdateColumnTitleAsync must never be
        // called.
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Dispatcher.UIThread.RunJobs();

        Assert.Empty(board.TitleEdits);
    }

    [AvaloniaFact]
    public async Task An_open_bucket_whose_cards_the_search_hides_offers_no_remove_link()
    {
        string bucketId = "";
        var board = await OpenAsync(async (controller, root) =>
        {
            // Makes a bucket titled "Auth" with one card, "Login", inside it.
            bucketId = (await controller.CreateBucketAsync(root, "doing", "Auth")).State!.Cards.Single().Id;
            await controller.CreateCardInBucketAsync(root, bucketId, "Login");
        });
        var bucket = board.View.FindCardControl(bucketId)!;
        bucket.RaiseEvent(new ContextRequestedEventArgs());
        // Opens the bucket from its context menu, and RunJobs lets its pane appear.
        Click(bucket.ContextMenu!, "Open");
        Dispatcher.UIThread.RunJobs();

        // "Auth" is the bucket's title, not Login's, so the search hides Login inside the open
        // pane.
        board.View.SetTextSearch("Auth", includeDocs: false, docMatchCardIds: null);

        var pane = board.View.GetLogicalDescendants().OfType<Border>().Single(border => border.Classes.Contains("dodalu-bucket-pane"));
        // With no visible cards, the pane shows "No cards" and neither the "Archive this" nor the
        // "Delete this" link.
        Assert.DoesNotContain(pane.GetLogicalDescendants().OfType<TextBlock>(), text => text.Text is "Archive this" or "Delete this");
        Assert.Contains(pane.GetLogicalDescendants().OfType<TextBlock>(), text => text.Text == "No cards");
    }
}
