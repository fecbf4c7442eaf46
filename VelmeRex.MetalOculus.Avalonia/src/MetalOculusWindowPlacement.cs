/*
 * Saves and restores a window's position, size and maximized flag. SavePlacement turns the
 * window's current bounds into a nullable state record through Capture, giving null for a
 * minimized window. LoadPlacement passes a saved state and the screens' working areas through
 * Resolve, then applies either the saved bounds or a centered default size. Resolve falls back to
 * defaults when the state is missing, holds non-finite or non-positive values, or would leave too
 * little of the window on every screen.
 */
#pragma warning disable RW0004

using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;

namespace VelmeRex.MetalOculus.Avalonia;

public static class MetalOculusWindowPlacement
{
    /// <summary>
    /// The overlap a saved window must keep with some screen, capped at the window's own size.
    /// </summary>
    private const double MinimumVisibleWidth = 120;
    private const double MinimumVisibleHeight = 80;

    public static void LoadPlacement(this Window window, MetalOculusWindowPlacementState? state, double defaultWidth, double defaultHeight)
    {
        var resolved = Resolve(state, GetScreenBounds(window), defaultWidth, defaultHeight);
        // Size is applied on both paths; on the default path it is the default width and height.
        window.Width = resolved.Bounds.Width;
        window.Height = resolved.Bounds.Height;

        if (resolved.UseDefaultPlacement)
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            window.WindowState = WindowState.Normal;
            return;
        }

        window.WindowStartupLocation = WindowStartupLocation.Manual;
        // Position is rounded to whole pixels, so an X of 100.6 becomes 101.
        window.Position = new PixelPoint((int)Math.Round(resolved.Bounds.X), (int)Math.Round(resolved.Bounds.Y));
        window.WindowState = resolved.IsMaximized ? WindowState.Maximized : WindowState.Normal;
    }

    public static MetalOculusWindowPlacementState? SavePlacement(this Window window) =>
        Capture(
            new MetalOculusWindowBounds(window.Position.X, window.Position.Y, window.Width, window.Height),
            ToShowState(window.WindowState));

    internal static MetalOculusResolvedWindowPlacement Resolve(
        MetalOculusWindowPlacementState? state,
        IReadOnlyList<MetalOculusScreenBounds> screens,
        double defaultWidth,
        double defaultHeight)
    {
        var defaultBounds = new MetalOculusWindowBounds(0, 0, defaultWidth, defaultHeight);
        if (state is null || !state.HasUsableBounds)
        {
            // The default path is never maximized and is centered by LoadPlacement.
            return new MetalOculusResolvedWindowPlacement(defaultBounds, false, true);
        }

        // The null-forgiving reads hold because HasUsableBounds confirmed all four values.
        var savedBounds = new MetalOculusWindowBounds(
            state.X!.Value,
            state.Y!.Value,
            NormalizeSize(state.Width!.Value, defaultWidth),
            NormalizeSize(state.Height!.Value, defaultHeight));

        // For example, bounds saved on a screen no longer in the list fall back to the default
        // size, centered.
        if (!IsVisibleOnAnyScreen(savedBounds, screens))
        {
            return new MetalOculusResolvedWindowPlacement(defaultBounds, false, true);
        }

        return new MetalOculusResolvedWindowPlacement(savedBounds, state.IsMaximized, false);
    }

    internal static MetalOculusWindowPlacementState? Capture(MetalOculusWindowBounds bounds, MetalOculusWindowShowState showState)
    {
        // A minimized window gives null, so no placement is saved for it.
        if (showState == MetalOculusWindowShowState.Minimized)
        {
            return null;
        }

        return new MetalOculusWindowPlacementState
        {
            X = bounds.X,
            Y = bounds.Y,
            Width = bounds.Width,
            Height = bounds.Height,
            IsMaximized = showState == MetalOculusWindowShowState.Maximized
        };
    }

    private static IReadOnlyList<MetalOculusScreenBounds> GetScreenBounds(Window window) =>
        window.Screens.All
            .Select(screen => new MetalOculusScreenBounds(
                screen.WorkingArea.X,
                screen.WorkingArea.Y,
                screen.WorkingArea.Width,
                screen.WorkingArea.Height))
            .ToList();

    private static bool IsVisibleOnAnyScreen(MetalOculusWindowBounds bounds, IReadOnlyList<MetalOculusScreenBounds> screens)
    {
        // With no screen information the saved bounds are accepted as they are.
        if (screens.Count == 0)
        {
            return true;
        }

        return screens.Any(screen =>
        {
            // Example: screen 0,0,1920,1080 and window X 1850, width 400 give min(2250,1920) −
            // max(1850,0) = 70, below 120, so that screen does not count.
            var visibleWidth = Math.Min(bounds.Right, screen.Right) - Math.Max(bounds.X, screen.X);
            var visibleHeight = Math.Min(bounds.Bottom, screen.Bottom) - Math.Max(bounds.Y, screen.Y);
            return visibleWidth >= Math.Min(MinimumVisibleWidth, bounds.Width)
                && visibleHeight >= Math.Min(MinimumVisibleHeight, bounds.Height);
        });
    }

    private static double NormalizeSize(double value, double fallback)
    {
        // NaN, infinity, zero and negative sizes all take the fallback.
        return double.IsFinite(value) && value > 0 ? value : fallback;
    }

    private static MetalOculusWindowShowState ToShowState(WindowState state)
    {
        // Any state other than Maximized or Minimized is saved as Normal.
        return state switch
        {
            WindowState.Maximized => MetalOculusWindowShowState.Maximized,
            WindowState.Minimized => MetalOculusWindowShowState.Minimized,
            _ => MetalOculusWindowShowState.Normal
        };
    }
}

public sealed class MetalOculusWindowPlacementState
{
    public double? X { get; set; }
    public double? Y { get; set; }
    public double? Width { get; set; }
    public double? Height { get; set; }
    public bool IsMaximized { get; set; }

    /// <summary>
    /// All four values must be present and finite with positive width and height; X and Y may be
    /// zero or negative.
    /// </summary>
    internal bool HasUsableBounds =>
        X is { } x &&
        Y is { } y &&
        Width is { } width &&
        Height is { } height &&
        double.IsFinite(x) &&
        double.IsFinite(y) &&
        double.IsFinite(width) &&
        double.IsFinite(height) &&
        width > 0 &&
        height > 0;
}

/// <summary>
/// Right and Bottom are derived, so X 100 with width 400 gives Right 500.
/// </summary>
internal readonly record struct MetalOculusWindowBounds(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
}

/// <summary>
/// Same shape as the window bounds so the overlap test can compare the two directly.
/// </summary>
internal readonly record struct MetalOculusScreenBounds(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
}
