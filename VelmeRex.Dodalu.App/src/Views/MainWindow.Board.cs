/*
 * Handlers on the main window for board actions: saving dashboard and document-pane UI state into
 * the project's shell session, and applying card estimate, work-entry and attachment changes.
 * Estimate and work-entry changes go through the mediator and are followed by
 * RefreshWorkFacesAsync. Attachment changes go through the attachment service, with watcher
 * reloads suppressed before the write and CaptureBoardStateAfterLocalWriteAsync run after it.
 * Session saves are serialised by a semaphore gate.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MarkView.Avalonia;
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core.Commands;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class MainWindow
{
    /// <summary>
    /// Persist the current dashboard UI state (selected card ids, last
    /// selected card, open document and its back stack, archived column
    /// collapsed flag) into the project's shell session.
    ///
    /// <see cref="_shellSessionGate"/> serialises concurrent writers so two
    /// overlapping load-modify-save sequences can't race.
    /// </summary>
    private async Task SaveShellSessionAsync()
    {
        // With no project open there is nothing to persist, and this returns before the gate is
        // taken, so no release is owed.
        if (string.IsNullOrWhiteSpace(_currentProjectRoot))
            return;
        // The root is copied to a local so the load, the save and the log all use one value even
        // if the field changes during the awaits.
        var projectRoot = _currentProjectRoot!;

        // The wait sits outside the try, so the finally's Release runs only once the gate is
        // actually held.
        await _shellSessionGate.WaitAsync();
        try
        {
            // When the host shows another view, the dashboard is null: the selection is saved as
            // an empty list and the last selected id as null.
            var dashboard = _dashboardContentHost.Content as DashboardView;
            var docsDoc = _cardDocumentPane.CurrentDocument;
            // The stored session is loaded first, so any field not assigned here keeps its saved
            // value.
            var next = await _projects.LoadShellSessionAsync(projectRoot);
            next.SelectedCardIds = dashboard?.SelectedCardIds.ToList() ?? new();
            next.LastSelectedCardId = dashboard?.LastSelectedCardId;
            next.DocsPaneOpen = docsDoc is not null;
            next.CurrentDocument = docsDoc is null ? null : new()
            {
                CardId = string.IsNullOrWhiteSpace(docsDoc.CardId) ? null : docsDoc.CardId,
                RelativePath = docsDoc.RelativePath,
                Anchor = docsDoc.Anchor,
            };
            // Each back-stack entry is mapped the same way as the current document, keeping the
            // pane's oldest-first order.
            next.DocumentBackStack = _cardDocumentPane.BackStackOldestFirst.Select(doc => new ProjectShellDocumentRef
            {
                CardId = string.IsNullOrWhiteSpace(doc.CardId) ? null : doc.CardId,
                RelativePath = doc.RelativePath,
                Anchor = doc.Anchor,
            }).ToList();
            // Collapsed flag is only meaningful while the dashboard
            // is the active surface (non-null).
            if (dashboard is not null)
                next.ArchivedColumnCollapsed = dashboard.ArchivedColumnCollapsed;
            await _projects.SaveShellSessionAsync(projectRoot, next);
        }
        catch (Exception ex)
        {
            // A failed save is logged with the project root and not rethrown.
            await DodaluLog.ErrorAsync(
                "Could not save shell session",
                ex,
                new Dictionary<string, string?> { ["projectRoot"] = projectRoot });
        }
        finally
        {
            // This runs even after a failure, so later saves are not blocked.
            _shellSessionGate.Release();
        }
    }

    async Task SetInitialEstimateAsync(string projectRoot, string cardId, decimal? estimate)
    {
        await _mediator.Send<SetCardInitialEstimateResult>(new SetCardInitialEstimateRequest(
            projectRoot,
            cardId,
            estimate));

        // Every mediator command in this file is followed by this refresh, so the work faces show
        // the change.
        await RefreshWorkFacesAsync(projectRoot);
    }

    async Task<WorkEntry?> AddWorkFaceEntryAsync(string projectRoot, string cardId, AddWorkDialogResult result)
    {
        var response = await _mediator.Send<AddWorkEntryResult>(new AddWorkEntryRequest(
            ProjectRoot: projectRoot,
            CardId: cardId,
            Date: result.Date,
            Time: result.Time,
            Spent: result.Spent,
            Remaining: result.Remaining));

        await RefreshWorkFacesAsync(projectRoot);
        // The entry may be null, as the nullable return type allows.
        return response.Entry;
    }

    async Task<WorkEntry?> EditWorkFaceEntryAsync(
        string projectRoot,
        string cardId,
        string entryId,
        AddWorkDialogResult result)
    {
        var response = await _mediator.Send<UpdateWorkEntryResult>(new UpdateWorkEntryRequest(
            ProjectRoot: projectRoot,
            CardId: cardId,
            EntryId: entryId,
            Date: result.Date,
            Time: result.Time,
            ClearTime: result.Time is null,
            Spent: result.Spent,
            Remaining: result.Remaining));

        await RefreshWorkFacesAsync(projectRoot);
        return response.Entry;
    }

    async Task DeleteWorkFaceEntryAsync(string projectRoot, string cardId, string entryId)
    {
        await _mediator.Send<DeleteWorkEntryResult>(new DeleteWorkEntryRequest(
            ProjectRoot: projectRoot,
            CardId: cardId,
            EntryId: entryId));

        await RefreshWorkFacesAsync(projectRoot);
    }

    async Task<IReadOnlyList<CardAttachment>> AddAttachmentsAsync(
        string projectRoot,
        string cardId,
        IReadOnlyList<string> paths,
        string source)
    {
        // Watcher reloads are suppressed for up to an hour before the attachment files are
        // written. The same suppress, write, capture sequence is used by the other two attachment
        // methods.
        _projectStateWatcher.SuppressReloadsFor(TimeSpan.FromHours(1));
        var added = await _cardAttachments.AddFilesAsync(
            projectRoot,
            cardId,
            paths,
            source: source);
        await CaptureBoardStateAfterLocalWriteAsync(projectRoot);
        return added;
    }

    async Task<CardAttachment> AddClipboardImageAttachmentAsync(string projectRoot, string cardId, byte[] bytes, string? @extension)
    {
        _projectStateWatcher.SuppressReloadsFor(TimeSpan.FromHours(1));
        var added = await _cardAttachments.AddImageBytesAsync(
            projectRoot,
            cardId,
            bytes,
            extension: @extension,
            source: "paste");
        await CaptureBoardStateAfterLocalWriteAsync(projectRoot);
        return added;
    }

    async Task RemoveAttachmentAsync(string projectRoot, string cardId, string relativePath, bool deleteFile)
    {
        _projectStateWatcher.SuppressReloadsFor(TimeSpan.FromHours(1));
        await _cardAttachments.RemoveAsync(
            projectRoot,
            cardId,
            relativePath,
            deleteFile);
        // Board state is captured after the removal, whether or not the file itself was deleted.
        await CaptureBoardStateAfterLocalWriteAsync(projectRoot);
    }
}
