/*
 * Holds one dockable pane's layout settings: whether it is open, where it sits, a remembered width
 * for each dock side, the floating window bounds, and the minimums and fallbacks used to clean up
 * sizes. The placement methods change only Placement and IsOpen, so a pane moved back to a side
 * gets that side's last width. The capture methods store measured sizes through NormalizeSize,
 * which swaps non-finite or too-small values for a fallback. Copy, CopyFrom, ParsePlacement and
 * FormatPlacement let the settings be duplicated and written out as text.
 */
namespace VelmeRex.MetalOculus.Avalonia;

public sealed class DockablePaneState
{
    public bool IsOpen { get; set; }
    public DockablePanePlacement Placement { get; set; } = DockablePanePlacement.Right;
    public double LeftWidth { get; set; } = 380;
    public double RightWidth { get; set; } = 380;
    /// <summary>
    /// Null means no recorded position, and ApplyBounds then leaves the window where it is.
    /// </summary>
    public double? FloatingX { get; set; }
    public double? FloatingY { get; set; }
    public double FloatingWidth { get; set; } = 520;
    public double FloatingHeight { get; set; } = 760;
    public double MinimumDockWidth { get; set; } = 320;
    public double FallbackDockWidth { get; set; } = 380;
    public double MinimumFloatingSize { get; set; } = 320;
    public double FallbackFloatingWidth { get; set; } = 520;
    public double FallbackFloatingHeight { get; set; } = 760;

    public void DockLeft()
    {
        Placement = DockablePanePlacement.Left;
        IsOpen = true;
    }

    public void DockRight()
    {
        Placement = DockablePanePlacement.Right;
        IsOpen = true;
    }

    public void Float()
    {
        Placement = DockablePanePlacement.Floating;
        IsOpen = true;
    }

    /// <summary>
    /// Placement and all sizes are kept, so reopening through a placement method restores the old
    /// bounds.
    /// </summary>
    public void Close()
    {
        IsOpen = false;
    }

    /// <summary>
    /// All thirteen properties are copied here and in CopyFrom, so a new property has to be added
    /// to both.
    /// </summary>
    public DockablePaneState Copy()
    {
        return new DockablePaneState
        {
            IsOpen = IsOpen,
            Placement = Placement,
            LeftWidth = LeftWidth,
            RightWidth = RightWidth,
            FloatingX = FloatingX,
            FloatingY = FloatingY,
            FloatingWidth = FloatingWidth,
            FloatingHeight = FloatingHeight,
            MinimumDockWidth = MinimumDockWidth,
            FallbackDockWidth = FallbackDockWidth,
            MinimumFloatingSize = MinimumFloatingSize,
            FallbackFloatingWidth = FallbackFloatingWidth,
            FallbackFloatingHeight = FallbackFloatingHeight
        };
    }

    public void CopyFrom(DockablePaneState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        IsOpen = state.IsOpen;
        Placement = state.Placement;
        LeftWidth = state.LeftWidth;
        RightWidth = state.RightWidth;
        FloatingX = state.FloatingX;
        FloatingY = state.FloatingY;
        FloatingWidth = state.FloatingWidth;
        FloatingHeight = state.FloatingHeight;
        MinimumDockWidth = state.MinimumDockWidth;
        FallbackDockWidth = state.FallbackDockWidth;
        MinimumFloatingSize = state.MinimumFloatingSize;
        FallbackFloatingWidth = state.FallbackFloatingWidth;
        FallbackFloatingHeight = state.FallbackFloatingHeight;
    }

    public void CaptureDockedWidth(double width)
    {
        CaptureDockedWidth(width, MinimumDockWidth, FallbackDockWidth);
    }

    /// <summary>
    /// A floating pane returns early so it never overwrites the dock widths. Any placement other
    /// than Left writes RightWidth. For example, Left with width 250, minimum 320 and fallback 380
    /// stores 380.
    /// </summary>
    public void CaptureDockedWidth(double width, double minimumWidth, double fallbackWidth)
    {
        if (Placement == DockablePanePlacement.Floating)
            return;

        double normalized = NormalizeSize(width, minimumWidth, fallbackWidth);
        if (Placement == DockablePanePlacement.Left)
            LeftWidth = normalized;
        else
            RightWidth = normalized;
    }

    public void CaptureFloatingBounds(double x, double y, double width, double height)
    {
        CaptureFloatingBounds(x, y, width, height, MinimumFloatingSize, FallbackFloatingWidth, FallbackFloatingHeight);
    }

    public void CaptureFloatingBounds(double x, double y, double width, double height, double minimumSize, double fallbackWidth, double fallbackHeight)
    {
        // Non-finite coordinates are stored as null, so the position is forgotten; negative values
        // are kept as they are.
        FloatingX = double.IsFinite(x) ? x : null;
        FloatingY = double.IsFinite(y) ? y : null;
        FloatingWidth = NormalizeSize(width, minimumSize, fallbackWidth);
        FloatingHeight = NormalizeSize(height, minimumSize, fallbackHeight);
    }

    /// <summary>
    /// Sizes are normalized again on read, because the width setters accept any value.
    /// </summary>
    public double WidthForPlacement()
    {
        return Placement == DockablePanePlacement.Left
            ? NormalizeSize(LeftWidth, MinimumDockWidth, FallbackDockWidth)
            : NormalizeSize(RightWidth, MinimumDockWidth, FallbackDockWidth);
    }

    public static DockablePanePlacement ParsePlacement(string? value, DockablePanePlacement fallback)
    {
        // Matching ignores case and surrounding spaces, so " Left " gives Left; null or any other
        // text gives the fallback.
        return value?.Trim().ToLowerInvariant() switch
        {
            "left" => DockablePanePlacement.Left,
            "right" => DockablePanePlacement.Right,
            "floating" => DockablePanePlacement.Floating,
            _ => fallback
        };
    }

    public static string FormatPlacement(DockablePanePlacement placement)
    {
        // Every value other than Left and Floating is written as "right", and ParsePlacement reads
        // each of the three strings back to its placement.
        return placement switch
        {
            DockablePanePlacement.Left => "left",
            DockablePanePlacement.Floating => "floating",
            _ => "right"
        };
    }

    /// <summary>
    /// A value below the minimum gives the fallback, not the minimum: with minimum 320 and fallback
    /// 380, 319 gives 380 and 320 gives 320. The fallback itself is not checked against the
    /// minimum.
    /// </summary>
    public static double NormalizeSize(double value, double minimum, double fallback)
    {
        if (!double.IsFinite(value) || value < minimum)
            return fallback;

        return value;
    }
}
