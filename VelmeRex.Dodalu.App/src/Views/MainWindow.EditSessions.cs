/*
 * Holds the short-lived edit sessions MainWindow uses while the user renames the project title or
 * edits a card. A title session finishes once, through Enter, focus loss or Escape, and it clears
 * the window's tracking only while its box is still the tracked one. A card editor session sends
 * live patches through the dashboard controller and updates its working copy of the card. Before
 * each local write it suppresses project-state reloads, and after attachment writes it captures
 * the board state again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;
using Avalonia.Controls;
using Avalonia.Input;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// A blank or whitespace card id becomes null, so the shell reference never carries an empty
    /// id; the path and anchor are copied unchanged.
    /// </summary>
    private static ProjectShellDocumentRef ToShellDocumentRef(CardDocumentInfo doc) =>
        new ProjectShellDocumentRef
        {
            CardId = string.IsNullOrWhiteSpace(doc.CardId) ? null : doc.CardId,
            RelativePath = doc.RelativePath,
            Anchor = doc.Anchor
        };

    private sealed class ProjectTitleEditSession
    {
        /// <summary>
        /// Set by the first Commit or Escape. After that, Commit, Escape and FocusBox do nothing,
        /// so a focus loss that follows Enter does not save the name a second time.
        /// </summary>
        public bool Committed;
        public MainWindow Owner = null!;
        public TextBox Box = null!;

        internal void Commit()
        {
            if (Committed)
            {
                return;
            }
            Committed = true;
            // The window may already be tracking a newer edit box, so tracking is cleared only if
            // this session's box is still the tracked one.
            if (Owner._projectTitleEditBox == Box)
            {
                Owner.ClearProjectTitleEditTracking();
            }
            var name = Box.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(name))
            {
                // An empty entry falls back to the project folder's name; for example, a root
                // ending in "Notes" gives "Notes".
                name = new DirectoryInfo(Owner._currentProjectRoot).Name;
            }
            Owner._projectDisplayName = name;
            Owner.UpdateProjectTitleDisplay(true);
            Owner.RefreshWindowTitle();
            Owner.PersistProjectDisplayNameAsync(name);
        }

        internal void OnLostFocus(object? sender, FocusChangedEventArgs e)
        {
            Commit();
        }

        internal void OnKeyDown(object? sender, KeyEventArgs args)
        {
            if (args.Key == Key.Enter)
            {
                Commit();
                args.Handled = true;
                return;
            }
            // Escape cancels the edit. It marks the session finished and redraws the title without
            // changing _projectDisplayName.
            if (args.Key == Key.Escape)
            {
                if (Committed)
                {
                    return;
                }
                Committed = true;
                if (Owner._projectTitleEditBox == Box)
                {
                    Owner.ClearProjectTitleEditTracking();
                }
                Owner.UpdateProjectTitleDisplay(true);
                args.Handled = true;
            }
        }

        internal void FocusBox()
        {
            // A session that has finished or been replaced must not take focus away from the
            // current box.
            if (Committed || Owner._projectTitleEditBox != Box)
            {
                return;
            }
            Box.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
            Box.SelectAll();
        }
    }

    private sealed class CardEditContext
    {
        public CardRecord Card = null!;
        public MainWindow Owner = null!;
        public string ProjectRoot = null!;

        /// <summary>
        /// Ids compare case-insensitively, so "C1" and "c1" count as the same card.
        /// </summary>
        internal bool IsSameCard(CardRecord candidate) =>
            string.Equals(candidate.Id, Card.Id, StringComparison.OrdinalIgnoreCase);

        internal async Task<bool> ConfirmAttachmentCopyAsync(IReadOnlyList<AttachmentCopySizing.Entry> entries, Control launcher) =>
            await Owner.ConfirmAttachmentCopyAsync(ProjectRoot, entries, launcher);
    }

    private sealed partial class CardEditorSession
    {
        public string? InitialBackingDoc;
        public CardRecord Working = null!;
        public CardEditContext Context = null!;

        internal async Task ApplyLiveEditAsync(CardLiveEditPatch patch)
        {
            // A document change counts only when the patch names a non-blank path that differs,
            // after normalization, from the last known one. Clearing the document does not count
            // as a change.
            var backingDocChanged = !string.IsNullOrWhiteSpace(patch.BackingDoc)
                && !string.Equals(NormalizeOptionalPath(patch.BackingDoc), NormalizeOptionalPath(InitialBackingDoc), StringComparison.OrdinalIgnoreCase);
            if (backingDocChanged)
            {
                // Moving the baseline forward means a later patch with the same path is not
                // flagged as a change again.
                InitialBackingDoc = patch.BackingDoc;
            }
            var owner = Context.Owner;
            owner._projectStateWatcher.SuppressReloadsFor(TimeSpan.FromHours(1));
            var previousBackingDoc = Working.BackingDoc;
            // The controller is called only when fields differ. Working is updated after the
            // result is applied, so the old BackingDoc is still available to build the update.
            if (!CardFieldsMatch(Working, patch))
            {
                await owner.ApplyDashboardCardCommandResultAsync(
                    Context.ProjectRoot,
                    await owner._dashboardController.UpdateCardAsync(Context.ProjectRoot, Working, patch.Title, patch.Summary, patch.BackingDoc, patch.TagIds, null, backingDocChanged));
                Working.Title = patch.Title;
                Working.Summary = patch.Summary;
                Working.BackingDoc = patch.BackingDoc;
                Working.Tags = patch.TagIds.ToList();
            }
            // The stage is checked on every patch, separately from the other fields.
            await owner.ApplyLiveStageIfChangedAsync(Context.ProjectRoot, Working, patch.StageId);
            // If the patch clears the document, and the old one was a versioned markdown path that
            // no longer exists on disk, any open view of it is closed.
            if (string.IsNullOrWhiteSpace(patch.BackingDoc)
                && BackingDocumentConventions.IsVersionedMarkdownPath(previousBackingDoc)
                && !BackingDocumentExists(Context.ProjectRoot, previousBackingDoc))
            {
                owner.CloseCardDocumentIfShowing(previousBackingDoc);
            }
        }

        internal async Task OpenBackingDocumentAsync()
        {
            // State is reloaded from disk instead of using Working, so the stored card is the one
            // opened. If that card is gone, nothing opens.
            var state = await Context.Owner._projects.LoadStateAsync(Context.ProjectRoot);
            var card = state.Cards.FirstOrDefault(IsWorkingCard);
            if (card != null)
            {
                await Context.Owner.OpenCardDocumentAsync(Context.ProjectRoot, card);
            }
        }

        internal bool IsWorkingCard(CardRecord candidate) =>
            string.Equals(candidate.Id, Working.Id, StringComparison.OrdinalIgnoreCase);

        internal async Task SetAttachmentShowOnFaceAsync(string relativePath, bool showOnFace)
        {
            var owner = Context.Owner;
            // Reloads are suppressed before the write, and the board state is captured afterwards,
            // so this change is not treated as an outside edit.
            owner._projectStateWatcher.SuppressReloadsFor(TimeSpan.FromHours(1));
            await owner._cardAttachments.SetShowOnFaceAsync(Context.ProjectRoot, Working.Id, relativePath, showOnFace);
            await owner.CaptureBoardStateAfterLocalWriteAsync(Context.ProjectRoot);
        }

        internal async Task ReorderAttachmentsAsync(IReadOnlyList<string> paths)
        {
            var owner = Context.Owner;
            owner._projectStateWatcher.SuppressReloadsFor(TimeSpan.FromHours(1));
            await owner._cardAttachments.ReorderAsync(Context.ProjectRoot, Working.Id, paths);
            await owner.CaptureBoardStateAfterLocalWriteAsync(Context.ProjectRoot);
        }
    }
}
