namespace VelmeRex.Dodalu.App.Services;

public enum McpClientKind
{
    Codex,
    Cursor,
    Copilot,
    Claude,
}

/// <summary>The names under which a project's dodalu settings list its enabled clients.</summary>
public static class McpClientKindNames
{
    /// <summary>Lower-case kind name, e.g. "copilot".</summary>
    public static string ToSettingsName(McpClientKind kind) => kind.ToString().ToLowerInvariant();

    /// <summary>Names are matched ignoring case; unknown or blank names are dropped, and so are repeats.</summary>
    public static IReadOnlyList<McpClientKind> ParseMany(IEnumerable<string>? names) =>
        (names ?? [])
            .SelectMany(name => Enum.GetValues<McpClientKind>()
                .Where(kind => string.Equals(ToSettingsName(kind), name?.Trim(), StringComparison.OrdinalIgnoreCase)))
            .Distinct()
            .ToList();
}
