/*
 * Arranges the current selection, runs frame and label placement mode, edits background elements
 * and hit-tests them on the corkboard. The selection is held in two sets, one of snippets and one
 * of background elements, and arrange actions treat them as a single list. CanArrange decides
 * whether an action is available. ArrangeSelection then computes target rectangles from that list
 * and ExecuteArrangement turns each item's old and new bounds into one move command. Edits to
 * background text, color and style are also sent as commands through ExecuteAndRefresh, each given
 * a getter for the corkboard, the element id and the old and new values.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.Composition;
using SkiaSharp;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Corkboard.ViewModels;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.Commands.AppDomain.Snippets;
using Elvoro.Core.Ids;
using Elvoro.Core.Geometry;
using Elvoro.Rendering;
using VisualRect = Elvoro.VisualCore.Geometry.Rect;

namespace Elvoro.AvaloniaUI.Corkboard.Canvas.Layers; 
/// <summary>
/// Avalonia overlay layer for snippets, placement, selection, clipboard, and interaction chrome.
/// </summary>
internal sealed partial class SnippetLayer : CanvasLayer {
    private const int BackfillViewportMarginFactor = 1;
    private const int BackfillChunkSize = 48;
    private readonly List<Snippet> _snippetSnapQueryBuffer = new();
    private readonly List<CorkboardItem> _corkboardSnapBuffer = new();
    private readonly List<Snippet> _visibleBuffer = new();
    private readonly List<ConnectionItem> _visibleConnections = new();
    private readonly DragInteraction _drag = new();
    private readonly Dictionary<Snippet, VisualRect> _dragStartBounds = new();
    private readonly Dictionary<CorkboardBackgroundElement, VisualRect> _groupMoveBackgroundStart = new();
    internal const double BackgroundTextWorldFontSize = 18;
    internal const double BackgroundTextMinimumScreenFontSize = 8;
    private (VisualRect Frame, VisualRect Content)? _frameContentCenterSnap;
    private Snippet? _hoveredSnippet;
    private Snippet? _hoveredSnippetHandleTarget;
    private double _hoverWorldX, _hoverWorldY;
    private bool _armingConnect;
    private Snippet? _connectSource;
    private Point _connectCursorWorld;
    private Point _dragAnchorWorld;
    private CorkboardPlacementTool _placementTool;
    private Point _placePreviewWorld;
    private bool _shiftHeld;
    private Point? _backgroundPlacePreviewWorld;
    private VisualRect? _framePlacementLiveBounds;
    private VisualRect? _scenePlacementLiveBounds;
    private Point? _framePlacementLatchAnchorWorld;
    /// <summary>
    /// The single background element that recolor and handle hit-testing act on;
    /// HitSelectedBackgroundHandle also requires the set below to hold exactly one element.
    /// </summary>
    private CorkboardBackgroundElement? _selectedBackground;
    private readonly HashSet<CorkboardBackgroundElement> _selectedBackgrounds = new();
    private CorkboardBackgroundElement? _backgroundGestureElement;
    private CorkboardBackgroundElement? _editingBackgroundElement;
    private VisualRect _backgroundGestureStart;
    private Point _backgroundGestureAnchor, _backgroundGestureLastWorld;
    private bool _backgroundGestureResize;
    private int _backgroundGestureDeltaX;
    private int _backgroundGestureDeltaY;
    private ResizeHandle _backgroundResizeHandle;
    private VisualRect _backgroundGestureLiveBounds;
    private readonly Dictionary<CorkboardBackgroundElement, VisualRect> _backgroundGestureStarts = new();
    private BackgroundAlignmentSnap? _backgroundAlignmentSnap;
    private BackgroundSizeSnap? _backgroundSizeSnap;
    private CorkboardClipboard? _clipboard;
    private CorkboardManager? _clipboardOwner;
    private int _clipboardPasteCount;
    private readonly List<Snippet> _backfillPending = new();
    private readonly CanvasImageStore _imageStore;
    private readonly CompositorPictureCache _pictureCache;
    private readonly List<System.Guid> _selectionIdBuffer = new();
    private readonly HashSet<System.Guid> _liveImageAssetIdBuffer = new();
    private bool _isRubberBanding;
    private Point _rubberBandStartWorld;
    private Point _rubberBandCurrentWorld;
    private readonly HashSet<Snippet> _rubberBandBaseSelection = new();
    private readonly HashSet<CorkboardBackgroundElement> _rubberBandBaseBackgroundSelection = new();
    private bool _backfillScheduled;
    private (double X, double Y) _lastBackfillSortCenter;
    private long _batchStamp;
    private int _moveDeltaX;
    private int _moveDeltaY;
    private bool _moveGroupSent;
    private MoveAlignmentSnap? _moveAlignmentSnap;
    /// <summary>
    /// Selected snippets; together with _selectedBackgrounds this forms the selection counted by
    /// CanArrange and ordered by OrderedSelection.
    /// </summary>
    private readonly HashSet<Snippet> _selected = new();
    private int _notifiedSelectionSignature;
    private Snippet? _editingSnippet;
    private VisualRect _moveStartBounds;
    private Snippet? _resizeSnippet;
    private ResizeHandle _resizeHandle;
    private Point _resizeAnchorWorld;
    private Point _resizeLastWorld;
    private VisualRect _resizeStartBounds;
    private VisualRect _resizeLiveBounds;
    private ResizeAlignmentSnap? _resizeAlignmentSnap;
    private ResizeSizeSnap? _resizeSizeSnap;
    private CompositorContentVisual? _contentVisual;
    private int _imageResizeVersion;
    private bool _imageSweepScheduled;
    private FontFamily? _snippetFontFamily;
    private Typeface _snippetTypeface;
    internal readonly SolidColorBrush AccentBrush;
    internal readonly SolidColorBrush HandleBorderBrush;
    internal readonly SolidColorBrush HandleFillBrush;
    internal readonly SolidColorBrush HoverGlowBrush;
    internal readonly SolidColorBrush PlaceGhostBrush;
    internal readonly SolidColorBrush RubberBorderBrush;
    internal readonly SolidColorBrush RubberFillBrush;
    internal readonly SolidColorBrush SelectionBrush;
    internal readonly SolidColorBrush SnippetTextLightBrush;
    internal readonly SolidColorBrush SnippetTextDarkBrush;
    private Pen? _ghostPen, _handlePen, _linkPreviewPen, _smartGuidePen, _selectionPen;
    private const string ThemeKeySnippetHandleFillColor = "SnippetHandleFillColor";
    private const string ThemeKeyCanvasSelectionAccentColor = "CanvasSelectionAccentColor";
    private const string ThemeKeyTextFillPrimaryColor = "TextFillPrimaryColor";
    private const string ThemeKeyTextFillInverseColor = "TextFillInverseColor";
    private readonly ThemedBrushSet _theme;

    /// <summary>
    /// Snippets and background elements are counted together. Distribute needs at least three items
    /// and every other action except center-in-frame needs two, so one snippet plus one frame
    /// (count 2) can be aligned but not distributed.
    /// </summary>
    public bool CanArrange(CorkboardArrangeAction action) {
        int count = _selected.Count + _selectedBackgrounds.Count;
        return action switch {
            CorkboardArrangeAction.DistributeHorizontally or CorkboardArrangeAction.DistributeVertically => count >= 3,
            CorkboardArrangeAction.CenterInFrame => TryResolveCenterInFrame(out _, out _),
            _ => count >= 2,
        };
    }

    public void ArrangeSelection(CorkboardArrangeAction action) {
        // Rechecked here so callers may invoke any action unconditionally; an unavailable action
        // does nothing.
        if (!CanArrange(action)) return;
        List<CorkboardItem> items;
        IReadOnlyList<VisualRect> arranged;
        if (action == CorkboardArrangeAction.CenterInFrame) {
            // Resolved again to get the target frame and the items that move, which may exclude
            // the selected frame itself.
            if (!TryResolveCenterInFrame(out var frame, out items)) return;
            arranged = RectangleArrangement.CenterIn(items.Select(item => item.Bounds).ToArray(), frame!.Bounds);
        } else {
            // Ordering is needed because ExecuteArrangement pairs items[i] with arranged[i] by
            // index, so the arranged list must follow this same order.
            items = OrderedSelection();
            VisualRect[] bounds = items.Select(item => item.Bounds).ToArray();
            arranged = action switch {
                CorkboardArrangeAction.AlignLeft => RectangleArrangement.Align(bounds, RectangleAlignment.Left),
                CorkboardArrangeAction.AlignHorizontalCenter => RectangleArrangement.Align(bounds, RectangleAlignment.HorizontalCenter),
                CorkboardArrangeAction.AlignRight => RectangleArrangement.Align(bounds, RectangleAlignment.Right),
                CorkboardArrangeAction.AlignTop => RectangleArrangement.Align(bounds, RectangleAlignment.Top),
                CorkboardArrangeAction.AlignVerticalCenter => RectangleArrangement.Align(bounds, RectangleAlignment.VerticalCenter),
                CorkboardArrangeAction.AlignBottom => RectangleArrangement.Align(bounds, RectangleAlignment.Bottom),
                CorkboardArrangeAction.DistributeHorizontally => RectangleArrangement.Distribute(bounds, RectangleDistribution.Horizontal),
                CorkboardArrangeAction.DistributeVertically => RectangleArrangement.Distribute(bounds, RectangleDistribution.Vertical),
                _ => bounds,
            };
        }
        ExecuteArrangement(items, arranged);
    }

    /// <summary>
    /// Two ways to find a target. First, if exactly one frame is selected and it contains the union
    /// of all other selected items, that frame stays put and the others move. Otherwise the
    /// smallest unselected frame that contains the whole selection is used, with ties going to the
    /// earlier element in BackgroundElements. For example, if frames of 100x100 and 50x50 both
    /// enclose the selection, the 50x50 one is chosen.
    /// </summary>
    private bool TryResolveCenterInFrame(out CorkboardBackgroundElement? frame, out List<CorkboardItem> movingItems) {
        List<CorkboardItem> selection = OrderedSelection();
        if (selection.Count == 0) {
            frame = null;
            movingItems = new List<CorkboardItem>();
            return false;
        }
        List<CorkboardBackgroundElement> selectedFrames = _selectedBackgrounds
            .Where(element => element.Kind == CorkboardBackgroundElementKind.Frame)
            .ToList();
        if (selectedFrames.Count == 1 && selection.Count > 1) {
            CorkboardBackgroundElement selectedFrame = selectedFrames[0];
            // Reference comparison keeps the frame out of the moving items, because the frame is
            // part of the selection list as well.
            List<CorkboardItem> others = selection.Where(item => !ReferenceEquals(item, selectedFrame)).ToList();
            // If the selected frame does not enclose the others, the code falls through to the
            // search below, which skips selected frames, so this frame cannot be chosen there.
            if (selectedFrame.Bounds.Contains(RectangleArrangement.BoundsOf(others.Select(item => item.Bounds).ToArray()))) {
                frame = selectedFrame;
                movingItems = others;
                return true;
            }
        }
        VisualRect selectionBounds = RectangleArrangement.BoundsOf(selection.Select(item => item.Bounds).ToArray());
        CorkboardBackgroundElement? enclosing = Corkboard.BackgroundElements
            .Where(element => element.Kind == CorkboardBackgroundElementKind.Frame
                && !_selectedBackgrounds.Contains(element)
                && element.Bounds.Contains(selectionBounds))
            .OrderBy(element => (long)element.Bounds.Width * element.Bounds.Height)
            .ThenBy(element => Corkboard.BackgroundElements.IndexOf(element))
            .FirstOrDefault();
        // An empty result means no unselected frame encloses the selection, so center-in-frame is
        // unavailable.
        if (enclosing is null) {
            frame = null;
            movingItems = new List<CorkboardItem>();
            return false;
        }
        frame = enclosing;
        movingItems = selection;
        return true;
    }

    /// <summary>
    /// Snippets are sorted by Id.Value and background elements by Id, snippets first. This gives a
    /// fixed order that does not depend on hash set iteration, which matters for index-based
    /// pairing and distribution.
    /// </summary>
    private List<CorkboardItem> OrderedSelection() {
        var ordered = new List<CorkboardItem>(_selected.Count + _selectedBackgrounds.Count);
        ordered.AddRange(_selected.OrderBy(snippet => snippet.Id.Value));
        ordered.AddRange(_selectedBackgrounds.OrderBy(element => element.Id));
        return ordered;
    }

    /// <summary>
    /// Each item is paired with the rectangle at the same index, so arrangedBounds must have at
    /// least items.Count entries. Moves are keyed by id into separate snippet and background maps,
    /// so a repeated id keeps the last pair. Both maps go into one move command.
    /// </summary>
    private void ExecuteArrangement(IReadOnlyList<CorkboardItem> items, IReadOnlyList<VisualRect> arrangedBounds) {
        var snippetMoves = new Dictionary<Guid, (VisualRect, VisualRect)>();
        var backgroundMoves = new Dictionary<Guid, (VisualRect, VisualRect)>();
        for (int i = 0; i < items.Count; i++) {
            CorkboardItem item = items[i];
            (VisualRect, VisualRect) move = (item.Bounds, arrangedBounds[i]);
            if (item is Snippet snippet) {
                snippetMoves[snippet.Id.Value] = move;
            } else {
                backgroundMoves[item.Id] = move;
            }
        }
        ExecuteAndRefresh(BuildMoveCommand(snippetMoves, backgroundMoves));
    }

    public bool IsPlacingBackground =>
        _placementTool is CorkboardPlacementTool.Frame or CorkboardPlacementTool.Label;

    public bool HasBackgroundSelection => _selectedBackgrounds.Count > 0;

    /// <summary>
    /// True only while a gesture on a background element is a resize, not a move.
    /// </summary>
    private bool IsBackgroundResizing => _backgroundGestureElement is not null && _backgroundGestureResize;

    public int SelectedBackgroundCount => _selectedBackgrounds.Count;

    public event Action<CorkboardBackgroundElement>? BackgroundEditRequested;

    public event Action<CorkboardBackgroundElement, Point>? BackgroundContextRequested;

    public CorkboardBackgroundElement? EditingBackgroundElement {
        get => _editingBackgroundElement;
        // Assigning the same element again is ignored, so no refresh or redraw happens; any change
        // refreshes the compositor and redraws.
        set {
            if (ReferenceEquals(_editingBackgroundElement, value)) return;
            _editingBackgroundElement = value;
            RefreshCompositor();
            InvalidateVisual();
        }
    }

    public Rect GetBackgroundScreenRect(CorkboardBackgroundElement element) {
        // Without a canvas view model there is no offset or scale to convert with, so an empty
        // rect is returned.
        if (CanvasVm is null) return default;
        return ScreenDraw.ToScreen(EffectiveBackgroundBounds(element), CanvasVm.OffsetX, CanvasVm.OffsetY, CanvasVm.Scale);
    }

    /// <summary>
    /// Works as a toggle: asking for the tool that is already active leaves placement mode. Every
    /// kind other than Frame maps to the label tool.
    /// </summary>
    public void EnterBackgroundPlaceMode(CorkboardBackgroundElementKind kind) {
        CorkboardPlacementTool tool = kind == CorkboardBackgroundElementKind.Frame
            ? CorkboardPlacementTool.Frame
            : CorkboardPlacementTool.Label;
        if (_placementTool == tool) {
            CancelBackgroundPlaceMode();
            return;
        }
        // Any preview or drag from the previous tool is cleared before switching, so its state
        // does not carry over to the new tool.
        CancelBackgroundPlacementPreview();
        SetPlacementTool(tool);
        _placePreviewWorld = default;
        Focus();
        InvalidateVisual();
    }

    /// <summary>
    /// Clears the preview and latch state and cancels an active drag, but leaves the placement tool
    /// as it is.
    /// </summary>
    private void CancelBackgroundPlacementPreview() {
        if (_drag.IsActive) _drag.Cancel();
        _backgroundPlacePreviewWorld = null;
        _framePlacementLiveBounds = null;
        _framePlacementLatchAnchorWorld = null;
    }

    public void CancelBackgroundPlaceMode() {
        CancelBackgroundPlacementPreview();
        SetPlacementTool(CorkboardPlacementTool.None);
        InvalidateVisual();
    }

    /// <summary>
    /// The command records both the current text and the new text.
    /// </summary>
    public void RenameBackground(CorkboardBackgroundElement element, string text) {
        ExecuteAndRefresh(new CorkboardBackgroundTextCommand(() => Corkboard, element.Id, element.Text, text));
    }

    /// <summary>
    /// Acts only on the single selected background; it does nothing when there is none.
    /// </summary>
    public void RecolorSelectedBackground(ItemColor color) {
        CorkboardBackgroundElement? element = _selectedBackground;
        if (element is null) return;
        ExecuteAndRefresh(new CorkboardBackgroundColorCommand(() => Corkboard, element.Id, element.Color, color));
    }

    public void StyleBackground(CorkboardBackgroundElement element, CorkboardBackgroundTextStyle style) {
        // Font size is clamped to 8–96 before the command is built, so 120 becomes 96 and 4
        // becomes 8.
        style = style with { FontSize = Math.Clamp(style.FontSize, 8, 96) };
        ExecuteAndRefresh(new CorkboardBackgroundTextStyleCommand(() => Corkboard, element.Id, element.TextStyle, style));
    }

    private CorkboardBackgroundElement? HitBackground(double x, double y, CorkboardBackgroundElementKind? kind = null) {
        // Walks backwards so that the element last in the list, the one drawn on top, wins. Edges
        // count as inside, and elements of other kinds are skipped when a kind is given.
        for (int i = Corkboard.BackgroundElements.Count - 1; i >= 0; i--) {
            CorkboardBackgroundElement element = Corkboard.BackgroundElements[i];
            if (kind.HasValue && element.Kind != kind.Value) continue;
            VisualRect bounds = element.Bounds;
            if (x >= bounds.Left && x <= bounds.Right && y >= bounds.Top && y <= bounds.Bottom) return element;
        }
        return null;
    }

    /// <summary>
    /// Without shift, any frame under the point is returned. With shift, the frame is returned only
    /// when the point lies within 8 screen pixels of one of its edges, converted to world units. At
    /// scale 2 that is 4 world units; a missing view model counts as scale 1.
    /// </summary>
    private CorkboardBackgroundElement? HitFrameForPress(double x, double y, bool shiftHeld) {
        CorkboardBackgroundElement? frame = HitBackground(x, y, CorkboardBackgroundElementKind.Frame);
        if (frame is null || !shiftHeld) return frame;
        double tolerance = 8d / Math.Max(0.001, CanvasVm?.Scale ?? 1d);
        VisualRect bounds = frame.Bounds;
        bool onEdge = x - bounds.Left <= tolerance
            || bounds.Right - x <= tolerance
            || y - bounds.Top <= tolerance
            || bounds.Bottom - y <= tolerance;
        return onEdge ? frame : null;
    }

    private ResizeHandle HitSelectedBackgroundHandle(double x, double y) {
        // Handles are offered only when exactly one background element is selected and no snippets
        // are selected.
        if (_selectedBackground is null || _selectedBackgrounds.Count != 1 || _selected.Count != 0) {
            return ResizeHandle.None;
        }
        // An 8-pixel screen tolerance is converted to world units, rounded up, with a floor of 2
        // and scale held at 0.1 or above. Scale 0.5 gives 16, scale 8 gives 1, raised to 2, and
        // the largest possible value is 80.
        int tolerance = (int)Math.Ceiling(Math.Max(2d, 8d / Math.Max(0.1, CanvasVm?.Scale ?? 1d)));
        // The point is rounded to whole world coordinates before it is tested against the
        // element's effective bounds.
        return ResizeHandleFor(EffectiveBackgroundBounds(_selectedBackground), (int)Math.Round(x), (int)Math.Round(y), tolerance);
    }
}
