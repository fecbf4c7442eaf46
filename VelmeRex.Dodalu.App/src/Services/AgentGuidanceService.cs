/*
 * Keeps a managed Dodalu guidance section, bounded by the begin and end markers, inside a
 * project's agent instruction files. AGENTS.md gets the section whenever any client is enabled,
 * and each other client kind gets its own file from ResolveGuidancePath. Writes splice the section
 * into existing text or append it, leaving the surrounding content in place. The Cursor .mdc file
 * also gets the YAML frontmatter rebuilt at its top. Editing happens on LF text, and results are
 * written with Environment.NewLine and UTF-8 without a BOM. Freshness checks look for both markers
 * plus the "Guidance version: N" line, and removal deletes a file and its empty parent folders
 * once nothing else is left.
 */
using System.Text;
using VelmeRex.Dodalu.App.Models;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>
/// Writes Dodalu MCP guidance blocks into project agent instruction files.
/// </summary>
public sealed class AgentGuidanceService
{
    /// <summary>Bump when <see cref="BuildGuidanceBlock"/> content changes.</summary>
    public const int CurrentGuidanceVersion = 12;

    /// <summary>
    /// ReplaceMarkedBlock and RemoveMarkedBlock use the first occurrence of each marker and treat
    /// the text as having a block only when the begin marker comes before the end marker.
    /// </summary>
    public const string BeginMarker = "<!-- dodalu:mcp-begin -->";
    public const string EndMarker = "<!-- dodalu:mcp-end -->";

    /// <summary>
    /// Raw string literal, so the indentation of the closing quotes is stripped and each line
    /// starts at column zero. FileContainsCurrentGuidanceAsync looks for its alwaysApply line.
    /// </summary>
    public const string CursorFrontmatter = """
        ---
        description: Dodalu MCP board guidance
        alwaysApply: true
        ---
        """;

    /// <summary>
    /// Uses $$ interpolation, so single braces in the text, such as `{ type: "bucket", id }`, stay
    /// literal and only double-brace holes are filled. FileContainsCurrentGuidanceAsync matches the
    /// version line this emits, so that wording must stay in step with it.
    /// </summary>
    public string BuildGuidanceBlock()
    {
        return $$"""
            {{BeginMarker}}
            ## Dodalu MCP

            Use the Dodalu MCP server for board operations in this project.

            - Always pass `projectRoot` as the absolute path to this repository root.
            - Board mutations go only through Dodalu MCP tools (`dodalu_*`) or the Dodalu
              desktop app. Do not hand-edit `dodalu.json`. Do not call Dodalu Core
              / store / handlers, scripts, or other APIs that write board JSON outside MCP.
            - If Dodalu MCP is missing, disconnected, authenticating, or failing: stop and
              tell the user. Do not invent a workaround that writes board state another way.
            - Card backing docs live under `docs/dodalu/cards/` (or the path on each card).
            - Discover open Dodalu windows with `dodalu_list_open_projects` when helpful.
            - Locate a project from a nested path with `dodalu_find_project`.
            - Cards include `tags` (tag ids). List the catalog with `dodalu_list_tags`.
            - Assign tags via `dodalu_create_card` / `dodalu_update_card` using `tags`,
              `addTags`, or `removeTags`. Values may be tag ids or titles; unknown titles
              create project tags with an unused color.
            - Users may paste card references like `#00042` (zero-padded 5-digit board card
              ids shown on each card; click the number or use Copy reference). Resolve
              `#id` via `dodalu_list_cards` / `dodalu_get_board` and operate on that card.
              Create does not accept a client-chosen id.
            - When a user says they want to work on a card (e.g. "work on #00042 next"),
              read the board stage titles and infer a sensible workflow progression
              (examples: To Do / Backlog → Doing / In Progress → Review / Test → Done).
              If there is an in-progress style stage, move the card there with
              `dodalu_move_card` unless the user asks otherwise. Prefer stage *titles*
              over ids when judging intent.
            - A bucket groups cards one level deep (`stage → bucket → card`). Create with
              `kind` `bucket` (parent/stage must be a stage). Create cards inside a bucket with
              `parent: { type: "bucket", id }`. List children with `dodalu_list_cards` `parent`,
              or use `includeContained` with a stage. Move with `dodalu_move_card` `parent` or
              `stage` (never both). Group existing cards with `dodalu_put_cards_in_bucket`.
              Remove a bucket with `dodalu_delete_bucket` (`disposition`: move/archive/delete).
              Do not nest buckets.
            - Effort/work (`dodalu.work.json`) is optional per board (`features.useEffort`).
              Never invent estimates or work entries. Read with `dodalu_get_card_effort`.
              Mutations (`dodalu_set_card_initial_estimate`, `dodalu_add_work_entry`,
              `dodalu_update_work_entry`, `dodalu_delete_work_entry`) require the board's
              `allowMcpEffortWrites` switch (default off) **and** an explicit user request.
            - Cards may include `attachments` (project-relative paths). List with
              `dodalu_list_card_attachments`. Link existing project files with
              `dodalu_add_card_attachment` (no copy/delete). Remove links with
              `dodalu_remove_card_attachment` (manifest only; does not delete files).
              Reject phantom paths on add; missing files show as broken in the UI.

            Guidance version: {{CurrentGuidanceVersion}}
            {{EndMarker}}
            """;
    }

    public string BuildGuidanceFilePreview(McpClientKind kind)
    {
        // Normalizes to LF and leaves exactly one trailing newline, the form the splicing helpers
        // expect. For example, "...end -->\r\n\r\n" becomes "...end -->\n".
        var bodyLf = BuildGuidanceBlock().Replace("\r\n", "\n").TrimEnd() + "\n";
        // Starting from an empty document shows the frontmatter followed by the block, as a fresh
        // dodalu.mdc would be written.
        if (kind == McpClientKind.Cursor)
            return EnsureCursorRuleDocument("", bodyLf);

        return bodyLf.Replace("\n", Environment.NewLine);
    }

    public async Task ApplyGuidanceAsync(
        string projectRoot,
        IEnumerable<McpClientKind> clients)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
        // Duplicate kinds are collapsed, and an empty list returns without writing anything, not
        // even AGENTS.md.
        var kinds = clients.Distinct().ToList();
        if (kinds.Count == 0)
            return;

        var blockLf = BuildGuidanceBlock().Replace("\r\n", "\n").TrimEnd() + "\n";
        // AGENTS.md is written once before the loop, which covers Codex, whose path resolves to
        // AGENTS.md and is skipped below.
        await UpsertMarkedBlockAsync(Path.Combine(projectRoot, "AGENTS.md"), blockLf, cursorRule: false);

        foreach (var kind in kinds)
        {
            var path = ResolveGuidancePath(projectRoot, kind);
            // Null means an unmapped kind. An AGENTS.md path was already handled above.
            if (path is null || string.Equals(Path.GetFileName(path), "AGENTS.md", StringComparison.OrdinalIgnoreCase))
                continue;

            // Creates folders such as .cursor/rules before the first write.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await UpsertMarkedBlockAsync(path, blockLf, kind == McpClientKind.Cursor);
        }
    }

    /// <summary>
    /// Checks the same set of files that ApplyGuidanceAsync writes and returns false at the first
    /// one that is missing, lacks the markers or carries another version. An empty client list
    /// counts as current.
    /// </summary>
    public async Task<bool> IsGuidanceCurrentAsync(
        string projectRoot,
        IEnumerable<McpClientKind> clients)
    {
        var kinds = clients.Distinct().ToList();
        if (kinds.Count == 0)
            return true;

        if (!await FileContainsCurrentGuidanceAsync(Path.Combine(projectRoot, "AGENTS.md"), requireCursorFrontmatter: false))
            return false;

        foreach (var kind in kinds)
        {
            var path = ResolveGuidancePath(projectRoot, kind);
            if (path is null || string.Equals(Path.GetFileName(path), "AGENTS.md", StringComparison.OrdinalIgnoreCase))
                continue;

            if (!await FileContainsCurrentGuidanceAsync(path, kind == McpClientKind.Cursor))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Any kind not listed maps to null, which every caller skips.
    /// </summary>
    public static string? ResolveGuidancePath(string projectRoot, McpClientKind kind) => kind switch
    {
        McpClientKind.Codex => Path.Combine(projectRoot, "AGENTS.md"),
        McpClientKind.Cursor => Path.Combine(projectRoot, ".cursor", "rules", "dodalu.mdc"),
        McpClientKind.Copilot => Path.Combine(projectRoot, ".github", "copilot-instructions.md"),
        McpClientKind.Claude => Path.Combine(projectRoot, "CLAUDE.md"),
        _ => null,
    };

    public async Task SaveEnabledClientsAsync(
        DodaluProjectService projects,
        string projectRoot,
        IEnumerable<McpClientKind> clients)
    {
        var project = await projects.LoadProjectAsync(projectRoot);
        var settings = project.AgentClients ??= new AgentClientSettings();
        // Names are deduplicated case-insensitively. GuidanceVersion is set to 0 when no client is
        // enabled, so an empty selection records no applied version.
        var ids = clients.Select(McpClientKindNames.ToSettingsName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        settings.EnabledClients = ids;
        settings.GuidanceVersion = ids.Count == 0 ? 0 : CurrentGuidanceVersion;
        await projects.SaveProjectAsync(projectRoot, project);
    }

    public async Task RemoveClientGuidanceAsync(
        string projectRoot,
        McpClientKind kind,
        IReadOnlyList<McpClientKind> remainingClients)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
        // A null list is treated as "no clients remain".
        remainingClients ??= [];

        // Codex's file is the shared AGENTS.md, so removing Codex alone leaves it in place.
        if (kind != McpClientKind.Codex)
        {
            var kindPath = ResolveGuidancePath(projectRoot, kind);
            if (kindPath is not null && !string.Equals(Path.GetFileName(kindPath), "AGENTS.md", StringComparison.OrdinalIgnoreCase))
                await RemoveGuidanceFileOrMarkersAsync(kindPath, cursorRule: kind == McpClientKind.Cursor);
        }

        // AGENTS.md loses its block only once no client still needs it.
        if (remainingClients.Count == 0)
            await RemoveGuidanceFileOrMarkersAsync(Path.Combine(projectRoot, "AGENTS.md"), cursorRule: false);
    }

    /// <summary>
    /// Accepts any guidance version as long as both markers are present. Non-Codex kinds also need
    /// their own file to have the markers.
    /// </summary>
    public async Task<bool> IsClientGuidancePresentAsync(string projectRoot, McpClientKind kind)
    {
        var agents = Path.Combine(projectRoot, "AGENTS.md");
        var agentsOk = await FileContainsAnyGuidanceAsync(agents);
        if (kind == McpClientKind.Codex)
            return agentsOk;

        var kindPath = ResolveGuidancePath(projectRoot, kind);
        if (kindPath is null || string.Equals(Path.GetFileName(kindPath), "AGENTS.md", StringComparison.OrdinalIgnoreCase))
            return agentsOk;

        return agentsOk && await FileContainsAnyGuidanceAsync(kindPath);
    }

    private static async Task RemoveGuidanceFileOrMarkersAsync(string path, bool cursorRule)
    {
        // A missing file needs no removal.
        if (!File.Exists(path))
            return;

        var existing = await File.ReadAllTextAsync(path);
        var next = RemoveMarkedBlock(existing);
        // The frontmatter is added by EnsureCursorRuleDocument, so it is stripped too; otherwise a
        // Cursor file holding only that header would survive.
        if (cursorRule)
            next = StripYamlFrontmatter(next.Replace("\r\n", "\n"));

        // Whitespace-only leftovers delete the file instead of leaving an empty one.
        if (string.IsNullOrWhiteSpace(next))
        {
            File.Delete(path);
            TryDeleteEmptyParents(path);
            return;
        }

        await File.WriteAllTextAsync(path, next.TrimEnd() + Environment.NewLine, new UTF8Encoding(false));
    }

    /// <summary>
    /// Walks upward and deletes each directory until it reaches one that has any entry or does not
    /// exist. For example, removing .cursor/rules/dodalu.mdc deletes rules, then .cursor if it is
    /// empty too.
    /// </summary>
    private static void TryDeleteEmptyParents(string filePath)
    {
        var dir = Path.GetDirectoryName(filePath);
        while (!string.IsNullOrWhiteSpace(dir))
        {
            if (!Directory.Exists(dir))
                return;
            if (Directory.EnumerateFileSystemEntries(dir).Any())
                return;
            Directory.Delete(dir);
            dir = Path.GetDirectoryName(dir);
        }
    }

    /// <summary>
    /// Checks only that both markers appear anywhere, ignoring their order and the version.
    /// </summary>
    private static async Task<bool> FileContainsAnyGuidanceAsync(string path)
    {
        if (!File.Exists(path))
            return false;
        var text = await File.ReadAllTextAsync(path);
        return text.Contains(BeginMarker, StringComparison.Ordinal)
            && text.Contains(EndMarker, StringComparison.Ordinal);
    }

    internal static string RemoveMarkedBlock(string existing)
    {
        var normalized = existing.Replace("\r\n", "\n");
        var begin = normalized.IndexOf(BeginMarker, StringComparison.Ordinal);
        var end = normalized.IndexOf(EndMarker, StringComparison.Ordinal);
        // With missing or misordered markers, the original text is returned with its line endings
        // untouched.
        if (begin < 0 || end <= begin)
            return existing;

        var afterEnd = end + EndMarker.Length;
        // Skips the line breaks after the end marker so they are not carried into the remaining
        // text.
        while (afterEnd < normalized.Length && (normalized[afterEnd] == '\n' || normalized[afterEnd] == '\r'))
            afterEnd++;

        // Rejoins the text around the block with one blank line. For example, "A\n\n<block>\n\nB"
        // becomes "A\n\nB\n". If both sides are blank the result is "", which callers treat as a
        // signal to delete the file.
        var before = normalized[..begin].TrimEnd('\n', '\r');
        var after = normalized[afterEnd..].TrimStart('\n', '\r');
        if (string.IsNullOrWhiteSpace(before) && string.IsNullOrWhiteSpace(after))
            return "";

        if (string.IsNullOrWhiteSpace(before))
            return (after.TrimStart() + (after.EndsWith('\n') ? "" : "\n")).Replace("\n", Environment.NewLine);

        if (string.IsNullOrWhiteSpace(after))
            return (before.TrimEnd() + "\n").Replace("\n", Environment.NewLine);

        return (before.TrimEnd() + "\n\n" + after.TrimStart() + (after.EndsWith('\n') ? "" : "\n"))
            .Replace("\n", Environment.NewLine);
    }

    private async Task UpsertMarkedBlockAsync(string path, string block, bool cursorRule)
    {
        // A missing file is treated as empty, so the first write creates it holding only the
        // block, or the frontmatter plus the block for Cursor.
        var existing = File.Exists(path) ? await File.ReadAllTextAsync(path) : "";
        var next = cursorRule
            ? EnsureCursorRuleDocument(existing, block)
            : ReplaceMarkedBlock(existing, block);
        await File.WriteAllTextAsync(path, next, new UTF8Encoding(false));
    }

    private async Task<bool> FileContainsCurrentGuidanceAsync(string path, bool requireCursorFrontmatter)
    {
        if (!File.Exists(path))
            return false;
        var text = await File.ReadAllTextAsync(path);
        if (!text.Contains(BeginMarker, StringComparison.Ordinal)
            || !text.Contains(EndMarker, StringComparison.Ordinal))
        {
            return false;
        }

        // The version is matched as plain text, so any change to the version line's wording in
        // BuildGuidanceBlock makes every file look stale.
        if (!text.Contains($"Guidance version: {CurrentGuidanceVersion}", StringComparison.Ordinal))
            return false;

        if (requireCursorFrontmatter)
        {
            // Cursor files must also carry alwaysApply and a frontmatter with both its opening and
            // closing dashes.
            if (!text.Contains("alwaysApply: true", StringComparison.Ordinal) || !HasYamlFrontmatter(text))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Any existing frontmatter is removed, including one the user wrote, and CursorFrontmatter is
    /// put in its place. For example, an empty input yields "---\n...\n---\n\n&lt;block&gt;\n" with
    /// platform newlines.
    /// </summary>
    internal static string EnsureCursorRuleDocument(string existing, string block)
    {
        var withoutFrontmatter = StripYamlFrontmatter(existing.Replace("\r\n", "\n"));
        var merged = ReplaceMarkedBlock(withoutFrontmatter, block).Replace("\r\n", "\n");
        var combined = CursorFrontmatter.Replace("\r\n", "\n").TrimEnd() + "\n\n" + merged.TrimStart('\n', '\r');
        if (!combined.EndsWith('\n'))
            combined += "\n";
        return combined.Replace("\n", Environment.NewLine);
    }

    /// <summary>
    /// Leading whitespace is ignored. The search for the closing "\n---\n" starts at index 4, so
    /// the opening dashes' own newline cannot count as the closer. A closing line needs a newline
    /// after it to count.
    /// </summary>
    internal static bool HasYamlFrontmatter(string text)
    {
        var normalized = text.Replace("\r\n", "\n").TrimStart();
        if (!normalized.StartsWith("---\n", StringComparison.Ordinal))
            return false;
        return normalized.IndexOf("\n---\n", 4, StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// The opening dashes must be at position 0 here, with no leading trim. The result is
    /// LF-normalized in every case, even when nothing is stripped.
    /// </summary>
    internal static string StripYamlFrontmatter(string text)
    {
        var normalized = text.Replace("\r\n", "\n");
        if (!normalized.StartsWith("---\n", StringComparison.Ordinal))
            return normalized;

        var close = normalized.IndexOf("\n---\n", 4, StringComparison.Ordinal);
        if (close < 0)
            return normalized;

        return normalized[(close + "\n---\n".Length)..].TrimStart('\n', '\r');
    }

    internal static string ReplaceMarkedBlock(string existing, string block)
    {
        var normalized = existing.Replace("\r\n", "\n");
        var begin = normalized.IndexOf(BeginMarker, StringComparison.Ordinal);
        var end = normalized.IndexOf(EndMarker, StringComparison.Ordinal);

        // An existing block is replaced in place, and text before and after it is kept, separated
        // by one blank line on each side.
        if (begin >= 0 && end > begin)
        {
            var afterEnd = end + EndMarker.Length;
            while (afterEnd < normalized.Length && (normalized[afterEnd] == '\n' || normalized[afterEnd] == '\r'))
                afterEnd++;

            var before = normalized[..begin].TrimEnd('\n', '\r');
            var after = normalized[afterEnd..].TrimStart('\n', '\r');
            var sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(before))
            {
                sb.Append(before.TrimEnd());
                sb.Append("\n\n");
            }

            sb.Append(block.TrimEnd());
            sb.Append('\n');

            if (!string.IsNullOrWhiteSpace(after))
            {
                sb.Append('\n');
                sb.Append(after.TrimStart());
                if (!after.EndsWith('\n'))
                    sb.Append('\n');
            }

            return sb.ToString().Replace("\n", Environment.NewLine);
        }

        // An empty or whitespace-only file becomes just the block.
        if (string.IsNullOrWhiteSpace(normalized))
            return block.Replace("\n", Environment.NewLine);

        // Without a valid marker pair the block is appended after a blank line. For example, "#
        // Notes\n" becomes "# Notes\n\n<block>\n".
        return (normalized.TrimEnd() + "\n\n" + block.TrimEnd() + "\n").Replace("\n", Environment.NewLine);
    }
}
