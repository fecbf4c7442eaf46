/*
 * Places a pane beside a centre control in a headless window and shows content in it. It then
 * floats and re-docks the pane by raising click events on its buttons. After each step it checks
 * the placement, the grid columns, the pane's parent and which command buttons are visible.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Xunit;

namespace VelmeRex.MetalOculus.Avalonia.Tests;

public sealed class MetalOculusPaneContainerTests
{
    [AvaloniaFact]
    public async Task A_pane_docks_right_floats_and_docks_back()
    {
        var center = new Border();
        var pane = new MetalOculusPane { PaneId = "doc", Title = "Doc" };
        var container = new MetalOculusPaneContainer { Children = { center, pane } };
        var window = new Window { Width = 1200, Height = 800, Content = container };
        window.Show();
        container.ConfigurePanes();

        await pane.ShowAsync(new TextBlock { Text = "content" });

        Assert.True(pane.IsOpen);
        Assert.Equal(DockablePanePlacement.Right, pane.State.Placement);
        Assert.Same(container, pane.Parent);
        // Docked right, the container has three columns with the pane in the last, sized to the
        // stored right width.
        Assert.Equal(3, container.ColumnDefinitions.Count);
        Assert.Equal(2, Grid.GetColumn(pane));
        Assert.Equal(pane.State.RightWidth, container.ColumnDefinitions[2].Width.Value);
        AssertCommands(pane, dockLeft: true, dockRight: false, floating: true);

        pane.FloatButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.Equal(DockablePanePlacement.Floating, pane.State.Placement);
        Assert.NotNull(pane.FloatingWindow);
        Assert.DoesNotContain(pane, container.Children);
        // Floating moves the pane into its own window and collapses the grid back to one column.
        Assert.Single(container.ColumnDefinitions);
        AssertCommands(pane, dockLeft: true, dockRight: true, floating: false);

        pane.DockRightButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.Equal(DockablePanePlacement.Right, pane.State.Placement);
        Assert.Null(pane.FloatingWindow);
        Assert.Same(container, pane.Parent);
        Assert.Equal(2, Grid.GetColumn(pane));
        // The content set before floating is still the pane's content after it docks back.
        Assert.Equal("content", ((TextBlock)pane.PaneContent!).Text);
        AssertCommands(pane, dockLeft: true, dockRight: false, floating: true);
    }

    /// <summary>
    /// The button for the current placement is hidden and the others stay shown, while close and
    /// the pane itself must always be visible.
    /// </summary>
    private static void AssertCommands(MetalOculusPane pane, bool dockLeft, bool dockRight, bool floating)
    {
        Assert.True(pane.IsVisible);
        Assert.Equal(dockLeft, pane.DockLeftButton.IsVisible);
        Assert.Equal(dockRight, pane.DockRightButton.IsVisible);
        Assert.Equal(floating, pane.FloatButton.IsVisible);
        Assert.True(pane.CloseButton.IsVisible);
    }
}
