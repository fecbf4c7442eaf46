/*
 * Immutable snapshot of one MCP client's registration, comparing expected and configured command
 * and version, plus any read error.
 */
using System.Text.Json.Nodes;

namespace VelmeRex.Dodalu.App.Services;

public sealed record McpClientStatus(
    McpClientKind Kind,
    bool IsDetected,
    bool IsInstalled,
    bool IsStale,
    string ConfigPath,
    string ExpectedCommand,
    string? ConfiguredCommand,
    string ExpectedVersion,
    string? ConfiguredVersion,
    string? Error);
