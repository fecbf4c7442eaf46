/*
 * Builds the dashboard's visual tree in code rather than from markup. Background, tiled wallpaper
 * and image layers sit in one grid under a dock that holds the archived column and a horizontally
 * scrolling board. A license nag and a drag overlay canvas are layered above them. Every named
 * control is registered in a name scope.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using VelmeRex.Dodalu.Core;
using VelmeRex.MetalOculus.Avalonia;
using VelmeRex.Dodalu.Core.Models;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class DashboardView : UserControl
{
    /// <summary>
    /// Gives its child a finite measure width when the parent offers an infinite or NaN one, by
    /// falling back to the width it was last arranged at.
    /// </summary>
    private sealed class FiniteWidthWrapHost : Decorator
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            if (Child is null)
            {
                return default;
            }

            var width = availableSize.Width;
            if (double.IsInfinity(width) || double.IsNaN(width))
            {
                // Before the first arrange, Bounds.Width is 0, so the child is still measured with
                // an infinite width.
                if (Bounds.Width > 0)
                {
                    width = Bounds.Width;
                }
            }

            Child.Measure(new Size(width, availableSize.Height));
            return Child.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            if (Child is null)
            {
                return finalSize;
            }

            // Measuring again at the final size keeps the child's desired size consistent with the
            // width it is arranged at.
            Child.Measure(finalSize);
            Child.Arrange(new Rect(finalSize));
            return finalSize;
        }
    }

    /// <summary>
    /// These fields hold null until InitializeComponent runs, so it must run before any of them is
    /// used.
    /// </summary>
    private Grid BoardRoot = null!;
    private Border BoardBackgroundLayer = null!;
    private TiledWallpaperControl TiledWallpaperHost = null!;
    private Image WallpaperImage = null!;
    private ContentControl ArchivedColumnHost = null!;
    private ScrollViewer BoardScroll = null!;
    private StackPanel Board = null!;
    private LicenseCornerNag LicenseCornerNag = null!;
    private Canvas DragGhostLayer = null!;
    private Border CardDropIndicator = null!;
    private Border DragGhostHost = null!;
    private Image DragGhostImage = null!;

    /// <summary>
    /// Setting ZIndex 30 on the nag and 40 on the drag layer draws them above the earlier children.
    /// The scope is attached and completed only after every control has been registered.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        BoardRoot = new Grid { Name = "BoardRoot" };
        nameScope.Register("BoardRoot", BoardRoot);
        Content = BoardRoot;

        BoardBackgroundLayer = new Border { Name = "BoardBackgroundLayer" };
        nameScope.Register("BoardBackgroundLayer", BoardBackgroundLayer);
        BoardRoot.Children.Add(BoardBackgroundLayer);

        TiledWallpaperHost = new TiledWallpaperControl
        {
            Name = "TiledWallpaperHost",
            IsHitTestVisible = false,
            IsVisible = false,
        };
        nameScope.Register("TiledWallpaperHost", TiledWallpaperHost);
        BoardRoot.Children.Add(TiledWallpaperHost);

        WallpaperImage = new Image
        {
            Name = "WallpaperImage",
            IsVisible = false,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        nameScope.Register("WallpaperImage", WallpaperImage);
        BoardRoot.Children.Add(WallpaperImage);

        var dock = new DockPanel();
        BoardRoot.Children.Add(dock);

        ArchivedColumnHost = new ContentControl
        {
            Name = "ArchivedColumnHost",
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(0, CardTagChipHeight, 24, 24),
        };
        nameScope.Register("ArchivedColumnHost", ArchivedColumnHost);
        DockPanel.SetDock(ArchivedColumnHost, Dock.Right);
        dock.Children.Add(ArchivedColumnHost);

        BoardScroll = new ScrollViewer
        {
            Name = "BoardScroll",
            Background = null,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        nameScope.Register("BoardScroll", BoardScroll);
        dock.Children.Add(BoardScroll);

        Board = new StackPanel
        {
            Name = "Board",
            Margin = new Thickness(24, CardTagChipHeight, 24, 24),
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        nameScope.Register("Board", Board);
        BoardScroll.Content = Board;

        LicenseCornerNag = new LicenseCornerNag
        {
            Name = "LicenseCornerNag",
            ZIndex = 30,
        };
        nameScope.Register("LicenseCornerNag", LicenseCornerNag);
        BoardRoot.Children.Add(LicenseCornerNag);

        DragGhostLayer = new Canvas
        {
            Name = "DragGhostLayer",
            IsHitTestVisible = false,
            ZIndex = 40,
        };
        nameScope.Register("DragGhostLayer", DragGhostLayer);
        BoardRoot.Children.Add(DragGhostLayer);

        CardDropIndicator = new Border
        {
            Name = "CardDropIndicator",
            Height = 3,
            CornerRadius = new CornerRadius(2),
            IsVisible = false,
            Background = new ImmutableSolidColorBrush(0xFF4C8BF5),
        };
        nameScope.Register("CardDropIndicator", CardDropIndicator);
        DragGhostLayer.Children.Add(CardDropIndicator);

        DragGhostHost = new Border
        {
            Name = "DragGhostHost",
            IsVisible = false,
            Opacity = 0.85,
            BoxShadow = BoxShadows.Parse("0 8 24 #66000000"),
            CornerRadius = new CornerRadius(8),
        };
        nameScope.Register("DragGhostHost", DragGhostHost);
        DragGhostLayer.Children.Add(DragGhostHost);

        DragGhostImage = new Image
        {
            Name = "DragGhostImage",
            Stretch = Stretch.None,
        };
        nameScope.Register("DragGhostImage", DragGhostImage);
        DragGhostHost.Child = DragGhostImage;

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}
