/*
 * Project metadata with a schema version, identity, display name, root path, creation time and
 * agent-client options; string members start as "" rather than null.
 */
using System;
using System.Collections.Generic;

namespace VelmeRex.Dodalu.App.Models;

public sealed class DodaluProject
{
    public int SchemaVersion { get; set; } = 1;
    public string ProjectId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string RootPath { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; }
    /// <summary>
    /// Initialized to an empty list and a guidance version of 0, so code reading it sees no enabled
    /// clients until some are added.
    /// </summary>
    public AgentClientSettings AgentClients { get; set; } = new();

    /// <summary>A name as typed, trimmed; null gives "".</summary>
    public static string NormalizeDisplayName(string? displayName) => (displayName ?? "").Trim();
}

public sealed class AgentClientSettings
{
    public List<string> EnabledClients { get; set; } = new();
    public int GuidanceVersion { get; set; }
}
