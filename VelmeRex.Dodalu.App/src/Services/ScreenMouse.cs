/*
 * Reads the global pointer position in screen pixel coordinates and tests whether the pointer is
 * over a given Avalonia top-level, calling user32 on Windows and Xlib on Linux. Both public
 * methods choose the platform at run time and swallow any exception: the position lookup then
 * reports false, and the hit-test falls back to Avalonia's IsPointerOver. Each X11 helper opens
 * its own display connection and closes it before returning, so no native state lives between
 * calls.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;

namespace VelmeRex.Dodalu.App.Services;

/// <summary>
/// Cross-platform screen pointer + top-level hit-test.
/// On Linux/X11: XQueryPointer + XTranslateCoordinates.
/// On Windows: Win32 GetCursorPos + WindowFromPoint.
/// </summary>
internal static class ScreenMouse
{
    /// <summary>
    /// Other platforms, a failed native query or a thrown exception (such as a missing libX11.so.6)
    /// all give false with a default point.
    /// </summary>
    public static bool TryGetPosition(out PixelPoint point)
    {
        point = default;
        try
        {
            if (OperatingSystem.IsWindows())
                return TryGetWindows(out point);
            if (OperatingSystem.IsLinux())
                return TryGetX11(out point);
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Without a native handle, on other platforms or after an exception, the answer comes from
    /// topLevel.IsPointerOver; a false from a native helper is returned without that fallback.
    /// </summary>
    public static bool IsPointerOverTopLevel(TopLevel topLevel)
    {
        try
        {
            var handle = topLevel.TryGetPlatformHandle()?.Handle ?? nint.Zero;
            if (handle == nint.Zero)
                return topLevel.IsPointerOver;

            if (OperatingSystem.IsWindows())
                return TryIsPointerOverWin32(handle);
            if (OperatingSystem.IsLinux())
                return TryIsPointerOverX11(handle);
        }
        catch
        {
        }

        return topLevel.IsPointerOver;
    }

    // --- Windows ---

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(POINT point);

    [DllImport("user32.dll")]
    private static extern nint GetParent(nint hWnd);

    /// <summary>
    /// Two sequential 32-bit ints, X then Y, as GetCursorPos fills and WindowFromPoint takes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    private static bool TryGetWindows(out PixelPoint point)
    {
        point = default;
        if (!GetCursorPos(out var pt))
            return false;

        point = new PixelPoint(pt.X, pt.Y);
        return true;
    }

    private static bool TryIsPointerOverWin32(nint hwnd)
    {
        if (!GetCursorPos(out var pt))
            return false;

        // WindowFromPoint may return a child window, so the GetParent chain is walked upward: a
        // cursor over a child of hwnd matches on the second step, and reaching a window with no
        // parent ends the walk with false.
        var hitWindow = WindowFromPoint(pt);
        while (hitWindow != nint.Zero)
        {
            if (hitWindow == hwnd)
                return true;
            hitWindow = GetParent(hitWindow);
        }

        return false;
    }

    // --- Linux X11 ---

    [DllImport("libX11.so.6")]
    private static extern nint XOpenDisplay(nint display);

    [DllImport("libX11.so.6")]
    private static extern int XCloseDisplay(nint display);

    [DllImport("libX11.so.6")]
    private static extern nint XDefaultRootWindow(nint display);

    [DllImport("libX11.so.6")]
    private static extern bool XQueryPointer(
        nint display,
        nint window,
        out nint root,
        out nint child,
        out int rootX,
        out int rootY,
        out int winX,
        out int winY,
        out int mask);

    [DllImport("libX11.so.6")]
    private static extern bool XTranslateCoordinates(
        nint display,
        nint srcWindow,
        nint destWindow,
        int srcX,
        int srcY,
        out int destX,
        out int destY,
        out nint child);

    [DllImport("libX11.so.6")]
    private static extern bool XGetWindowAttributes(
        nint display,
        nint window,
        out XWindowAttributes attributes);

    /// <summary>
    /// Fields marshal in declared order; only width and height are read in this class.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XWindowAttributes
    {
        public int x, y;
        public int width, height;
        public int border_width;
        public int depth;
        public nint visual;
        public nint root;
        public int class_;
        public int bit_gravity;
        public int win_gravity;
        public int backing_store;
        public ulong backing_planes;
        public ulong backing_pixel;
        public int save_under;
        public nint colormap;
        public int map_installed;
        public int map_state;
        public long all_event_masks;
        public long your_event_mask;
        public long do_not_propagate_mask;
        public int override_redirect;
        public nint screen;
    }

    private static bool TryGetX11(out PixelPoint point)
    {
        point = default;
        var display = XOpenDisplay(nint.Zero);
        if (display == nint.Zero)
            return false;

        try
        {
            var root = XDefaultRootWindow(display);
            // Querying the root window gives rx and ry in root coordinates, which span the whole
            // screen; the finally block closes the display even on the false return.
            if (!XQueryPointer(display, root, out _, out _, out var rx, out var ry, out _, out _, out _))
                return false;

            point = new PixelPoint(rx, ry);
            return true;
        }
        finally
        {
            XCloseDisplay(display);
        }
    }

    private static bool TryIsPointerOverX11(nint ourWindow)
    {
        var display = XOpenDisplay(nint.Zero);
        if (display == nint.Zero)
            return false;

        try
        {
            var root = XDefaultRootWindow(display);
            if (!XQueryPointer(display, root, out _, out _, out var rx, out var ry, out _, out _, out _))
                return false;

            // Converts the root coordinates into ourWindow's space, where (0,0) is its top-left
            // corner.
            if (!XTranslateCoordinates(display, root, ourWindow, rx, ry, out var wx, out var wy, out _))
                return false;

            if (!XGetWindowAttributes(display, ourWindow, out var attr))
                return false;

            // A pure rectangle test: in an 800 by 600 window, wx=799 counts as over but wx=800 or
            // wx=-1 does not; unlike the Win32 path, stacking order is not consulted.
            return wx >= 0 && wy >= 0 && wx < attr.width && wy < attr.height;
        }
        finally
        {
            XCloseDisplay(display);
        }
    }
}
