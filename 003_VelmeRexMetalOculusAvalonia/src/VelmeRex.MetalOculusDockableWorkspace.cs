using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;

namespace VelmeRex.MetalOculus.Avalonia;

/// <summary>
/// Where a dockable pane is placed: attached on the left, attached on the right, or floating.
/// </summary>
public enum DockablePanePlacement { Left, Right, Floating }
