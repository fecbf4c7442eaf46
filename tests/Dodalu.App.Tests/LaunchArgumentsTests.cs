namespace VelmeRex.Dodalu.App.Tests;

/// <summary>LaunchArguments is process-wide, so these share a collection with the MCP repair test that reads it.</summary>
[Collection(nameof(LaunchArguments))]
public sealed class LaunchArgumentsTests
{
    [Fact]
    public void Open_takes_the_first_path_with_its_quotes_trimmed()
    {
        try
        {
            LaunchArguments.Configure(["-OPEN", "\"/boards/My Board\"", "--open", "/boards/other"]);

            Assert.Equal("/boards/My Board", LaunchArguments.OpenProjectRoot);
            Assert.False(LaunchArguments.LeaveMcp);
            Assert.Null(LaunchArguments.TryGetOpenProjectRoot(["--open", "  ", "--open", "/boards/other"]));
            Assert.Equal(
                "/boards/My Board",
                LaunchArguments.TryGetOpenProjectRoot(LaunchArguments.FormatOpenProjectArguments("/boards/My Board").Split(' ', 2)));
        }
        finally
        {
            LaunchArguments.Configure([]);
        }
    }

    [Fact]
    public void Leave_mcp_is_set_by_any_of_its_spellings()
    {
        try
        {
            Assert.All(new[] { "--leave-mcp", "--NO-MCP-REPAIR", "leave-mcp" }, flag =>
            {
                LaunchArguments.Configure(["--open", "/b", flag]);
                Assert.True(LaunchArguments.LeaveMcp);
            });
            LaunchArguments.Configure(["--leave-mcp-later"]);
            Assert.False(LaunchArguments.LeaveMcp);
        }
        finally
        {
            LaunchArguments.Configure([]);
        }
    }
}
