/*
 * Copies selected cards out of a board into a clipboard payload, and pastes such a payload into a
 * board either by moving the cards in place or by recreating them under new ids. BuildPayloadAsync
 * reads the board state, the work file, spec markdown and attachment paths, and nests each
 * bucket's children under their bucket item. PasteAsync sends a cut onto the same project to
 * MoveSameBoardAsync and everything else to CopyIntoBoardAsync. CopyIntoBoardAsync creates all
 * cards in one state update, then writes the queued spec files, attachments and estimates against
 * a freshly loaded state. For a cross-board cut, RemoveSourcesAsync archives or deletes the
 * originals as the final step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.Core;

/// <summary>
/// Cut/copy/paste within a board or across boards. Same-board paste of a cut converts to a board move.
/// </summary>
public sealed class CardClipboardOperations
{
    private readonly DodaluBoardStore _store;
    private readonly DodaluWorkStore _workStore;
    private readonly CardAttachmentService _attachments;

    /// <summary>
    /// Builds its own work store and attachment service around the given board store.
    /// </summary>
    public CardClipboardOperations(DodaluBoardStore store)
        : this(store, new DodaluWorkStore(), new CardAttachmentService(store))
    {
    }

    public CardClipboardOperations(
        DodaluBoardStore store,
        DodaluWorkStore workStore,
        CardAttachmentService attachments)
    {
        _store = store;
        _workStore = workStore;
        _attachments = attachments;
    }

    /// <summary>
    /// Anything other than "cut" (case-insensitive) is recorded as "copy". Selected ids are
    /// trimmed, blanks are dropped and matching ignores case, so "C1 " and "c1" count as one
    /// selection.
    /// </summary>
    public async Task<CardClipboardPayload> BuildPayloadAsync(
        string projectRoot,
        IReadOnlyList<string> selectedCardIds,
        string mode,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
        ArgumentNullException.ThrowIfNull(selectedCardIds);

        var state = await _store.LoadStateAsync(projectRoot, cancellationToken);
        var work = await _workStore.LoadAsync(projectRoot, cancellationToken);
        var selected = selectedCardIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Building this dictionary throws if two card ids differ only by case, so ids must be
        // unique ignoring case.
        var byId = state.Cards.ToDictionary(card => card.Id, StringComparer.OrdinalIgnoreCase);
        // Top-level items are ordered by Index, then Id. A card is left out here when its parent
        // is a selected bucket, because capturing that bucket already includes it as a child.
        // Example: selecting bucket 5 and its child 7 gives a single root, 5, with 7 nested inside
        // it.
        var roots = state.Cards
            .OrderBy(c => c.Index)
            .ThenBy(c => c.Id, StringComparer.OrdinalIgnoreCase)
            .Where(c => selected.Contains(c.Id))
            .Where(c => c.Parent is null
                || !string.Equals(c.Parent.Type, "bucket", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(c.Parent.Id)
                || !selected.Contains(c.Parent.Id))
            .ToList();

        // Filled by every CaptureItemAsync call, nested ones included, so the tag list below
        // covers tags used anywhere in the payload.
        var tagTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var items = new List<CardClipboardItem>();
        foreach (var root in roots)
        {
            items.Add(await CaptureItemAsync(
                projectRoot,
                state,
                work,
                root,
                byId,
                selected,
                includeUnselectedChildren: true,
                tagTitles,
                cancellationToken));
        }

        // Keeps board tags whose title or id was collected. A blank title falls back to the id and
        // a blank colour to "#64b5f6". Duplicates by title, ignoring case, keep the first entry.
        var tags = state.Tags
            .Where(tag => tagTitles.Contains(tag.Title) || tagTitles.Contains(tag.Id))
            .Select(tag => new CardClipboardTag
            {
                Title = string.IsNullOrWhiteSpace(tag.Title) ? tag.Id : tag.Title,
                Color = string.IsNullOrWhiteSpace(tag.Color) ? "#64b5f6" : tag.Color
            })
            .GroupBy(tag => tag.Title, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();

        // The source root is stored as a full path, so a later paste can compare it with the
        // destination root.
        return new CardClipboardPayload
        {
            Mode = string.Equals(mode, "cut", StringComparison.OrdinalIgnoreCase) ? "cut" : "copy",
            SourceProjectRoot = Path.GetFullPath(projectRoot),
            SourceProjectId = state.ProjectId,
            SourceSpecDocumentsDirectory = state.SpecDocumentsDirectory,
            Items = items,
            Tags = tags
        };
    }

    /// <summary>
    /// Walks every item, nested children included, and adds up attachment sizes. Entries with no
    /// absolute path are skipped, and measuring errors are swallowed, so the total only counts the
    /// paths that could be measured.
    /// </summary>
    public static long MeasureDeepCopyBytes(CardClipboardPayload payload)
    {
        long total = 0;
        foreach (var item in EnumerateItems(payload.Items))
        {
            foreach (var attachment in item.Attachments)
            {
                if (string.IsNullOrWhiteSpace(attachment.AbsolutePath))
                {
                    continue;
                }

                try
                {
                    total += AttachmentCopySizing.MeasureBytes(attachment.AbsolutePath!);
                }
                catch
                {
                    // Skip missing or inaccessible paths when estimating.
                }
            }
        }

        return total;
    }

    /// <summary>
    /// Pastes into <paramref name="destinationProjectRoot"/> at the requested insert position.
    /// Cut + same board performs a move instead of copying.
    /// </summary>
    public async Task<CardClipboardPasteResult> PasteAsync(
        string destinationProjectRoot,
        CardClipboardPayload payload,
        CardClipboardPasteTarget target,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationProjectRoot);
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(target);

        // An empty payload returns a failed result instead of throwing.
        if (payload.Items.Count == 0)
        {
            return new CardClipboardPasteResult { Ok = false, Error = "Clipboard has no cards." };
        }

        // Same board and cut moves the cards. Same board and copy creates new cards and removes
        // nothing. Another board and copy creates cards with crossBoard set. Another board and cut
        // does the same and then removes the sources.
        var sameBoard = payload.IsSameProject(destinationProjectRoot);
        if (sameBoard && payload.IsCut)
        {
            return await MoveSameBoardAsync(destinationProjectRoot, payload, target, cancellationToken);
        }

        return await CopyIntoBoardAsync(
            destinationProjectRoot,
            payload,
            target,
            crossBoard: !sameBoard,
            removeSourcesAfter: !sameBoard && payload.IsCut,
            cancellationToken);
    }

    /// <summary>
    /// Only the top-level ids are passed to MoveCardsBefore. Nested children keep pointing at their
    /// bucket, whose id stays the same.
    /// </summary>
    private async Task<CardClipboardPasteResult> MoveSameBoardAsync(
        string projectRoot,
        CardClipboardPayload payload,
        CardClipboardPasteTarget target,
        CancellationToken cancellationToken)
    {
        var rootIds = payload.Items.Select(item => item.SourceId).ToList();
        var moved = await _store.UpdateStateAsync(projectRoot, board =>
        {
            // Clears the archive flag on every payload card that is still on the board, nested
            // ones included. Ids that are no longer present are skipped.
            foreach (var id in EnumerateItems(payload.Items).Select(i => i.SourceId))
            {
                var card = board.Cards.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
                if (card is not null)
                {
                    card.IsArchived = false;
                    card.ArchivedAtUtc = null;
                }
            }

            if (!DodaluBoardRules.MoveCardsBefore(board, rootIds, target.Parent, target.BeforeCardId))
            {
                return DodaluBoardUpdate<CardClipboardPasteResult>.Save(new CardClipboardPasteResult
                {
                    Ok = true,
                    WasSameBoardMove = true,
                    ConvertedCutToCopy = true,
                    MovedCardIds = rootIds
                });
            }

            return DodaluBoardUpdate<CardClipboardPasteResult>.Save(new CardClipboardPasteResult
            {
                Ok = true,
                WasSameBoardMove = true,
                ConvertedCutToCopy = true,
                MovedCardIds = rootIds
            });
        }, cancellationToken);

        // Returns the result object that was built inside the state update.
        return moved.Result;
    }

    /// <summary>
    /// Phase one creates every card inside a single board update. Phase two then performs file and
    /// work-store writes one card at a time. Each failure adds a message to failures, and the
    /// method keeps going.
    /// </summary>
    private async Task<CardClipboardPasteResult> CopyIntoBoardAsync(
        string destinationProjectRoot,
        CardClipboardPayload payload,
        CardClipboardPasteTarget target,
        bool crossBoard,
        bool removeSourcesAfter,
        CancellationToken cancellationToken)
    {
        var failures = new List<string>();
        var createdIds = new List<string>();
        // Maps source ids to newly allocated ids. CreateItemTree fills it, and it is used below to
        // collect the ids of created children.
        var idMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Spec, attachment and estimate work is only queued while the board update runs. It is
        // carried out after the new cards have been saved.
        var pendingSpecs = new List<(string NewId, string Markdown, string OldId, bool Rewrite)>();
        var pendingAttachments = new List<(string NewId, CardClipboardItem Item, bool CrossBoard)>();
        var pendingEstimates = new List<(string NewId, decimal Estimate)>();

        var create = await _store.UpdateStateAsync(destinationProjectRoot, board =>
        {
            // Tags from the payload are made sure to exist on the destination board before any
            // card is created and tagged by title.
            EnsureTags(board, payload.Tags);
            // A bucket target must exist, and no top-level item may be a bucket. These exceptions
            // are thrown outside the per-root try, so they abort the whole paste.
            if (string.Equals(target.Parent.Type, "bucket", StringComparison.OrdinalIgnoreCase))
            {
                if (!DodaluBoardRules.IsBucket(DodaluBoardRules.FindCard(board, target.Parent.Id)))
                {
                    throw new InvalidOperationException($"Paste target bucket '{target.Parent.Id}' was not found.");
                }

                if (payload.Items.Any(item => string.Equals(item.Kind, "bucket", StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidOperationException("Buckets cannot be placed inside buckets.");
                }
            }
            else
            {
                DodaluBoardRules.EnsureStageExists(board, target.Parent.Id);
            }

            var newRoots = new List<string>();
            foreach (var root in payload.Items)
            {
                // One failing root is recorded as "Title: message", and the remaining roots are
                // still created.
                try
                {
                    var newId = CreateItemTree(
                        board,
                        root,
                        target.Parent,
                        crossBoard,
                        idMap,
                        pendingSpecs,
                        pendingAttachments,
                        pendingEstimates);
                    newRoots.Add(newId);
                    createdIds.Add(newId);
                    // Adds the direct children of the root through idMap. The root and its
                    // children are the ids reported as created.
                    foreach (var child in root.Children)
                    {
                        if (idMap.TryGetValue(child.SourceId, out var mapped))
                        {
                            createdIds.Add(mapped);
                        }
                    }
                }
                catch (Exception ex)
                {
                    failures.Add($"{root.Title}: {ex.Message}");
                }
            }

            // When no root succeeded, NoChange(false) is returned and nothing is saved.
            if (newRoots.Count == 0)
            {
                return DodaluBoardUpdate<bool>.NoChange(false);
            }

            // Places all new roots under the target parent, before BeforeCardId.
            DodaluBoardRules.MoveCardsBefore(board, newRoots, target.Parent, target.BeforeCardId);
            return DodaluBoardUpdate<bool>.Save(true);
        }, cancellationToken);

        // Nothing was created, so the method fails. The messages are joined with "; ", or "Nothing
        // was pasted." is used when there are none.
        if (!create.Result && createdIds.Count == 0)
        {
            return new CardClipboardPasteResult
            {
                Ok = false,
                Error = failures.Count > 0 ? string.Join("; ", failures) : "Nothing was pasted.",
                Failures = failures
            };
        }

        // Reloaded after the save so the card lookups in WriteSpecAsync and
        // ApplyAttachmentsForCopyAsync can find the new cards.
        var destState = await _store.LoadStateAsync(destinationProjectRoot, cancellationToken);
        foreach (var (newId, markdown, oldId, rewrite) in pendingSpecs)
        {
            try
            {
                await WriteSpecAsync(destinationProjectRoot, destState, newId, markdown, oldId, rewrite, payload.SourceSpecDocumentsDirectory, cancellationToken);
            }
            catch (Exception ex)
            {
                failures.Add($"Spec {newId}: {ex.Message}");
            }
        }

        // Set by any attachment failure. When set, source removal is skipped for a cross-board
        // cut.
        var attachmentsFailed = false;
        foreach (var (newId, item, attachmentsCrossBoard) in pendingAttachments)
        {
            try
            {
                await ApplyAttachmentsForCopyAsync(destinationProjectRoot, destState, newId, item, attachmentsCrossBoard, cancellationToken);
            }
            catch (Exception ex)
            {
                failures.Add($"Attachments {newId}: {ex.Message}");
                attachmentsFailed = true;
            }
        }

        // Estimates are only written when the destination board uses effort. Otherwise the queued
        // values are dropped.
        if (destState.Features.UsesEffort)
        {
            foreach (var (newId, estimate) in pendingEstimates)
            {
                try
                {
                    await _workStore.UpdateAsync(destinationProjectRoot, file =>
                    {
                        // Creates a work log for the new card if it has none.
                        if (!file.Cards.TryGetValue(newId, out var log))
                        {
                            log = new CardWorkLog();
                            file.Cards[newId] = log;
                        }

                        log.InitialEstimate = estimate;
                        return true;
                    }, cancellationToken);
                }
                catch (Exception ex)
                {
                    failures.Add($"Effort {newId}: {ex.Message}");
                }
            }
        }

        var removed = new List<string>();
        // Sources are removed only after everything else has been attempted, and not at all when an
        // attachment failed to copy. If removal fails, the cards exist on both boards and the
        // failure is reported.
        if (removeSourcesAfter && !attachmentsFailed)
        {
            try
            {
                removed.AddRange(await RemoveSourcesAsync(payload, cancellationToken));
            }
            catch (Exception ex)
            {
                failures.Add($"Remove sources: {ex.Message}");
            }
        }

        // Ok stays true once any card was created, even if later steps failed. Those failures are
        // listed in Failures.
        return new CardClipboardPasteResult
        {
            Ok = createdIds.Count > 0,
            ConvertedCutToCopy = payload.IsCut,
            CreatedCardIds = createdIds,
            RemovedSourceIds = removed,
            Failures = failures,
            Error = failures.Count > 0 && createdIds.Count == 0 ? string.Join("; ", failures) : null
        };
    }

    /// <summary>
    /// Collects every payload id, nested ones included, without duplicates. The source board's
    /// UsesCardArchive flag decides whether sources are archived or deleted.
    /// </summary>
    private async Task<IReadOnlyList<string>> RemoveSourcesAsync(CardClipboardPayload payload, CancellationToken cancellationToken)
    {
        var sourceRoot = payload.SourceProjectRoot;
        var ids = EnumerateItems(payload.Items).Select(i => i.SourceId).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var state = await _store.LoadStateAsync(sourceRoot, cancellationToken);
        if (state.Features.UsesCardArchive)
        {
            var archived = await _store.UpdateStateAsync(sourceRoot, board =>
            {
                // The ids are widened with DodaluBoardRules.ExpandBucketCascadeIds before cards
                // are matched.
                var cascade = DodaluBoardRules.ExpandBucketCascadeIds(board, ids).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var archivedIds = new List<string>();
                var now = DateTimeOffset.UtcNow;
                foreach (var card in board.Cards.Where(c => cascade.Contains(c.Id)))
                {
                    // Only cards not already archived get the shared timestamp and are reported.
                    // If none changed, NoChange returns an empty list.
                    if (!card.IsArchived)
                    {
                        card.IsArchived = true;
                        card.ArchivedAtUtc = now;
                        archivedIds.Add(card.Id);
                    }
                }

                if (archivedIds.Count != 0)
                {
                    return DodaluBoardUpdate<List<string>>.Save(archivedIds);
                }

                return DodaluBoardUpdate<List<string>>.NoChange(new List<string>());
            }, cancellationToken);

            return archived.Result;
        }

        // Records each Id and BackingDoc before the cards are removed, because file cleanup below
        // needs them after the records are gone.
        var deleted = await _store.UpdateStateAsync(sourceRoot, board =>
        {
            var cascade = DodaluBoardRules.ExpandBucketCascadeIds(board, ids).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var toDelete = board.Cards.Where(c => cascade.Contains(c.Id)).ToList();
            if (toDelete.Count == 0)
            {
                return DodaluBoardUpdate<List<(string Id, string BackingDoc)>>.NoChange(new List<(string Id, string BackingDoc)>());
            }

            var reaped = toDelete.Select(c => (c.Id, c.BackingDoc)).ToList();
            board.Cards.RemoveAll(c => cascade.Contains(c.Id));
            return DodaluBoardUpdate<List<(string Id, string BackingDoc)>>.Save(reaped);
        }, cancellationToken);

        // Owned files are deleted and work-log entries dropped only after the board save. The spec
        // folder comes from the state loaded before the update.
        if (deleted.Result.Count > 0)
        {
            var specDir = state.SpecDocumentsDirectory;
            foreach (var item in deleted.Result)
            {
                CardAttachmentService.DeleteCardOwnedFiles(sourceRoot, specDir, item.Id, item.BackingDoc);
            }

            await _workStore.UpdateAsync(sourceRoot, file =>
            {
                foreach (var (id, _) in deleted.Result)
                {
                    file.Cards.Remove(id);
                }

                return true;
            }, cancellationToken);
        }

        return deleted.Result.Select(x => x.Id).ToList();
    }

    /// <summary>
    /// Builds one card and, for a bucket, its children, and adds them to the in-memory board. The
    /// card is added before its children, so each later CardIds.AllocateNextId call runs against a
    /// board that already holds it. Files and estimates are only queued here.
    /// </summary>
    private string CreateItemTree(
        DodaluState board,
        CardClipboardItem item,
        CardParent parent,
        bool crossBoard,
        IDictionary<string, string> idMap,
        ICollection<(string NewId, string Markdown, string OldId, bool Rewrite)> pendingSpecs,
        ICollection<(string NewId, CardClipboardItem Item, bool CrossBoard)> pendingAttachments,
        ICollection<(string NewId, decimal Estimate)> pendingEstimates)
    {
        var newId = CardIds.AllocateNextId(board);
        idMap[item.SourceId] = newId;
        var isBucket = string.Equals(item.Kind, "bucket", StringComparison.OrdinalIgnoreCase);
        // A blank title becomes "Untitled card". The title is trimmed and truncated to 80
        // characters.
        var title = DodaluBoardRules.Truncate(string.IsNullOrWhiteSpace(item.Title) ? "Untitled card" : item.Title.Trim(), 80);

        // An Index of zero or less becomes 10. Buckets and blank summaries store no summary. Tags
        // start empty and are filled by ApplyToCard. Attachments stay null until
        // ApplyAttachmentsForCopyAsync sets them.
        var card = new CardRecord
        {
            Id = newId,
            Title = title,
            Kind = isBucket ? "bucket" : "card",
            Parent = parent.Clone(),
            Index = item.Index > 0 ? item.Index : 10,
            Summary = isBucket ? null : (string.IsNullOrWhiteSpace(item.Summary) ? null : item.Summary),
            Tags = new List<string>(),
            IsArchived = false,
            ArchivedAtUtc = null,
            Attachments = null
        };

        if (isBucket)
        {
            // This check fires for a bucket nested inside a pasted bucket, or a bucket pasted into
            // a bucket. The caller records it as a failure for that root.
            if (!string.Equals(parent.Type, "stage", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Buckets must paste into a stage.");
            }

            DodaluBoardRules.SetParentStage(card, parent.Id);
        }
        else if (string.Equals(parent.Type, "bucket", StringComparison.OrdinalIgnoreCase))
        {
            DodaluBoardRules.SetParentBucket(card, parent.Id);
        }
        else
        {
            DodaluBoardRules.SetParentStage(card, parent.Id);
        }

        TagAssignment.ApplyToCard(board, card, item.TagTitles, null, null);

        // Buckets carry no spec, attachments or estimate.
        if (!isBucket)
        {
            if (item.Attachments.Count > 0)
            {
                pendingAttachments.Add((newId, item, crossBoard));
            }

            // BackingDoc is preset to "{specDir}/{newId}.md", for example "specs/40.md". Links are
            // rewritten when pasting across boards or when any attachment lies in the folder
            // managed for the source id.
            if (item.HadSpec || !string.IsNullOrWhiteSpace(item.SpecMarkdown))
            {
                var specDir = DodaluBoardRules.NormalizeSpecDocumentsDirectory(board.SpecDocumentsDirectory);
                card.BackingDoc = $"{specDir}/{newId}.md";
                var rewrite = crossBoard || item.Attachments.Any(a =>
                    CardAttachmentService.IsDodaluManagedPath(board.SpecDocumentsDirectory, item.SourceId, a.RelativePath));
                // If a spec existed but its markdown is null, an empty file is still queued.
                pendingSpecs.Add((newId, item.SpecMarkdown ?? string.Empty, item.SourceId, rewrite));
            }

            // Only positive estimates are queued.
            if (item.InitialEstimate is { } estimate && estimate > 0)
            {
                pendingEstimates.Add((newId, estimate));
            }
        }

        board.Cards.Add(card);

        if (isBucket)
        {
            // Children are created under the new bucket in Index order, then by SourceId.
            var childParent = CardParent.ForBucket(newId);
            foreach (var child in item.Children.OrderBy(c => c.Index).ThenBy(c => c.SourceId))
            {
                CreateItemTree(board, child, childParent, crossBoard, idMap, pendingSpecs, pendingAttachments, pendingEstimates);
            }
        }

        return newId;
    }

    /// <summary>
    /// The target path is the card's BackingDoc, or "{specDir}/{newId}.md" when that is blank. The
    /// directory is created, then the markdown is written as UTF-8. If the normalized path differs
    /// from the stored BackingDoc, the stored value is updated in a separate board update.
    /// </summary>
    private async Task WriteSpecAsync(
        string projectRoot,
        DodaluState state,
        string newId,
        string markdown,
        string oldId,
        bool rewriteAttachmentPaths,
        string? sourceSpecDocumentsDirectory,
        CancellationToken cancellationToken)
    {
        var card = DodaluBoardRules.FindCard(state, newId);
        var specDir = DodaluBoardRules.NormalizeSpecDocumentsDirectory(state.SpecDocumentsDirectory);
        var relative = string.IsNullOrWhiteSpace(card.BackingDoc)
            ? $"{specDir}/{newId}.md"
            : BackingDocumentConventions.NormalizePath(card.BackingDoc);
        // Forward slashes in the stored path become the platform separator before it is combined
        // with the project root.
        var absolute = Path.GetFullPath(Path.Combine(projectRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        var directory = Path.GetDirectoryName(absolute);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var content = markdown ?? string.Empty;
        // Every reference to "{sourceSpecDir}/{oldId}" is changed to point at the new card's folder.
        // Example: with both spec dirs "specs", old "12" and new "40", "specs/12/a.png" becomes
        // "specs/40/a.png". The match is a plain prefix, so "specs/120" would also become
        // "specs/400".
        if (rewriteAttachmentPaths && !string.IsNullOrWhiteSpace(oldId))
        {
            content = RewriteSpecAttachmentPaths(content, state.SpecDocumentsDirectory, oldId, newId, sourceSpecDocumentsDirectory);
        }

        await File.WriteAllTextAsync(absolute, content, Encoding.UTF8, cancellationToken);

        if (!string.Equals(card.BackingDoc, relative, StringComparison.Ordinal))
        {
            await _store.UpdateStateAsync(projectRoot, board =>
            {
                var item = board.Cards.FirstOrDefault(c => string.Equals(c.Id, newId, StringComparison.OrdinalIgnoreCase));
                if (item is null)
                {
                    return DodaluBoardUpdate<bool>.NoChange(false);
                }

                item.BackingDoc = relative;
                return DodaluBoardUpdate<bool>.Save(true);
            }, cancellationToken);
        }
    }

    /// <summary>
    /// Builds the new card's attachment list and replaces it in a single board update.
    /// </summary>
    private async Task ApplyAttachmentsForCopyAsync(
        string projectRoot,
        DodaluState state,
        string newId,
        CardClipboardItem item,
        bool crossBoard,
        CancellationToken cancellationToken)
    {
        var mapped = new List<CardAttachment>();
        Exception? copyFailure = null;
        foreach (var attachment in item.Attachments)
        {
            if (string.IsNullOrWhiteSpace(attachment.RelativePath))
            {
                continue;
            }

            var relative = BackingDocumentConventions.NormalizePath(attachment.RelativePath);
            var dodaluManaged = CardAttachmentService.IsDodaluManagedPath(
                state.SpecDocumentsDirectory,
                item.SourceId,
                relative);

            // On the same board, attachments outside the managed folder are kept as links to the
            // same path. Their source defaults to "link".
            if (!crossBoard && !dodaluManaged)
            {
                mapped.Add(new CardAttachment
                {
                    Path = relative,
                    Source = attachment.Source ?? "link",
                    ShowOnFace = attachment.ShowOnFace,
                    AddedUtc = DateTimeOffset.UtcNow
                });
                continue;
            }

            // Anything else is copied into the new card's attachments folder. A source that is
            // missing or unreadable is skipped quietly; the first copy that fails is raised to the
            // caller as a failure once the copies that worked are recorded.
            if (string.IsNullOrWhiteSpace(attachment.AbsolutePath))
            {
                continue;
            }

            string sourceAbsolute;
            try
            {
                sourceAbsolute = Path.GetFullPath(attachment.AbsolutePath);
            }
            catch
            {
                continue;
            }

            if (!File.Exists(sourceAbsolute) && !Directory.Exists(sourceAbsolute))
            {
                continue;
            }

            var folder = CardAttachmentService.GetAttachmentsFolderAbsolute(projectRoot, state.SpecDocumentsDirectory, newId);
            Directory.CreateDirectory(folder);
            // Trailing separators are trimmed so that a directory path still produces its own
            // name.
            var originalName = Path.GetFileName(sourceAbsolute.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrWhiteSpace(originalName))
            {
                continue;
            }

            // A unique name is taken inside the card's folder, so an existing file is never
            // overwritten.
            var destinationName = CardAttachmentService.MakeUniqueFileNamePublic(folder, originalName);
            var destinationAbsolute = Path.Combine(folder, destinationName);
            try
            {
                if (Directory.Exists(sourceAbsolute))
                {
                    CardAttachmentService.CopyDirectoryPublic(sourceAbsolute, destinationAbsolute);
                }
                else
                {
                    File.Copy(sourceAbsolute, destinationAbsolute, overwrite: false);
                }
            }
            catch (Exception ex)
            {
                // Only the first copy exception is kept. Later failures are skipped without being
                // reported.
                copyFailure ??= ex;
                continue;
            }

            // Copied entries point into the new card's attachments folder. Their source defaults
            // to "drop".
            var destinationRelative = CardAttachmentService.GetAttachmentsFolderRelative(state.SpecDocumentsDirectory, newId) + "/" + destinationName;
            mapped.Add(new CardAttachment
            {
                Path = BackingDocumentConventions.NormalizePath(destinationRelative),
                Source = attachment.Source ?? "drop",
                ShowOnFace = attachment.ShowOnFace,
                AddedUtc = DateTimeOffset.UtcNow
            });
        }

        // If nothing mapped, the board is left as it is. The copy failure, if there was one, is
        // still raised.
        if (mapped.Count == 0)
        {
            if (copyFailure is not null)
            {
                throw copyFailure;
            }

            return;
        }

        // At most one attachment keeps ShowOnFace: the first image that had it set. Example: for
        // [a.txt face, b.png face, c.png face], a.txt is cleared because it is not an image, b.png
        // keeps the flag and c.png is cleared.
        var sawFaceImage = false;
        foreach (var entry in mapped)
        {
            if (!entry.ShowOnFace)
            {
                continue;
            }

            if (sawFaceImage || !CardAttachmentService.IsImagePath(entry.Path))
            {
                entry.ShowOnFace = false;
                continue;
            }

            sawFaceImage = true;
        }

        await _store.UpdateStateAsync(projectRoot, board =>
        {
            var card = board.Cards.FirstOrDefault(c => string.Equals(c.Id, newId, StringComparison.OrdinalIgnoreCase));
            if (card is null)
            {
                return DodaluBoardUpdate<bool>.NoChange(false);
            }

            card.Attachments = mapped;
            return DodaluBoardUpdate<bool>.Save(true);
        }, cancellationToken);
        // Raised after the working copies are saved, so the caller still records a failure and
        // holds back source removal.
        if (copyFailure is not null)
        {
            throw copyFailure;
        }
    }

    /// <summary>
    /// Captures one card, and recursively a bucket's children, into a clipboard item. Tag titles
    /// are added to the shared set along the way.
    /// </summary>
    private async Task<CardClipboardItem> CaptureItemAsync(
        string projectRoot,
        DodaluState state,
        DodaluWorkFile work,
        CardRecord card,
        IReadOnlyDictionary<string, CardRecord> byId,
        HashSet<string> selected,
        bool includeUnselectedChildren,
        HashSet<string> tagTitles,
        CancellationToken cancellationToken)
    {
        foreach (var tagId in card.Tags ?? [])
        {
            var definition = state.Tags.FirstOrDefault(t => string.Equals(t.Id, tagId, StringComparison.OrdinalIgnoreCase));
            if (definition is not null)
            {
                tagTitles.Add(string.IsNullOrWhiteSpace(definition.Title) ? definition.Id : definition.Title);
            }
        }

        var spec = (string?)null;
        var hadSpec = false;
        if (!DodaluBoardRules.IsBucket(card))
        {
            // When BackingDoc is blank, "{specDir}/{id}.md" is used if that file exists. HadSpec
            // is true only when the resolved file exists and is read.
            var resolved = card.BackingDoc;
            if (string.IsNullOrWhiteSpace(resolved))
            {
                var specDir = DodaluBoardRules.NormalizeSpecDocumentsDirectory(state.SpecDocumentsDirectory);
                var fallback = Path.Combine(projectRoot, specDir, card.Id + ".md");
                if (File.Exists(fallback))
                {
                    resolved = specDir + "/" + card.Id + ".md";
                }
            }

            if (!string.IsNullOrWhiteSpace(resolved))
            {
                var absolute = Path.GetFullPath(Path.Combine(projectRoot, resolved.Replace('/', Path.DirectorySeparatorChar)));
                if (File.Exists(absolute))
                {
                    hadSpec = true;
                    spec = await File.ReadAllTextAsync(absolute, Encoding.UTF8, cancellationToken);
                }
            }
        }

        var attachments = new List<CardClipboardAttachment>();
        foreach (var entry in card.Attachments ?? [])
        {
            if (string.IsNullOrWhiteSpace(entry.Path))
            {
                continue;
            }

            var relative = BackingDocumentConventions.NormalizePath(entry.Path);
            var absoluteEntry = Path.GetFullPath(Path.Combine(projectRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
            // IsDirectory reflects the disk at capture time. Attachments whose files are missing
            // are still captured with their paths.
            attachments.Add(new CardClipboardAttachment
            {
                RelativePath = relative,
                AbsolutePath = absoluteEntry,
                Source = entry.Source,
                ShowOnFace = entry.ShowOnFace,
                IsDirectory = Directory.Exists(absoluteEntry)
            });
        }

        decimal? estimate = null;
        if (work.Cards.TryGetValue(card.Id, out var log) && log.InitialEstimate is { } initial)
        {
            estimate = initial;
        }

        var item = new CardClipboardItem
        {
            SourceId = card.Id,
            Title = card.Title,
            Kind = DodaluBoardRules.IsBucket(card) ? "bucket" : "card",
            Summary = card.Summary,
            TagTitles = (card.Tags ?? [])
                .Select(id =>
                {
                    var t = state.Tags.FirstOrDefault(tag => string.Equals(tag.Id, id, StringComparison.OrdinalIgnoreCase));
                    return t is null ? id : !string.IsNullOrWhiteSpace(t.Title) ? t.Title : t.Id;
                })
                .ToList(),
            SpecMarkdown = spec,
            HadSpec = hadSpec,
            Attachments = attachments,
            InitialEstimate = estimate,
            Index = card.Index
        };

        // Children are the cards whose parent is this bucket, in Index then Id order. Each one is
        // captured recursively.
        if (DodaluBoardRules.IsBucket(card))
        {
            var children = state.Cards
                .Where(c => c.Parent?.IsBucket(card.Id) == true)
                .Where(c => includeUnselectedChildren || selected.Contains(c.Id))
                .OrderBy(c => c.Index)
                .ThenBy(c => c.Id, StringComparer.OrdinalIgnoreCase)
                .ToList();
            foreach (var child in children)
            {
                item.Children.Add(await CaptureItemAsync(
                    projectRoot,
                    state,
                    work,
                    child,
                    byId,
                    selected,
                    includeUnselectedChildren: true,
                    tagTitles,
                    cancellationToken));
            }
        }

        return item;
    }

    /// <summary>
    /// Tags with a blank title are skipped. All others are passed to TagAssignment.EnsureTag
    /// together with their colour.
    /// </summary>
    private static void EnsureTags(DodaluState board, IReadOnlyList<CardClipboardTag> tags)
    {
        foreach (var tag in tags)
        {
            if (string.IsNullOrWhiteSpace(tag.Title))
            {
                continue;
            }

            TagAssignment.EnsureTag(board, tag.Title, tag.Color);
        }
    }

    /// <summary>
    /// The source folder defaults to the destination spec folder. Example: source "docs",
    /// destination "specs", old id 12 and new id 40 turn "DOCS/12/a.png" into "specs/40/a.png",
    /// because matching ignores case.
    /// </summary>
    public static string RewriteSpecAttachmentPaths(string markdown, string specDocumentsDirectory, string oldId, string newId, string? sourceSpecDocumentsDirectory = null)
    {
        var dir = DodaluBoardRules.NormalizeSpecDocumentsDirectory(specDocumentsDirectory);
        var sourceDir = DodaluBoardRules.NormalizeSpecDocumentsDirectory(sourceSpecDocumentsDirectory ?? specDocumentsDirectory);
        // The markdown is returned unchanged when either id is blank or the two folders are the same.
        if (string.IsNullOrEmpty(markdown) || string.IsNullOrWhiteSpace(oldId) || string.IsNullOrWhiteSpace(newId)
            || (string.Equals(oldId, newId, StringComparison.OrdinalIgnoreCase) && string.Equals(dir, sourceDir, StringComparison.OrdinalIgnoreCase)))
        {
            return markdown;
        }

        var oldPrefix = $"{sourceDir}/{oldId}";
        var newPrefix = $"{dir}/{newId}";
        // The old prefix is escaped so it matches literally. "$" in the new prefix is doubled so
        // Regex.Replace does not read it as a group reference.
        return Regex.Replace(
            markdown,
            Regex.Escape(oldPrefix),
            newPrefix.Replace("$", "$$"),
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Yields items depth-first, each parent before its children. Example: [A{B,C}, D] gives A, B,
    /// C, D.
    /// </summary>
    private static IEnumerable<CardClipboardItem> EnumerateItems(IEnumerable<CardClipboardItem> roots)
    {
        foreach (var root in roots)
        {
            yield return root;
            foreach (var child in EnumerateItems(root.Children))
            {
                yield return child;
            }
        }
    }
}
