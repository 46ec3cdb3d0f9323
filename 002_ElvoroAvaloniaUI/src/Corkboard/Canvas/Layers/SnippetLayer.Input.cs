/*
 * Routes pointer and keyboard input for the corkboard layer to snippet placement, connection,
 * selection, move and resize gestures, and to the background labels and frames. Each hit test
 * rounds the world point to whole units, asks `CanvasState` for candidates near it, and keeps the
 * hit with the highest draw order. `HandleLeftPress` checks the modes and targets in a fixed order
 * and starts most gestures through `_drag`, which then receives the captured move, release and
 * cancel calls. Moves snapshot the starting bounds of every selected item. The final delta is
 * committed as one command. Key handlers reuse the same state for shift constraints, clipboard
 * shortcuts, nudging and layered escape handling.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Corkboard.ViewModels;
using Elvoro.Commands.AppDomain.Snippets;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Geometry;
using Rect = Elvoro.VisualCore.Geometry.Rect;

namespace Elvoro.AvaloniaUI.Corkboard.Canvas.Layers;

/// <summary>
/// Create, select, move, and resize corkboard snippets. New snippets are placed while the
/// scene placement tool is active; otherwise clicks on empty canvas clear the selection or
/// rubber-band select, and clicks on a snippet select and move it. Also exposes the larger
/// hit target used for revealing a snippet's resize handles on hover.
/// </summary>
internal sealed partial class SnippetLayer : CanvasLayer
{
    /// <summary>
    /// Returns the topmost snippet under the point, or null. The query fills the shared
    /// `_visibleBuffer`, so the buffer's contents are only valid until the next query that reuses
    /// it.
    /// </summary>
    private Snippet? HitTestSnippet(double worldX, double worldY)
    {
        var px = (int)Math.Round(worldX);
        var py = (int)Math.Round(worldY);
        CanvasState.QuerySnippets(new Rect(px, py, px, py), _visibleBuffer);

        Snippet? top = null;
        // Starting below every real draw order lets the first containing snippet win before any
        // comparison.
        var topOrder = long.MinValue;
        foreach (var snippet in _visibleBuffer)
        {
            if (!snippet.Bounds.Contains(px, py))
            {
                continue;
            }

            var order = CanvasState.DrawOrderOf(snippet);
            // Using `>=` means that when two snippets share a draw order, the one later in the
            // buffer wins.
            if (order >= topOrder)
            {
                topOrder = order;
                top = snippet;
            }
        }

        return top;
    }

    /// <summary>
    /// The margin is 8 screen pixels converted to world units, with a floor of 2 world units. At
    /// scale 2 it is 4 world units; at scale 8, 8/8 = 1 is raised to 2.
    /// </summary>
    private (Snippet snippet, ResizeHandle handle)? HitTestResizeHandle(double worldX, double worldY)
    {
        var scale = CanvasVm?.Scale ?? 1.0;
        var margin = Math.Max(2.0, 8.0 / scale);
        return FindResizeHandle(worldX, worldY, margin);
    }

    private (Snippet snippet, ResizeHandle handle)? HitTestResizeReveal(double worldX, double worldY)
    {
        // Larger hit target than the resize handle hit test: the pointer only has to come
        // within 32 screen px of an edge to reveal the handles.
        var scale = CanvasVm?.Scale ?? 1.0;
        // At scale 0.5 the reveal margin is 64 world units, against 16 for the grab margin in
        // `HitTestResizeHandle`.
        var margin = Math.Max(2.0, 32.0 / scale);
        return FindResizeHandle(worldX, worldY, margin);
    }

    /// <summary>
    /// Shared by the grab and reveal hit tests, which differ only in margin. The pointer must lie
    /// within `margin` of a snippet edge, and among qualifying snippets the highest draw order
    /// wins, as in `HitTestSnippet`.
    /// </summary>
    private (Snippet snippet, ResizeHandle handle)? FindResizeHandle(double worldX, double worldY, double margin)
    {
        var scale = CanvasVm?.Scale ?? 1.0;

        // Rounding the margin up keeps the query box and the edge test at least as wide as
        // requested. A margin of 2.67 becomes 3.
        var marginI = (int)Math.Ceiling(margin);
        var px = (int)Math.Round(worldX);
        var py = (int)Math.Round(worldY);
        CanvasState.QuerySnippets(new Rect(px - marginI, py - marginI, px + marginI, py + marginI), _visibleBuffer);

        (Snippet snippet, ResizeHandle handle)? best = null;
        var bestOrder = long.MinValue;
        foreach (var snippet in _visibleBuffer)
        {
            // Snippets under 48 screen pixels in either dimension show no handles. At scale 0.5, a
            // snippet 80 world units wide is only 40 screen pixels wide and is skipped.
            if (snippet.Bounds.Width * scale < 48 || snippet.Bounds.Height * scale < 48)
            {
                continue;
            }

            var handle = ResizeHandleFor(snippet.Bounds, px, py, marginI);
            if (handle == ResizeHandle.None)
            {
                continue;
            }

            var order = CanvasState.DrawOrderOf(snippet);
            if (order >= bestOrder)
            {
                bestOrder = order;
                best = (snippet, handle);
            }
        }

        return best;
    }

    /// <summary>
    /// Unlike the snippet hit tests, this returns the first connection in query order whose curve
    /// lies within tolerance, not the topmost one. Each connection's curve is rebuilt from its
    /// anchor and control points.
    /// </summary>
    private SnippetConnection? HitTestConnection(double worldX, double worldY)
    {
        // World-space slack that feels like ~14 screen px at the current zoom.
        var scale = CanvasVm?.Scale ?? 1.0;
        var tolerance = 14 / scale;
        var point = new Avalonia.Point(worldX, worldY);
        var worldAxisX = (int)Math.Round(worldX);
        var worldAxisY = (int)Math.Round(worldY);
        // The query box extends one unit past the rounded-up tolerance, so curves near the box
        // edge are still found. At scale 2 the tolerance is 7 and the box extends 8 units each
        // way.
        var bandMargin = (int)Math.Ceiling(tolerance) + 1;
        CanvasState.QueryConnections(new Rect(worldAxisX - bandMargin, worldAxisY - bandMargin, worldAxisX + bandMargin, worldAxisY + bandMargin), _visibleConnections);

        foreach (var item in _visibleConnections)
        {
            var connection = item.Connection;
            var (start, end) = SnippetConnectionAnchors(connection.From, connection.To);
            var (c1, c2) = SnippetConnectionControls(connection.From, connection.To);
            var curve = new CubicBezier(ToPointD(start), ToPointD(c1), ToPointD(c2), ToPointD(end));
            if (curve.DistanceToPoint(ToPointD(point), 24) <= tolerance)
            {
                return connection;
            }
        }

        return null;
    }

    /// <summary>
    /// First rejects points outside the bounds grown by `margin` on every side, then checks corners
    /// before edges. With bounds (100,100)-(300,200), margin 4 and point (102,199), both left and
    /// bottom match, giving `BottomLeft`. A point at (200,150) matches no edge and gives `None`.
    /// </summary>
    private static ResizeHandle ResizeHandleFor(Rect bounds, int x, int y, int margin)
    {
        var nearHorizontal = x >= bounds.Left - margin && x <= bounds.Right + margin;
        var nearVertical = y >= bounds.Top - margin && y <= bounds.Bottom + margin;
        if (!nearHorizontal || !nearVertical)
        {
            return ResizeHandle.None;
        }

        var onLeft = Math.Abs(x - bounds.Left) <= margin;
        var onRight = Math.Abs(x - bounds.Right) <= margin;
        var onTop = Math.Abs(y - bounds.Top) <= margin;
        var onBottom = Math.Abs(y - bounds.Bottom) <= margin;

        if (onLeft && onTop) return ResizeHandle.TopLeft;
        if (onRight && onTop) return ResizeHandle.TopRight;
        if (onLeft && onBottom) return ResizeHandle.BottomLeft;
        if (onRight && onBottom) return ResizeHandle.BottomRight;
        if (onLeft) return ResizeHandle.Left;
        if (onRight) return ResizeHandle.Right;
        if (onTop) return ResizeHandle.Top;
        if (onBottom) return ResizeHandle.Bottom;

        return ResizeHandle.None;
    }

    private static PointD ToPointD(Avalonia.Point p) => new PointD(p.X, p.Y);

    /// <summary>
    /// Returns true when it has started or armed a gesture that expects the captured move and
    /// release calls. Returns false when the press was fully handled here or ignored, including
    /// when there is no canvas view model.
    /// </summary>
    public bool HandleLeftPress(double worldX, double worldY, KeyModifiers mods, int clickCount)
    {
        if (CanvasVm is null)
        {
            return false;
        }

        // Seeded from the press modifiers. `OnKeyDown` and `OnKeyUp` keep it current while a
        // resize or frame placement is running.
        _shiftHeld = mods.HasFlag(KeyModifiers.Shift);
        // Taking focus lets the shift, escape and shortcut keys reach `OnKeyDown` after a canvas
        // click.
        Focus();

        // While the scene tool is active, every press goes to placement and nothing is selected.
        if (IsPlacingScene)
        {
            // A click places a card of the default size; a drag places it over the dragged region.
            _drag.Arm(worldX, worldY,
                dragStarted: PreviewScenePlacement,
                dragMoved: PreviewScenePlacement,
                committed: (x, y) => PlaceScene(ScenePlacementBounds(x, y)),
                canceled: () => { _scenePlacementLiveBounds = null; InvalidateVisual(); },
                clicked: PlaceScene);
            return true;
        }

        if (IsPlacingBackground)
        {
            return HandleBackgroundPress(worldX, worldY, clickCount);
        }

        // Resize handles of the selected background element win over any other hit.
        var selectedBackgroundHandle = HitSelectedBackgroundHandle(worldX, worldY);
        if (selectedBackgroundHandle != ResizeHandle.None)
        {
            BeginBackgroundResize(_selectedBackground!, selectedBackgroundHandle, worldX, worldY);
            return true;
        }

        // Labels are tested before snippets. Frames are only tested when neither a label nor a
        // snippet was hit.
        var pressedBackground = HitBackground(worldX, worldY, kind: CorkboardBackgroundElementKind.Label);

        // While connecting, any press ends the connect attempt, and `CompleteConnect` clears the
        // source whether or not a target was hit.
        if (IsConnecting)
        {
            CompleteConnect(worldX, worldY);
            InvalidateVisual();
            return false;
        }

        // An armed connect turns into a live one only when the press lands on a snippet. Any other
        // press just disarms it.
        if (_armingConnect)
        {
            _armingConnect = false;
            Cursor = Cursor.Default;
            var source = HitTestSnippet(worldX, worldY);
            if (source is not null)
            {
                BeginConnect(source);
            }

            InvalidateVisual();
            return false;
        }

        var pressedSnippet = pressedBackground is null ? HitTestSnippet(worldX, worldY) : null;
        var framePressed = pressedBackground is null && pressedSnippet is null
            ? HitFrameForPress(worldX, worldY, mods.HasFlag(KeyModifiers.Shift))
            : null;
        // `pressedTarget` is the pressed label if there is one, otherwise the pressed frame.
        var pressedTarget = (CorkboardBackgroundElement?)pressedBackground ?? framePressed;

        // A double click on a label or frame asks for a background edit. Otherwise the snippet,
        // possibly null, goes to `HandleDoubleClick`.
        if (clickCount == 2)
        {
            if (pressedTarget is not null)
            {
                BackgroundEditRequested?.Invoke(pressedTarget);
                return false;
            }

            HandleDoubleClick(pressedSnippet);
            return false;
        }

        // Snippet resize handles take precedence over selecting and moving.
        if (_selected.Count <= 1)
        {
            var handle = HitTestResizeHandle(worldX, worldY);
            if (handle is not null)
            {
                SelectOnly(handle.Value.snippet);
                BeginResize(handle.Value.snippet, handle.Value.handle, worldX, worldY);
                InvalidateVisual();
                return true;
            }
        }

        // A press on empty canvas with shift starts an additive rubber band. Without shift it
        // clears both selections and publishes the change.
        if (pressedSnippet is null && pressedTarget is null)
        {
            if (mods.HasFlag(KeyModifiers.Shift))
            {
                BeginRubberBand(worldX, worldY, additive: true);
                InvalidateVisual();
                return true;
            }

            _selected.Clear();
            ClearBackgroundSelection();
            SendCorkboardEffects();
            InvalidateVisual();
            return false;
        }

        // Records whether the pressed item is already part of the selection. This decides between
        // toggling, replacing and moving the existing group.
        var hasSnippetTarget = pressedSnippet is not null && _selected.Contains(pressedSnippet);
        var hasBackgroundTarget = pressedTarget is not null && _selectedBackgrounds.Contains(pressedTarget);
        var selectedCount = _selected.Count + _selectedBackgrounds.Count;

        if (mods.HasFlag(KeyModifiers.Shift))
        {
            // Shift on an already selected item in a multi-item selection arms a gesture: dragging
            // moves the group, and a plain click toggles the item. In every other shift case the
            // item is toggled at once.
            if ((hasSnippetTarget || hasBackgroundTarget) && selectedCount > 1)
            {
                BeginShiftMoveOrToggleMixed(pressedSnippet, pressedTarget, worldX, worldY);
                InvalidateVisual();
                return true;
            }

            ToggleMixedSelection(pressedSnippet, pressedTarget);
            InvalidateVisual();
            return false;
        }

        // Pressing an unselected item replaces the selection. Pressing a selected one keeps the
        // whole group, so the move below carries all of it.
        if (!hasSnippetTarget && !hasBackgroundTarget)
        {
            SelectOnlyMixed(pressedSnippet, pressedTarget);
        }

        // Without shift the move starts at once through `_drag.Begin`, not through an armed
        // click-or-drag.
        BeginMove(worldX, worldY);
        return true;
    }

    internal void CancelPlaceScene()
    {
        if (!IsPlacingScene)
        {
            return;
        }

        SetPlacementTool(CorkboardPlacementTool.None);
        InvalidateVisual();
    }

    /// <summary>
    /// Labels come first and keep their own selection rules. When a pressed item is already
    /// selected, the multi-selection is kept so the context menu acts on all of it, and only the
    /// primary background changes.
    /// </summary>
    public void HandleRightPress(double worldX, double worldY)
    {
        var pressedBackground = HitBackground(worldX, worldY, kind: CorkboardBackgroundElementKind.Label);
        if (pressedBackground is not null)
        {
            if (!_selectedBackgrounds.Contains(pressedBackground))
            {
                _selected.Clear();
                SelectOnlyBackground(pressedBackground);
            }
            else
            {
                _selectedBackground = pressedBackground;
            }

            SendCorkboardEffects();

            BackgroundContextRequested?.Invoke(pressedBackground, new Avalonia.Point(worldX, worldY));
            InvalidateVisual();
            return;
        }

        // Background text wins over snippets, snippets win over connections, and
        // connections win over frames.
        var pressedSnippet = HitTestSnippet(worldX, worldY);
        if (pressedSnippet is not null)
        {
            if (!_selected.Contains(pressedSnippet))
            {
                SelectOnly(pressedSnippet);
            }

            ContextRequested?.Invoke(pressedSnippet, new Avalonia.Point(worldX, worldY));
            InvalidateVisual();
            return;
        }

        // A connection context request leaves both selections unchanged.
        var pressedConnection = HitTestConnection(worldX, worldY);
        if (pressedConnection is not null)
        {
            ConnectionContextRequested?.Invoke(pressedConnection, new Avalonia.Point(worldX, worldY));
            return;
        }

        // When no label, snippet, connection or frame is hit, no context event is raised.
        var pressedFrame = HitBackground(worldX, worldY, kind: CorkboardBackgroundElementKind.Frame);
        if (pressedFrame is not null)
        {
            if (!_selectedBackgrounds.Contains(pressedFrame))
            {
                _selected.Clear();
                SelectOnlyBackground(pressedFrame);
            }
            else
            {
                _selectedBackground = pressedFrame;
            }

            SendCorkboardEffects();

            BackgroundContextRequested?.Invoke(pressedFrame, new Avalonia.Point(worldX, worldY));
            InvalidateVisual();
            return;
        }
    }

    /// <summary>
    /// Handles hover in priority order: background placement, scene placement, connecting, then
    /// plain hover. Only the first matching mode updates its preview. In plain hover, a background
    /// handle beats a snippet handle in choosing the cursor.
    /// </summary>
    public override void HandleHover(double worldX, double worldY)
    {
        _hoverWorldX = worldX;
        _hoverWorldY = worldY;

        if (IsPlacingBackground)
        {
            Cursor = CrosshairCursor;
            // A latched frame placement keeps resizing with the pointer even though no button is
            // held.
            if (_framePlacementLatchAnchorWorld is { } anchor)
            {
                UpdateFramePlacementDrag(anchor, worldX, worldY);
                return;
            }

            _backgroundPlacePreviewWorld = new Avalonia.Point(worldX, worldY);
            InvalidateVisual();
            return;
        }

        if (IsPlacingScene)
        {
            Cursor = CrosshairCursor;
            _placePreviewWorld = new Avalonia.Point(worldX, worldY);
            InvalidateVisual();
            return;
        }

        if (IsConnecting)
        {
            _connectCursorWorld = new Avalonia.Point(worldX, worldY);
            InvalidateVisual();
            return;
        }

        var hoveredSnippet = HitTestSnippet(worldX, worldY);
        var hoveredBackgroundHandle = HitSelectedBackgroundHandle(worldX, worldY);
        // With more than one snippet selected, neither the handle cursor nor the handle reveal
        // applies. This matches the press logic.
        var hoveredHandle = _selected.Count > 1 ? null : HitTestResizeHandle(worldX, worldY);
        Cursor = hoveredBackgroundHandle != ResizeHandle.None
            ? ResizeCursorFor(hoveredBackgroundHandle)
            : hoveredHandle != null ? ResizeCursorFor(hoveredHandle.Value.handle) : Cursor.Default;
        var revealHandle = _selected.Count > 1 ? null : HitTestResizeReveal(worldX, worldY);
        var revealTarget = revealHandle?.snippet;

        // Identity comparisons, so only a change to a different snippet object counts.
        var snippetChanged = !ReferenceEquals(hoveredSnippet, _hoveredSnippet);
        var revealChanged = !ReferenceEquals(revealTarget, _hoveredSnippetHandleTarget);
        _hoveredSnippet = hoveredSnippet;
        _hoveredSnippetHandleTarget = revealTarget;
        // Hover effects are published only when the hovered snippet itself changes, not when only
        // the reveal target changes.
        if (snippetChanged)
        {
            SendCorkboardEffects();
        }

        // Besides changes, the layer repaints on every hover move while a reveal target exists or
        // exactly one snippet or background is selected.
        if (snippetChanged || revealChanged || revealTarget != null || _selected.Count == 1 || _selectedBackgrounds.Count == 1)
        {
            InvalidateVisual();
        }
    }

    public void HandleHoverEnd()
    {
        Cursor = _placementTool == CorkboardPlacementTool.None ? Cursor.Default : CrosshairCursor;

        // Returns early when nothing was hovered, so leaving an idle canvas publishes no effects
        // and does no repaint.
        if (_hoveredSnippet is null && _hoveredSnippetHandleTarget is null)
        {
            return;
        }

        _hoveredSnippet = null;
        _hoveredSnippetHandleTarget = null;
        SendCorkboardEffects();
        InvalidateVisual();
    }

    /// <summary>
    /// Opposite corners and opposite edges share a cursor, because each pair resizes along the same
    /// axis or diagonal.
    /// </summary>
    private static Cursor ResizeCursorFor(ResizeHandle handle) => handle switch
    {
        ResizeHandle.TopLeft or ResizeHandle.BottomRight => CursorTopLeftCorner,
        ResizeHandle.TopRight or ResizeHandle.BottomLeft => CursorTopRightCorner,
        ResizeHandle.Left or ResizeHandle.Right => CursorSizeWestEast,
        ResizeHandle.Top or ResizeHandle.Bottom => CursorSizeNorthSouth,
        _ => Cursor.Default,
    };

    public override void HandleCapturedMove(double worldX, double worldY)
    {
        // The current zoom is forwarded with each move, defaulting to 1 when there is no view
        // model.
        _drag.Move(worldX, worldY, CanvasVm?.Scale ?? 1.0);
        InvalidateVisual();
    }

    public override void HandleCapturedRelease()
    {
        _drag.Release();
    }

    public override void HandleCaptureCanceled()
    {
        _drag.Cancel();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        // Shift changes the constraint of whichever resize or frame drag is live, and the result
        // is reapplied at once. The key is not marked handled, so the shortcut checks below still
        // run.
        if (e.Key is Key.LeftShift or Key.RightShift)
        {
            _shiftHeld = true;
            if (IsResizing)
            {
                ReapplyResize();
                InvalidateVisual();
            }
            else if (IsBackgroundResizing)
            {
                ReapplyBackgroundResize();
                InvalidateVisual();
            }
            else if (_framePlacementLiveBounds is not null)
            {
                ReapplyFramePlacementDrag();
                InvalidateVisual();
            }
        }

        // The shortcuts need the platform's primary modifier and no other. Copy, cut and delete
        // also need a non-empty selection, and paste needs clipboard items.
        if (e.Key == Key.A && Shared.Input.PlatformModifiers.IsPrimaryOnly(e.KeyModifiers))
        {
            SelectAll();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.C
            && Shared.Input.PlatformModifiers.IsPrimaryOnly(e.KeyModifiers)
            && (_selected.Count > 0 || HasBackgroundSelection))
        {
            CopySelectionToClipboard();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.X
            && Shared.Input.PlatformModifiers.IsPrimaryOnly(e.KeyModifiers)
            && (_selected.Count > 0 || HasBackgroundSelection))
        {
            CutSelectionToClipboard();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.V
            && Shared.Input.PlatformModifiers.IsPrimaryOnly(e.KeyModifiers)
            && HasClipboardItems)
        {
            PasteClipboard();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Delete && (_selected.Count > 0 || HasBackgroundSelection))
        {
            DeleteSelected();
            e.Handled = true;
            return;
        }

        // Arrows nudge only with no modifiers held, by 10 world units per press. Left gives (-10,
        // 0). The default arm covers `Down`.
        if (e.KeyModifiers == KeyModifiers.None
            && (_selected.Count > 0 || HasBackgroundSelection)
            && e.Key is Key.Up or Key.Down or Key.Left or Key.Right)
        {
            var (dx, dy) = e.Key switch
            {
                Key.Left => (-10, 0),
                Key.Right => (10, 0),
                Key.Up => (0, -10),
                _ => (0, 10),
            };
            NudgeSelected(dx, dy);
            e.Handled = true;
            return;
        }

        // Escape is marked handled only when `TryHandleEscape` actually cancelled or cleared
        // something.
        if (e.Key == Key.Escape && TryHandleEscape())
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Each escape press undoes one layer, in this order: an active drag or latched frame
    /// placement, scene placement, background placement, a live or armed connect, and finally the
    /// selection. Returns false only when none applied.
    /// </summary>
    private bool TryHandleEscape()
    {
        if (_drag.IsActive || _framePlacementLatchAnchorWorld is not null)
        {
            return CancelActiveInteraction();
        }

        if (IsPlacingScene)
        {
            CancelPlaceScene();
            return true;
        }

        if (IsPlacingBackground)
        {
            CancelBackgroundPlaceMode();
            return true;
        }

        if (IsConnecting || _armingConnect)
        {
            _connectSource = null;
            _armingConnect = false;
            Cursor = Cursor.Default;
            InvalidateVisual();
            return true;
        }

        if (_selected.Count == 0 && !HasBackgroundSelection)
        {
            return false;
        }

        ClearSelection();
        return true;
    }

    /// <summary>
    /// Releasing shift reapplies the live resize or frame drag without the shift constraint. This
    /// mirrors `OnKeyDown`.
    /// </summary>
    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (e.Key is Key.LeftShift or Key.RightShift)
        {
            _shiftHeld = false;
            if (IsResizing)
            {
                ReapplyResize();
                InvalidateVisual();
            }
            else if (IsBackgroundResizing)
            {
                ReapplyBackgroundResize();
                InvalidateVisual();
            }
            else if (_framePlacementLiveBounds is not null)
            {
                ReapplyFramePlacementDrag();
                InvalidateVisual();
            }
        }
    }

    private void HandleDoubleClick(Snippet? hit)
    {
        // Snippets with an image, and empty double clicks, produce no edit request.
        if (hit is null || hit.Image is not null)
        {
            return;
        }

        EditRequested?.Invoke(hit);
    }

    private void PlaceScene(double worldX, double worldY)
    {
        // A clicked card is 160 by 100 world units centered on the click point; a click at
        // (200, 300) gives a card from (120, 250) to (280, 350).
        const int halfWidth = 80;
        const int halfHeight = 50;

        PlaceScene(new Rect(
            ((int)Math.Round(worldX) - halfWidth, (int)Math.Round(worldY) - halfHeight),
            halfWidth * 2,
            halfHeight * 2));
    }

    /// <summary>The region dragged from the press point, kept to the minimum card size.</summary>
    private Rect ScenePlacementBounds(double worldX, double worldY)
    {
        // The region spans the press point and the current pointer in either direction. The two
        // flags tell the clamp whether the pointer is left of or above the press point.
        var region = NormalizedRect(_drag.PressPoint, new Avalonia.Point(worldX, worldY));
        var (left, top, right, bottom) = ClampToMinimum(
            worldX < _drag.PressPoint.X, worldY < _drag.PressPoint.Y,
            region.Left, region.Top, region.Right, region.Bottom);
        return new Rect(left, top, right, bottom);
    }

    private void PreviewScenePlacement(double worldX, double worldY)
    {
        // The preview is kept in `_scenePlacementLiveBounds`. Both the commit and the cancel path
        // reset it to null.
        _scenePlacementLiveBounds = ScenePlacementBounds(worldX, worldY);
        InvalidateVisual();
    }

    private void PlaceScene(Rect bounds)
    {
        // The tool is reset first so a single placement places one card even when the board is
        // missing.
        SetPlacementTool(CorkboardPlacementTool.None);
        _scenePlacementLiveBounds = null;

        // Reads the board from the control's Avalonia property. With no board, only the tool reset
        // and a repaint happen.
        var board = GetValue(CorkboardProperty);
        if (board is null)
        {
            InvalidateVisual();
            return;
        }

        // New cards start with empty text and the default color, at the given bounds.
        var snippet = new Snippet(string.Empty, DefaultSnippetColor())
        {
            Bounds = bounds,
        };

        // If the add command does not succeed, the selection is left alone and no edit is
        // requested.
        if (!ExecuteAndRefresh(new SnippetAddCommand(() => board, [snippet])))
        {
            return;
        }

        SelectOnly(snippet);

        EditRequested?.Invoke(snippet);
    }

    /// <summary>
    /// Connects only to a different snippet that is not already connected to the source. The source
    /// is cleared in every case, which ends connect mode.
    /// </summary>
    private void CompleteConnect(double worldX, double worldY)
    {
        var target = HitTestSnippet(worldX, worldY);
        if (target is not null
            && target != _connectSource
            && !Corkboard.AreConnected(_connectSource, target))
        {
            ExecuteAndRefresh(new SnippetConnectCommand(Corkboard, _connectSource!, target));
        }

        _connectSource = null;
    }

    /// <summary>
    /// Snapshots the start state before the gesture begins, because `ApplyMove` and the commit both
    /// measure from these snapshots. Commit ignores the release coordinates and uses the last
    /// applied delta.
    /// </summary>
    private void BeginMove(double worldX, double worldY)
    {
        CaptureMoveStart(worldX, worldY);

        _drag.Begin(
            worldX,
            worldY,
            ApplyMove,
            (_, _) => CommitMoveGesture(),
            CancelMoveGesture);
    }

    /// <summary>
    /// Unlike `BeginMove`, the drag is only armed. The group moves only once dragging starts, and a
    /// click without movement toggles the pressed item instead.
    /// </summary>
    private void BeginShiftMoveOrToggleMixed(Snippet? pressedSnippet, CorkboardBackgroundElement? pressedBackground, double worldX, double worldY)
    {
        CaptureMoveStart(worldX, worldY);

        _drag.Arm(
            worldX,
            worldY,
            ApplyMove,
            ApplyMove,
            (_, _) => CommitMoveGesture(),
            CancelMoveGesture,
            (_, _) => ToggleMixedSelectionAfterMoveArm(pressedSnippet, pressedBackground));
    }

    /// <summary>
    /// Records the anchor and the starting bounds of every selected snippet and background, keyed
    /// by object. It also resets the snap and preview state so no data from an earlier gesture
    /// leaks in.
    /// </summary>
    private void CaptureMoveStart(double worldX, double worldY)
    {
        _dragAnchorWorld = new Avalonia.Point(worldX, worldY);
        _dragStartBounds.Clear();
        _groupMoveBackgroundStart.Clear();
        _moveAlignmentSnap = null;
        foreach (var snippet in _selected)
        {
            _dragStartBounds[snippet] = snippet.Bounds;
        }

        foreach (var background in _selectedBackgrounds)
        {
            _groupMoveBackgroundStart[background] = background.Bounds;
        }

        _moveStartBounds = CalculateMoveStartBounds();
        ResetMovePreviewState();
        CaptureFrameContentCenterSnap();
    }

    /// <summary>
    /// Aborts an in-flight snippet gesture or a latched frame placement.
    /// Returns false when nothing was active.
    /// </summary>
    internal bool CancelActiveInteraction()
    {
        if (_drag.IsActive)
        {
            _drag.Cancel();
            return true;
        }

        if (_framePlacementLatchAnchorWorld is not null)
        {
            CancelFramePlacementLatch();
            return true;
        }

        return false;
    }

    /// <summary>
    /// `hadBackgroundPreview` is read before the snapshots are cleared. The compositor refresh
    /// depends on whether backgrounds took part in the preview.
    /// </summary>
    private void CancelMoveGesture()
    {
        EndMoveGroupPreview();
        var hadBackgroundPreview = _groupMoveBackgroundStart.Count > 0;
        _dragStartBounds.Clear();
        _groupMoveBackgroundStart.Clear();
        _frameContentCenterSnap = null;
        _moveAlignmentSnap = null;
        InvalidateVisual();
        if (hadBackgroundPreview)
        {
            RefreshCompositor();
        }
    }

    /// <summary>
    /// The moved snippets are copied first because `CommitMoveCommand` clears `_dragStartBounds`.
    /// After the command, they are raised to the front and the tree is rebuilt.
    /// </summary>
    private void CommitMoveGesture()
    {
        var snippetsToRaise = new List<Snippet>(_dragStartBounds.Keys);
        CommitMoveCommand();
        Corkboard.BringSnippetsToFront(snippetsToRaise);
        RebuildTree();
        InvalidateVisual();
    }

    /// <summary>
    /// The delta is measured from the anchor, rounded to whole units, then snapped. With anchor
    /// (100,100) and pointer (112.6, 95.2), the delta before snapping is (13, -5).
    /// </summary>
    private void ApplyMove(double worldX, double worldY)
    {
        var dx = (int)Math.Round(worldX - _dragAnchorWorld.X);
        var dy = (int)Math.Round(worldY - _dragAnchorWorld.Y);
        (dx, dy) = ApplyMoveAlignmentSnap(dx, dy);

        // A group delta is sent on the first apply and afterwards only when the rounded, snapped
        // delta changes.
        var deltaChanged = !_moveGroupSent || dx != _moveDeltaX || dy != _moveDeltaY;
        _moveDeltaX = dx;
        _moveDeltaY = dy;

        if (deltaChanged && (_dragStartBounds.Count > 0 || _groupMoveBackgroundStart.Count > 0))
        {
            SendMoveGroupDelta(dx, dy);
        }
    }

    /// <summary>
    /// Builds start and end bounds for every snapshotted item, shifted by the final delta, and
    /// executes them as a single move command. The `finally` block resets the gesture state even if
    /// executing the command throws.
    /// </summary>
    private void CommitMoveCommand()
    {
        if (_dragStartBounds.Count == 0 && _groupMoveBackgroundStart.Count == 0)
        {
            return;
        }

        var startBounds = new Dictionary<Guid, (Rect start, Rect end)>();
        foreach (var (snippet, bounds) in _dragStartBounds)
        {
            // Snippets are keyed by `Id.Value`, while backgrounds are keyed by `Id` directly.
            startBounds[snippet.Id.Value] = (bounds, OffsetRect(bounds, _moveDeltaX, _moveDeltaY));
        }

        var backgroundStartBounds = new Dictionary<Guid, (Rect start, Rect end)>();
        foreach (var (background, bounds) in _groupMoveBackgroundStart)
        {
            backgroundStartBounds[background.Id] = (bounds, OffsetRect(bounds, _moveDeltaX, _moveDeltaY));
        }

        try
        {
            Corkboard.CommandManager!.Execute(BuildMoveCommand(startBounds, backgroundStartBounds));
        }
        finally
        {
            _dragStartBounds.Clear();
            _groupMoveBackgroundStart.Clear();
            _frameContentCenterSnap = null;
            _moveAlignmentSnap = null;
            ResetMovePreviewState();
        }
    }
}
