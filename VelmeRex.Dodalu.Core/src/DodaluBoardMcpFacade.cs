/*
 * Turns a named tool call with a JSON object of arguments into a typed request, sent through the
 * mediator or straight to the card document service or project catalog, then builds a new
 * JsonObject from the result, serializing nested models as indented JSON. Most handlers first
 * resolve projectRoot through the project locator and echo it back in the response. Shared static
 * helpers parse the arguments and throw InvalidOperationException when input is missing or
 * conflicting. Effort writes reload the board first to check a feature flag. Bucket moves read the
 * board before the move to turn order or placement into a "before" card id, and again afterwards
 * to return the moved card.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using VelmeRex.Dodalu.Core.Commands;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalChain;

namespace VelmeRex.Dodalu.Core;

/// <summary>
/// MCP-facing tool dispatcher for a Dodalu board. Maps tool names to mediator-backed
/// commands while keeping JSON serialization out of the core domain handlers.
/// </summary>
public sealed class DodaluBoardMcpFacade
{
    private readonly IMediator _mediator;
    private readonly CardBackingDocumentService _documents;
    private readonly DodaluProjectCatalog _catalog;
    /// <summary>
    /// Created once per facade and used for every nested SerializeToNode call, so all tool
    /// responses share the same indented formatting.
    /// </summary>
    private readonly JsonSerializerOptions _json = DodaluJsonOptions.Create(indented: true);

    public DodaluBoardMcpFacade(IMediator mediator, CardBackingDocumentService documents, DodaluProjectCatalog catalog)
    {
        _mediator = mediator;
        _documents = documents;
        _catalog = catalog;
    }

    public async Task<JsonObject> InvokeToolAsync(string name, JsonObject arguments)
    {
        // Dispatch is an exact, case-sensitive match on the tool name, and an unrecognised name
        // throws instead of returning an error object. FindProject is the only synchronous branch.
        return name switch
        {
            "dodalu_get_board" => await GetBoardAsync(arguments),
            "dodalu_list_cards" => await ListCardsAsync(arguments),
            "dodalu_list_tags" => await ListTagsAsync(arguments),
            "dodalu_create_card" => await CreateCardAsync(arguments),
            "dodalu_update_card" => await UpdateCardAsync(arguments),
            "dodalu_move_card" => await MoveCardAsync(arguments),
            "dodalu_put_cards_in_bucket" => await PutCardsInBucketAsync(arguments),
            "dodalu_delete_bucket" => await DeleteBucketAsync(arguments),
            "dodalu_validate_board" => await ValidateBoardAsync(arguments),
            "dodalu_ensure_card_document" => await EnsureCardDocumentAsync(arguments),
            "dodalu_list_open_projects" => await ListOpenProjectsAsync(),
            "dodalu_find_project" => FindProject(arguments),
            "dodalu_get_card_effort" => await GetCardEffortAsync(arguments),
            "dodalu_set_card_initial_estimate" => await SetCardInitialEstimateAsync(arguments),
            "dodalu_add_work_entry" => await AddWorkEntryAsync(arguments),
            "dodalu_update_work_entry" => await UpdateWorkEntryAsync(arguments),
            "dodalu_delete_work_entry" => await DeleteWorkEntryAsync(arguments),
            "dodalu_list_card_attachments" => await ListCardAttachmentsAsync(arguments),
            "dodalu_add_card_attachment" => await AddCardAttachmentAsync(arguments),
            "dodalu_remove_card_attachment" => await RemoveCardAttachmentAsync(arguments),
            _ => throw new InvalidOperationException($"Unknown tool '{name}'.")
        };
    }

    private async Task<JsonObject> GetBoardAsync(JsonObject arguments)
    {
        // The value from the locator is used from here on instead of the raw "projectRoot"
        // argument.
        var projectRoot = RequireProjectRoot(arguments);
        var result = await _mediator.Send(new GetBoardRequest(projectRoot));
        // Unlike the other handlers, this one echoes projectRoot from the handler's result rather
        // than from the local value.
        return new JsonObject
        {
            ["projectRoot"] = result.ProjectRoot,
            ["boardPath"] = result.BoardPath,
            ["board"] = JsonSerializer.SerializeToNode(result.Board, _json)
        };
    }

    private async Task<JsonObject> ListCardsAsync(JsonObject arguments)
    {
        var projectRoot = RequireProjectRoot(arguments);
        var stage = arguments["stage"]?.GetValue<string>();
        var parent = ParseOptionalParent(arguments);
        // stage and parent are mutually exclusive. A whitespace-only stage counts as absent for
        // this check, but it is still passed on unchanged.
        if (parent is not null && !string.IsNullOrWhiteSpace(stage))
        {
            throw new InvalidOperationException("list_cards accepts stage or parent, not both.");
        }
        // A missing or JSON-null includeContained means false.
        var includeContained = arguments["includeContained"]?.GetValue<bool>() ?? false;
        var result = await _mediator.Send(new ListCardsRequest(projectRoot, stage, parent, includeContained));
        return new JsonObject
        {
            ["projectRoot"] = projectRoot,
            ["count"] = result.Count,
            ["cards"] = JsonSerializer.SerializeToNode(result.Cards, _json)
        };
    }

    private async Task<JsonObject> ListTagsAsync(JsonObject arguments)
    {
        var projectRoot = RequireProjectRoot(arguments);
        // Tags come from the full board read, because there is no separate tag request.
        var result = await _mediator.Send(new GetBoardRequest(projectRoot));
        return new JsonObject
        {
            ["projectRoot"] = projectRoot,
            ["count"] = result.Board.Tags.Count,
            ["tags"] = JsonSerializer.SerializeToNode(result.Board.Tags, _json)
        };
    }

    private async Task<JsonObject> CreateCardAsync(JsonObject arguments)
    {
        var projectRoot = RequireProjectRoot(arguments);
        // Create and update share one parser, so the same stage/parent exclusivity rule applies to
        // both. Which fields are required is left to the mediator handlers.
        var card = ParseCardInput(arguments);
        var result = await _mediator.Send(new CreateCardRequest(projectRoot, card));
        return new JsonObject
        {
            ["projectRoot"] = projectRoot,
            ["created"] = result.Created,
            ["card"] = JsonSerializer.SerializeToNode(result.Card, _json)
        };
    }

    private async Task<JsonObject> UpdateCardAsync(JsonObject arguments)
    {
        var projectRoot = RequireProjectRoot(arguments);
        var card = ParseCardInput(arguments);
        var result = await _mediator.Send(new UpdateCardRequest(projectRoot, card));
        return new JsonObject
        {
            ["projectRoot"] = projectRoot,
            ["updated"] = result.Updated,
            ["card"] = JsonSerializer.SerializeToNode(result.Card, _json)
        };
    }

    private async Task<JsonObject> MoveCardAsync(JsonObject arguments)
    {
        var projectRoot = RequireProjectRoot(arguments);
        var id = RequiredString(arguments, "id");
        var parent = ParseOptionalParent(arguments);
        var stageArg = arguments["stage"]?.GetValue<string>();
        if (parent is not null && !string.IsNullOrWhiteSpace(stageArg))
        {
            throw new InvalidOperationException("move_card accepts stage or parent, not both.");
        }
        // Together with the check above, this requires exactly one of stage or parent.
        if (parent is null && string.IsNullOrWhiteSpace(stageArg))
        {
            throw new InvalidOperationException("move_card requires stage or parent.");
        }
        var order = arguments["order"]?.GetValue<int>();
        // A missing placement becomes Append, and an unknown value throws before any board access.
        var placement = ParsePlacement(arguments["placement"]?.GetValue<string>());

        // Only bucket parents take this path. MoveCardsToParentRequest takes a "before" card id
        // instead of order and placement, so that id is computed here from the current board.
        if (parent is not null && string.Equals(parent.Type, "bucket", StringComparison.OrdinalIgnoreCase))
        {
            var board = await _mediator.Send(new GetBoardRequest(projectRoot));
            var beforeCardId = ResolveBeforeCardIdForPlacement(board, parent, id, placement, order);
            var bucketMove = await _mediator.Send(
                new MoveCardsToParentRequest(projectRoot, [id], parent, beforeCardId));
            // A zero moved count gets a fixed message here, because this request's result carries
            // no message of its own.
            if (bucketMove.MovedCount == 0)
            {
                return new JsonObject
                {
                    ["projectRoot"] = projectRoot,
                    ["moved"] = false,
                    ["message"] = "Card is already in that position."
                };
            }
            // The board is read again after the move, so the returned card reflects its new index
            // and parent.
            var fresh = await _mediator.Send(new GetBoardRequest(projectRoot));
            var card = DodaluBoardRules.FindCard(fresh.Board, id);
            return new JsonObject
            {
                ["projectRoot"] = projectRoot,
                ["moved"] = true,
                ["card"] = JsonSerializer.SerializeToNode(card, _json)
            };
        }

        // Both a stage-type parent and a plain stage argument end up here. For example,
        // {"stage":"doing"} and {"parent":{"type":"stage","id":"doing"}} both send "doing". The
        // null-forgiving operator relies on the exactly-one check above.
        var destinationParent = parent?.Id ?? stageArg;
        var result = await _mediator.Send(new MoveCardStageRequest(
            projectRoot,
            id,
            destinationParent!,
            order,
            placement));
        // A move that does not happen returns the handler's own message and no card.
        if (!result.Moved)
        {
            return new JsonObject
            {
                ["projectRoot"] = projectRoot,
                ["moved"] = false,
                ["message"] = result.Message
            };
        }
        return new JsonObject
        {
            ["projectRoot"] = projectRoot,
            ["moved"] = true,
            ["card"] = JsonSerializer.SerializeToNode(result.Card, _json)
        };
    }

    private async Task<JsonObject> PutCardsInBucketAsync(JsonObject arguments)
    {
        var projectRoot = RequireProjectRoot(arguments);
        var title = RequiredString(arguments, "title");
        // A missing, null or non-array cardIds makes ParseStringArray return null, which is
        // rejected here.
        var cardIds = ParseStringArray(arguments, "cardIds")
            ?? throw new InvalidOperationException("cardIds is required.");
        // Blank entries are dropped during parsing, so ["", " "] also ends up empty and is
        // rejected.
        if (cardIds.Count == 0)
        {
            throw new InvalidOperationException("cardIds must include at least one card.");
        }
        // Tags are optional and stay null when absent.
        var tags = ParseStringArray(arguments, "tags");
        var result = await _mediator.Send(new PutCardsInBucketRequest(projectRoot, cardIds, title, tags));
        return new JsonObject
        {
            ["projectRoot"] = projectRoot,
            ["created"] = result.Created,
            ["bucket"] = JsonSerializer.SerializeToNode(result.Bucket, _json),
            ["childIds"] = JsonSerializer.SerializeToNode(result.ChildIds, _json)
        };
    }

    private async Task<JsonObject> DeleteBucketAsync(JsonObject arguments)
    {
        var projectRoot = RequireProjectRoot(arguments);
        var id = RequiredString(arguments, "id");
        // The disposition has no default and must be move, archive or delete.
        var disposition = ParseBucketDisposition(arguments["disposition"]?.GetValue<string>());
        var targetStage = arguments["targetStage"]?.GetValue<string>();
        // targetStage is only checked for the move disposition. For archive or delete it is passed
        // through as given, possibly null.
        if (disposition == BucketChildDisposition.MoveToStage && string.IsNullOrWhiteSpace(targetStage))
        {
            throw new InvalidOperationException("delete_bucket with disposition 'move' requires targetStage.");
        }
        var result = await _mediator.Send(
            new DeleteBucketRequest(projectRoot, id, disposition, targetStage));
        return new JsonObject
        {
            ["projectRoot"] = projectRoot,
            ["deleted"] = result.Deleted,
            ["bucketId"] = result.BucketId
        };
    }

    private async Task<JsonObject> ValidateBoardAsync(JsonObject arguments)
    {
        var projectRoot = RequireProjectRoot(arguments);
        var result = await _mediator.Send(new ValidateBoardRequest(projectRoot));
        return new JsonObject
        {
            ["projectRoot"] = projectRoot,
            ["ok"] = result.Ok,
            ["findingCount"] = result.FindingCount,
            ["findings"] = JsonSerializer.SerializeToNode(result.Findings, _json)
        };
    }

    private async Task<JsonObject> EnsureCardDocumentAsync(JsonObject arguments)
    {
        var projectRoot = RequireProjectRoot(arguments);
        var cardId = RequiredString(arguments, "cardId");
        // Card documents go through the document service instead of the mediator. The response
        // carries the revision and the markdown text read back.
        var result = await _documents.EnsureAndReadAsync(projectRoot, cardId);
        return new JsonObject
        {
            ["projectRoot"] = projectRoot,
            ["cardId"] = result.CardId,
            ["path"] = result.Path,
            ["absolutePath"] = result.AbsolutePath,
            ["revision"] = result.Revision,
            ["markdown"] = result.Markdown
        };
    }

    private async Task<JsonObject> ListOpenProjectsAsync()
    {
        // Needs no projectRoot and reads only the project catalog.
        var projects = await _catalog.ListOpenProjectsAsync();
        return new JsonObject
        {
            ["catalogPath"] = _catalog.CatalogPath,
            ["count"] = projects.Count,
            ["projects"] = JsonSerializer.SerializeToNode(projects, _json)
        };
    }

    private static JsonObject FindProject(JsonObject arguments)
    {
        var path = RequiredString(arguments, "path");
        // A null result is reported as found false with a null projectRoot, not as an error.
        var projectRoot = DodaluProjectLocator.FindProjectRoot(path);
        return new JsonObject
        {
            ["path"] = Path.GetFullPath(path),
            ["found"] = projectRoot is not null,
            ["projectRoot"] = projectRoot
        };
    }

    /// <summary>
    /// This is a gate for effort writes. It reads the whole board just to check the feature flag
    /// and throws when the flag is off. The estimate and work-entry write handlers call it before
    /// parsing their other arguments, so a disabled board is reported even when cardId is missing.
    /// Reading effort does not call it.
    /// </summary>
    private async Task EnsureMcpEffortWritesAllowedAsync(string projectRoot)
    {
        var board = await _mediator.Send(new GetBoardRequest(projectRoot));
        if (!board.Board.Features.AllowsMcpEffortWrites)
        {
            throw new InvalidOperationException(
                "MCP effort writes are disabled for this board (allowMcpEffortWrites). " +
                "Turn the setting on in Dodalu board Features if the user explicitly wants agents to log effort.");
        }
    }

    private async Task<JsonObject> GetCardEffortAsync(JsonObject arguments)
    {
        var projectRoot = RequireProjectRoot(arguments);
        var cardId = RequiredString(arguments, "cardId");
        var result = await _mediator.Send(new GetCardEffortRequest(projectRoot, cardId));
        return new JsonObject
        {
            ["projectRoot"] = projectRoot,
            ["snapshot"] = JsonSerializer.SerializeToNode(result.Snapshot, _json),
            ["entries"] = JsonSerializer.SerializeToNode(result.Entries, _json)
        };
    }

    private async Task<JsonObject> SetCardInitialEstimateAsync(JsonObject arguments)
    {
        var projectRoot = RequireProjectRoot(arguments);
        await EnsureMcpEffortWritesAllowedAsync(projectRoot);
        var cardId = RequiredString(arguments, "cardId");
        // An absent key and an explicit JSON null both send null, so the request cannot tell them
        // apart.
        decimal? initialEstimate = null;
        if (arguments.ContainsKey("initialEstimate") && arguments["initialEstimate"] is not null)
        {
            initialEstimate = arguments["initialEstimate"]!.GetValue<decimal>();
        }

        var result = await _mediator.Send(new SetCardInitialEstimateRequest(
            projectRoot,
            cardId,
            initialEstimate));
        return new JsonObject
        {
            ["projectRoot"] = projectRoot,
            ["updated"] = result.Updated,
            ["snapshot"] = JsonSerializer.SerializeToNode(result.Snapshot, _json)
        };
    }

    private async Task<JsonObject> AddWorkEntryAsync(JsonObject arguments)
    {
        var projectRoot = RequireProjectRoot(arguments);
        await EnsureMcpEffortWritesAllowedAsync(projectRoot);
        var cardId = RequiredString(arguments, "cardId");
        // date must be a non-blank string. Its format is not checked here.
        var date = RequiredString(arguments, "date");
        var time = arguments["time"]?.GetValue<string>();
        // spent and remaining must be present and non-null, but zero is accepted. A non-numeric
        // value makes GetValue throw.
        var spent = arguments["spent"]?.GetValue<decimal>()
            ?? throw new InvalidOperationException("spent is required.");
        var remaining = arguments["remaining"]?.GetValue<decimal>()
            ?? throw new InvalidOperationException("remaining is required.");

        var result = await _mediator.Send(new AddWorkEntryRequest(
            projectRoot,
            cardId,
            date,
            time,
            spent,
            remaining));
        return new JsonObject
        {
            ["projectRoot"] = projectRoot,
            ["created"] = result.Created,
            ["entry"] = JsonSerializer.SerializeToNode(result.Entry, _json),
            ["snapshot"] = JsonSerializer.SerializeToNode(result.Snapshot, _json)
        };
    }

    private async Task<JsonObject> UpdateWorkEntryAsync(JsonObject arguments)
    {
        var projectRoot = RequireProjectRoot(arguments);
        await EnsureMcpEffortWritesAllowedAsync(projectRoot);
        var cardId = RequiredString(arguments, "cardId");
        var entryId = RequiredString(arguments, "entryId");
        // In an update, any field left absent is sent as null.
        var date = arguments["date"]?.GetValue<string>();
        // An absent time and a JSON-null time both give null, so clearing the time is signalled
        // only by the separate clearTime flag.
        var time = arguments.ContainsKey("time") ? arguments["time"]?.GetValue<string>() : null;
        var clearTime = arguments["clearTime"]?.GetValue<bool>() ?? false;
        // spent and remaining are left null when absent or null, and are otherwise read as
        // decimals.
        decimal? spent = arguments.ContainsKey("spent") && arguments["spent"] is not null
            ? arguments["spent"]!.GetValue<decimal>()
            : null;
        decimal? remaining = arguments.ContainsKey("remaining") && arguments["remaining"] is not null
            ? arguments["remaining"]!.GetValue<decimal>()
            : null;

        var result = await _mediator.Send(new UpdateWorkEntryRequest(
            projectRoot,
            cardId,
            entryId,
            date,
            time,
            clearTime,
            spent,
            remaining));
        return new JsonObject
        {
            ["projectRoot"] = projectRoot,
            ["updated"] = result.Updated,
            ["entry"] = JsonSerializer.SerializeToNode(result.Entry, _json),
            ["snapshot"] = JsonSerializer.SerializeToNode(result.Snapshot, _json)
        };
    }

    private async Task<JsonObject> DeleteWorkEntryAsync(JsonObject arguments)
    {
        var projectRoot = RequireProjectRoot(arguments);
        await EnsureMcpEffortWritesAllowedAsync(projectRoot);
        var cardId = RequiredString(arguments, "cardId");
        var entryId = RequiredString(arguments, "entryId");

        var result = await _mediator.Send(new DeleteWorkEntryRequest(projectRoot, cardId, entryId));
        return new JsonObject
        {
            ["projectRoot"] = projectRoot,
            ["deleted"] = result.Deleted,
            ["snapshot"] = JsonSerializer.SerializeToNode(result.Snapshot, _json)
        };
    }

    private async Task<JsonObject> ListCardAttachmentsAsync(JsonObject arguments)
    {
        var projectRoot = RequireProjectRoot(arguments);
        var cardId = RequiredString(arguments, "cardId");
        var result = await _mediator.Send(new ListCardAttachmentsRequest(projectRoot, cardId));
        return new JsonObject
        {
            ["projectRoot"] = projectRoot,
            ["cardId"] = result.CardId,
            ["count"] = result.Count,
            ["attachments"] = JsonSerializer.SerializeToNode(result.Attachments, _json)
        };
    }

    private async Task<JsonObject> AddCardAttachmentAsync(JsonObject arguments)
    {
        var projectRoot = RequireProjectRoot(arguments);
        var cardId = RequiredString(arguments, "cardId");
        var path = RequiredString(arguments, "path");
        // The attachment node is serialized only when the result has one. Otherwise the response
        // holds a JSON null.
        var result = await _mediator.Send(new LinkCardAttachmentRequest(projectRoot, cardId, path));
        return new JsonObject
        {
            ["projectRoot"] = projectRoot,
            ["linked"] = result.Linked,
            ["alreadyLinked"] = result.AlreadyLinked,
            ["attachment"] = result.Attachment is null
                ? null
                : JsonSerializer.SerializeToNode(result.Attachment, _json),
            ["card"] = JsonSerializer.SerializeToNode(result.Card, _json)
        };
    }

    private async Task<JsonObject> RemoveCardAttachmentAsync(JsonObject arguments)
    {
        var projectRoot = RequireProjectRoot(arguments);
        var cardId = RequiredString(arguments, "cardId");
        var path = RequiredString(arguments, "path");
        var result = await _mediator.Send(new UnlinkCardAttachmentRequest(projectRoot, cardId, path));
        return new JsonObject
        {
            ["projectRoot"] = projectRoot,
            ["removed"] = result.Removed,
            ["card"] = JsonSerializer.SerializeToNode(result.Card, _json)
        };
    }

    /// <summary>
    /// When projectRoot is absent the locator receives null, and rejecting it is left to the
    /// locator.
    /// </summary>
    private static string RequireProjectRoot(JsonObject arguments)
        => DodaluProjectLocator.RequireExistingDodaluProject(arguments["projectRoot"]?.GetValue<string>());

    /// <summary>
    /// Every card field is optional at this layer. Scalar fields are null when absent. tags,
    /// addTags and removeTags are null unless they are JSON arrays, and their entries are trimmed
    /// with blanks dropped.
    /// </summary>
    private static BoardCardInput ParseCardInput(JsonObject arguments)
    {
        var parent = ParseOptionalParent(arguments);
        var stageArg = arguments["stage"]?.GetValue<string>();
        if (parent is not null && !string.IsNullOrWhiteSpace(stageArg))
        {
            throw new InvalidOperationException("create/update card accepts stage or parent, not both.");
        }
        return new BoardCardInput
        {
            Id = arguments["id"]?.GetValue<string>(),
            Title = arguments["title"]?.GetValue<string>(),
            Stage = stageArg,
            Kind = arguments["kind"]?.GetValue<string>(),
            Parent = parent,
            Order = arguments["order"]?.GetValue<int>(),
            Summary = arguments["summary"]?.GetValue<string>(),
            Tags = ParseStringArray(arguments, "tags"),
            AddTags = ParseStringArray(arguments, "addTags"),
            RemoveTags = ParseStringArray(arguments, "removeTags"),
            BackingDoc = arguments["backingDoc"]?.GetValue<string>()
        };
    }

    /// <summary>
    /// A parent that is absent or not a JSON object (for example "parent":"x") is treated as no
    /// parent. Otherwise type and id are trimmed, and type is matched case-insensitively, so
    /// {"type":"Bucket","id":" b1 "} yields ForBucket("b1").
    /// </summary>
    private static CardParent? ParseOptionalParent(JsonObject arguments)
    {
        if (arguments["parent"] is not JsonObject parentNode)
        {
            return null;
        }
        var type = parentNode["type"]?.GetValue<string>()?.Trim();
        var id = parentNode["id"]?.GetValue<string>()?.Trim();
        if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(id))
        {
            throw new InvalidOperationException("parent requires type ('stage' or 'bucket') and id.");
        }
        if (string.Equals(type, "stage", StringComparison.OrdinalIgnoreCase))
        {
            return CardParent.ForStage(id);
        }
        if (string.Equals(type, "bucket", StringComparison.OrdinalIgnoreCase))
        {
            return CardParent.ForBucket(id);
        }
        throw new InvalidOperationException("parent.type must be 'stage' or 'bucket'.");
    }

    /// <summary>
    /// Returns the id of the sibling the moving card should land before, or null. Only non-archived
    /// cards under the same parent, excluding the moving card, are considered, sorted by Index and
    /// then by Id ignoring case.
    /// </summary>
    private static string? ResolveBeforeCardIdForPlacement(
        GetBoardResult board,
        CardParent parent,
        string movingCardId,
        MoveCardStagePlacement placement,
        int? order)
    {
        // A positive order takes precedence over placement and picks the first such sibling with
        // Index at or above it. With A at 1, B at 2 and C at 3, moving B with order 2 picks C. If
        // none qualifies, the result is null.
        if (order is > 0)
        {
            return board.Board.Cards
                .Where(card => card.IsArchived == false
                    && (card.Parent?.EqualsParent(parent) ?? false)
                    && !string.Equals(card.Id, movingCardId, StringComparison.OrdinalIgnoreCase)
                    && card.Index >= order.Value)
                .OrderBy(card => card.Index)
                .ThenBy(card => card.Id, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault()?.Id;
        }
        // Zero, negative or missing order falls back to placement. Append and Preserve both give
        // null here.
        if (placement != MoveCardStagePlacement.Prepend)
        {
            return null;
        }
        // Prepend returns the lowest-indexed remaining sibling, or null when the bucket holds no
        // other cards.
        return board.Board.Cards
            .Where(card => card.IsArchived == false
                && (card.Parent?.EqualsParent(parent) ?? false)
                && !string.Equals(card.Id, movingCardId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(card => card.Index)
            .ThenBy(card => card.Id, StringComparer.OrdinalIgnoreCase)
            .Select(card => card.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns null when the argument is not a JSON array. Null and blank entries are dropped and
    /// the rest are trimmed, so [" a ", "", null, "b"] gives ["a","b"]. A non-string element makes
    /// GetValue throw.
    /// </summary>
    private static List<string>? ParseStringArray(JsonObject arguments, string name)
    {
        if (arguments[name] is not JsonArray array)
        {
            return null;
        }
        return array
            .Select(node => node?.GetValue<string>())
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim())
            .ToList();
    }

    /// <summary>
    /// Matching is trimmed and case-insensitive, and a blank value means Append.
    /// </summary>
    private static MoveCardStagePlacement ParsePlacement(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return MoveCardStagePlacement.Append;
        }
        return value.Trim().ToLowerInvariant() switch
        {
            "prepend" => MoveCardStagePlacement.Prepend,
            "preserve" => MoveCardStagePlacement.Preserve,
            "append" => MoveCardStagePlacement.Append,
            _ => throw new InvalidOperationException("placement must be one of: append, prepend, preserve.")
        };
    }

    /// <summary>
    /// Unlike placement, a blank disposition is an error rather than a default.
    /// </summary>
    private static BucketChildDisposition ParseBucketDisposition(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException("disposition is required (move, archive, or delete).");
        }
        return value.Trim().ToLowerInvariant() switch
        {
            "move" => BucketChildDisposition.MoveToStage,
            "archive" => BucketChildDisposition.Archive,
            "delete" => BucketChildDisposition.Delete,
            _ => throw new InvalidOperationException("disposition must be one of: move, archive, delete.")
        };
    }

    /// <summary>
    /// Rejects values that are absent, null or whitespace-only, but returns accepted values
    /// untrimmed, so " x " comes back with its spaces.
    /// </summary>
    private static string RequiredString(JsonObject arguments, string name)
    {
        var value = arguments[name]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException($"{name} is required.");
        }
        return value;
    }
}
