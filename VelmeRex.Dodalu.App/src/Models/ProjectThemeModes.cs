/*
 * Maps theme text to one of three canonical modes and their labels, where any text it does not
 * recognize counts as following the system.
 */
using System;

namespace VelmeRex.Dodalu.App.Models;

/// <summary>UI theme: follow OS or force light/dark.</summary>
public static class ProjectThemeModes
{
    public const string System = "system";
    public const string Light = "light";
    public const string Dark = "dark";

    public static readonly string[] All = { System, Light, Dark };

    /// <summary>
    /// Null, blank or unknown text, or anything other than a case-insensitive "light" or "dark",
    /// returns System, so "DARK" gives "dark".
    /// </summary>
    public static string Normalize(string value)
    {
        if (string.Equals(value, Light, StringComparison.OrdinalIgnoreCase)) return Light;
        if (string.Equals(value, Dark, StringComparison.OrdinalIgnoreCase)) return Dark;
        return ProjectThemeModes.System;
    }

    public static string DisplayName(string mode) => Normalize(mode) switch
    {
        Light => "Light",
        Dark => "Dark",
        _ => "System",
    };

    /// <summary>
    /// Label for the System option that shows the resolved OS appearance.
    /// </summary>
    public static string SystemDisplayName(bool systemIsDark) =>
        systemIsDark ? "System (Dark)" : "System (Light)";
}
