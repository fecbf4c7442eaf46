/*
 * Handles card copy, cut and paste for the main window through keyboard shortcuts, window-level
 * drag and drop, and a copy-to menu that lists other known boards. It also attaches clipboard
 * files or a clipboard bitmap to a card, and drives the status bar's license text, zoom controls
 * and board statistics. Card shortcuts and drops build or read a CardClipboardPayload through
 * _cardClipboard, and every card paste, from any source, goes through ApplyClipboardPasteAsync.
 * That method suppresses watcher reloads, pastes, reports errors and reloads the dashboard when
 * the shown board is affected. The zoom controls share the _syncingZoomControls flag so that
 * code-driven slider updates do not feed back into ApplyUiZoom.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.App.Services.Licensing;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;
using Velopack;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Acts on Ctrl or Cmd plus C, X or V only when a dashboard with a project is shown and no
    /// board edit is active. C and X need a card selection. V needs a readable card payload on the
    /// clipboard; otherwise the key is left unhandled.
    /// </summary>
    private async void OnCardClipboardKeyDown(object? sender, KeyEventArgs e)
    {
        // Either Control or Meta qualifies, so the shortcut works with both Ctrl and Cmd. With
        // neither held, the key is ignored.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) && !e.KeyModifiers.HasFlag(KeyModifiers.Meta))
        {
            return;
        }

        // An earlier handler may already have used this key. In the tunnel phase no text box has
        // seen it yet, so a focused typing surface keeps it.
        if (e.Handled || KeyboardFocusNavigation.IsTypingSurface(FocusManager?.GetFocusedElement()))
        {
            return;
        }

        if (e.Key is not (Key.C or Key.X or Key.V))
        {
            return;
        }

        if (_dashboardContentHost.Content is not DashboardView dashboard || string.IsNullOrWhiteSpace(_currentProjectRoot))
        {
            return;
        }

        // While IsBoardEditing is set, no card clipboard action runs and the key stays unhandled.
        if (dashboard.IsBoardEditing)
        {
            return;
        }

        if (e.Key is Key.C or Key.X)
        {
            if (!dashboard.HasCardSelection)
            {
                return;
            }

            // Handled is set before the first await. An async void handler hands control back to
            // event routing at its first await, so setting Handled after that point would come too
            // late for later handlers.
            e.Handled = true;
            if (e.Key == Key.C)
            {
                await CopyCardsToClipboardAsync(_currentProjectRoot, dashboard.SelectedCardIds);
            }
            else
            {
                await CutCardsToClipboardAsync(_currentProjectRoot, dashboard.SelectedCardIds);
            }

            return;
        }

        var clipboard = Clipboard;
        if (clipboard == null)
        {
            return;
        }

        // A null payload means the clipboard holds no card data, and the method returns without
        // pasting.
        var payload = await _cardClipboard.TryReadAsync(clipboard);
        if (payload == null)
        {
            return;
        }

        e.Handled = true;
        // Choosing the target is left to the dashboard, which is asked to prefer the selection's
        // parent and may fall back to the pointer. PasteCardsFromClipboardAsync then reads the
        // clipboard again itself.
        var target = dashboard.ResolvePasteTarget(preferSelectionParent: true, allowPointerFallback: true);
        await PasteCardsFromClipboardAsync(_currentProjectRoot, target, null);
    }

    private void OnWindowCardClipboardDragOver(object? sender, DragEventArgs e)
    {
        // Text starting with "dodalu-column:" marks a column drag. This window-level handler
        // leaves it alone so it is not claimed as a card paste.
        var text = e.DataTransfer?.TryGetText();
        if (!string.IsNullOrWhiteSpace(text) &&
            text.StartsWith("dodalu-column:", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!CardClipboardUiService.CanAcceptCardClipboardDrag(e.DataTransfer))
        {
            return;
        }

        // The Copy effect marks the drag as acceptable here. Payloads that
        // CanAcceptCardClipboardDrag rejects keep the default effect.
        e.DragEffects = DragDropEffects.Copy;
        e.Handled = true;
    }

    private async void OnWindowCardClipboardDrop(object? sender, DragEventArgs e)
    {
        // A drop that an earlier handler already took is not pasted a second time.
        if (e.Handled || string.IsNullOrWhiteSpace(_currentProjectRoot))
        {
            return;
        }

        if (_dashboardContentHost.Content is not DashboardView dashboard)
        {
            return;
        }

        var payload = CardClipboardUiService.TryReadFromDataTransfer(e.DataTransfer);
        if (payload == null)
        {
            return;
        }

        e.Handled = true;
        e.DragEffects = DragDropEffects.Copy;
        // The drop point is taken relative to the dashboard so that it can map the point to a
        // paste target.
        var target = dashboard.ResolveDropTargetAt(e.GetPosition(dashboard));
        // No clipboard is passed, so a cut that PasteAsync turns into a copy is not written back
        // to the clipboard.
        await ApplyClipboardPasteAsync(_currentProjectRoot, payload, target, null, this);
    }

    /// <summary>
    /// Writes a "cut" payload for the given cards and changes nothing on the board here.
    /// ApplyClipboardPasteAsync later reloads the source board when a cut payload from it is
    /// pasted. A missing clipboard or an empty id list does nothing.
    /// </summary>
    private async Task CutCardsToClipboardAsync(string? projectRoot, IReadOnlyList<string> cardIds)
    {
        var clipboard = Clipboard;
        if (clipboard == null || cardIds.Count == 0)
        {
            return;
        }

        // Failures while building or writing the payload are shown in a dialog instead of escaping
        // from the key handler.
        try
        {
            CardClipboardPayload payload = await _cardClipboard.Operations
                .BuildPayloadAsync(projectRoot, cardIds, "cut");

            await _cardClipboard.WriteAsync(clipboard, payload);
        }
        catch (Exception ex)
        {
            await ConfirmDialog.ShowMessageAsync(
                this,
                title: "Could not cut cards",
                message: ex.Message,
                confirmText: "OK");
        }
    }

    /// <summary>
    /// Same flow as CutCardsToClipboardAsync but builds the payload in "copy" mode.
    /// </summary>
    private async Task CopyCardsToClipboardAsync(string? projectRoot, IReadOnlyList<string> cardIds)
    {
        var clipboard = Clipboard;
        if (clipboard == null || cardIds.Count == 0)
        {
            return;
        }

        try
        {
            CardClipboardPayload payload = await _cardClipboard.Operations
                .BuildPayloadAsync(projectRoot, cardIds, "copy");

            await _cardClipboard.WriteAsync(clipboard, payload);
        }
        catch (Exception ex)
        {
            await ConfirmDialog.ShowMessageAsync(
                this,
                title: "Could not copy cards",
                message: ex.Message,
                confirmText: "OK");
        }
    }

    /// <summary>
    /// Reads the clipboard and hands any card payload on, together with the clipboard. That lets
    /// ApplyClipboardPasteAsync write back a copy when a cut is converted.
    /// </summary>
    private async Task PasteCardsFromClipboardAsync(
        string? projectRoot,
        CardClipboardPasteTarget target,
        Avalonia.Controls.Control? launcher)
    {
        var clipboard = Clipboard;
        if (clipboard == null)
        {
            return;
        }

        var payload = await _cardClipboard.TryReadAsync(clipboard);
        if (payload == null)
        {
            return;
        }

        await ApplyClipboardPasteAsync(projectRoot, payload, target, clipboard, launcher);
    }

    /// <summary>
    /// Used by the copy-to menu. It builds a copy payload from the source board and pastes it
    /// straight into the chosen stage of the destination board, without touching the system
    /// clipboard.
    /// </summary>
    private async Task CopyCardsToDestinationAsync(
        string sourceProjectRoot,
        IReadOnlyList<string> cardIds,
        string destinationProjectRoot,
        string targetStageId,
        Avalonia.Controls.Control? launcher)
    {
        try
        {
            CardClipboardPayload payload = await _cardClipboard.Operations
                .BuildPayloadAsync(sourceProjectRoot, cardIds, "copy");

            var target = new CardClipboardPasteTarget
            {
                Parent = CardParent.ForStage(targetStageId)
            };

            await ApplyClipboardPasteAsync(destinationProjectRoot, payload, target, clipboard: null, launcher);
        }
        catch (Exception ex)
        {
            await ConfirmDialog.ShowMessageAsync(
                this,
                title: "Could not copy cards",
                message: ex.Message,
                confirmText: "OK");
        }
    }

    /// <summary>
    /// Shared paste path for shortcuts, drops and the copy-to menu. It pastes, reports a failed or
    /// partial result, optionally rewrites the clipboard, and reloads the shown board when the
    /// paste affects it.
    /// </summary>
    private async Task ApplyClipboardPasteAsync(
        string? destinationProjectRoot,
        CardClipboardPayload payload,
        CardClipboardPasteTarget target,
        IClipboard? clipboard,
        Avalonia.Controls.Control? launcher)
    {
        try
        {
            // Watcher reloads are suppressed for an hour so that the paste's own file writes do
            // not trigger automatic reloads. The dashboard is instead reloaded explicitly below.
            _projectStateWatcher.SuppressReloadsFor(TimeSpan.FromHours(1));
            var result = await _cardClipboard.Operations
                .PasteAsync(destinationProjectRoot, payload, target);

            // A failed result shows its error, or "Paste failed." when there is none, and returns
            // before any clipboard rewrite or refresh.
            if (!result.Ok)
            {
                await ConfirmDialog.ShowMessageAsync(
                    this,
                    title: "Could not paste cards",
                    message: result.Error ?? "Paste failed.",
                    confirmText: "OK");
                return;
            }

            // When PasteAsync reports that the cut was turned into a copy, the clipboard gets a
            // copy payload, so pasting again makes more copies instead of repeating the cut. This
            // runs only when a clipboard was passed, which rules out drops and the copy-to menu.
            if (result.ConvertedCutToCopy && clipboard != null)
            {
                await _cardClipboard.WriteAsync(clipboard, payload.CloneAsCopy());
            }

            // A partial result still counts as success. The pasted cards stay, and each failure is
            // listed on its own line.
            if (result.Failures.Count > 0)
            {
                await ConfirmDialog.ShowMessageAsync(
                    this,
                    title: "Paste partially completed",
                    message: string.Join(Environment.NewLine, result.Failures),
                    confirmText: "OK");
            }

            // Paths are compared in full form, ignoring case. If the destination is the shown
            // board, that board is reloaded. Otherwise a cut payload whose source is the shown
            // board also causes a reload of the shown board.
            if (string.Equals(
                    Path.GetFullPath(destinationProjectRoot!),
                    Path.GetFullPath(_currentProjectRoot ?? ""),
                    StringComparison.OrdinalIgnoreCase))
            {
                var state = await _projects.LoadStateAsync(destinationProjectRoot!);
                await RefreshDashboardStateAsync(destinationProjectRoot!, state);
            }
            else if (payload.IsCut &&
                     !string.IsNullOrWhiteSpace(_currentProjectRoot) &&
                     payload.IsSameProject(_currentProjectRoot))
            {
                var state = await _projects.LoadStateAsync(_currentProjectRoot);
                await RefreshDashboardStateAsync(_currentProjectRoot, state);
            }
        }
        catch (Exception ex)
        {
            await ConfirmDialog.ShowMessageAsync(
                this,
                title: "Could not paste cards",
                message: ex.Message,
                confirmText: "OK");
        }
    }

    /// <summary>
    /// Fills the copy-to submenu when it opens. It returns early when the menu already has items
    /// and none of its items is a "loading" or "no other boards" placeholder, so a built menu is
    /// not rebuilt.
    /// </summary>
    private async Task PopulateOtherBoardsCopyToMenuAsync(string currentProjectRoot, OtherBoardsCopyToMenuEventArgs args)
    {
        if (args.Menu.Items.Count > 0 &&
            args.Menu.Items.OfType<MenuItem>().All(item =>
                item.Header is not string header ||
                !(header.Contains("loading", StringComparison.OrdinalIgnoreCase) ||
                  header.Contains("no other boards", StringComparison.OrdinalIgnoreCase))))
        {
            return;
        }

        await EnsureOtherBoardsMenuCacheAsync(currentProjectRoot);

        var boardMenus = new List<MenuItem>();
        // A null cache yields no boards, and the menu then shows the "(no other boards)" entry.
        foreach (var boardEntry in _otherBoardsMenuCache ?? Enumerable.Empty<(string ProjectRoot, string DisplayName, List<(string Id, string Title)> Stages)>())
        {
            var destRoot = boardEntry.ProjectRoot;
            var boardMenu = new MenuItem { Header = boardEntry.DisplayName };

            foreach (var stage in boardEntry.Stages)
            {
                // Copied into locals so that each Click closure captures its own destination root
                // and stage id.
                var targetStageId = stage.Id;
                var stageMenu = new MenuItem { Header = stage.Title };
                stageMenu.Click += async (_, _) =>
                {
                    await CopyCardsToDestinationAsync(
                        currentProjectRoot,
                        args.CardIds,
                        destRoot,
                        targetStageId,
                        args.Launcher);
                };
                boardMenu.Items.Add(stageMenu);
            }

            // Boards with no stages are left out because they offer no place to copy into.
            if (boardMenu.Items.Count > 0)
            {
                boardMenus.Add(boardMenu);
            }
        }

        // The menu is cleared only after all entries are built, so any placeholder is replaced in
        // a single step.
        args.Menu.Items.Clear();
        if (boardMenus.Count == 0)
        {
            args.Menu.Items.Add(new MenuItem
            {
                Header = "(no other boards)",
                IsEnabled = false
            });
        }
        else
        {
            foreach (var boardMenu in boardMenus)
            {
                args.Menu.Items.Add(boardMenu);
            }
        }
    }

    /// <summary>
    /// Reuses the cached board list when it was built for the same current board less than 45
    /// seconds ago. For example, reopening after 30 s on the same board reuses it, while reopening
    /// after 50 s or from another board rebuilds it.
    /// </summary>
    private async Task EnsureOtherBoardsMenuCacheAsync(string currentProjectRoot)
    {
        var excludeFull = Path.GetFullPath(currentProjectRoot);
        if (_otherBoardsMenuCache != null &&
            string.Equals(_otherBoardsMenuCacheExcludeRoot, excludeFull, StringComparison.OrdinalIgnoreCase) &&
            DateTimeOffset.UtcNow - _otherBoardsMenuCacheUtc < TimeSpan.FromSeconds(45))
        {
            return;
        }

        await _appOptions.EnsureLoadedAsync();
        // A known board qualifies only if its folder exists, contains dodalu.json and is not the
        // current board. Entries that differ only in letter case are collapsed into one.
        var roots = _appOptions.Current.KnownBoards
            .Where(root =>
                !string.IsNullOrWhiteSpace(root) &&
                Directory.Exists(root) &&
                File.Exists(Path.Combine(root, "dodalu.json")) &&
                !string.Equals(Path.GetFullPath(root), excludeFull, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var boardEntries = new List<(string ProjectRoot, string DisplayName, List<(string Id, string Title)> Stages)>();
        foreach (var rootPath in roots)
        {
            try
            {
                var state = await _projects.LoadStateAsync(rootPath);
                // Falls back to the folder name when the board has no display name.
                var boardName = string.IsNullOrWhiteSpace(state.DisplayName)
                    ? new DirectoryInfo(rootPath).Name
                    : state.DisplayName;
                // Stages are listed in Index order, with titles passed through
                // BoardColorPalette.DisplayStageTitle.
                var stages = state.Stages
                    .OrderBy(s => s.Index)
                    .Select(s => (s.Id, Title: BoardColorPalette.DisplayStageTitle(s.Title)))
                    .ToList();
                boardEntries.Add((rootPath, boardName, stages));
            }
            catch
            {
                // skip unreadable boards
            }
        }

        // Boards are sorted by display name, ignoring case. The excluded root and the timestamp
        // stored with the list are what the validity check above compares.
        _otherBoardsMenuCache = boardEntries
            .OrderBy(b => b.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        _otherBoardsMenuCacheExcludeRoot = excludeFull;
        _otherBoardsMenuCacheUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// On Ctrl or Cmd plus V, attaches clipboard files to the last selected card, or failing that a
    /// clipboard bitmap saved as PNG. Keys that an earlier handler already took are skipped.
    /// </summary>
    private async void OnAttachmentPasteKeyDown(object? sender, KeyEventArgs e)
    {
        if (!(e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta)))
        {
            return;
        }

        if (e.Key != Key.V)
        {
            return;
        }

        if (e.Handled)
        {
            return;
        }

        if (_dashboardContentHost.Content is not DashboardView dashboard)
        {
            return;
        }

        var cardId = dashboard.LastSelectedCardId;
        if (string.IsNullOrWhiteSpace(cardId))
        {
            return;
        }

        // During a live card edit, or while the card document's editor has the keyboard focus,
        // the editor handles the paste.
        if (_liveCardEditActive || _cardDocumentPane.CurrentView is { IsEditing: true, IsKeyboardFocusWithin: true })
        {
            return;
        }

        var projectRoot = _currentProjectRoot;
        if (string.IsNullOrWhiteSpace(projectRoot))
        {
            return;
        }

        var clipboard = Clipboard;
        if (clipboard == null)
        {
            return;
        }

        // Files are tried first. When the clipboard yields any file paths, the bitmap branch is
        // never reached.
        var filePaths = await AttachmentInputPaths.FromClipboardAsync(clipboard);
        if (filePaths.Count > 0)
        {
            e.Handled = true;
            await AttachFilesToCardAsync(projectRoot, cardId, filePaths);
            return;
        }

        // The bitmap is re-encoded as PNG in memory so it can be stored with a ".png" extension.
        // An encoding that produces no bytes is ignored.
        var bitmap = await clipboard.TryGetBitmapAsync();
        if (bitmap == null)
        {
            return;
        }

        await using var stream = new MemoryStream();
        bitmap.Save(stream, PngBitmapEncoderOptions.Default);
        var bytes = stream.ToArray();
        if (bytes.Length == 0)
        {
            return;
        }

        e.Handled = true;
        // The confirmation receives the image's byte length under the label "Pasted image". If it
        // is declined, the key stays handled but nothing is attached.
        var copyEntry = new AttachmentCopySizing.Entry(
            "",
            "Pasted image",
            bytes.Length);
        if (!await ConfirmAttachmentCopyAsync(projectRoot, [copyEntry]))
        {
            return;
        }

        try
        {
            // Uses the same reload suppression as ApplyClipboardPasteAsync, followed by an
            // explicit reload of the board.
            _projectStateWatcher.SuppressReloadsFor(TimeSpan.FromHours(1));
            await _cardAttachments.AddImageBytesAsync(
                projectRoot,
                cardId,
                bytes,
                ".png",
                "paste");

            var state = await _projects.LoadStateAsync(projectRoot);
            await RefreshDashboardStateAsync(projectRoot, state);
        }
        catch (Exception ex)
        {
            await ConfirmDialog.ShowMessageAsync(
                this,
                title: "Could not paste image",
                message: ex.Message,
                confirmText: "OK");
        }
    }

    /// <summary>
    /// The pay prompt is visible only when ShowNagUi is true and the state is not Licensed.
    /// Whichever of the dashboard or welcome view is hosted gets the same flags.
    /// </summary>
    private void RefreshLicenseCornerNag()
    {
        var showPay = _licenses.ShowNagUi;
        var welcome = _licenses.IsWelcomePeriod;
        var licensed = _licenses.Current.State == LicenseState.Licensed;
        if (_dashboardContentHost.Content is DashboardView dv)
        {
            dv.SetLicensePayVisible(showPay && !licensed, welcome);
        }

        if (_welcomeHost.Content is WelcomeView wv)
        {
            wv.SetLicensePayVisible(showPay && !licensed, welcome);
        }

        RefreshStatusLicense();
    }

    private void ConfigureStatusBar()
    {
        _statusLicenseLink.Click += async (_, _) => await OpenLicenseCheckoutAsync();
        _statusZoomSlider.PropertyChanged += (_, e) =>
        {
            // Changes made while _syncingZoomControls is set come from SyncZoomControlsFromZoom or
            // RebuildZoomControls and are ignored here, so they do not loop back into ApplyUiZoom.
            if (_syncingZoomControls || e.Property != RangeBase.ValueProperty)
            {
                return;
            }

            // The slider works in percent, so a value of 125 applies a zoom factor of 1.25.
            ApplyUiZoom(_statusZoomSlider.Value / 100d, true);
        };
        _statusZoomOutButton.Click += (_, _) => ApplyUiZoom(UiZoomLevels.StepDown(_uiZoom), true);
        _statusZoomInButton.Click += (_, _) => ApplyUiZoom(UiZoomLevels.StepUp(_uiZoom), true);
        RebuildZoomControls();
        RefreshStatusLicense();
        RefreshStatusBoardStats(null);
    }

    /// <summary>
    /// Sets the slider range in percent from UiZoomLevels, with ticks every 5 percent, then syncs
    /// the controls while the flag blocks feedback.
    /// </summary>
    private void RebuildZoomControls()
    {
        _syncingZoomControls = true;
        try
        {
            _statusZoomSlider.Minimum = UiZoomLevels.Min * 100d;
            _statusZoomSlider.Maximum = UiZoomLevels.Max * 100d;
            _statusZoomSlider.TickFrequency = 5d;
            SyncZoomControlsFromZoom();
        }
        finally
        {
            _syncingZoomControls = false;
        }
    }

    private void SyncZoomControlsFromZoom()
    {
        // The previous flag value is restored rather than cleared. When called from
        // RebuildZoomControls, the flag stays set until that method's finally block runs.
        var previous = _syncingZoomControls;
        _syncingZoomControls = true;
        try
        {
            _statusZoomSlider.Value = _uiZoom * 100d;
            _statusZoomLabel.Text = FormatZoomPercentLabel(_uiZoom);
            // The 0.001 tolerance keeps rounding error from leaving a button enabled at a limit.
            // For example, a zoom of Min plus 1e-9 still disables zoom-out.
            _statusZoomOutButton.IsEnabled = _uiZoom > UiZoomLevels.Min + 0.001;
            _statusZoomInButton.IsEnabled = _uiZoom < UiZoomLevels.Max - 0.001;
        }
        finally
        {
            _syncingZoomControls = previous;
        }
    }

    private static string FormatZoomPercentLabel(double zoom)
    {
        // Halves round away from zero, so a zoom of 1.125 becomes 112.5 and shows as "113%".
        return $"{Math.Round(zoom * 100d, MidpointRounding.AwayFromZero):0}%";
    }

    /// <summary>
    /// Licensed shows only the registration badge. An unlicensed copy with ShowNagUi off shows
    /// nothing. The welcome period shows a muted "Unregistered" with a register link, and any other
    /// case shows the error text with a fix link.
    /// </summary>
    private void RefreshStatusLicense()
    {
        var snap = _licenses.Current;

        if (snap.State == LicenseState.Licensed)
        {
            _statusLicensePrefix.Text = "";
            _statusLicensePrefix.IsVisible = false;
            _statusLicenseLink.IsVisible = false;
            // RegistrationBadgeText is taken as non-null whenever the state is Licensed.
            _statusLicenseRegistered.Text = snap.RegistrationBadgeText!;
            _statusLicenseRegistered.IsVisible = true;
            return;
        }

        _statusLicenseRegistered.IsVisible = false;
        _statusLicenseRegistered.Text = "";

        if (!_licenses.ShowNagUi)
        {
            _statusLicensePrefix.IsVisible = false;
            _statusLicenseLink.IsVisible = false;
            return;
        }

        if (_licenses.IsWelcomePeriod)
        {
            _statusLicensePrefix.Text = "Unregistered";
            _statusLicensePrefix.Foreground = MutedBrush();
            _statusLicensePrefix.IsVisible = true;
            SetStatusLicenseLink("Register Here");
            return;
        }

        _statusLicensePrefix.Text = "ERROR: Freeloader Detected";
        // The colour depends on the theme and is picked by IsDark.
        _statusLicensePrefix.Foreground = new SolidColorBrush(
            Color.Parse(IsDark ? "#f07178" : "#c62828"));
        _statusLicensePrefix.IsVisible = true;
        SetStatusLicenseLink("Click Here to Fix");
    }

    private void SetStatusLicenseLink(string text)
    {
        // The link content is rebuilt on each call, using whatever AccentBrush() returns at that
        // moment.
        _statusLicenseLink.Content = new TextBlock
        {
            Text = text,
            FontSize = 11,
            Foreground = AccentBrush(),
            TextDecorations = TextDecorations.Underline,
            VerticalAlignment = VerticalAlignment.Center
        };
        _statusLicenseLink.IsVisible = true;
    }

    /// <summary>
    /// Shows the card count and the last write time of the board content file. The text is cleared
    /// when there is no state or no open project.
    /// </summary>
    private void RefreshStatusBoardStats(DodaluState? state)
    {
        if (state == null || string.IsNullOrWhiteSpace(_currentProjectRoot))
        {
            _statusBoardStatsText.Text = "";
            return;
        }

        var allCards = state.Cards.Count;
        var visible = state.Cards.Count(card => !card.IsArchived);
        // The archived count appears only when the board uses the archive feature and some cards
        // are archived. For example, 12 cards with 3 archived gives "9 cards (3 archived)".
        var cardCountText = state.Features.UsesCardArchive && allCards != visible
            ? $"{visible} cards ({allCards - visible} archived)"
            : $"{visible} cards";

        var updatedText = "";
        try
        {
            var contentPath = _boardStore.GetContentPath(_currentProjectRoot);
            if (File.Exists(contentPath))
            {
                var modified = File.GetLastWriteTime(contentPath);
                // The time is local and uses the current culture's short date-time pattern "g".
                updatedText = $" · Updated {modified:g}";
            }
        }
        catch
        {
            // stats are best-effort
        }

        _statusBoardStatsText.Text = cardCountText + updatedText;
    }
}
