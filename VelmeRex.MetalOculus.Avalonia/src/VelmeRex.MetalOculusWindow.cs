using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;

namespace VelmeRex.MetalOculus.Avalonia;

/// <summary>
/// Resolved restored bounds and state for placing a window, including whether the
/// default placement should be used instead.
/// </summary>
internal readonly record struct MetalOculusResolvedWindowPlacement(
    MetalOculusWindowBounds Bounds,
    bool IsMaximized,
    bool UseDefaultPlacement);
