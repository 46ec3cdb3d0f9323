/*
 * Handles the remove-region gesture, the per-frame overlay draw pass, and hit testing and drawing
 * of timestamp and scene resize handles on the workspace canvas. While a remove drag is active,
 * the drag's start and current world points are snapped through the layout's gap map into a start
 * index and a count of 16-index steps. DrawRemoveRegion draws that span as two vertical boundary
 * lines at gap midpoints, and draws the dashed drag rectangle over it. OnDraw first fills the
 * visible focus and scene lists from the quad tree, then draws overlays in a fixed order, so later
 * layers paint over earlier ones. The scene resize reveal is kept in _retainedSceneResizeReveal
 * between hover updates, and a repaint is requested only when that reveal changes.
 */
using Avalonia;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Items.Scenes;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Rendering;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Workspace.Themes;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Geometry.QuadTree;
using Rect = Elvoro.VisualCore.Geometry.Rect;
namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers
{
    public sealed partial class WorkspaceLayer : CanvasLayer
    {
        /// <summary>
        /// Reads background or foreground timestamps depending on _removeRegionIsBackground, and
        /// keeps the ids of those whose header box overlaps RemoveRegionRect. With no workspace it
        /// returns an empty list.
        /// </summary>
        private IReadOnlyList<TimestampId> ResolveRemoveRegionTimestampIds()
        {
            if (Workspace is null) return Array.Empty<TimestampId>();
            var region = RemoveRegionRect();
            var source = _removeRegionIsBackground ? Workspace.BackgroundTimestamps.Items : Workspace.Timestamps.Items;
            return source
                .Where(timestamp => WorkspaceHitboxes.TimestampHeaderOf(VisualBoundsOf(timestamp)).Overlaps(region))
                .Select(timestamp => timestamp.Id)
                .ToList();
        }

        /// <summary>
        /// Resets the live drag flag, the persisted span and the persisted item-region flag
        /// together. It returns without repainting when HasRegionSelection is false.
        /// </summary>
        internal void ClearRegionSelection()
        {
            if (!HasRegionSelection) return;
            _isRemoveRegion = false;
            _removeSelection = null;
            _hasPersistedItemRegion = false;
            InvalidateVisual();
        }

        /// <summary>
        /// Returns null unless at least one whole 16-index step lies between the snapped left and
        /// right edges. The Max over lanes cannot see an empty sequence, because HasWorkspaceLanes
        /// has confirmed that one list has items.
        /// </summary>
        private (int StartIndex, int SpaceCount)? ResolveRemoveRegionSpan()
        {
            if (_layout is null || Workspace is null || !HasWorkspaceLanes()) return null;

            // Widens the left edge by 12 screen pixels, converted to world units. For example, a
            // scale of 2 gives 6 world units. The scale floor of 0.01 keeps a near-zero zoom from
            // dividing by almost nothing.
            double screenInset = 12d / Math.Max(CanvasVm?.Scale ?? 1d, 0.01d);
            double left = Math.Min(_removeRegionStartWorld.X, _removeRegionCurrentWorld.X) - screenInset;
            double right = Math.Max(_removeRegionStartWorld.X, _removeRegionCurrentWorld.X);
            int start = Math.Max(0, SpaceFloor(_layout.GapMap.PixelToIndex((int)Math.Round(left))));
            int endInclusive = SpaceFloor(_layout.GapMap.PixelToIndex((int)Math.Round(right)));
            int endLeft = _layout.GapMap.LeftPx(endInclusive);
            // When the right edge lies past the left pixel of its snapped index, the step
            // containing it is included by pushing the end out 16 more.
            bool containsRightPortion = right > endLeft;
            int endExclusive = endInclusive + (containsRightPortion ? 16 : 0);
            // Limits the span to the longest lane across both the foreground and background lists.
            int maxExclusive = Math.Min(
                Workspace.Lanes.Items.Concat(Workspace.BackgroundLanes.Items).Max(lane => lane.Length),
                endExclusive);
            // Integer division drops a partial step. For example, start 32 and end 80 give a count
            // of 3, and start 32 with end 40 gives 0, which returns null.
            int count = (maxExclusive - start) / 16;
            return count > 0 ? (start, count) : null;
        }


        /// <summary>
        /// Finds the centre of the gap to the left of a boundary: the left pixel minus half the
        /// gap. For example, LeftPx 200 and gap 10 give 195. It relies on callers having checked
        /// that _layout is not null.
        /// </summary>
        private int GapMidpointPx(int boundaryIndex) =>
            _layout!.GapMap.LeftPx(boundaryIndex) - _layout.GapMap.GapAt(boundaryIndex) / 2;

        /// <summary>
        /// During a live drag the span is recomputed from the pointer. Otherwise the stored
        /// _removeSelection is drawn.
        /// </summary>
        private void DrawRemoveRegion(DrawingContext context, double offsetX, double offsetY, double scale)
        {
            if (_layout is null || Workspace is null || !HasWorkspaceLanes()) return;

            var selection = _isRemoveRegion ? ResolveRemoveRegionSpan() : _removeSelection;
            if (selection is null && !_isRemoveRegion && !_hasPersistedItemRegion) return;
            var region = _palette?.DefaultHoverStyle.BorderColor ?? Colors.Gray;
            var source = _removeRegionIsBackground ? Workspace.BackgroundLanes.Items : Workspace.Lanes.Items;
            var laneBounds = source.Select(VisualBoundsOf).ToList();
            // Only the lanes on the chosen side are measured, and that list can be empty even when
            // the other side has lanes.
            if (laneBounds.Count == 0) return;
            int lanesTop = laneBounds.Min(rect => rect.Top);
            int lanesBottom = laneBounds.Max(rect => rect.Bottom);
            // The boundary lines start 72 world units above the highest lane and run to the lowest
            // lane bottom.
            int topBoundaryY = lanesTop - 72;
            if (selection is (int startIndex, int spaceCount))
            {
                // Converts the count back to an index. For example, start 32 and count 3 give an
                // end of 80, and both boundaries are drawn at gap midpoints.
                int endExclusive = startIndex + spaceCount * 16;
                var startPen = new Pen(new SolidColorBrush(WithOpacity(
                    _palette?.DefaultHoverStyle.BorderColor ?? Colors.Gray, 0.55d), 1d), 2d);
                DrawRegionSpanBoundary(context, startPen, GapMidpointPx(startIndex), topBoundaryY, lanesBottom, offsetX, offsetY, scale);
                DrawRegionSpanBoundary(context, startPen, GapMidpointPx(endExclusive), topBoundaryY, lanesBottom, offsetX, offsetY, scale);
            }
            // The filled preview rectangle appears only while the drag is in progress.
            if (!_isRemoveRegion) return;

            int left = (int)Math.Round(Math.Min(_removeRegionStartWorld.X, _removeRegionCurrentWorld.X));
            int right = (int)Math.Round(Math.Max(_removeRegionStartWorld.X, _removeRegionCurrentWorld.X));
            // The preview is clamped vertically to the same band as the boundary lines. If
            // clamping leaves no height or width, nothing is drawn.
            int top = Math.Max(topBoundaryY, (int)Math.Round(Math.Min(_removeRegionStartWorld.Y, _removeRegionCurrentWorld.Y)));
            int bottom = Math.Min(lanesBottom, (int)Math.Round(Math.Max(_removeRegionStartWorld.Y, _removeRegionCurrentWorld.Y)));
            if (right <= left || bottom <= top) return;
            // This Rect takes edge coordinates (left, top, right, bottom), not a width and height.
            var world = new Rect(left, top, right, bottom);
            var previewPen = new Pen(new SolidColorBrush(WithOpacity(region, 0.90d), 1d), 2d) { DashStyle = RemoveRegionDash };
            var fill = new SolidColorBrush(WithOpacity(region, 0.22d), 1d);
            context.DrawRectangle(fill, previewPen, ScreenDraw.ToScreen(world, offsetX, offsetY, scale));
        }

        /// <summary>
        /// Projects a zero-width world rectangle to the screen and draws a vertical line along its
        /// left edge. The lanesTop parameter receives the raised top boundary.
        /// </summary>
        private static void DrawRegionSpanBoundary(
            DrawingContext context,
            Pen pen,
            int worldX,
            int lanesTop,
            int lanesBottom,
            double offsetX,
            double offsetY,
            double scale)
        {
            var top = ScreenDraw.ToScreen(new Rect(worldX, lanesTop, worldX, lanesBottom), offsetX, offsetY, scale);
            context.DrawLine(pen, new Point(top.Left, top.Top), new Point(top.Left, top.Bottom));
        }

        /// <summary>
        /// True when either the foreground or the background lane list has at least one lane.
        /// </summary>
        private bool HasWorkspaceLanes() =>
            Workspace is not null && (Workspace.Lanes.Items.Count > 0 || Workspace.BackgroundLanes.Items.Count > 0);

        /// <summary>
        /// Searches every background lane, focus and scene for a matching Id, so its cost grows
        /// with the whole background tree.
        /// </summary>
        private bool IsBackgroundScene(WorkspaceScene scene) =>
            Workspace is not null && Workspace.BackgroundLanes.Items.Any(lane => lane.Focuses.Items.Any(focus =>
                focus.Scenes.Items.Any(candidate => candidate.Id == scene.Id)));

        /// <summary>
        /// Draws a translucent fill with a dashed outline, then diagonal hatching 10 pixels apart.
        /// Each hatch line rises one rectangle-height to the right, and starting one height left of
        /// the rectangle covers the bottom-left corner. The clip keeps the hatch inside the
        /// rectangle, and the finally block pops the clip even if a draw call throws.
        /// </summary>
        private static void DrawRemovedAreaPreview(DrawingContext context, Avalonia.Rect screenRect, Color color)
        {
            var fill = new SolidColorBrush(WithOpacity(color, 0.32d), 1d);
            var pen = new SolidColorBrush(WithOpacity(color, 0.90d), 1d);
            var contour = new Pen(pen, 2d) { DashStyle = RemoveRegionDash };
            context.DrawRectangle(fill, contour, screenRect);

            var hatch = new Pen(pen, 1d);
            var pushed = context.PushClip(screenRect);
            try
            {
                for (double x = screenRect.Left - screenRect.Height; x < screenRect.Right; x += 10d)
                {
                    context.DrawLine(hatch, new Point(x, screenRect.Bottom), new Point(x + screenRect.Height, screenRect.Top));
                }
            }
            finally
            {
                pushed.Dispose();
            }
        }

        protected override void OnDraw(DrawingContext ctx)
        {
            // Nothing is drawn until the workspace, canvas view model and palette are all present.
            if (Workspace is null || CanvasVm is null || _palette is null) return;

            var viewport = WorldViewport.FromScreen(
                Bounds.Width, Bounds.Height,
                CanvasVm.OffsetX, CanvasVm.OffsetY, CanvasVm.Scale);

            // The visible lists are rebuilt every frame from the current viewport, before any
            // overlay is drawn.
            PopulateVisible(viewport);

            DrawPlacementPreview(ctx, CanvasVm.OffsetX, CanvasVm.OffsetY, CanvasVm.Scale);
            DrawConnectionGesture(ctx, CanvasVm.OffsetX, CanvasVm.OffsetY, CanvasVm.Scale);
            DrawRemoveRegion(ctx, CanvasVm.OffsetX, CanvasVm.OffsetY, CanvasVm.Scale);
            DrawTimestampSelectionContour(ctx, CanvasVm.OffsetX, CanvasVm.OffsetY, CanvasVm.Scale);
            // A drag ghost is drawn only while one of the drag or resize targets is set.
            if (HasActiveDragGhost())
                DrawDragGhost(ctx, CanvasVm.OffsetX, CanvasVm.OffsetY, CanvasVm.Scale);

            // Resize handles are drawn last, so they sit above every other overlay.
            DrawSceneResizeHandles(ctx, CanvasVm.OffsetX, CanvasVm.OffsetY, CanvasVm.Scale);
            DrawTimestampResizeHandles(ctx, CanvasVm.OffsetX, CanvasVm.OffsetY, CanvasVm.Scale);
            DrawBackgroundFocusResizeHandles(ctx, CanvasVm.OffsetX, CanvasVm.OffsetY, CanvasVm.Scale);
        }

        private bool HasActiveDragGhost() =>
            _dragScenes.Count > 0
            || _resizeScene is not null
            || _timestampResizeTarget is not null
            || _timestampShiftTarget is not null
            || _dragFocusItem is not null
            || _backgroundFocusResizeTarget is not null;

        /// <summary>
        /// Only Focus and WorkspaceScene hits are kept. Any other hit type in the query results is
        /// ignored.
        /// </summary>
        private void PopulateVisible(Rect viewport)
        {
            _visibleFocuses.Clear();
            _visibleScenes.Clear();

            _quadTree!.Query(viewport, _queryBuffer);
            foreach (GridIdentity hit in _queryBuffer)
            {
                if (hit is Focus focus)
                    _visibleFocuses.Add(focus);
                else if (hit is WorkspaceScene scene)
                    _visibleScenes.Add(scene);
            }
        }

        /// <summary>
        /// Returns null while the idle resize affordances are suppressed or a timestamp resize is
        /// already under way.
        /// </summary>
        private (Timestamp Timestamp, bool LeadingEdge)? HitTestTimestampResizeHandle(
            double worldX,
            double worldY,
            double extraMarginWorld = 0d)
        {
            if (CanvasVm is null || IdleResizeAffordancesSuppressed() || _timestampResizeTarget is not null) return null;
            double zoom = CanvasVm.Scale;
            // The hit margin is at least 2 world units, otherwise 8 screen pixels at the current
            // zoom, then rounded up. For example, zoom 0.5 gives 16 and zoom 2 gives 4.
            int marginDevicePx = (int)Math.Ceiling(Math.Max(2d, 8d / zoom) + extraMarginWorld);
            int x = (int)Math.Round(worldX);
            int y = (int)Math.Round(worldY);
            // No on-screen handle can sit at a negative world coordinate.
            if (x < 0 || y < 0) return null;

            // The query box is clamped at zero on the left and top, matching the rejection of
            // negative coordinates above.
            var queryRect = new Rect(
                Math.Max(0, x - marginDevicePx),
                Math.Max(0, y - marginDevicePx),
                x + marginDevicePx,
                y + marginDevicePx);

            (Timestamp Timestamp, bool LeadingEdge)? best = null;
            long bestHeaderArea = long.MaxValue;

            _quadTree!.Query(queryRect, _hitTestBuffer);
            foreach (GridIdentity hit in _hitTestBuffer)
            {
                if (hit is not Timestamp timestamp)
                    continue;

                Rect header = WorkspaceHitboxes.TimestampHeaderOf(VisualBoundsOf(timestamp));
                if (!HeaderResizeHandlesFitOnScreen(header, zoom)) continue;

                // The pointer must be within the margin of the header vertically, not just near an
                // edge horizontally.
                if (y < header.Top - marginDevicePx || y > header.Bottom + marginDevicePx)
                    continue;

                int leftDist = Math.Abs(x - header.Left);
                int rightDist = Math.Abs(x - header.Right);
                bool nearLeft = leftDist <= marginDevicePx;
                bool nearRight = rightDist <= marginDevicePx;
                if (!nearLeft && !nearRight)
                    continue;

                // When the pointer is near both edges of a narrow header, the closer edge wins,
                // and a tie goes to the leading (left) edge.
                bool leadingEdge = nearLeft && (!nearRight || leftDist <= rightDist);
                // Only the header width is compared, so the narrowest matching header wins. Among
                // equal widths, the first one found is kept.
                long headerArea = header.Width;
                if (headerArea < bestHeaderArea)
                {
                    bestHeaderArea = headerArea;
                    best = (timestamp, leadingEdge);
                }
            }

            return best;
        }

        private void DrawTimestampResizeHandles(DrawingContext context, double offsetX, double offsetY, double scale)
        {
            // Grips are shown only for the hovered timestamp, and not during any drag.
            if (IdleResizeAffordancesSuppressed() || _drag.IsActive || _hoveredItem is not Timestamp timestamp) return;
            var header = WorkspaceHitboxes.TimestampHeaderOf(VisualBoundsOf(timestamp));
            if (!HeaderResizeHandlesFitOnScreen(header, scale)) return;
            var screenRect = ScreenDraw.ToScreen(header, offsetX, offsetY, scale);
            var (fill, pen) = ResizeHandleChrome();
            double centreY = screenRect.Center.Y;
            DrawTimestampResizeGrip(context, screenRect.Left, centreY, fill, pen);
            DrawTimestampResizeGrip(context, screenRect.Right, centreY, fill, pen);
        }

        /// <summary>
        /// Draws a 28 by 16 pill with 8-unit corner radii, giving fully rounded ends. Inside it, a
        /// left-pointing chevron sits near the left end and a right-pointing one near the right
        /// end, each 4 wide and 6 tall.
        /// </summary>
        private static void DrawTimestampResizeGrip(
            DrawingContext context,
            double centreX,
            double centreY,
            IBrush fill,
            IPen pen)
        {
            const double length = 28d;
            const double width = 16d;
            var pill = new Avalonia.Rect(centreX - length / 2d, centreY - width / 2d, length, width);
            context.DrawRectangle(fill, pen, pill, width / 2d, width / 2d);

            const double inset = 4d;
            const double barHeight = 4d;
            const double gap = 3d;
            double left = pill.Left + inset;
            double right = pill.Right - inset;
            context.DrawLine(pen, new Point(left + barHeight, centreY - gap), new Point(left, centreY));
            context.DrawLine(pen, new Point(left, centreY), new Point(left + barHeight, centreY + gap));
            context.DrawLine(pen, new Point(right - barHeight, centreY - gap), new Point(right, centreY));
            context.DrawLine(pen, new Point(right, centreY), new Point(right - barHeight, centreY + gap));
        }

        private (WorkspaceScene Scene, SceneResizeHandle Handle)? HitTestSceneResizeHandle(
            double worldX,
            double worldY,
            double extraMarginWorld = 0d)
        {
            if (CanvasVm is null || SceneResizeHandlesSuppressed()) return null;
            // Uses the same margin rule as timestamps, but in unrounded world units.
            double marginWorld = Math.Max(2d, 8d / CanvasVm.Scale) + extraMarginWorld;
            return FindNearestSceneResizeHandle(worldX, worldY, marginWorld);
        }

        /// <summary>
        /// Uses a wider margin of 32 screen pixels. A fresh handle is accepted only when the
        /// pointer is inside that scene's body, and it becomes the retained reveal. Otherwise the
        /// previous reveal is kept while its scene can still resize from that handle, its handles
        /// fit on screen, and the pointer stays within tolerance of its body.
        /// </summary>
        private (WorkspaceScene Scene, SceneResizeHandle Handle)? FindNearestSceneResizeReveal()
        {
            if (CanvasVm is null || SceneResizeHandlesSuppressed() || !_pointerInsideCanvas)
            {
                _retainedSceneResizeReveal = null;
                return null;
            }
            double marginWorld = Math.Max(2d, 32d / CanvasVm.Scale);
            var fresh = FindNearestSceneResizeHandle(_lastHoverWorldX, _lastHoverWorldY, marginWorld);
            if (fresh is { } freshReveal && Contains(WorkspaceHitboxes.BodyOf(VisualBoundsOf(freshReveal.Scene), freshReveal.Scene), _lastHoverWorldX, _lastHoverWorldY))
            {
                _retainedSceneResizeReveal = freshReveal;
                return freshReveal;
            }
            if (_retainedSceneResizeReveal is { } retained &&
                CanResizeSceneFromHandle(retained.Scene, retained.Handle))
            {
                var retainedBody = WorkspaceHitboxes.BodyOf(VisualBoundsOf(retained.Scene), retained.Scene);
                if (SceneResizeHandlesFitOnScreen(retainedBody, CanvasVm.Scale) &&
                    ContainsResizeRevealOwnership(retainedBody, _lastHoverWorldX, _lastHoverWorldY, CanvasVm.Scale))
                    return retained;
            }
            _retainedSceneResizeReveal = null;
            return null;
        }

        private static bool ContainsResizeRevealOwnership(Rect body, double worldX, double worldY, double scale)
        {
            // Math.Max(4, 3.5) is always 4, so the tolerance is 10 screen pixels in world units.
            // For example, scale 2 gives 5. The 0.001 floor keeps the division bounded.
            double tolerance = (Math.Max(4d, 3.5d) + 6d) /
                Math.Max(0.001d, scale);
            return worldX >= body.Left - tolerance &&
                worldX <= body.Right + tolerance &&
                worldY >= body.Top - tolerance &&
                worldY <= body.Bottom + tolerance;
        }

        /// <summary>
        /// The test includes all four edges.
        /// </summary>
        private static bool Contains(Rect rect, double worldX, double worldY) =>
            worldX >= rect.Left && worldX <= rect.Right && worldY >= rect.Top && worldY <= rect.Bottom;

        private void RefreshSceneResizeRevealTracking()
        {
            // The previous value must be read first, because FindNearestSceneResizeReveal
            // overwrites _retainedSceneResizeReveal. A repaint, and the test counter, happen only
            // when the reveal actually changes.
            var previous = _retainedSceneResizeReveal;
            var next = FindNearestSceneResizeReveal();
            if (SceneResizeRevealEquals(previous, next)) return;
            SceneResizeRevealInvalidationsForTests++;
            InvalidateVisual();
        }

        internal int SceneResizeRevealInvalidationsForTests { get; private set; }

        private static bool SceneResizeRevealEquals(
            (WorkspaceScene Scene, SceneResizeHandle Handle)? a,
            (WorkspaceScene Scene, SceneResizeHandle Handle)? b)
        {
            // Two nulls are equal, and a single null is unequal. Scenes are compared by reference,
            // not by Id.
            if (a is null || b is null) return a is null && b is null;
            return ReferenceEquals(a.Value.Scene, b.Value.Scene) && a.Value.Handle == b.Value.Handle;
        }
    }
}
