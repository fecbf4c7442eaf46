/*
 * Collects the relative paths a repair run created, updated or found already present, and turns
 * the counts into a one-line summary.
 */
using System.Text.Json;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.App.Services.Updates;

namespace VelmeRex.Dodalu.App.Services;

public sealed class WorkspaceRepairResult
{
    public string ProjectRoot { get; init; } = "";

    public List<string> Created { get; } = [];

    public List<string> Updated { get; } = [];

    public List<string> Existing { get; } = [];

    /// <summary>
    /// Existing paths never count as a change; two created and none updated yields "Created 2,
    /// updated 0."
    /// </summary>
    public bool Changed => Created.Count > 0 || Updated.Count > 0;

    public string Summary
    {
        get
        {
            if (!Changed)
                return "Dodalu board checked. No missing files were found.";
            return $"Dodalu board repaired. Created {Created.Count}, updated {Updated.Count}.";
        }
    }

    public void MarkCreated(string relativePath) => Created.Add(relativePath);

    public void MarkUpdated(string relativePath) => Updated.Add(relativePath);

    public void MarkExisting(string relativePath) => Existing.Add(relativePath);
}
