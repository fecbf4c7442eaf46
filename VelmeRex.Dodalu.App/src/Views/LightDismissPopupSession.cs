using Avalonia.Controls.Primitives;

namespace VelmeRex.Dodalu.App.Views;

/// <summary>
/// An open soft modal from <see cref="LightDismissPopupHelper.ShowNearAsync{T}(Avalonia.Controls.Window, Avalonia.Controls.Control?, Avalonia.Controls.Control, System.Func{T}, double, double)"/>:
/// its popup, the task that settles when it closes, and the call that closes it with a result.
/// </summary>
public sealed class LightDismissPopupSession<T>
{
    private readonly Action<T> _complete;

    public LightDismissPopupSession(Popup popup, Task<T> task, Action<T> complete)
    {
        Popup = popup;
        Task = task;
        _complete = complete;
    }

    public Popup Popup { get; }

    public Task<T> Task { get; }

    /// <summary>Closes the popup with <paramref name="result"/>; only the first call counts.</summary>
    public void Complete(T result) => _complete(result);

    /// <summary>While false, an outside press does not dismiss the popup (e.g. while a child dialog is open).</summary>
    public void SetLightDismissEnabled(bool enabled) => LightDismissPopupHelper.SetSticky(Popup, !enabled);
}

/// <summary>Where a soft modal opens relative to its launcher, and the size it was fitted to.</summary>
internal readonly record struct SoftModalPlacementPlan(
    bool OpenRight,
    bool OpenDown,
    double Width,
    double Height,
    double MaxHeight,
    bool NeedsScroll,
    double Zoom);

/// <summary>The sides a soft modal prefers, and the vertical space on the chosen side.</summary>
internal readonly record struct SoftModalPlacementSides(bool OpenRight, bool OpenDown, double VerticalSpace);
