/*
 * Copies the visibility flags of a DockablePaneCommandState onto four command buttons and the
 * pane's panel. The constructor rejects any null control, and Apply can be called again whenever
 * the state changes, since each call simply overwrites all five IsVisible values.
 */
using Avalonia.Controls;

namespace VelmeRex.MetalOculus.Avalonia;

public sealed class DockablePaneCommandControls(
    Button dockLeftButton,
    Button dockRightButton,
    Button floatButton,
    Button closeButton,
    Control panel)
{
    private readonly Button _dockLeftButton = dockLeftButton ?? throw new ArgumentNullException(nameof(dockLeftButton));
    private readonly Button _dockRightButton = dockRightButton ?? throw new ArgumentNullException(nameof(dockRightButton));
    private readonly Button _floatButton = floatButton ?? throw new ArgumentNullException(nameof(floatButton));
    private readonly Button _closeButton = closeButton ?? throw new ArgumentNullException(nameof(closeButton));
    private readonly Control _panel = panel ?? throw new ArgumentNullException(nameof(panel));

    public void Apply(DockablePaneCommandState state)
    {
        _dockLeftButton.IsVisible = state.DockLeftVisible;
        _dockRightButton.IsVisible = state.DockRightVisible;
        _floatButton.IsVisible = state.FloatVisible;
        _closeButton.IsVisible = state.CloseVisible;
        _panel.IsVisible = state.PanelVisible;
    }
}
