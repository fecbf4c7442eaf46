/*
 * Manages the "dodalu" MCP server entry in a Codex TOML config file using line-based text edits
 * rather than a TOML parser. Install strips any existing dodalu table and its subtables, then
 * appends a fresh block at the end. Uninstall strips them and rewrites the file only when the text
 * changed. Status reads the command value from the table and leaves the comparison to
 * McpJsonRegistration.BuildStatus. Writes use UTF-8 without a byte-order mark.
 */
using System.Text;

namespace VelmeRex.Dodalu.App.Services;

public sealed class CodexMcpClientAdapter : IMcpClientAdapter
{
    private const string ServerName = "dodalu";

    public CodexMcpClientAdapter(string? configPath = null)
    {
        // With no path given, the config defaults to .codex/config.toml under the user profile; a
        // given path is made absolute.
        ConfigPath = string.IsNullOrWhiteSpace(configPath) ? GetGlobalConfigPath() : Path.GetFullPath(configPath);
    }

    public McpClientKind Kind => McpClientKind.Codex;
    public string DisplayName => "Codex";
    public string ConfigPath { get; }
    /// <summary>
    /// The client counts as detected once the config's folder exists, even before the file is
    /// written.
    /// </summary>
    public bool IsDetected => Directory.Exists(Path.GetDirectoryName(ConfigPath)) || File.Exists(ConfigPath);

    public async Task<McpClientStatus> GetStatusAsync(string expectedCommand, string? expectedVersion)
    {
        string? configuredCommand = null;
        string? error = null;
        // Read failures are reported through the status's error rather than thrown.
        try
        {
            if (File.Exists(ConfigPath))
            {
                var text = await File.ReadAllTextAsync(ConfigPath);
                configuredCommand = FindConfiguredCommand(text);
            }
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        return McpJsonRegistration.BuildStatus(Kind, IsDetected, ConfigPath, expectedCommand, configuredCommand, expectedVersion, error);
    }

    public async Task InstallAsync(string command)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        var block = BuildMcpConfigBlock(command);
        var existing = File.Exists(ConfigPath) ? await File.ReadAllTextAsync(ConfigPath) : "";
        var next = ReplaceServerBlock(existing, block);
        await File.WriteAllTextAsync(ConfigPath, next, new UTF8Encoding(false));
    }

    public async Task UninstallAsync()
    {
        if (!File.Exists(ConfigPath))
            return;

        var existing = await File.ReadAllTextAsync(ConfigPath);
        var next = RemoveServerBlock(existing);
        if (!string.Equals(existing, next, StringComparison.Ordinal))
            await File.WriteAllTextAsync(ConfigPath, next, new UTF8Encoding(false));
    }

    public string BuildInstallSnippet(string command) => BuildMcpConfigBlock(command).TrimEnd() + "\n";

    private static string GetGlobalConfigPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".codex",
        "config.toml");

    /// <summary>
    /// Example: command C:\tools\dodalu.exe becomes command = "C:\\tools\\dodalu.exe". The block
    /// has no trailing newline; callers add one.
    /// </summary>
    internal static string BuildMcpConfigBlock(string command) =>
        $"[mcp_servers.{ServerName}]\ncommand = {TomlString(command)}\nargs = []\nstartup_timeout_sec = 20\ntool_timeout_sec = 60";

    internal static string ReplaceServerBlock(string existing, string block)
    {
        // Line endings are normalised so splitting on '\n' leaves no stray '\r'. Trailing blank
        // lines are dropped, one blank separator is kept before the block, and the final empty
        // line gives a trailing newline once joined with Environment.NewLine.
        var lines = RemoveServerBlock(existing).Replace("\r\n", "\n").Split('\n').ToList();
        while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[^1]))
            lines.RemoveAt(lines.Count - 1);
        if (lines.Count > 0)
            lines.Add("");

        lines.AddRange(block.Split('\n'));
        lines.Add("");
        return string.Join(Environment.NewLine, lines);
    }

    internal static string RemoveServerBlock(string existing)
    {
        var lines = existing.Replace("\r\n", "\n").Split('\n').ToList();
        var kept = new List<string>();
        var skipping = false;
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            var header = StripTrailingComment(trimmed);
            // Each table header decides the mode: a dodalu header starts skipping and any other
            // header ends it. The dodalu table's keys and those of its subtables are therefore
            // dropped up to the next unrelated table.
            if (header.StartsWith("[", StringComparison.Ordinal) && header.EndsWith("]", StringComparison.Ordinal))
            {
                if (IsDodaluMcpTable(header))
                {
                    skipping = true;
                    continue;
                }

                skipping = false;
            }

            if (!skipping)
                kept.Add(line);
        }

        while (kept.Count > 0 && string.IsNullOrWhiteSpace(kept[^1]))
            kept.RemoveAt(kept.Count - 1);

        // A file holding only the dodalu table comes back empty rather than as a lone newline.
        if (kept.Count == 0)
            return "";

        return string.Join(Environment.NewLine, kept) + Environment.NewLine;
    }

    private static string StripTrailingComment(string trimmed)
    {
        // A '#' inside a quoted table name comes before the closing bracket and is kept.
        var hash = trimmed.IndexOf('#', trimmed.IndexOf(']') + 1);
        // Example: "[mcp_servers.dodalu] # note" becomes "[mcp_servers.dodalu]". With no ']', the
        // search starts at index 0 and covers the whole line.
        return hash < 0 ? trimmed : trimmed[..hash].TrimEnd();
    }

    /// <summary>
    /// Matching ignores case and requires a dot after the name for subtables, so
    /// "[mcp_servers.dodalu.env]" matches but "[mcp_servers.dodalu2]" does not.
    /// </summary>
    private static bool IsDodaluMcpTable(string trimmed) =>
        trimmed.Equals("[mcp_servers.dodalu]", StringComparison.OrdinalIgnoreCase) ||
        trimmed.StartsWith("[mcp_servers.dodalu.", StringComparison.OrdinalIgnoreCase);

    internal static string? FindConfiguredCommand(string text)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var inBlock = false;
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            var header = StripTrailingComment(trimmed);
            if (header.StartsWith("[", StringComparison.Ordinal) && header.EndsWith("]", StringComparison.Ordinal))
            {
                inBlock = IsDodaluMcpTable(header);
                continue;
            }

            // The first line inside a dodalu table that starts with "command" decides the result.
            if (!inBlock || !trimmed.StartsWith("command", StringComparison.OrdinalIgnoreCase))
                continue;

            var index = trimmed.IndexOf('=');
            // A command line without '=' ends the search with null instead of looking further.
            if (index < 0)
                return null;
            return ParseTomlString(trimmed[(index + 1)..].Trim());
        }

        return null;
    }

    private static string? ParseTomlString(string value)
    {
        // Values that are not wrapped in double quotes, or shorter than two characters, are
        // returned unchanged.
        if (value.Length < 2 || value[0] != '"' || value[^1] != '"')
            return value;

        var inner = value[1..^1];
        // Reverses TomlString: "C:\\tools" unescapes to C:\tools.
        return inner.Replace("\\\"", "\"").Replace("\\\\", "\\");
    }

    /// <summary>
    /// Backslashes are escaped before quotes so the backslashes added for quotes are not doubled.
    /// </summary>
    private static string TomlString(string value) => "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
}
