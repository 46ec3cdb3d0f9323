/*
 * Places, resizes, moves, outlines and deletes corkboard background elements (frames and labels)
 * on the snippet canvas layer. A background press with the Frame tool arms a drag that
 * rubber-bands a frame from the press point, while a plain click latches the anchor so the next
 * press commits the frame; the Label tool drops a fixed-size element centred on the press. Resize
 * and move gestures share the `_backgroundGesture*` fields (start bounds per element, live bounds,
 * committed delta), which EffectiveBackgroundBounds reads so drawing follows the gesture before
 * anything is committed. A commit turns those fields into one bounds command; a cancel pushes the
 * model bounds back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.AvaloniaUI;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Corkboard.ViewModels;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.Commands.AppDomain.Snippets;
using Rect = Elvoro.VisualCore.Geometry.Rect;

namespace Elvoro.AvaloniaUI.Corkboard.Canvas.Layers;

internal sealed partial class SnippetLayer : CanvasLayer
{
    /// <summary>
    /// Returns true only when a frame drag was armed; label placement, a latched frame commit and
    /// tools other than Frame or Label all return false.
    /// </summary>
    private bool HandleBackgroundPress(double x, double y, int clickCount)
    {
        var kind = (_placementTool) switch
        {
            CorkboardPlacementTool.Frame => CorkboardBackgroundElementKind.Frame,
            CorkboardPlacementTool.Label => CorkboardBackgroundElementKind.Label,
            _ => (CorkboardBackgroundElementKind?)null,
        };

        if (kind is not { } placeKind) return false;

        if (placeKind == CorkboardBackgroundElementKind.Frame)
        {
            // While latched, a second press finishes the frame from the stored anchor to this
            // point instead of arming a new drag.
            if (_framePlacementLatchAnchorWorld is { } latchAnchor)
            {
                UpdateFramePlacementDrag(latchAnchor, x, y);
                CommitFramePlacementDrag();
                return false;
            }

            // Both drag callbacks use `_drag.PressPoint` as the fixed corner and treat their
            // values as the current world point, so the preview spans press to pointer; a click
            // without movement enters the latch at the click point instead.
            _drag.Arm(x, y,
                dragStarted: (dx, dy) => UpdateFramePlacementDrag(_drag.PressPoint, dx, dy),
                dragMoved: (dx, dy) => UpdateFramePlacementDrag(_drag.PressPoint, dx, dy),
                committed: (_, _) => CommitFramePlacementDrag(),
                canceled: CancelFramePlacementDrag,
                clicked: EnterFramePlacementLatch);
            return true;
        }

        PlaceDefaultBackground(placeKind, x, y);
        return false;
    }

    private void PlaceDefaultBackground(CorkboardBackgroundElementKind kind, double x, double y)
        => AddBackgroundElement(kind, BackgroundPlacementBounds(x, y));

    /// <summary>
    /// Runs the preview once with the pointer on the anchor, so a frame of minimum size (or a shift
    /// square) is visible immediately after the click.
    /// </summary>
    private void EnterFramePlacementLatch(double anchorWorldX, double anchorWorldY)
    {
        var proposed = new Point(anchorWorldX, anchorWorldY);
        _framePlacementLatchAnchorWorld = proposed;
        Cursor = CrosshairCursor;
        UpdateFramePlacementDrag(proposed, proposed.X, proposed.Y);
    }

    /// <summary>
    /// Drops the latched anchor and preview but leaves the cursor as it is.
    /// </summary>
    private void CancelFramePlacementLatch()
    {
        _framePlacementLatchAnchorWorld = null;
        _framePlacementLiveBounds = null;
        InvalidateVisual();
    }

    /// <summary>
    /// All placement state is cleared before the command runs, so no stale preview remains even if
    /// the add fails; selection and the edit request only happen when it succeeds.
    /// </summary>
    private void AddBackgroundElement(CorkboardBackgroundElementKind kind, Rect bounds)
    {
        var element = new CorkboardBackgroundElement(
            kind,
            kind == CorkboardBackgroundElementKind.Frame ? "Frame" : "Label",
            bounds,
            DefaultSnippetColor());
        SetPlacementTool(CorkboardPlacementTool.None);
        _backgroundPlacePreviewWorld = null;
        _framePlacementLiveBounds = null;
        _framePlacementLatchAnchorWorld = null;
        if (!ExecuteAndRefresh(new CorkboardBackgroundAddCommand(() => Corkboard, element)))
            return;

        // Clearing `_selected` as well makes the new background the sole selection, which also
        // lets DrawBackgroundSelection show its resize handles.
        _selected.Clear();
        SelectOnlyBackground(element);
        SendCorkboardEffects();
        BackgroundEditRequested?.Invoke(element);
    }

    /// <summary>
    /// The edge on the pointer's side is the moving one, so the minimum clamp grows the frame
    /// toward the pointer and keeps the anchor edge fixed. Example: anchor (200,100), pointer
    /// (180,100) gives width 21 &lt; 80, so left becomes 200 - 80 + 1 = 121.
    /// </summary>
    private void UpdateFramePlacementDrag(Point anchor, double worldX, double worldY)
    {
        var anchorIsLeft = worldX < anchor.X;
        var anchorIsTop = worldY < anchor.Y;
        // With shift held the frame is forced to a square instead of the free rectangle.
        if (_shiftHeld)
        {
            _framePlacementLiveBounds = SquareFromAnchor(anchor, worldX, worldY);
        }
        else
        {
            var normalized = NormalizedRect(anchor, new Point(worldX, worldY));
            var (left, top, right, bottom) = ClampBackgroundMinimum(
                anchorIsLeft,
                anchorIsTop,
                normalized.Left,
                normalized.Top,
                normalized.Right,
                normalized.Bottom);
            _framePlacementLiveBounds = new Rect(left, top, right, bottom);
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Recomputes the preview from the last stored pointer position, so changes in state such as
    /// `_shiftHeld` take effect without pointer movement; the latch uses the hover point, a drag
    /// its last point.
    /// </summary>
    private void ReapplyFramePlacementDrag()
    {
        if (_framePlacementLatchAnchorWorld is { } latchAnchor)
        {
            UpdateFramePlacementDrag(latchAnchor, _hoverWorldX, _hoverWorldY);
        }
        else if (_framePlacementLiveBounds is not null)
        {
            UpdateFramePlacementDrag(_drag.PressPoint, _drag.LastPoint.X, _drag.LastPoint.Y);
        }
    }

    /// <summary>
    /// Builds a square from the rounded anchor by handing LockAspectCorner a 1x1 start rect, a 1.0
    /// ratio and the same 80 by 36 minimums used by ClampBackgroundMinimum.
    /// </summary>
    private static Rect SquareFromAnchor(Point anchor, double currentX, double currentY)
    {
        var ax = (int)Math.Round(anchor.X);
        var ay = (int)Math.Round(anchor.Y);
        var anchorIsLeft = currentX < anchor.X;
        var anchorIsTop = currentY < anchor.Y;
        var pad = new Rect((ax, ay), 1, 1);
        var left = (int)Math.Round(Math.Min(anchor.X, currentX));
        var top = (int)Math.Round(Math.Min(anchor.Y, currentY));
        var right = (int)Math.Round(Math.Max(anchor.X, currentX));
        var bottom = (int)Math.Round(Math.Max(anchor.Y, currentY));
        var (l, t, r, b) = LockAspectCorner(
            1.0,
            pad,
            anchorIsLeft,
            anchorIsTop,
            left,
            top,
            right,
            bottom,
            80,
            36);
        return new Rect(l, t, r, b);
    }

    private void CommitFramePlacementDrag()
    {
        // Without live bounds nothing is added and the whole placement mode is cancelled.
        if (_framePlacementLiveBounds is not { } bounds)
        {
            CancelBackgroundPlaceMode();
            return;
        }
        AddBackgroundElement(CorkboardBackgroundElementKind.Frame, bounds);
    }

    private void CancelFramePlacementDrag()
    {
        _framePlacementLiveBounds = null;
        InvalidateVisual();
    }

    /// <summary>
    /// Only the grabbed element is recorded in `_backgroundGestureStarts`, so a resize commits
    /// exactly one bounds change; the deltas start at zero and `_drag.Begin` starts the drag at
    /// once rather than arming it.
    /// </summary>
    private void BeginBackgroundResize(CorkboardBackgroundElement element, ResizeHandle handle, double worldX, double worldY)
    {
        _backgroundGestureElement = element;
        _backgroundGestureStarts.Clear();
        _backgroundGestureStarts[element] = element.Bounds;
        _backgroundGestureStart = element.Bounds;
        _backgroundGestureLiveBounds = element.Bounds;
        _backgroundGestureDeltaX = 0;
        _backgroundGestureDeltaY = 0;
        _backgroundGestureAnchor = new Point(worldX, worldY);
        _backgroundGestureLastWorld = _backgroundGestureAnchor;
        _backgroundResizeHandle = handle;
        _backgroundGestureResize = true;
        _backgroundAlignmentSnap = null;
        _backgroundSizeSnap = null;
        _drag.Begin(
            worldX,
            worldY,
            dragMoved: ApplyBackgroundGesture,
            committed: (_, _) => CommitBackgroundGesture(),
            canceled: CancelBackgroundGesture);
        InvalidateVisual();
    }

    /// <summary>
    /// Serves both resize and move, chosen by `_backgroundGestureResize`; the delta is always taken
    /// from the gesture anchor and applied to the start bounds, so rounding never accumulates
    /// across pointer events.
    /// </summary>
    private void ApplyBackgroundGesture(double x, double y)
    {
        if (_backgroundGestureElement is null) return;
        _backgroundGestureLastWorld = new Point(x, y);

        var deltaX = (int)Math.Round(x - _backgroundGestureAnchor.X);
        var deltaY = (int)Math.Round(y - _backgroundGestureAnchor.Y);
        // Shift on a corner handle keeps the aspect ratio; edge handles ignore shift. In that mode
        // snapping is skipped and any earlier snap results are dropped.
        bool constrainNonUniformResize = _backgroundGestureResize
            && _shiftHeld
            && _backgroundResizeHandle is ResizeHandle.TopLeft or ResizeHandle.TopRight or ResizeHandle.BottomLeft or ResizeHandle.BottomRight;
        if (constrainNonUniformResize)
        {
            _backgroundAlignmentSnap = null;
            _backgroundSizeSnap = null;
        }
        var proposed = _backgroundGestureResize
            ? ResizeBackgroundRect(_backgroundGestureStart, _backgroundResizeHandle, deltaX, deltaY, constrainNonUniformResize)
            : new Rect(
                (_backgroundGestureStart.Left + deltaX,
                _backgroundGestureStart.Top + deltaY),
                _backgroundGestureStart.Width,
                _backgroundGestureStart.Height);
        var snapped = _backgroundGestureResize
            ? (constrainNonUniformResize ? proposed : ApplyBackgroundResizeSnap(proposed))
            : ApplyBackgroundMoveSnap(proposed);
        var changed = !_backgroundGestureLiveBounds.Equals(snapped);
        _backgroundGestureLiveBounds = snapped;
        // The delta is taken from the snapped rect, so other elements in
        // `_backgroundGestureStarts` follow the snapped position by the same offset.
        _backgroundGestureDeltaX = snapped.Left - _backgroundGestureStart.Left;
        _backgroundGestureDeltaY = snapped.Top - _backgroundGestureStart.Top;
        // Live bounds are only sent when the snapped rect actually changed.
        if (changed)
            SendBackgroundPosition(_backgroundGestureElement, snapped);
    }

    private void ReapplyBackgroundResize()
    {
        if (IsBackgroundResizing)
            ApplyBackgroundGesture(_backgroundGestureLastWorld.X, _backgroundGestureLastWorld.Y);
    }

    /// <summary>
    /// Builds one before/after entry per element, keyed by Id, and runs them as a single command;
    /// the grabbed element takes its live bounds and the others their start plus the delta.
    /// </summary>
    private void CommitBackgroundGesture()
    {
        if (_backgroundGestureElement is not null)
        {
            var moves = new Dictionary<Guid, (Rect Before, Rect After)>();
            foreach (var (element, start) in _backgroundGestureStarts)
            {
                moves[element.Id] = (
                    start,
                    ReferenceEquals(element, _backgroundGestureElement)
                        ? _backgroundGestureLiveBounds
                        : OffsetRect(start, _backgroundGestureDeltaX, _backgroundGestureDeltaY));
            }
            ExecuteAndRefresh(new CorkboardBackgroundBoundsManyCommand(() => Corkboard, moves));
        }
        // Live bounds and deltas are left as they are, but with `_backgroundGestureElement` null
        // EffectiveBackgroundBounds no longer reads them.
        _backgroundGestureElement = null;
        _backgroundGestureStarts.Clear();
        _backgroundResizeHandle = ResizeHandle.None;
        _backgroundGestureResize = false;
        _backgroundAlignmentSnap = null;
        _backgroundSizeSnap = null;
    }

    private void CancelBackgroundGesture()
    {
        // Sends the unchanged model bounds so the live position pushed during the gesture is
        // reverted.
        if (_backgroundGestureElement is { } el)
            SendBackgroundPosition(el, el.Bounds);
        _backgroundGestureElement = null;
        _backgroundGestureStarts.Clear();
        _backgroundResizeHandle = ResizeHandle.None;
        _backgroundGestureResize = false;
        _backgroundAlignmentSnap = null;
        _backgroundSizeSnap = null;
        InvalidateVisual();
    }

    /// <summary>
    /// Outlines every selected background at its effective bounds, so outlines move with an active
    /// gesture; resize handles appear only when exactly one background and no snippets are
    /// selected.
    /// </summary>
    private void DrawBackgroundSelection(DrawingContext context, double scale, double offsetX, double offsetY)
    {
        if (_selectedBackgrounds.Count == 0)
            return;

        foreach (var background in _selectedBackgrounds)
        {
            var screenRect = Elvoro.AvaloniaUI.Canvas.ScreenDraw.ToScreen(EffectiveBackgroundBounds(background), offsetX, offsetY, scale);
            context.DrawRectangle(null, new Pen(SelectionBrush, 2), screenRect);
        }
        if (_selectedBackgrounds.Count == 1 && _selected.Count == 0 && _selectedBackground is not null)
            DrawResizeHandles(context, EffectiveBackgroundBounds(_selectedBackground), offsetX, offsetY, scale);
    }

    public void DeleteSelectedBackground()
    {
        if (_selectedBackgrounds.Count == 0) return;
        // The list is copied first because ClearBackgroundSelection empties the collection the
        // command would otherwise receive.
        var deletedBackgrounds = _selectedBackgrounds.ToList();
        ClearBackgroundSelection();
        ExecuteAndRefresh(new CorkboardBackgroundRemoveManyCommand(() => Corkboard, deletedBackgrounds));
    }

    private void SelectOnlyBackground(CorkboardBackgroundElement element)
    {
        _selectedBackgrounds.Clear();
        _selectedBackgrounds.Add(element);
        _selectedBackground = element;
    }

    private void ClearBackgroundSelection()
    {
        _selectedBackgrounds.Clear();
        _selectedBackground = null;
    }

    /// <summary>
    /// Priority: the grabbed element uses its live bounds, other gesture members their start plus
    /// the gesture delta, elements in a group move their group start plus the move delta, and
    /// everything else its model bounds.
    /// </summary>
    private Rect EffectiveBackgroundBounds(CorkboardBackgroundElement element)
    {
        if (ReferenceEquals(_backgroundGestureElement, element))
            return _backgroundGestureLiveBounds;

        if (_backgroundGestureElement is not null && _backgroundGestureStarts.TryGetValue(element, out var gestureStart))
            return OffsetRect(gestureStart, _backgroundGestureDeltaX, _backgroundGestureDeltaY);

        return _groupMoveBackgroundStart.TryGetValue(element, out var groupStart)
            ? OffsetRect(groupStart, _moveDeltaX, _moveDeltaY)
            : element.Bounds;
    }

    /// <summary>
    /// Scales the world font size but never below the minimum screen size; at scale 0.5 the default
    /// 18 becomes 9 before the minimum is applied.
    /// </summary>
    internal static double BackgroundScreenFontSize(double scale, int worldFontSize = 18)
        => Math.Max(BackgroundTextMinimumScreenFontSize, worldFontSize * scale);

    /// <summary>
    /// Centres a 160 by 48 rect on the rounded point; (300.4, 200.6) gives left 300 - 80 = 220 and
    /// top 201 - 24 = 177.
    /// </summary>
    private static Rect BackgroundPlacementBounds(double worldX, double worldY)
    {
        const int width = 160;
        const int height = 48;
        var left = (int)Math.Round(worldX) - width / 2;
        var top = (int)Math.Round(worldY) - height / 2;
        return new Rect((left, top), width, height);
    }

    /// <summary>
    /// Edge handles move one side and corner handles two; the other sides stay at the start bounds.
    /// </summary>
    private static Rect ResizeBackgroundRect(Rect start, ResizeHandle handle, int dx, int dy, bool preserveAspectRatio)
    {
        var movingLeft = handle is ResizeHandle.Left or ResizeHandle.TopLeft or ResizeHandle.BottomLeft;
        var movingTop = handle is ResizeHandle.Top or ResizeHandle.TopLeft or ResizeHandle.TopRight;
        var left = movingLeft ? start.Left + dx : start.Left;
        var right = (handle is ResizeHandle.Right or ResizeHandle.TopRight or ResizeHandle.BottomRight) ? start.Right + dx : start.Right;
        var top = movingTop ? start.Top + dy : start.Top;
        var bottom = (handle is ResizeHandle.Bottom or ResizeHandle.BottomLeft or ResizeHandle.BottomRight) ? start.Bottom + dy : start.Bottom;
        if (preserveAspectRatio)
        {
            // The ratio comes from the start rect, with each side raised to at least 1 to avoid
            // division by zero; a 200 by 100 start keeps a 2.0 ratio.
            var (l, t, r, b) = LockAspectCorner(
                (double)Math.Max(1, start.Width) / Math.Max(1, start.Height),
                start,
                movingLeft,
                movingTop,
                left,
                top,
                right,
                bottom,
                80,
                36);
            left = l; top = t; right = r; bottom = b;
            return new Rect(left, top, right, bottom);
        }

        {
            (left, top, right, bottom) = ClampBackgroundMinimum(movingLeft, movingTop, left, top, right, bottom);
            return new Rect(left, top, right, bottom);
        }
    }

    /// <summary>
    /// Sizes are inclusive (right - left + 1) with minimums 80 by 36. Example: left 10, right 50
    /// gives width 41; if the left edge moves, left becomes 50 - 79 = -29, otherwise right becomes
    /// 10 + 79 = 89.
    /// </summary>
    private static (int left, int top, int right, int bottom) ClampBackgroundMinimum(
        bool movingLeft,
        bool movingTop,
        int left,
        int top,
        int right,
        int bottom)
    {
        if (right - left + 1 < 80)
        {
            if (movingLeft) left = right - 80 + 1;
            else right = left + 80 - 1;
        }
        if (bottom - top + 1 < 36)
        {
            if (movingTop) top = bottom - 36 + 1;
            else bottom = top + 36 - 1;
        }
        return (left, top, right, bottom);
    }

    /// <summary>
    /// The threshold is 7 screen pixels turned into world units, so at scale 2 it is 3.5; the scale
    /// is floored at 0.001 to avoid division by zero.
    /// </summary>
    private Rect ApplyBackgroundMoveSnap(Rect proposed)
    {
        _backgroundAlignmentSnap = null;
        if (CanvasVm is null) return proposed;
        var threshold = 7.0 / Math.Max(0.001, CanvasVm.Scale);
        Rect? xSnapTarget = null;
        Rect? ySnapTarget = null;
        // Distances start above the threshold so only a candidate within it is picked; the strict
        // comparison keeps the first of several equally close candidates.
        var xDistance = threshold + 1;
        var yDistance = threshold + 1;
        int xDelta = 0, yDelta = 0;
        int? xAnchor = null, yAnchor = null;
        CollectCorkboardSnapCandidates(CurrentWorldViewport());
        // Each axis keeps its own nearest match over every candidate and snap kind, so X and Y may
        // snap to different elements.
        foreach (var item in _corkboardSnapBuffer)
        {
            var other = item.Bounds;
            foreach (var kind in MoveSnapKindValues)
            {
                var distanceX = MoveSnapCoordinate(other, kind, horizontal: true) - MoveSnapCoordinate(proposed, kind, horizontal: true);
                if (Math.Abs(distanceX) < xDistance && Math.Abs(distanceX) <= threshold)
                {
                    xDistance = Math.Abs(distanceX);
                    xDelta = distanceX;
                    xSnapTarget = other;
                    xAnchor = MoveSnapCoordinate(other, kind, horizontal: true);
                }
                var distanceY = MoveSnapCoordinate(other, kind, horizontal: false) - MoveSnapCoordinate(proposed, kind, horizontal: false);
                if (Math.Abs(distanceY) < yDistance && Math.Abs(distanceY) <= threshold)
                {
                    yDistance = Math.Abs(distanceY);
                    yDelta = distanceY;
                    ySnapTarget = other;
                    yAnchor = MoveSnapCoordinate(other, kind, horizontal: false);
                }
            }
        }
        // With no match, `_backgroundAlignmentSnap` stays null from the reset at the top and the
        // proposed rect is returned unchanged.
        if (xSnapTarget is null && ySnapTarget is null)
            return proposed;
        var snapped = OffsetRect(proposed, xDelta, yDelta);
        _backgroundAlignmentSnap = new BackgroundAlignmentSnap(snapped, xSnapTarget, ySnapTarget, xAnchor, yAnchor);
        return snapped;
    }
}
