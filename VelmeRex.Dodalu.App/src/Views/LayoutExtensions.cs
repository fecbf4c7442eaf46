/*
 * Fluent helpers that set DockPanel or Grid attached properties on a control and return that same
 * control, so placement can be chained while building views in code; a parent that is not a
 * DockPanel or Grid ignores these values.
 */
using Avalonia;
using Avalonia.Controls;

namespace VelmeRex.Dodalu.App.Views;

internal static class LayoutExtensions
{
    public static T DockTop<T>(this T control) where T : Control { DockPanel.SetDock(control, Dock.Top); return control; }
    public static T DockBottom<T>(this T control) where T : Control { DockPanel.SetDock(control, Dock.Bottom); return control; }
    public static T WithGridColumn<T>(this T control, int column) where T : Control { Grid.SetColumn(control, column); return control; }
    public static T WithGridRow<T>(this T control, int row) where T : Control { Grid.SetRow(control, row); return control; }
    public static T WithGridPosition<T>(this T control, int row, int column) where T : Control { Grid.SetRow(control, row); Grid.SetColumn(control, column); return control; }
}
