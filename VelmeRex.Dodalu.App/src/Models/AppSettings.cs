/*
 * Plain property bag for application-wide preferences: board sorting and recent-board tracking,
 * window and dialog placement, cached license fields, update-check options, theme, UI zoom and
 * pane layouts. Properties without an initializer start at their type's default (null, false, 0 or
 * no value), while the rest carry working defaults. HelpPaneLayout holds the geometry for one pane
 * that can sit docked or floating, and it is used twice, for the help pane and the board edit
 * pane.
 */
using System;
using System.Collections.Generic;
using VelmeRex.MetalOculus.Avalonia;

namespace VelmeRex.Dodalu.App.Models;

public sealed class AppSettings
{
    /// <summary>
    /// Works as a pair with BoardSortBy in the shape BoardSortModes.FromSettings takes, where false
    /// yields AsArranged whatever the sort string says.
    /// </summary>
    public bool BoardAutoSort { get; set; }
    public MetalOculusWindowPlacementState MainWindowPlacement { get; set; }
    public string LastMcpSetupDismissedVersion { get; set; }
    public DialogPlacementMode DialogPlacement { get; set; }
    public string LicenseKey { get; set; }
    public string LicenseHolderName { get; set; }
    public string LicenseHolderEmail { get; set; }
    public DateTimeOffset? LicenseValidatedUtc { get; set; }
    public string LicenseCacheMac { get; set; }
    public string LicenseInstanceId { get; set; }
    public string UpdateChannel { get; set; }
    public bool UpdateChannelUserSet { get; set; }
    public string UpdateFeedUrl { get; set; }
    public DateTimeOffset? LastUpdateCheckUtc { get; set; }
    public bool DeferUpdateUntilExit { get; set; }
    public string DefaultProjectPath { get; set; }
    public List<string> KnownBoards { get; set; } = new();
    /// <summary>
    /// Keys compare case-insensitively, so two paths that differ only in letter case share one
    /// entry.
    /// </summary>
    public Dictionary<string, DateTimeOffset> BoardLastAccessUtc { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stored as text in the spellings BoardSortModes.ToStorage writes; Parse also accepts aliases
    /// and maps unknown text to AsArranged.
    /// </summary>
    public string BoardSortBy { get; set; } = "asArranged";
    public bool BoardSortDescending { get; set; } = true;
    public string ThemeMode { get; set; } = "system";
    /// <summary>
    /// These three defaults equal UiZoomLevels.Default, DefaultMin and DefaultMax.
    /// </summary>
    public double UiZoom { get; set; } = 1.0;
    public double UiZoomMin { get; set; } = 0.5;
    public double UiZoomMax { get; set; } = 1.5;
    public string ExternalMarkdownEditorCommand { get; set; } = "code";
    public bool AutoCheckUpdatesOnStart { get; set; } = true;
    public double ExternalUndoCoalesceSeconds { get; set; } = 5.0;
    public HelpPaneLayout HelpPane { get; set; } = new();
    public HelpPaneLayout BoardEditPane { get; set; } = new();
}

public sealed class HelpPaneLayout
{
    public double LeftWidth { get; set; }
    public double RightWidth { get; set; }
    public double? FloatingX { get; set; }
    public double? FloatingY { get; set; }
    public string Placement { get; set; } = "right";
    public double FloatingWidth { get; set; } = 520.0;
    public double FloatingHeight { get; set; } = 640.0;
}
