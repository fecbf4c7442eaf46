/*
 * Builds the Avalonia controls for a bucket card: the header shown when the bucket is open, the
 * row that opens or closes it, and the small rounded bubbles that show card counts and effort
 * amounts with a drawn hourglass. The open-bucket toolbar combines the meta row, title, optional
 * count badge and close button, and turns a click anywhere on the pane into EditCardRequested
 * unless it lands on a button or an effort bubble. The expand row selects the bucket on press and,
 * on release, hands the modifiers held throughout the click to HandleBucketExpandRowClick. Count
 * and effort bubbles share CreateRoundBubble and CreateBubbleText. Each visibility choice reads
 * board features from _state and falls back to defaults when it is null.
 */
using System;
using System.IO;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core;
using VelmeRex.Dodalu.Core.Models;
namespace VelmeRex.Dodalu.App.Views;

public sealed partial class DashboardView : UserControl
{
    /// <summary>
    /// Returns a vertical stack: an optional meta row above a grid holding the count badge (when
    /// shown), the title and the close button. The whole stack is the host for the edit click, not
    /// just the title.
    /// </summary>
    private Control CreateBucketSplitToolbar(CardRecord bucket)
    {
        StackPanel splitPanel = new()
        {
            Spacing = 6
        };

        // The meta row stays interactive here; the pane's edit click skips effort bubbles and
        // buttons inside it so those keep their own behaviour.
        if (CreateBucketIdentityContent(bucket, interactiveMeta: true) is { } metaRow)
            splitPanel.Children.Add(metaRow);

        TextBlock titleLabel = new()
        {
            Text = DisplayCardTitle(bucket),
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = OpenBucketForegroundBrush(),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        titleLabel.Classes.Add("dodalu-card-ink");

        Border titleHitTarget = new()
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            Child = titleLabel
        };
        ToolTip.SetTip(titleHitTarget, "Edit bucket");

        Button closeButton = CreateIconButton(ChevronUpIconPath, "Close bucket", 28);
        closeButton.Click += (_, _) => CloseOpenBucket();

        StackPanel closeRow = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        closeRow.Children.Add(closeButton);

        // With no state the count is 0, but the badge still appears because showCount defaults to
        // true.
        int childCount = _state is null ? 0 : DodaluBoardRules.ActiveChildCount(_state, bucket.Id);
        bool showCount = _state?.Features.ShowsBucketCardCounts ?? true;
        Control? countBadge = showCount ? CreateBucketCountBadge(childCount) : null;
        // The column layout depends on the badge. Without it, "*,Auto" lets the title stretch and
        // sizes the close row to its content; with it, an extra leading Auto column holds the
        // badge.
        Grid buttonRow = new()
        {
            ColumnDefinitions = new ColumnDefinitions(countBadge is null ? "*,Auto" : "Auto,*,Auto"),
            MinHeight = 28,
            ColumnSpacing = 8
        };
        if (countBadge is not null)
        {
            countBadge.VerticalAlignment = VerticalAlignment.Center;
            buttonRow.Children.Add(countBadge);
        }

        buttonRow.Children.Add(titleHitTarget);
        buttonRow.Children.Add(closeRow);

        // Column indices must match the definitions chosen above. With a badge: badge 0, title 1,
        // close 2. Without one, the title at column 1 would land in the Auto column and the close
        // row would have no column of its own.
        if (countBadge is not null)
        {
            Grid.SetColumn(titleHitTarget, 1);
            Grid.SetColumn(closeRow, 2);
        }
        else
        {
            Grid.SetColumn(titleHitTarget, 0);
            Grid.SetColumn(closeRow, 1);
        }

        splitPanel.Children.Add(buttonRow);
        // The title border is passed as the launcher, so the edit request carries it even when the
        // click landed elsewhere on the panel.
        WireBucketPaneEditClick(splitPanel, bucket, titleHitTarget);
        return splitPanel;
    }

    /// <summary>
    /// Returns null when there is nothing to show (numbers off, no tag row, no effort cluster) or
    /// when CreateCardMetaRow itself returns null, so callers must handle a missing row.
    /// </summary>
    private Control? CreateBucketIdentityContent(CardRecord bucket, bool interactiveMeta)
    {
        BoardFeatures features = _state?.Features ?? BoardFeatures.CreateDefault();
        bool showsNumber = features.UsesNumbers;
        Control? tagRow = features.ShowsTagsOnCards ? CreateCardTagChips(bucket) : null;
        Control? effortPair = CreateBucketEffortCluster(bucket);
        if (!showsNumber && tagRow is null && effortPair is null)
            return null;

        Control? metaRow = CreateCardMetaRow(bucket, showsNumber, effortPair, tagRow, null);
        if (metaRow is null)
            return null;

        // With hit testing off, clicks pass through the meta row to whatever lies beneath it.
        if (!interactiveMeta)
            metaRow.IsHitTestVisible = false;

        return metaRow;
    }

    /// <summary>
    /// A press and release pair raises the edit request. A qualifying left press arms it, and only
    /// a left release while still armed fires it. The armed flag is captured per host, and losing
    /// capture disarms it, so an interrupted drag does not fire.
    /// </summary>
    private void WireBucketPaneEditClick(Control host, CardRecord bucket, Control launcher)
    {
        bool armed = false;
        // Both handlers use bubbling, so they see the event after the element under the pointer
        // has had it.
        host.AddHandler(
            InputElement.PointerPressedEvent,
            (_, args) =>
            {
                PointerPoint point = args.GetCurrentPoint(host);
                if (!point.Properties.IsLeftButtonPressed || ShouldIgnoreBucketPaneEditSource(args.Source as Visual))
                    return;

                armed = true;
            },
            RoutingStrategies.Bubble);
        host.AddHandler(
            InputElement.PointerReleasedEvent,
            (_, args) =>
            {
                // The release is checked with InitialPressMouseButton because the left button is
                // no longer reported as pressed once it is up.
                if (!armed || args.InitialPressMouseButton != MouseButton.Left)
                    return;

                armed = false;
                // The source is checked again on release, since the release may come from a
                // different element than the press did.
                if (ShouldIgnoreBucketPaneEditSource(args.Source as Visual))
                    return;

                // Marking the release handled keeps ancestors from reacting to the same click.
                args.Handled = true;
                EditCardRequested?.Invoke(this, new CardEditLaunchRequest(bucket, launcher));
            },
            RoutingStrategies.Bubble);
        host.PointerCaptureLost += (_, _) => armed = false;
    }

    /// <summary>
    /// Walks from the source up the visual tree and returns true at the first Button or
    /// effort-bubble control. For example, a TextBlock inside a Button reaches the Button and
    /// returns true. A null source returns false, so that click still counts as an edit click.
    /// </summary>
    private static bool ShouldIgnoreBucketPaneEditSource(Visual? source)
    {
        for (Visual? cursor = source; cursor is not null; cursor = cursor.GetVisualParent())
        {
            if (cursor is Button)
                return true;

            if (cursor is Control descendant && descendant.Classes.Contains("dodalu-effort-bubble"))
                return true;
        }

        return false;
    }

    /// <summary>
    /// The text depends only on the archive feature, which defaults to off ("Delete this"). In both
    /// cases the link raises RemoveCardRequested with the bucket, and the handler decides what
    /// removal means.
    /// </summary>
    private Control CreateEmptyBucketRemoveLink(CardRecord bucket)
    {
        bool archives = _state?.Features.UsesCardArchive ?? false;
        TextBlock linkLabel = new()
        {
            Text = archives ? "Archive this" : "Delete this",
            FontSize = CardSummaryFontSize,
            Foreground = MutedBrush(),
            TextDecorations = TextDecorations.Underline,
            VerticalAlignment = VerticalAlignment.Center
        };

        Button linkButton = new()
        {
            Content = linkLabel,
            Padding = new Thickness(0),
            MinHeight = 0,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        linkButton.Classes.Add("dodalu-ghost-icon");
        ToolTip.SetTip(
            linkButton,
            archives ? "Archive this empty bucket" : "Delete this empty bucket");
        linkButton.Click += (_, _) => RemoveCardRequested?.Invoke(this, bucket);
        return linkButton;
    }

    /// <summary>
    /// The open state is read once at build time. The chevron, the tooltip and the value passed to
    /// HandleBucketExpandRowClick all use that snapshot, so the row must be rebuilt when the bucket
    /// opens or closes.
    /// </summary>
    private Control CreateBucketOpenRow(CardRecord bucket, int childCount)
    {
        bool open = IsBucketOpen(bucket.Id);
        PathIcon chevron = new()
        {
            Data = StreamGeometry.Parse(open ? ChevronUpIconPath : ChevronDownIconPath),
            Width = 16,
            Height = 16,
            Foreground = MutedBrush(),
            VerticalAlignment = VerticalAlignment.Center
        };
        chevron.Classes.Add("dodalu-card-muted");

        StackPanel contentRow = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // As in the toolbar, the count badge is shown by default when there is no state.
        if (_state?.Features.ShowsBucketCardCounts ?? true)
            contentRow.Children.Add(CreateBucketCountBadge(childCount));

        contentRow.Children.Add(chevron);

        Border hit = new()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 36,
            Padding = new Thickness(8, 6),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = contentRow
        };
        hit.Classes.Add("dodalu-bucket-expand");
        ToolTip.SetTip(hit, open ? "Close bucket" : "Open bucket");

        // Hover only swaps the background. restFill matches the initial transparent background, so
        // leaving the row restores its look.
        IImmutableSolidColorBrush restFill = Brushes.Transparent;
        SolidColorBrush hoverFill = new(
            Avalonia.Media.Color.Parse(IsDark ? "#28ffffff" : "#14000000"));
        hit.PointerEntered += (_, _) => hit.Background = hoverFill;
        hit.PointerExited += (_, _) => hit.Background = restFill;

        bool armed = false;
        KeyModifiers pressModifiers = KeyModifiers.None;

        // Tunnel routing lets the row see the press before its children. Capturing the pointer
        // routes the release back to the row even if the pointer has moved off it.
        hit.AddHandler(
            InputElement.PointerPressedEvent,
            (_, args) =>
            {
                PointerPoint point = args.GetCurrentPoint(hit);
                if (!point.Properties.IsLeftButtonPressed)
                    return;

                armed = true;
                pressModifiers = args.KeyModifiers;
                args.Pointer.Capture(hit);
                args.Handled = true;

                // A plain click selects the bucket exclusively as soon as it is pressed. With a
                // multi-select or range modifier, selection is left to the release handler.
                if (!IsMultiSelectModifier(pressModifiers) &&
                    !IsRangeSelectModifier(pressModifiers))
                {
                    SelectCardExclusive(bucket.Id);
                }
            },
            RoutingStrategies.Tunnel);

        hit.AddHandler(
            InputElement.PointerReleasedEvent,
            (_, args) =>
            {
                if (!armed || args.InitialPressMouseButton != MouseButton.Left)
                    return;

                armed = false;
                args.Pointer.Capture(null);
                args.Handled = true;

                // A bitwise AND keeps only the modifiers held at both press and release. For
                // example, if Ctrl is down at press but let go before release, commitModifiers is
                // None.
                KeyModifiers commitModifiers = pressModifiers & args.KeyModifiers;
                HandleBucketExpandRowClick(bucket, open, commitModifiers);
            },
            RoutingStrategies.Tunnel);

        // Losing capture disarms the row, so a later release without a matching press does
        // nothing.
        hit.PointerCaptureLost += (_, _) => armed = false;
        return hit;
    }

    private Control CreateBucketCountBadge(int count) => 
        CreateCardCountBubble(count, elevateOnCard: false);

    /// <summary>
    /// Count bubbles override CreateRoundBubble's padding (5 instead of 8, or 6 instead of 7 when
    /// elevated). Setting MinWidth to 0 removes the elevated variant's 28 minimum, so small counts
    /// stay narrow.
    /// </summary>
    private Border CreateCardCountBubble(int count, bool elevateOnCard = false)
    {
        Border bubble = CreateRoundBubble(
            CreateCardCountContent(count),
            elevateOnCard);
        bubble.Padding = elevateOnCard
            ? new Thickness(6, 0)
            : new Thickness(5, 0);
        bubble.MinWidth = 0;
        bubble.Classes.Add("dodalu-fixed-ink");
        return bubble;
    }

    private Control CreateCardCountContent(int count)
    {
        StackPanel content = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        content.Children.Add(CreateCardCountIcon());
        content.Children.Add(CreateBubbleText(count.ToString()));
        return content;
    }
    /// <summary>
    /// A 24×24 path is scaled uniformly into a 9×9 Viewbox. Hit testing is off, so clicks reach the
    /// bubble behind it.
    /// </summary>
    private Control CreateCardCountIcon()
    {
        IBrush foreground = MutedBrush();
        Viewbox iconHost = new()
        {
            Width = 9,
            Height = 9,
            Stretch = Stretch.Uniform,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center
        };

        Avalonia.Controls.Shapes.Path iconPath = new()
        {
            Width = 24,
            Height = 24,
            Stretch = Stretch.Uniform,
            Fill = foreground,
            Data = StreamGeometry.Parse(CardCountIconPath)
        };

        iconHost.Child = iconPath;
        return iconHost;
    }

    /// <summary>
    /// The fixed LineHeight keeps bubble text the same height whatever the font size constant is.
    /// </summary>
    private TextBlock CreateBubbleText(string text)
    {
        TextBlock label = new()
        {
            Text = text,
            FontSize = CardDocumentIconRestGlyph,
            LineHeight = 14,
            Foreground = MutedBrush(),
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Classes.Add("dodalu-card-muted");
        return label;
    }

    /// <summary>
    /// elevateOnCard picks the on-card variant. Elevated gives MinHeight 18, MaxHeight
    /// CardTagChipHeight, MinWidth 28, padding 7, corner radius 9, the card bubble brush and a
    /// shadow. Otherwise it gives MinHeight 22, no height cap, padding 8, radius 10 and
    /// SurfaceBrush. Only TextBlock content is recoloured and centred; panel content is left as
    /// given.
    /// </summary>
    private Border CreateRoundBubble(
        Control content,
        bool elevateOnCard = false,
        bool effortBubble = false)
    {
        if (content is TextBlock textBlock)
        {
            textBlock.Foreground = MutedBrush();
            textBlock.HorizontalAlignment = HorizontalAlignment.Center;
            textBlock.VerticalAlignment = VerticalAlignment.Center;
        }

        Border surface = new()
        {
            MinHeight = elevateOnCard ? 18 : 22,
            MaxHeight = elevateOnCard ? CardTagChipHeight : double.PositiveInfinity,
            MinWidth = elevateOnCard ? 28 : 0,
            Padding = elevateOnCard
                ? new Thickness(7, 0)
                : new Thickness(8, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = elevateOnCard ? CardBubbleSurfaceBrush() : SurfaceBrush(),
            CornerRadius = new CornerRadius(elevateOnCard ? 9 : 10),
            ClipToBounds = true,
            Child = content
        };

        // ShouldIgnoreBucketPaneEditSource looks for this class, so clicks on effort bubbles never
        // open the bucket editor.
        if (effortBubble)
            surface.Classes.Add("dodalu-effort-bubble");

        if (elevateOnCard)
        {
            surface.BoxShadow = BoxShadows.Parse(IsDark ? "0 0 4 0 #55ffffff" : "0 0 3 0 #66000000");
        }

        return surface;
    }

    /// <summary>
    /// Draws a square hourglass with side ColumnStackSpacing: a bar at the top and bottom, and two
    /// triangles that meet at (5,5). sandAtTop fills the upper triangle and leaves the lower one
    /// outlined; otherwise the fills are reversed. The triangle x-coordinates are fixed numbers and
    /// are not derived from ColumnStackSpacing.
    /// </summary>
    private Control CreateHourglassIcon(bool sandAtTop)
    {
        IBrush iconBrush = MutedBrush();
        Canvas hourglass = new()
        {
            Width = ColumnStackSpacing,
            Height = ColumnStackSpacing,
            ClipToBounds = true,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center
        };
        hourglass.Classes.Add("dodalu-card-muted");

        // These are const, so ColumnStackSpacing must itself be a compile-time constant.
        const double outerWidth = ColumnStackSpacing;
        const double bulbTop = 0;
        const double bulbBottom = ColumnStackSpacing - 1.1;
        const double inset = 0.6;

        hourglass.Children.Add(new Rectangle
        {
            Width = outerWidth - inset * 2,
            Height = 1.1,
            Fill = iconBrush,
            [Canvas.LeftProperty] = inset,
            [Canvas.TopProperty] = bulbTop
        });
        hourglass.Children.Add(new Rectangle
        {
            Width = outerWidth - inset * 2,
            Height = 1.1,
            Fill = iconBrush,
            [Canvas.LeftProperty] = inset,
            [Canvas.TopProperty] = bulbBottom
        });

        // Each triangle starts 0.45 inside its bar. The top one starts at 0 + 1.1 + 0.45 = 1.55,
        // and the bottom one 0.45 above the bottom bar's top edge.
        const double sandTopY = bulbTop + 1.1 + 0.45;
        const double sandBottomY = bulbBottom - 0.45;
        const double waistLeft = 1.2;
        const double waistRight = 8.8;
        const double waistCenter = 5;

        hourglass.Children.Add(new Avalonia.Controls.Shapes.Polygon
        {
            Points = new Points
            {
                new Point(waistLeft, sandTopY),
                new Point(waistRight, sandTopY),
                new Point(waistCenter, waistCenter)
            },
            Fill = sandAtTop ? iconBrush : Brushes.Transparent,
            Stroke = iconBrush,
            StrokeThickness = 1,
            StrokeJoin = PenLineJoin.Round
        });
        hourglass.Children.Add(new Avalonia.Controls.Shapes.Polygon
        {
            Points = new Points
            {
                new Point(waistLeft, sandBottomY),
                new Point(waistRight, sandBottomY),
                new Point(waistCenter, waistCenter)
            },
            Fill = sandAtTop ? Brushes.Transparent : iconBrush,
            Stroke = iconBrush,
            StrokeThickness = 1,
            StrokeJoin = PenLineJoin.Round
        });

        return hourglass;
    }

    private Control CreateEffortAmountContent(bool sandAtTop, string amountText)
    {
        StackPanel content = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        content.Children.Add(CreateHourglassIcon(sandAtTop));
        content.Children.Add(CreateBubbleText(amountText));

        return content;
    }

    /// <summary>
    /// Shows remaining effort with the sand at the top and spent effort with the sand at the
    /// bottom, side by side in one bubble.
    /// </summary>
    private Control CreateCombinedEffortContent(
        string remainingText,
        string spentText)
    {
        StackPanel content = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        content.Children.Add(CreateHourglassIcon(sandAtTop: true));
        content.Children.Add(CreateBubbleText(remainingText));
        content.Children.Add(CreateHourglassIcon(sandAtTop: false));
        content.Children.Add(CreateBubbleText(spentText));

        return content;
    }

    /// <summary>
    /// Each call creates a new brush for the current theme.
    /// </summary>
    private IBrush CardBubbleSurfaceBrush() =>
        new SolidColorBrush(Avalonia.Media.Color.Parse(IsDark ? "#2c3440" : "#e8eef6"));

    /// <summary>
    /// Returns false when there is no state or effort is off, or when neither remaining nor spent
    /// effort is shown. Otherwise bubbles show unless empty ones are hidden and no effort is set.
    /// For example, effort on, remaining shown, empty hidden and no effort set returns false.
    /// </summary>
    private bool ShouldShowEffortBubbles(bool hasAnyEffortSet)
    {
        if (_state?.Features.UsesEffort != true)
            return false;

        // _state is non-null here, because the check above treats null as not true and returns.
        if (!_state.Features.ShowsRemainingEffort && !_state.Features.ShowsSpentEffort)
            return false;

        return !_state.Features.HidesEmptyEffortBubbles || hasAnyEffortSet;
    }

}
