/*
 * Writes agent guidance into a folder that already has an AGENTS.md, for every McpClientKind at
 * once, then removes it one client at a time. Guidance is applied twice, and each client's file
 * must still hold a single block between BeginMarker and EndMarker. The user's own heading must
 * stay first in AGENTS.md, and the Cursor rule file must open with a "---" front-matter line.
 */
using VelmeRex.Dodalu.App.Services;

namespace VelmeRex.Dodalu.App.Tests;

public sealed class AgentGuidanceServiceTests
{
    [Fact]
    public async Task Guidance_is_written_for_each_client_detected_and_removed_per_client()
    {
        var root = TestEnvironment.NewFolder("guidance");
        await File.WriteAllTextAsync(Path.Combine(root, "AGENTS.md"), "# House rules\n");
        var guidance = new AgentGuidanceService();
        var all = Enum.GetValues<McpClientKind>();

        await guidance.ApplyGuidanceAsync(root, all);
        // The second apply checks that writing is idempotent. Splitting the file on BeginMarker
        // must give exactly one part that holds EndMarker.
        await guidance.ApplyGuidanceAsync(root, all);

        Assert.True(await guidance.IsGuidanceCurrentAsync(root, all));
        foreach (var kind in all)
        {
            Assert.True(await guidance.IsClientGuidancePresentAsync(root, kind));
            var text = await File.ReadAllTextAsync(AgentGuidanceService.ResolveGuidancePath(root, kind)!);
            // Written twice, the block is still there once.
            Assert.Single(text.Split(AgentGuidanceService.BeginMarker), part => part.Contains(AgentGuidanceService.EndMarker));
        }

        Assert.StartsWith("# House rules", await File.ReadAllTextAsync(Path.Combine(root, "AGENTS.md")));
        Assert.StartsWith("---", await File.ReadAllTextAsync(Path.Combine(root, ".cursor", "rules", "dodalu.mdc")));

        // Cursor is removed while Codex is still listed as a remaining client. The .cursor folder
        // goes entirely, and Codex guidance stays.
        await guidance.RemoveClientGuidanceAsync(root, McpClientKind.Cursor, [McpClientKind.Codex]);
        Assert.False(Directory.Exists(Path.Combine(root, ".cursor")));
        Assert.False(await guidance.IsClientGuidancePresentAsync(root, McpClientKind.Cursor));
        Assert.True(await guidance.IsClientGuidancePresentAsync(root, McpClientKind.Codex));

        // Once the last client is removed, AGENTS.md is back to its original heading. TrimEnd
        // allows for newlines left at the end.
        await guidance.RemoveClientGuidanceAsync(root, McpClientKind.Codex, []);
        Assert.Equal("# House rules", (await File.ReadAllTextAsync(Path.Combine(root, "AGENTS.md"))).TrimEnd());
    }
}
