/*
 * Hosts the board view's setup and keyboard handling. The constructor looks up the named XAML
 * elements and re-renders the board on attach and on theme change. It also registers drag-and-drop
 * handlers and runs a 50 ms polling timer only while attached. Pointer and key events are routed
 * through tunnelling handlers so the view sees them before child controls do. OnKeyboardNavigate
 * tries Escape handling, Tab within a stage column, Ctrl/Cmd multi-select, Ctrl/Cmd reorder and
 * then general arrow navigation, stopping at the first that claims the key. Reordering does not
 * change _state itself: it raises MoveCardStageRequested with a target stage, optional bucket and
 * the card to insert before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using VelmeRex;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Indentation.CSharp;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Folding;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.Highlighting;
using MarkView.Avalonia;
using VelmeRex.Dodalu.App.Services;
using VelmeRex.Dodalu.Core.Models;
using VelmeRex.MetalOculus.Avalonia;

namespace VelmeRex.Dodalu.App.Views;

public sealed partial class DashboardView : UserControl
{
    private const string CardDragPrefix = "dodalu-card:";
    private const string ColumnDragPrefix = "dodalu-column:";
    private const int ArchivedColumnWidthUnits = 2;
    private const string ArchivedColumnBackground = "#5a5a5a";
    /// <summary>
    /// Reserved stage id for the archived column; internal so other code in the assembly can
    /// recognise the same id.
    /// </summary>
    internal const string ArchivedStageId = "__archived__";
    private const double ColumnWidth = 270;
    private const double ColumnStackInnerWidth = 246;
    private const double ColumnStackSpacing = 10;
    private const double BoardColumnGap = 16;
    private const double CollapsedColumnWidth = 50;
    private readonly Border _boardBackgroundLayer;
    private readonly TiledWallpaperControl _tiledWallpaperHost;
    private readonly Image _wallpaperImage;
    private readonly ContentControl _archivedColumnHost;
    private readonly ScrollViewer _boardScroll;
    private readonly StackPanel _board;
    private readonly Border _dragGhostHost;
    private readonly Image _dragGhostImage;
    private readonly Border _cardDropIndicator;
    private readonly Canvas _dragGhostLayer;
    private readonly LicenseCornerNag _licenseCornerNag;
    private readonly BoardWallpaperService _wallpapers = new();
    private string _projectRoot;
    private DodaluState _state;
    private DodaluWorkFile _workFile = DodaluWorkFile.CreateEmpty();
    private BoardAppearance _appearanceOverride;
    private bool _archivedColumnCollapsed = true;
    private bool _isBoardEditing;
    private bool _ownCardDragActive;
    private double _dragGhostOpacity = 1;
    /// <summary>
    /// Collapsed stage ids are matched ignoring case, in line with the OrdinalIgnoreCase id
    /// comparisons used throughout this view.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _collapsedStageIds =
        new(StringComparer.OrdinalIgnoreCase);
    private string _foreignGhostPathLoaded;
    private readonly List<string> _selectedCardIds = [];
    private string _lastSelectedCardId;
    private string _textSearchQuery;
    private bool _textSearchIncludeDocs;
    private HashSet<string> _textSearchDocMatches;
    private Point? _dragStart;
    private string _dragPayload;
    private PointerPressedEventArgs _dragPressArgs;
    private Control _dragSourceVisual;
    private string _cardDropStageId;
    private string _cardDropBeforeCardId;
    private string _openBucketId;
    private string _cardDropBucketId;
    private TextBox _inlineTitleEditBox;
    private Action _commitInlineTitleEdit;
    private StageTagFilter _boardTagFilter;
    /// <summary>
    /// Per-stage tag filters keyed by stage id, case-insensitive like the other stage-id
    /// collections; _boardTagFilter holds the board-wide one.
    /// </summary>
    private readonly Dictionary<string, StageTagFilter> _stageTagFilters = new(StringComparer.OrdinalIgnoreCase);
    private bool _tagFilterRenderPending;
    private Popup _tagFilterPopup;
    private readonly CardClipboardUiService _cardClipboardUi = new(null);
    private string _columnResizeStageId;
    private bool _columnResizeRightEdge;
    private double _columnResizeStartX;
    private int _columnResizeStartWidth;
    private int _columnResizePreviewWidth;
    /// <summary>
    /// Ticks every 50 ms to run PollForeignCardDrag; the constructor starts it on attach and stops
    /// it on detach, so polling happens only while the view is in the visual tree.
    /// </summary>
    private readonly DispatcherTimer _foreignCardDragTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private string _keyboardFocusCardId;
    private string _keyboardFocusStageId;
    private bool _stageFocusChromeFromKeyboard;

    private const double CardSummaryFontSize = 13;
    private const double CardTagChipHeight = 18;
    private const double CardDocumentIconHoverSize = 26;
    private const double CardDocumentIconRestGlyph = 12;
    private const double CardDocumentIconHoverGlyph = 16;

    /// <summary>
    /// The icon constants below are vector path markup for the view's glyphs; each is a single
    /// string constant, some joined with + at compile time.
    /// </summary>
    private const string EditIconPath =
        "M3 17.25 V21 H6.75 L17.81 9.94 L14.06 6.19 L3 17.25 Z M20.71 7.04 C21.1 6.65 21.1 6.02 20.71 5.63 L18.37 3.29 C17.98 2.9 17.35 2.9 16.96 3.29 L15.13 5.12 L18.88 8.87 L20.71 7.04 Z";

    private const string DocumentIconPath =
        "M14 2 H6 C4.9 2 4 2.9 4 4 V20 C4 21.1 4.9 22 6 22 H18 C19.1 22 20 21.1 20 20 V8 L14 2 Z " +
        "M18 20 H6 V4 H13 V9 H18 V20 Z";

    private const string CloseIconPath =
        "M19 6.41 L17.59 5 L12 10.59 L6.41 5 L5 6.41 L10.59 12 L5 17.59 L6.41 19 L12 13.41 L17.59 19 L19 17.59 L13.41 12 Z";

    private const string PlusIconPath =
        "M19 13 H13 V19 H11 V13 H5 V11 H11 V5 H13 V11 H19 V13 Z";

    private const string MoveAllIconPath =
        "M14 6 V4 H4 C2.9 4 2 4.9 2 6 V18 C2 19.1 2.9 20 4 20 H14 V18 H4 V6 H14 Z M20 12 L15 7 V10 H9 V14 H15 V17 Z";

    private const string DeleteAllIconPath =
        "M6 19 C6 20.1 6.9 21 8 21 H16 C17.1 21 18 20.1 18 19 V7 H6 V19 Z M19 4 H15.5 L14.5 3 H9.5 L8.5 4 H5 V6 H19 V4 Z";

    private const string TagIconPath =
        "M21.41 11.58 L12.41 2.58 C12.05 2.22 11.55 2 11 2 H4 C2.9 2 2 2.9 2 4 V11 C2 11.55 2.22 12.05 2.59 12.42 " +
        "L11.58 21.41 C11.95 21.78 12.45 22 13 22 C13.55 22 14.05 21.78 14.41 21.41 L21.41 14.41 C21.78 14.05 22 13.55 22 13 C22 12.45 21.78 11.95 21.41 11.58 Z " +
        "M5.5 7 C4.67 7 4 6.33 4 5.5 C4 4.67 4.67 4 5.5 4 C6.33 4 7 4.67 7 5.5 C7 6.33 6.33 7 5.5 7 Z";

    private const string CardCountIconPath =
        "M18 3 H6 C4.9 3 4 3.9 4 5 V19 C4 20.1 4.9 21 6 21 H18 C19.1 21 20 20.1 20 19 V5 C20 3.9 19.1 3 18 3 Z " +
        "M16 8 H8 V10 H16 V8 Z M16 12 H8 V14 H16 V12 Z M14 16 H8 V18 H14 V16 Z";

    private const string PaperclipIconPath =
        "M16.5 6 V17.5 C16.5 19.71 14.71 21.5 12.5 21.5 S8.5 19.71 8.5 17.5 V5 C8.5 3.62 9.62 2.5 11 2.5 " +
        "S13.5 3.62 13.5 5 V15.5 C13.5 16.05 13.05 16.5 12.5 16.5 S11.5 16.05 11.5 15.5 V6 H10 V15.5 C10 16.88 " +
        "11.12 18 12.5 18 S15 16.88 15 15.5 V5 C15 2.79 13.21 1 11 1 S7 2.79 7 5 V17.5 C7 20.54 9.46 23 12.5 23 " +
        "S18 20.54 18 17.5 V6 H16.5 Z";

    private const string GearIconPath =
        "M19.43 12.98 C19.47 12.66 19.5 12.34 19.5 12 C19.5 11.66 19.47 11.33 19.42 11.02 L21.54 9.37 L19.54 5.91 " +
        "L17.04 6.92 C16.52 6.52 15.97 6.2 15.34 5.95 L14.96 3.29 L10.96 3.29 L10.58 5.95 C9.96 6.2 9.39 6.53 8.89 6.92 " +
        "L6.38 5.91 L4.38 9.37 L6.5 11.02 C6.45 11.34 6.42 11.67 6.42 12 C6.42 12.33 6.45 12.66 6.5 12.98 " +
        "L4.38 14.63 L6.38 18.09 L8.89 17.08 C9.4 17.48 9.96 17.8 10.58 18.05 L10.96 20.71 L14.96 20.71 L15.34 18.05 " +
        "C15.96 17.8 16.53 17.47 17.04 17.08 L19.54 18.09 L21.54 14.63 Z M12.96 15.5 C11.03 15.5 9.46 13.93 9.46 12 " +
        "C9.46 10.07 11.03 8.5 12.96 8.5 C14.89 8.5 16.46 10.07 16.46 12 C16.46 13.93 14.89 15.5 12.96 15.5 Z";

    private const string ChevronLeftIconPath =
        "M15.41 7.41 L14 6 L8 12 L14 18 L15.41 16.59 L10.83 12 Z";

    private const string ChevronUpIconPath =
        "M7.41 15.41 L12 10.83 L16.59 15.41 L18 14 L12 8 L6 14 Z";

    private const string ChevronDownIconPath =
        "M7.41 8.59 L12 13.17 L16.59 8.59 L18 10 L12 16 L6 10 Z";

    private const string ChevronRightIconPath =
        "M10 6 L8.59 7.41 L13.17 12 L8.59 16.59 L10 18 L16 12 Z";

    private const string GripBarIconPath =
        "M2 2 H22 V4 H2 Z M2 7 H22 V9 H2 Z M2 12 H22 V14 H2 Z";

    /// <summary>
    /// Assigns every readonly element field from the named XAML parts. The subscription on the
    /// license control right after assumes that element exists, so renaming it in the XAML breaks
    /// construction.
    /// </summary>
    public DashboardView()
    {
        InitializeComponent();
        _boardBackgroundLayer = this.FindControl<Border>("BoardBackgroundLayer");
        _tiledWallpaperHost = this.FindControl<TiledWallpaperControl>("TiledWallpaperHost");
        _wallpaperImage = this.FindControl<Image>("WallpaperImage");
        _archivedColumnHost = this.FindControl<ContentControl>("ArchivedColumnHost");
        _boardScroll = this.FindControl<ScrollViewer>("BoardScroll");
        _board = this.FindControl<StackPanel>("Board");
        _dragGhostHost = this.FindControl<Border>("DragGhostHost");
        _dragGhostImage = this.FindControl<Image>("DragGhostImage");
        _cardDropIndicator = this.FindControl<Border>("CardDropIndicator");
        _dragGhostLayer = this.FindControl<Canvas>("DragGhostLayer");
        _licenseCornerNag = this.FindControl<LicenseCornerNag>("LicenseCornerNag");
        // Re-raises the control's buy request as this view's LicensePayRequested event, with this
        // view as sender.
        _licenseCornerNag.BuyRequested += (_, _) => LicensePayRequested?.Invoke(this, EventArgs.Empty);

        // This is one of two AttachedToVisualTree handlers; both run on attach, one rendering the
        // board and the other starting the foreign-drag timer.
        AttachedToVisualTree += (_, _) => RenderBoard();
        ActualThemeVariantChanged += (_, _) => RenderBoard();

        // handledEventsToo is true so board drag handlers still run when a child control has
        // already marked the drag event handled.
        AddHandler(DragDrop.DragOverEvent, OnBoardDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        AddHandler(DragDrop.DropEvent, OnBoardDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        AddHandler(DragDrop.DragLeaveEvent, OnBoardDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        DragDrop.SetAllowDrop(this, true);

        _foreignCardDragTimer.Tick += (_, _) => PollForeignCardDrag();
        AttachedToVisualTree += (_, _) => _foreignCardDragTimer.Start();
        // Stopping the timer and hiding the foreign-drag chrome on detach leaves no polling or
        // drag visuals behind once the view leaves the tree.
        DetachedFromVisualTree += (_, _) =>
        {
            _foreignCardDragTimer.Stop();
            HideForeignDragChrome();
        };

        // Tunnel routing with handledEventsToo lets selection clearing see every press before any
        // card or button can handle it.
        AddHandler(PointerPressedEvent, OnBoardPointerPressedClearSelection, RoutingStrategies.Tunnel, true);
        AddHandler(PointerPressedEvent, OnInlineTitleEditPointerPressed, RoutingStrategies.Tunnel, false);
        // Column-resize tracking tunnels so moves and releases reach the view even while the
        // pointer is over child controls.
        AddHandler(PointerMovedEvent, OnColumnWidthResizePointerMoved, RoutingStrategies.Tunnel, false);
        AddHandler(PointerReleasedEvent, OnColumnWidthResizePointerReleased, RoutingStrategies.Tunnel, false);
        AddHandler(PointerCaptureLostEvent, OnColumnWidthResizePointerCaptureLost, RoutingStrategies.Tunnel, false);
        // Key handling tunnels so board shortcuts run before the focused child consumes the key.
        AddHandler(KeyDownEvent, OnKeyboardNavigate, RoutingStrategies.Tunnel, false);
    }

    /// <summary>
    /// Handlers run in a fixed order and the first one that claims the key ends processing. An open
    /// bucket therefore absorbs the first Escape, and only a second Escape can clear board focus.
    /// </summary>
    private void OnKeyboardNavigate(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (_openBucketId != null)
            {
                CloseOpenBucket();
                e.Handled = true;
                return;
            }

            // A typing surface keeps its Escape, so a text box can discard its edit.
            if (!KeyboardFocusNavigation.IsTypingSurface(TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement())
                && TryClearBoardKeyboardFocus())
            {
                e.Handled = true;
                return;
            }
        }

        // Tab is taken only when it moves within a stage column; at the column's ends it falls
        // through to default focus traversal.
        if (e.Key == Key.Tab && TryHandleStageCardTab(e))
            return;

        if (TryHandleCardMultiSelect(e))
            return;

        if (TryHandleCardKeyboardReorder(e))
            return;

        // Fallback arrow navigation, limited to cards, ghost-add buttons and dodalu-kb controls
        // through IsBoardSurfaceTarget.
        KeyboardFocusNavigation.TryHandleArrowKey(this, e, IsBoardSurfaceTarget);
    }

    /// <summary>
    /// Ctrl or Cmd with Up/Down moves the focused card one slot among its siblings. It gives up
    /// when no state is loaded, the board is being edited, or another handler already took the key.
    /// </summary>
    private bool TryHandleCardKeyboardReorder(KeyEventArgs e)
    {
        if (_state == null || _isBoardEditing || e.Handled)
            return false;

        if (e.Key != Key.Up && e.Key != Key.Down)
            return false;

        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) && !e.KeyModifiers.HasFlag(KeyModifiers.Meta))
            return false;

        // Focus must be on a non-typing card border outside any open soft modal, with the card id
        // stored as a string in Tag.
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as Visual;
        if (focused == null
            || KeyboardFocusNavigation.IsTypingSurface(focused as IInputElement)
            || LightDismissPopupHelper.IsInsideOpenSoftModal(focused))
            return false;

        if (focused is not Border cardBorder
            || !cardBorder.Classes.Contains("dodalu-card")
            || cardBorder.Tag is not string cardId)
            return false;

        var card = _state.Cards.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, cardId, StringComparison.OrdinalIgnoreCase));
        // Archived cards and cards without a parent have no sibling list, so they cannot be
        // reordered.
        if (card == null || card.IsArchived || card.Parent == null)
            return false;

        // Siblings come from the same sorted and filtered lists the board displays. A card hidden
        // by the stage filter is not found and the key is left unhandled.
        var siblings = GetReorderSiblings(card).ToList();
        var currentIndex = siblings.FindIndex(item =>
            string.Equals(item.Id, card.Id, StringComparison.OrdinalIgnoreCase));
        if (currentIndex < 0)
            return false;

        var step = e.Key == Key.Up ? -1 : 1;
        var targetIndex = currentIndex + step;
        // At either end the key is still consumed, so nothing moves and focus does not jump
        // elsewhere.
        if (targetIndex < 0 || targetIndex >= siblings.Count)
        {
            e.Handled = true;
            return true;
        }

        // The move is expressed as the card to insert before. With siblings A,B,C,D: B up gives
        // target 0, so before A. B down gives target 2, so before D (index 3), landing after C. C
        // down gives target 3, the last index, so null, meaning append at the end.
        string beforeCardId;
        if (step < 0)
            beforeCardId = siblings[targetIndex].Id;
        else if (targetIndex + 1 < siblings.Count)
            beforeCardId = siblings[targetIndex + 1].Id;
        else
            beforeCardId = null;

        var parent = card.Parent;
        string bucketId = null;
        string stageId;
        // A card inside a bucket is moved within that bucket; its stage is resolved through
        // DodaluBoardRules rather than taken from the parent.
        if (string.Equals(parent.Type, "bucket", StringComparison.OrdinalIgnoreCase))
        {
            bucketId = parent.Id;
            stageId = DodaluBoardRules.GetParentStageId(_state, card);
        }
        else
        {
            stageId = parent.Id;
        }

        if (string.IsNullOrWhiteSpace(stageId))
            return false;

        // The moved card is remembered as the keyboard focus card before the request is raised.
        _keyboardFocusCardId = card.Id;
        MoveCardStageRequested?.Invoke(this, new CardStageMoveRequest(card, stageId, beforeCardId, true, null, bucketId));
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Returns an empty list when there is no state or no parent. Bucket siblings are the bucket's
    /// active children sorted. Stage siblings are the stage's top-level unarchived cards, sorted
    /// and then passed through the stage filter.
    /// </summary>
    private IReadOnlyList<CardRecord> GetReorderSiblings(CardRecord card)
    {
        if (_state == null || card.Parent == null)
            return Array.Empty<CardRecord>();

        var parent = card.Parent;
        if (string.Equals(parent.Type, "bucket", StringComparison.OrdinalIgnoreCase))
            return SortStageCards(DodaluBoardRules.ActiveChildren(_state, parent.Id));

        var stageId = parent.Id;
        var stageCards = _state.Cards.Where(candidate =>
            !candidate.IsArchived && DodaluBoardRules.IsTopLevelInStage(candidate, stageId));
        return FilterStageCards(stageId, SortStageCards(stageCards));
    }

    /// <summary>
    /// Clears keyboard focus only when it sits on this view or inside it and not within an open
    /// soft modal. Otherwise it returns false so Escape keeps propagating.
    /// </summary>
    private bool TryClearBoardKeyboardFocus()
    {
        var focusManager = TopLevel.GetTopLevel(this)?.FocusManager;
        if (focusManager?.GetFocusedElement() is not Visual focused)
            return false;

        if (!ReferenceEquals(focused, this) && !this.IsVisualAncestorOf(focused))
            return false;

        if (LightDismissPopupHelper.IsInsideOpenSoftModal(focused))
            return false;

        // Resets the stored card and stage focus and the keyboard-chrome flag before focusing
        // nothing.
        _keyboardFocusCardId = null;
        _keyboardFocusStageId = null;
        _stageFocusChromeFromKeyboard = false;
        focusManager.Focus(null, NavigationMethod.Unspecified, KeyModifiers.None);
        return true;
    }

    private static bool IsBoardSurfaceTarget(Control control) =>
        control.Classes.Contains("dodalu-card")
        || control.Classes.Contains("dodalu-ghost-add")
        || control.Classes.Contains("dodalu-kb");

    /// <summary>
    /// Moves focus to the next card in the same column, or the previous one with Shift, and scrolls
    /// it into view.
    /// </summary>
    private bool TryHandleStageCardTab(KeyEventArgs e)
    {
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is not Visual focused)
            return false;

        var column = FindContainingStageColumn(focused);
        if (column == null)
            return false;

        var targets = CollectStageCardTabTargets(column);
        if (targets.Count == 0)
            return false;

        var currentIndex = -1;
        for (var i = 0; i < targets.Count; i++)
        {
            // A target also matches when focus is on a control nested inside the card, so Tab from
            // a button within a card still advances from that card.
            if (ReferenceEquals(targets[i], focused) || targets[i].IsVisualAncestorOf(focused))
            {
                currentIndex = i;
                break;
            }
        }

        if (currentIndex < 0)
            return false;

        var nextIndex = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? currentIndex - 1 : currentIndex + 1;
        // Past the first or last target the key is not handled, so focus can leave the column
        // normally.
        if (nextIndex < 0 || nextIndex >= targets.Count)
            return false;

        targets[nextIndex].Focus(NavigationMethod.Unspecified, KeyModifiers.None);
        targets[nextIndex].BringIntoView();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Walks up from the focused visual and returns the nearest match, so a bucket pane inside a
    /// column wins over the column. The archived column is skipped and the walk continues upward.
    /// </summary>
    private static Border FindContainingStageColumn(Visual visual)
    {
        for (var current = visual; current != null; current = current.GetVisualParent())
        {
            if (current is Border column
                && column.Classes.Contains("dodalu-column")
                && !column.Classes.Contains("dodalu-archived-column"))
                return column;

            if (current is Border bucketPane && bucketPane.Classes.Contains("dodalu-bucket-pane"))
                return bucketPane;
        }

        return null;
    }

    /// <summary>
    /// Collects visible, enabled, focusable cards and orders them by their top-left corner within
    /// the column, top to bottom and then left to right. The ghost-add control is appended last; if
    /// several exist, the last one visited is used.
    /// </summary>
    private static List<Control> CollectStageCardTabTargets(Control column)
    {
        var targets = new List<Control>();
        Control ghostAdd = null;

        foreach (var control in column.GetVisualDescendants().OfType<Control>())
        {
            if (!control.IsVisible || !control.IsEnabled || !control.Focusable)
                continue;

            if (control.Classes.Contains("dodalu-ghost-add"))
                ghostAdd = control;
            else if (control.Classes.Contains("dodalu-card"))
                targets.Add(control);
        }

        targets.Sort((left, right) =>
        {
            // GetValueOrDefault gives (0,0) when no translation is available, and such controls
            // sort to the top.
            var leftOrigin = left.TranslatePoint(new Point(0, 0), column).GetValueOrDefault();
            var rightOrigin = right.TranslatePoint(new Point(0, 0), column).GetValueOrDefault();
            var byY = leftOrigin.Y.CompareTo(rightOrigin.Y);
            return byY != 0 ? byY : leftOrigin.X.CompareTo(rightOrigin.X);
        });

        if (ghostAdd != null)
            targets.Add(ghostAdd);

        return targets;
    }

    /// <summary>
    /// An activate key pressed with Ctrl or Cmd on a focused card toggles that card in the
    /// multi-selection instead of activating it.
    /// </summary>
    private bool TryHandleCardMultiSelect(KeyEventArgs e)
    {
        if (!KeyboardFocusNavigation.IsActivateKey(e.Key))
            return false;

        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) && !e.KeyModifiers.HasFlag(KeyModifiers.Meta))
            return false;

        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is not Border cardBorder
            || !cardBorder.Classes.Contains("dodalu-card")
            || cardBorder.Tag is not string cardId)
            return false;

        ToggleCardSelection(cardId);
        e.Handled = true;
        return true;
    }
}
