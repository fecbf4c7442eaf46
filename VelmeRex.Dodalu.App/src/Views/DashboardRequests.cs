using Avalonia;
using Avalonia.Controls;
using VelmeRex.Dodalu.App.Models;
using VelmeRex.Dodalu.Core.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace VelmeRex.Dodalu.App.Views;

/// <summary>
/// Asks for a new card in the given bucket. Launcher anchors the dialog.
/// </summary>
public sealed record CreateCardInBucketLaunchRequest(string BucketId, Control Launcher);

/// <summary>
/// Asks to put the listed cards into a bucket. Launcher anchors the dialog.
/// </summary>
public sealed record PutCardsInBucketLaunchRequest(
    IReadOnlyList<string> CardIds,
    Control Launcher);

/// <summary>Request to edit an existing card.</summary>
/// <param name="Card">Card to edit.</param>
/// <param name="Launcher">Clicked button or menu item used to anchor the dialog.</param>
public sealed record CardEditLaunchRequest(CardRecord Card, Control Launcher);

/// <summary>Request to add work to a card.</summary>
public sealed record AddWorkLaunchRequest(CardRecord Card, Control Launcher);

/// <summary>Apply or remove a tag for all selected cards.</summary>
public sealed record SelectedCardsTagAdjustRequest(
    IReadOnlyList<string> CardIds,
    string? AddTagId,
    string? RemoveTagId);

/// <summary>Files dropped onto a single card (absolute paths).</summary>
public sealed record CardFilesDropRequest(string CardId, IReadOnlyList<string> AbsolutePaths);

/// <summary>
/// Resolves where a dialog should appear. The host can request either
/// <see cref="DialogPlacementMode.NearLauncher"/> (launcher rectangle, or a cached
/// <see cref="PixelRect"/> when one is passed) or <see cref="DialogPlacementMode.CenterOwner"/>.
/// </summary>
public static class DialogPlacementHelper
{
    /// <summary>
    /// Inset margin (in DIPs) between the dialog's outer edge and the usable
    /// area when clamping, as long as the dialog fits inside it.
    /// </summary>
    public const double EdgeMarginDip = 50.0;

    /// <summary>
    /// Shows <paramref name="dialog"/> with owner semantics and positions it
    /// near the launcher. We hook <see cref="TopLevel.Opened"/> to apply the
    /// position as soon as the window is opened.
    /// </summary>
    /// <param name="launcherScreenBounds">Cached launcher bounds; when not supplied, the bounds of <paramref name="launcher"/> are sampled at call time.</param>
    public static async Task<T?> ShowAsync<T>(
        Window dialog,
        Window owner,
        DialogPlacementMode placement,
        Control? launcher = null,
        PixelRect? launcherScreenBounds = null)
    {
        ArgumentNullException.ThrowIfNull(dialog);
        ArgumentNullException.ThrowIfNull(owner);

        // Cached bounds take precedence over the launcher. Otherwise the launcher is measured now,
        // before the dialog is shown.
        var anchor = launcherScreenBounds ?? CaptureLauncherBounds(launcher);

        if (placement == DialogPlacementMode.NearLauncher)
        {
            if (anchor is { } liveAnchor)
            {
                // Set startup location explicitly so we can take ownership of
                // the position after we Show.
                dialog.WindowStartupLocation = WindowStartupLocation.Manual;

                // The handler is declared as null first because the lambda refers to itself when
                // it unsubscribes.
                EventHandler? onOpened = null;
                onOpened = (_, _) =>
                {
                    // The handler unsubscribes itself on its first run, so the position is applied
                    // only once. Later Opened events do not move the dialog again.
                    dialog.Opened -= onOpened;
                    PositionNearLauncher(dialog, owner, liveAnchor);
                };
                dialog.Opened += onOpened;
            }
            else
            {
                // No launcher supplied → fall back to owner-center.
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        return await dialog.ShowDialog<T>(owner);
    }

    /// <summary>
    /// Screen-space bounds of the launcher (button or menu item) for placement.
    /// Returns <c>null</c> when there is no launcher, it has no size, or it
    /// cannot be mapped to the screen.
    /// </summary>
    public static PixelRect? CaptureLauncherBounds(Control? launcher)
    {
        if (launcher is null)
            return null;

        try
        {
            var launcherTopLeft0 = launcher.PointToScreen(new Point(0, 0));
            var launcherBottomRight0 = launcher.PointToScreen(new Point(
                launcher.Bounds.Width, launcher.Bounds.Height));

            // Both corners are normalized with Min and Abs, so the rectangle always has a
            // non-negative size even if the mapping flips an axis.
            var left = Math.Min(launcherTopLeft0.X, launcherBottomRight0.X);
            var top = Math.Min(launcherTopLeft0.Y, launcherBottomRight0.Y);
            var w = Math.Abs(launcherBottomRight0.X - launcherTopLeft0.X);
            var h = Math.Abs(launcherBottomRight0.Y - launcherTopLeft0.Y);

            // A launcher that is not laid out or has no size yields null, and callers then center
            // the dialog on the owner.
            if (w < 1 || h < 1)
                return null;

            return new PixelRect(left, top, w, h);
        }
        catch
        {
            // Any failure while mapping to the screen is treated as "cannot be measured".
            return null;
        }
    }

    /// <summary>
    /// Positions <paramref name="dialog"/> near <paramref name="launcher"/>: centered
    /// horizontally over the launcher and placed just below its bottom edge, then
    /// clamped into the owner window (intersected with the screen's working area).
    /// Falls back to owner-center when the launcher cannot be measured.
    /// </summary>
    public static void PositionNearLauncher(Window dialog, Window owner, Control launcher)
    {
        if (CaptureLauncherBounds(launcher) is not { } launcherRectPx)
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            return;
        }

        PositionNearLauncher(dialog, owner, launcherRectPx);
    }

    /// <summary>Anchors <paramref name="dialog"/> near <paramref name="launcherBounds"/> (screen pixels).</summary>
    public static void PositionNearLauncher(Window dialog, Window owner, PixelRect launcherBounds)
    {
        try
        {
            // A non-positive scaling is treated as 1.0, so the sizes never collapse to zero or
            // turn negative.
            var scaling = owner.RenderScaling <= 0 ? 1.0 : owner.RenderScaling;

            // Dialog width/height → pixel equivalents.
            var contentWidthDip = dialog.Bounds.Width > 1 ? dialog.Bounds.Width
                : dialog.Width > 0 ? dialog.Width : 420.0;
            var contentHeightDip = dialog.Bounds.Height > 1 ? dialog.Bounds.Height
                : dialog.Height > 0 ? dialog.Height : 360.0;

            // Measured Bounds are used first. Before layout they can be 0, so the explicit
            // Width/Height is used, then 420 x 360 DIP. For example, 420 DIP at scaling 1.5 gives
            // 630 px.
            var dialogPixelW = contentWidthDip * scaling;
            var dialogPixelH = contentHeightDip * scaling;

            // For example, 50 DIP at scaling 1.5 gives a 75 px margin and a 12 px gap below the
            // launcher.
            var marginPx = (int)Math.Round(EdgeMarginDip * scaling);
            var gapBelowPx = 8.0 * scaling;
            var clampArea = ResolveClampArea(owner);
            var result = ComputeNearLauncherPosition(launcherBounds, dialogPixelW, dialogPixelH, clampArea, marginPx, gapBelowPx);
            dialog.Position = result;
        }
        catch
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }

    /// <summary>Pure position math (screen pixels).</summary>
    internal static PixelPoint ComputeNearLauncherPosition(
        PixelRect launcherBounds,
        double dialogPixelWidth,
        double dialogPixelHeight,
        PixelRect clampArea,
        int marginPx,
        double gapBelowLauncherPx)
    {
        // Example: a launcher at (100,200) sized 80x30 with a 630x540 dialog and a 12 px gap gives
        // a raw position of (-175, 242). In a 1920x1080 area with a 75 px margin, X clamps to 75
        // and Y stays 242.
        var launcherCenterX = launcherBounds.X + launcherBounds.Width / 2.0;
        var launcherBottomY = launcherBounds.Y + launcherBounds.Height;

        // Horizontal: center over launcher; vertical: just below it.
        var finalX = (int)Math.Round(launcherCenterX - dialogPixelWidth / 2.0);
        var finalY = (int)Math.Round(launcherBottomY + gapBelowLauncherPx);

        // Sizes are rounded up so the clamp reserves every partially covered pixel.
        var widthI = (int)Math.Ceiling(dialogPixelWidth);
        var heightI = (int)Math.Ceiling(dialogPixelHeight);

        // A negative margin is treated as zero.
        marginPx = Math.Max(0, marginPx);

        return new PixelPoint(
            ClampAxis(finalX, widthI, clampArea.X, clampArea.Width, marginPx),
            ClampAxis(finalY, heightI, clampArea.Y, clampArea.Height, marginPx));
    }

    /// <summary>
    /// Pulls a window rectangle (origin + exact size) inside the container with the
    /// given margin; without the margin when it does not fit with it, and aligned to
    /// the container's start edge when it is larger than the container.
    /// </summary>
    static int ClampAxis(int origin, int size, int areaOrigin, int areaLength, int margin)
    {
        // An empty area, such as a disjoint intersection, leaves the position unclamped.
        if (areaLength <= 0)
            return origin;

        var lo = areaOrigin + margin;
        var hi = areaOrigin + areaLength - size - margin;
        // The dialog fits inside the area together with the margin on both sides.
        if (hi >= lo)
            return Math.Clamp(origin, lo, hi);

        var rawLo = areaOrigin;
        var rawHi = areaOrigin + areaLength - size;
        // The dialog fits only without the margin.
        if (rawHi >= rawLo)
            return Math.Clamp(origin, rawLo, rawHi);

        // The dialog is larger than the area, so its start edge is kept visible.
        return areaOrigin;
    }

    /// <summary>
    /// Picks the screen rectangle for <see cref="ComputeNearLauncherPosition"/>.
    /// Uses the owner window intersected with the screen's working area, whichever
    /// of them can be measured, or a very large area when neither can.
    /// </summary>
    static PixelRect ResolveClampArea(Window owner)
    {
        var ownerBounds = CaptureOwnerBounds(owner);
        // If the window's screen cannot be found, the primary screen is used instead.
        var screen = owner.Screens?.ScreenFromWindow(owner)
            ?? owner.Screens?.Primary;
        var screenBounds = screen?.WorkingArea;

        if (ownerBounds is null && screenBounds is null)
            return new PixelRect(0, 0, int.MaxValue / 4, int.MaxValue / 4);

        if (ownerBounds is null)
            return screenBounds!.Value;
        if (screenBounds is null)
            return ownerBounds.Value;

        // Clamp to the owner window so the dialog stays within the app
        // even when the work area is much larger than the window.
        return Intersect(ownerBounds.Value, screenBounds.Value);
    }

    static PixelRect? CaptureOwnerBounds(Window owner)
    {
        try
        {
            // An owner that has not been laid out cannot be measured.
            if (owner.Bounds.Width < 1 || owner.Bounds.Height < 1)
                return null;

            var topLeft = owner.PointToScreen(new Point(0, 0));
            var bottomRight = owner.PointToScreen(new Point(owner.Bounds.Width, owner.Bounds.Height));
            var left = Math.Min(topLeft.X, bottomRight.X);
            var top = Math.Min(topLeft.Y, bottomRight.Y);
            var w = Math.Abs(bottomRight.X - topLeft.X);
            var h = Math.Abs(bottomRight.Y - topLeft.Y);
            if (w < 1 || h < 1)
                return null;

            return new PixelRect(left, top, w, h);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Intersection of two rects; returns a zero-size rect when disjoint.</summary>
    static PixelRect Intersect(PixelRect a, PixelRect b)
    {
        var left = Math.Max(a.X, b.X);
        var top = Math.Max(a.Y, b.Y);
        var right = Math.Min(a.X + a.Width, b.X + b.Width);
        var bottom = Math.Min(a.Y + a.Height, b.Y + b.Height);
        var w = Math.Max(0, right - left);
        var h = Math.Max(0, bottom - top);
        return new PixelRect(left, top, w, h);
    }
}
