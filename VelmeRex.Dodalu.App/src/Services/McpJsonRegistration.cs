using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>
/// Shared reading and writing of JSON MCP client configs shaped
/// <c>{ "&lt;section&gt;": { "&lt;name&gt;": { "command": … } } }</c>.
/// </summary>
public static class McpJsonRegistration
{
    /// <summary>Client configs may hold comments and trailing commas; both are read past.</summary>
    private static readonly JsonDocumentOptions ReadOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>
    /// Installed means a command is configured. Stale means it differs from the expected command;
    /// with no expected command (the server executable was not found) nothing counts as stale.
    /// </summary>
    public static McpClientStatus BuildStatus(
        McpClientKind kind,
        bool isDetected,
        string configPath,
        string expectedCommand,
        string? configuredCommand,
        string? expectedVersion,
        string? error)
    {
        var installed = !string.IsNullOrWhiteSpace(configuredCommand);
        var stale = installed
            && !string.IsNullOrWhiteSpace(expectedCommand)
            && !string.Equals(
                configuredCommand!.Trim(),
                expectedCommand.Trim(),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        return new McpClientStatus(
            kind,
            isDetected,
            installed,
            stale,
            configPath,
            expectedCommand,
            configuredCommand,
            expectedVersion ?? "",
            ConfiguredVersion: null,
            error);
    }

    /// <summary>The "command" of the named server, or null when the file has no such entry.</summary>
    public static string? ReadServerCommand(string text, string section, string name)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        var root = JsonNode.Parse(text, documentOptions: ReadOptions);
        return root?[section]?[name]?["command"] is JsonValue command && command.TryGetValue<string>(out var value)
            ? value
            : null;
    }

    /// <summary>
    /// A missing or blank file gives an empty object. A file that is not a JSON object throws, so
    /// it is never overwritten.
    /// </summary>
    public static async Task<JsonObject> LoadObjectAsync(string path)
    {
        if (!File.Exists(path))
            return new JsonObject();
        var text = await File.ReadAllTextAsync(path);
        if (string.IsNullOrWhiteSpace(text))
            return new JsonObject();
        return JsonNode.Parse(text, documentOptions: ReadOptions) as JsonObject
            ?? throw new InvalidDataException($"{path} does not hold a JSON object.");
    }

    /// <summary>The child object under <paramref name="key"/>, created (or put in place of a non-object) when needed.</summary>
    public static JsonObject EnsureObject(JsonObject parent, string key)
    {
        if (parent[key] is JsonObject existing)
            return existing;
        var created = new JsonObject();
        parent[key] = created;
        return created;
    }

    public static async Task SaveAsync(string path, JsonObject root)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await File.WriteAllTextAsync(path, root.ToJsonString(WriteOptions) + Environment.NewLine, new UTF8Encoding(false));
    }

    /// <summary>Removes the named server; the file is rewritten only when the entry was there.</summary>
    public static async Task RemoveServerAsync(string path, string section, string name)
    {
        if (!File.Exists(path))
            return;
        var root = await LoadObjectAsync(path);
        if (root[section] is JsonObject servers && servers.Remove(name))
            await SaveAsync(path, root);
    }

    public static string FormatSnippet(string section, string name, JsonObject server) =>
        new JsonObject { [section] = new JsonObject { [name] = server } }.ToJsonString(WriteOptions) + "\n";
}
