/*
 * Describes the board facade's tools to MCP clients and routes their calls to it. ArgumentSchemas
 * holds one JSON Schema fragment per argument name, and Describe copies the fragments a tool names
 * into an object schema whose "required" list holds only the required names. Static initializers
 * run in textual order, so ArgumentSchemas and CardFields are built before List, whose Describe
 * calls read them. CreateHandlers answers tools/list with the fixed List and tools/call by turning
 * the request's arguments into a JsonObject, calling facade.InvokeToolAsync and returning its JSON
 * result as one text block.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using VelmeRex.Dodalu.Core;

namespace VelmeRex.Dodalu.Mcp;

/// <summary>
/// The MCP tool surface of the server: tools/list names each <see cref="DodaluBoardMcpFacade"/> tool
/// with the arguments the facade reads, and tools/call hands the call to the facade. A thrown
/// exception (an unknown tool included) comes back as a tool error result.
/// </summary>
public static class DodaluMcpTools
{
    /// <summary>
    /// Every name passed to Describe must be a key here; an absent one throws KeyNotFoundException
    /// while List is built, which makes the type's static initialization fail.
    /// </summary>
    private static readonly Dictionary<string, JsonObject> ArgumentSchemas = new()
    {
        ["projectRoot"] = Schema("string", "Absolute path of the project folder that holds dodalu.json."),
        ["stage"] = Schema("string", "Stage id."),
        ["parent"] = new JsonObject
        {
            ["type"] = "object",
            ["description"] = "Parent of the card: a stage or a bucket (instead of stage).",
            ["properties"] = new JsonObject
            {
                ["type"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray("stage", "bucket") },
                ["id"] = Schema("string", "Stage or bucket id.")
            },
            ["required"] = new JsonArray("type", "id")
        },
        ["includeContained"] = Schema("boolean", "Also list the cards held in buckets (default false)."),
        ["id"] = Schema("string", "Card or bucket id."),
        ["title"] = Schema("string", "Title."),
        ["kind"] = Schema("string", "card or bucket."),
        ["order"] = Schema("integer", "Position among the siblings."),
        ["summary"] = Schema("string", "Short summary shown on the card."),
        ["tags"] = Schema("array", "Tag ids (replace the card's tags)."),
        ["addTags"] = Schema("array", "Tag ids to add."),
        ["removeTags"] = Schema("array", "Tag ids to remove."),
        ["backingDoc"] = Schema("string", "Project-relative path of the card's markdown document."),
        ["placement"] = new JsonObject
        {
            ["type"] = "string",
            ["enum"] = new JsonArray("append", "prepend", "preserve"),
            ["description"] = "Where the card lands when no order is given (default append)."
        },
        ["cardIds"] = Schema("array", "Ids of the cards to put in the new bucket."),
        ["disposition"] = new JsonObject
        {
            ["type"] = "string",
            ["enum"] = new JsonArray("move", "archive", "delete"),
            ["description"] = "What happens to the bucket's cards."
        },
        ["targetStage"] = Schema("string", "Stage the cards move to (disposition move)."),
        ["cardId"] = Schema("string", "Card id."),
        ["path"] = Schema("string", "File or folder path."),
        ["initialEstimate"] = new JsonObject
        {
            ["type"] = new JsonArray("number", "null"),
            ["description"] = "Initial estimate; null or absent clears it."
        },
        ["date"] = Schema("string", "Date, YYYY-MM-DD."),
        ["time"] = Schema("string", "Time, HH:mm."),
        ["clearTime"] = Schema("boolean", "Remove the entry's time."),
        ["spent"] = Schema("number", "Effort spent."),
        ["remaining"] = Schema("number", "Effort remaining."),
        ["entryId"] = Schema("string", "Work entry id.")
    };

    /// <summary>
    /// Create takes all of these as optional; update requires "id", so it uses CardFields[1..] with
    /// "title" in front, giving title, stage, parent, kind, order, summary, tags, addTags,
    /// removeTags and backingDoc.
    /// </summary>
    private static readonly string[] CardFields =
        ["id", "stage", "parent", "kind", "order", "summary", "tags", "addTags", "removeTags", "backingDoc"];

    /// <summary>Every facade tool with a one-line description and its input schema.</summary>
    public static IList<Tool> List { get; } =
    [
        Describe("dodalu_get_board", "Reads the whole board: stages, tags, cards and settings.", ["projectRoot"]),
        Describe("dodalu_list_cards", "Lists the live cards of a stage or a bucket.", ["projectRoot"], "stage", "parent", "includeContained"),
        Describe("dodalu_list_tags", "Lists the board's tags.", ["projectRoot"]),
        Describe("dodalu_create_card", "Creates a card or bucket; the board assigns its id.", ["projectRoot", "title"], CardFields),
        Describe("dodalu_update_card", "Updates the given fields of a card.", ["projectRoot", "id"], ["title", .. CardFields[1..]]),
        Describe("dodalu_move_card", "Moves a card to a stage or into a bucket.", ["projectRoot", "id"], "stage", "parent", "order", "placement"),
        Describe("dodalu_put_cards_in_bucket", "Puts cards into a new bucket.", ["projectRoot", "title", "cardIds"], "tags"),
        Describe("dodalu_delete_bucket", "Deletes a bucket and moves, archives or deletes its cards.", ["projectRoot", "id", "disposition"], "targetStage"),
        Describe("dodalu_validate_board", "Checks the board and lists its findings.", ["projectRoot"]),
        Describe("dodalu_ensure_card_document", "Creates the card's markdown document if missing and reads it.", ["projectRoot", "cardId"]),
        Describe("dodalu_list_open_projects", "Lists the projects open in Dodalu on this machine.", []),
        Describe("dodalu_find_project", "Finds the Dodalu project that holds a path.", ["path"]),
        Describe("dodalu_get_card_effort", "Reads a card's effort snapshot and work entries.", ["projectRoot", "cardId"]),
        Describe("dodalu_set_card_initial_estimate", "Sets or clears a card's initial estimate (if the board allows MCP effort writes).", ["projectRoot", "cardId"], "initialEstimate"),
        Describe("dodalu_add_work_entry", "Logs a work entry on a card (if the board allows MCP effort writes).", ["projectRoot", "cardId", "date", "spent", "remaining"], "time"),
        Describe("dodalu_update_work_entry", "Changes a work entry (if the board allows MCP effort writes).", ["projectRoot", "cardId", "entryId"], "date", "time", "clearTime", "spent", "remaining"),
        Describe("dodalu_delete_work_entry", "Deletes a work entry (if the board allows MCP effort writes).", ["projectRoot", "cardId", "entryId"]),
        Describe("dodalu_list_card_attachments", "Lists a card's attachments.", ["projectRoot", "cardId"]),
        Describe("dodalu_add_card_attachment", "Links a file to a card as an attachment.", ["projectRoot", "cardId", "path"]),
        Describe("dodalu_remove_card_attachment", "Unlinks an attachment from a card.", ["projectRoot", "cardId", "path"])
    ];

    /// <summary>The tools/list and tools/call handlers over <paramref name="facade"/>.</summary>
    public static McpServerHandlers CreateHandlers(DodaluBoardMcpFacade facade) => new()
    {
        ListToolsHandler = (_, _) => ValueTask.FromResult(new ListToolsResult { Tools = List }),
        CallToolHandler = async (request, _) =>
        {
            // Missing arguments serialize to no node and become an empty object; this line sits
            // outside the try, so a failure here escapes the handler instead of becoming an error
            // result.
            var arguments = JsonSerializer.SerializeToNode(request.Params?.Arguments)?.AsObject() ?? [];
            try
            {
                // A missing tool name is passed on as "", and the facade decides what that means.
                var result = await facade.InvokeToolAsync(request.Params?.Name ?? "", arguments);
                // The facade's result is serialized with the board's shared JSON options and sent
                // as a single text block.
                return new CallToolResult { Content = [new TextContentBlock { Text = result.ToJsonString(DodaluJsonOptions.Create()) }] };
            }
            catch (Exception ex)
            {
                // Any exception, an unknown tool included, becomes an error result that carries
                // only the message.
                return new CallToolResult { IsError = true, Content = [new TextContentBlock { Text = ex.Message }] };
            }
        }
    };

    /// <summary>
    /// Builds a plain property schema; for "tags" it gives type "array", the description and items
    /// of type "string".
    /// </summary>
    private static JsonObject Schema(string type, string description)
    {
        var schema = new JsonObject { ["type"] = type, ["description"] = description };
        if (type == "array")
        {
            // Every array argument in this server is a list of string ids, so the item type is
            // fixed.
            schema["items"] = new JsonObject { ["type"] = "string" };
        }
        return schema;
    }

    private static Tool Describe(string name, string description, string[] required, params string[] optional)
    {
        var properties = new JsonObject();
        foreach (var argument in required.Concat(optional))
        {
            // DeepClone is required because a JsonNode may have only one parent; fragments such as
            // "projectRoot" appear in many tools, and attaching the shared instance a second time
            // would throw InvalidOperationException.
            properties[argument] = ArgumentSchemas[argument].DeepClone();
        }
        // Optional names appear in "properties" only; the cast lets each string convert to a
        // JsonNode for the array.
        var schema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["required"] = new JsonArray(required.Select(argument => (JsonNode?)argument).ToArray())
        };
        // The schema is handed over as a JsonElement, the form Tool.InputSchema takes.
        return new Tool { Name = name, Description = description, InputSchema = JsonSerializer.SerializeToElement(schema) };
    }
}
