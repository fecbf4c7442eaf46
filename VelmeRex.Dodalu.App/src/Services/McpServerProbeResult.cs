namespace VelmeRex.Dodalu.App.Services;

/// <summary>Immutable outcome of one MCP server probe.</summary>
public sealed record McpServerProbeResult(
  bool IsOnline,
  string ExecutablePath,
  string Version,
  string Detail);
