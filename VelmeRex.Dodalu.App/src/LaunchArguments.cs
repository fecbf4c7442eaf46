/*
 * Reads GUI launch arguments into two static session settings and builds the matching open-project
 * argument text. Configure scans the list once for each setting and stores the results in static
 * properties, so readers see whatever the latest Configure call found. Flag matching ignores case
 * and accepts alternate spellings.
 */
namespace VelmeRex.Dodalu.App;

/// <summary>Subset of the Board CLI <c>--open</c> contract for GUI launches.</summary>
public static class LaunchArguments
{
    public const string OpenProjectFlag = "--open";

    /// <summary>When present, turn off MCP auto-repair for this session (all clients).</summary>
    public const string LeaveMcpFlag = "--leave-mcp";

    public static string? OpenProjectRoot { get; private set; }

    public static bool LeaveMcp { get; private set; }

    public static void Configure(IReadOnlyList<string> args)
    {
        OpenProjectRoot = TryGetOpenProjectRoot(args);
        LeaveMcp = HasLeaveMcpFlag(args);
    }

    public static bool HasLeaveMcpFlag(IReadOnlyList<string> args)
    {
        for (var i = 0; i < args.Count; i++)
        {
            if (IsLeaveMcpFlag(args[i]))
                return true;
        }
        return false;
    }

    public static string? TryGetOpenProjectRoot(IReadOnlyList<string> args)
    {
        for (var i = 0; i < args.Count; i++)
        {
            if (!IsOpenFlag(args[i]))
                continue;
            // An open flag in the last position has no value, so the result is null; later
            // arguments are not searched.
            if (i + 1 >= args.Count)
                return null;
            // Trims whitespace and then every leading and trailing double quote, so an argument of
            // "\"C:\\proj\" " yields C:\proj.
            var path = args[i + 1].Trim().Trim('"');
            // Only the first open flag counts: if its value is blank, the result is null even when
            // a later flag has a path.
            return string.IsNullOrWhiteSpace(path) ? null : path;
        }
        return null;
    }

    public static string FormatOpenProjectArguments(string projectRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
        // Quotes the root so a path with spaces stays one argument, and TryGetOpenProjectRoot
        // strips those quotes again.
        return $"{OpenProjectFlag} \"{projectRoot}\"";
    }

    private static bool IsOpenFlag(string arg) =>
        string.Equals(arg, OpenProjectFlag, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(arg, "-open", StringComparison.OrdinalIgnoreCase);

    private static bool IsLeaveMcpFlag(string arg) =>
        string.Equals(arg, LeaveMcpFlag, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(arg, "--no-mcp-repair", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(arg, "leave-mcp", StringComparison.OrdinalIgnoreCase);
}
