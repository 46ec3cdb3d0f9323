/*
 * Snaps a snippet's rectangle while it is being resized, draws the guide lines for move, resize
 * and background snaps, and runs rubber-band selection. ApplyResizeSnap first tries to keep last
 * call's edge alignment within a wider release tolerance, then looks for the nearest candidate
 * edge within the activation tolerance, and finally matches a neighbor's width or height on any
 * dragged axis that no edge snap claimed. It stores its results in _resizeAlignmentSnap and
 * _resizeSizeSnap, which the next call reads back for hysteresis and the Draw methods read to
 * place guides. BeginRubberBand saves the starting selection and hands UpdateRubberBand,
 * CommitRubberBand and CancelRubberBand to _drag as callbacks, and each update rebuilds the
 * selection from that saved base.
 */
using Avalonia;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AppDomain.Corkboard;
using Elvoro.Commands.AppDomain.Snippets;
using Elvoro.VisualCore.Geometry;
using CanvasRect = Elvoro.VisualCore.Geometry.Rect;
using Rect = Avalonia.Rect;

namespace Elvoro.AvaloniaUI.Corkboard.Canvas.Layers;

internal sealed partial class SnippetLayer : CanvasLayer
{
    /// <summary>
    /// Minimum snippet size in world units, counted inclusively: a width is right - left + 1.
    /// </summary>
    private const int MinimumSnippetWidth = 60;
    private const int MinimumSnippetHeight = 40;

    /// <summary>
    /// Grows a rectangle back to the minimum size on each axis by moving only the edge being
    /// dragged, so the opposite edge stays put. For example, with left=100 and right=130 the width
    /// is 31, below 60; when movingLeft is set, left becomes 130 - 60 + 1 = 71.
    /// </summary>
    private static (int left, int top, int right, int bottom) ClampToMinimum(
        bool movingLeft,
        bool movingTop,
        int left,
        int top,
        int right,
        int bottom)
    {
        if (right - left + 1 < MinimumSnippetWidth)
        {
            // The flag picks which edge moves. Moving the other edge would shift the edge the user
            // is not dragging.
            if (movingLeft)
            {
                left = right - MinimumSnippetWidth + 1;
            }
            else
            {
                right = left + MinimumSnippetWidth - 1;
            }
        }

        if (bottom - top + 1 < MinimumSnippetHeight)
        {
            if (movingTop)
            {
                top = bottom - MinimumSnippetHeight + 1;
            }
            else
            {
                bottom = top + MinimumSnippetHeight - 1;
            }
        }

        return (left, top, right, bottom);
    }

    /// <summary>
    /// Prefers the source pixel ratio of the snippet's image when the store reports dimensions with
    /// a positive height. A 1920x1080 source gives 1.777…; otherwise the ratio comes from the start
    /// bounds.
    /// </summary>
    private double ResizeAspectRatio(CanvasRect start)
    {
        if (_resizeSnippet?.Image is { } asset &&
            _imageStore.SourceDimensions(asset) is (var width, var height) &&
            height > 0)
        {
            return (double)width / height;
        }

        // Each side is floored at 1 so a degenerate start rectangle still gives a finite ratio;
        // 200x0 gives 200 / 1 = 200.
        return Math.Max(1, start.Width) / (double)Math.Max(1, start.Height);
    }

    /// <summary>
    /// Fits a width and height with ratio aspect as closely as possible to the dragged corner's
    /// offset from the fixed corner. This is a least-squares projection: minimizing (w - cw)² +
    /// (w/aspect - ch)² gives w = (cw + ch/aspect) / (1 + 1/aspect²). With aspect 2 and offsets of
    /// 100 by 100, w = 150 / 1.25 = 120 and h = 60.
    /// </summary>
    private static (int left, int top, int right, int bottom) LockAspectCorner(
        double aspect,
        CanvasRect start,
        bool movingLeft,
        bool movingTop,
        int left,
        int top,
        int right,
        int bottom,
        int minimumWidth,
        int minimumHeight)
    {
        // The anchor comes from the start bounds, not the proposed ones. The fixed corner
        // therefore stays where the resize began, whatever the inputs say.
        var anchorX = movingLeft ? start.Right : start.Left;
        var anchorY = movingTop ? start.Bottom : start.Top;
        var xDirection = movingLeft ? -1 : 1;
        var yDirection = movingTop ? -1 : 1;

        var changedWidth = Math.Abs((movingLeft ? left : right) - anchorX);
        var changedHeight = Math.Abs((movingTop ? top : bottom) - anchorY);
        var width = (changedWidth + (changedHeight / aspect)) / (1d + (1d / (aspect * aspect)));
        var height = width / aspect;

        // Width is checked first and height second. Raising the height also raises the width, so
        // both minimums hold afterwards. With aspect 3 and minimums 60x40: width 60 gives height
        // 20, so height becomes 40 and width 120.
        if (width < minimumWidth)
        {
            width = minimumWidth;
            height = width / aspect;
        }

        if (height < minimumHeight)
        {
            height = minimumHeight;
            width = height * aspect;
        }

        // adjustedFar is the dragged x edge and adjustedBottom is the dragged y edge, whether that
        // edge is the top or the bottom. The edges not being dragged are returned from the inputs
        // unchanged.
        var adjustedFar = (int)Math.Round(anchorX + (xDirection * width));
        var adjustedBottom = (int)Math.Round(anchorY + (yDirection * height));
        var adjustedLeft = movingLeft ? adjustedFar : left;
        var adjustedRight = movingLeft ? right : adjustedFar;
        var adjustedTop = movingTop ? adjustedBottom : top;
        var adjustedBottomCandidate = movingTop ? bottom : adjustedBottom;

        return (adjustedLeft, adjustedTop, adjustedRight, adjustedBottomCandidate);
    }

    /// <summary>
    /// Returns the proposed rectangle moved onto nearby edges or neighbor sizes. It clears both
    /// stored snaps on entry, so every early return leaves no guide showing.
    /// </summary>
    private CanvasRect ApplyResizeSnap(
        CanvasRect proposed,
        bool movingLeft,
        bool movingRight,
        bool movingTop,
        bool movingBottom)
    {
        // The previous snaps are read before clearing so an engaged snap can be kept under the
        // looser release tolerance.
        var previousAlignmentSnap = _resizeAlignmentSnap;
        var previousSizeSnap = _resizeSizeSnap;
        _resizeAlignmentSnap = null;
        _resizeSizeSnap = null;

        if (_resizeSnippet is null || CanvasVm is null)
        {
            return proposed;
        }

        // Dragging a left or right edge resizes along x, and so does the horizontal axis; top or
        // bottom drags resize along y. With neither flag set there is nothing to snap.
        var reflowWidth = movingLeft || movingRight;
        var reflowHeight = movingTop || movingBottom;
        if (!reflowWidth && !reflowHeight)
        {
            return proposed;
        }

        // Tolerances are fixed in screen pixels and converted to world units; the 0.001 floor
        // keeps the division finite. At scale 2, activation is 3.5 and release is 6 world units.
        // Release is wider than activation so a snap that has engaged does not flicker off at the
        // threshold.
        var scale = Math.Max(0.001, CanvasVm.Scale);
        var activationToleranceWorld = 7.0 / scale;
        var releaseToleranceWorld = 12.0 / scale;
        var viewport = WorldViewport.FromScreen(
            Bounds.Width,
            Bounds.Height,
            CanvasVm.OffsetX,
            CanvasVm.OffsetY,
            scale);
        // Candidates are gathered for the visible world area, and both loops below then read
        // _corkboardSnapBuffer.
        CollectCorkboardSnapCandidates(viewport);

        ResizeSnapAxis? horizontalAxis = null;
        ResizeSnapAxis? verticalAxis = null;
        var horizontalAdjustment = 0;
        var verticalAdjustment = 0;
        var horizontalScore = double.MaxValue;
        var verticalScore = double.MaxValue;
        // Dragging the left or top edge snaps that axis's Start coordinate; any other drag snaps
        // its End coordinate.
        var horizontalKind = movingLeft ? MoveSnapKind.Start : MoveSnapKind.End;
        var verticalKind = movingTop ? MoveSnapKind.Start : MoveSnapKind.End;

        // Keeps last call's horizontal alignment against the same neighbor bounds while it stays
        // within the release tolerance and the minimum width. A score of 0 then blocks any new
        // candidate.
        if (reflowWidth &&
            previousAlignmentSnap?.Horizontal is { } previousHorizontal &&
            TryResizeEdgeAdjustment(
                proposed,
                previousHorizontal.NeighborBounds,
                horizontalKind,
                true,
                releaseToleranceWorld,
                MinimumSnippetWidth,
                out var retainedHorizontalAdjustment))
        {
            // ActiveBounds is set to the proposed rectangle for now and replaced with the snapped
            // one once the adjustments are applied.
            horizontalAxis = previousHorizontal with { ActiveBounds = proposed };
            horizontalAdjustment = retainedHorizontalAdjustment;
            horizontalScore = 0;
        }

        if (reflowHeight &&
            previousAlignmentSnap?.Vertical is { } previousVertical &&
            TryResizeEdgeAdjustment(
                proposed,
                previousVertical.NeighborBounds,
                verticalKind,
                false,
                releaseToleranceWorld,
                MinimumSnippetHeight,
                out var retainedVerticalAdjustment))
        {
            verticalAxis = previousVertical with { ActiveBounds = proposed };
            verticalAdjustment = retainedVerticalAdjustment;
            verticalScore = 0;
        }

        // A kept snap scores 0, so no candidate replaces it. Across candidates the smallest
        // absolute adjustment wins, and on a tie the earlier candidate in the buffer is kept.
        foreach (var candidate in _corkboardSnapBuffer)
        {
            if (reflowWidth)
            {
                TryChooseResizeEdge(
                    proposed,
                    candidate.Bounds,
                    horizontalKind,
                    true,
                    activationToleranceWorld,
                    MinimumSnippetWidth,
                    ref horizontalAxis,
                    ref horizontalAdjustment,
                    ref horizontalScore);
            }

            if (reflowHeight)
            {
                TryChooseResizeEdge(
                    proposed,
                    candidate.Bounds,
                    verticalKind,
                    false,
                    activationToleranceWorld,
                    MinimumSnippetHeight,
                    ref verticalAxis,
                    ref verticalAdjustment,
                    ref verticalScore);
            }
        }

        // Adjustments apply only to the dragged edge of each axis, so the opposite edge never
        // moves.
        var left = proposed.Left;
        var right = proposed.Right;
        var top = proposed.Top;
        var bottom = proposed.Bottom;

        if (horizontalAxis is not null)
        {
            if (movingLeft)
            {
                left += horizontalAdjustment;
            }
            else
            {
                right += horizontalAdjustment;
            }
        }

        if (verticalAxis is not null)
        {
            if (movingTop)
            {
                top += verticalAdjustment;
            }
            else
            {
                bottom += verticalAdjustment;
            }
        }

        var snapped = new CanvasRect(left, top, right, bottom);
        if (horizontalAxis is not null || verticalAxis is not null)
        {
            // The stored axes carry the final snapped rectangle, so the guides are drawn against
            // what the user actually sees.
            _resizeAlignmentSnap = new ResizeAlignmentSnap(
                horizontalAxis is { } horizontal ? horizontal with { ActiveBounds = snapped } : null,
                verticalAxis is { } vertical ? vertical with { ActiveBounds = snapped } : null);
        }

        // Size matching only starts on an axis that is being dragged and has no edge snap. An edge
        // snap therefore takes priority over a size match on the same axis.
        var canStartWidthMatch = reflowWidth && horizontalAxis is null;
        var canStartHeightMatch = reflowHeight && verticalAxis is null;
        if (!canStartWidthMatch && !canStartHeightMatch)
        {
            return snapped;
        }

        CorkboardItem? sizeNeighbor = null;
        var matchesWidth = false;
        var matchesHeight = false;
        var closestSizeDifference = double.MaxValue;

        // A previous size match is kept only while its neighbor is still among the candidates and
        // the proposed size stays within the release tolerance.
        if (previousSizeSnap is { } previousSize &&
            _corkboardSnapBuffer.Contains(previousSize.Neighbor))
        {
            var keepsWidth = canStartWidthMatch &&
                previousSize.MatchWidth &&
                previousSize.Neighbor.Bounds.Width >= MinimumSnippetWidth &&
                Math.Abs(proposed.Width - previousSize.Neighbor.Bounds.Width) <= releaseToleranceWorld;
            var keepsHeight = canStartHeightMatch &&
                previousSize.MatchHeight &&
                previousSize.Neighbor.Bounds.Height >= MinimumSnippetHeight &&
                Math.Abs(proposed.Height - previousSize.Neighbor.Bounds.Height) <= releaseToleranceWorld;
            // Once a kept match is found, the search loop is skipped. An axis that did not keep
            // its match is not searched again during this call.
            if (keepsWidth || keepsHeight)
            {
                sizeNeighbor = previousSize.Neighbor;
                matchesWidth = keepsWidth;
                matchesHeight = keepsHeight;
                closestSizeDifference = 0;
            }
        }

        if (sizeNeighbor is null)
        {
            foreach (var candidate in _corkboardSnapBuffer)
            {
                var widthDifference = Math.Abs(proposed.Width - candidate.Bounds.Width);
                var heightDifference = Math.Abs(proposed.Height - candidate.Bounds.Height);
                // Neighbors smaller than the minimum are never matched, because matching them
                // would push the snippet below its own minimum.
                var widthMatches = canStartWidthMatch &&
                    candidate.Bounds.Width >= MinimumSnippetWidth &&
                    widthDifference <= activationToleranceWorld;
                var heightMatches = canStartHeightMatch &&
                    candidate.Bounds.Height >= MinimumSnippetHeight &&
                    heightDifference <= activationToleranceWorld;
                if (!widthMatches && !heightMatches)
                {
                    continue;
                }

                // An unmatched axis counts as a full tolerance, which mostly favors neighbors that
                // match on both axes. With a tolerance of 7, a width-only match at difference 2
                // scores 9, while a match at width 2 and height 3 scores 5 and wins. The strict
                // comparison keeps the earlier candidate on a tie.
                var score = (widthMatches ? widthDifference : activationToleranceWorld) +
                            (heightMatches ? heightDifference : activationToleranceWorld);
                if (score >= closestSizeDifference)
                {
                    continue;
                }

                sizeNeighbor = candidate;
                matchesWidth = widthMatches;
                matchesHeight = heightMatches;
                closestSizeDifference = score;
            }
        }

        if (sizeNeighbor is null)
        {
            return snapped;
        }

        // Sets the dragged edge so the inclusive width equals the neighbor's width. Moving right
        // with left=100 and a neighbor width of 80 gives right=179, and 179 - 100 + 1 = 80.
        if (matchesWidth)
        {
            if (movingLeft)
            {
                left = right - sizeNeighbor.Bounds.Width + 1;
            }
            else
            {
                right = left + sizeNeighbor.Bounds.Width - 1;
            }
        }

        if (matchesHeight)
        {
            if (movingTop)
            {
                top = bottom - sizeNeighbor.Bounds.Height + 1;
            }
            else
            {
                bottom = top + sizeNeighbor.Bounds.Height - 1;
            }
        }

        // Recorded both for hysteresis on the next call and for DrawResizeSizeSnapGuide.
        _resizeSizeSnap = new ResizeSizeSnap(sizeNeighbor, matchesWidth, matchesHeight);

        return new CanvasRect(left, top, right, bottom);
    }

    /// <summary>
    /// Replaces the current best only when this candidate's absolute adjustment is strictly
    /// smaller. The recorded axis holds the unsnapped active rectangle.
    /// </summary>
    private static void TryChooseResizeEdge(
        CanvasRect active,
        CanvasRect candidate,
        MoveSnapKind kind,
        bool horizontal,
        double toleranceWorld,
        int minimumSize,
        ref ResizeSnapAxis? bestAxis,
        ref int bestAdjustment,
        ref double bestScore)
    {
        if (!TryResizeEdgeAdjustment(
            active,
            candidate,
            kind,
            horizontal,
            toleranceWorld,
            minimumSize,
            out var adjustment))
        {
            return;
        }

        var distance = Math.Abs(adjustment);
        if (distance >= bestScore)
        {
            return;
        }

        bestAxis = new ResizeSnapAxis(active, candidate, kind);
        bestAdjustment = adjustment;
        bestScore = distance;
    }

    /// <summary>
    /// The adjustment is the candidate's snap coordinate minus the active one for the same kind and
    /// axis. It is rejected when it exceeds the tolerance or would leave the snippet below
    /// minimumSize.
    /// </summary>
    private static bool TryResizeEdgeAdjustment(
        CanvasRect active,
        CanvasRect candidate,
        MoveSnapKind kind,
        bool horizontal,
        double toleranceWorld,
        int minimumSize,
        out int adjustment)
    {
        adjustment = MoveSnapCoordinate(candidate, kind, horizontal) -
                     MoveSnapCoordinate(active, kind, horizontal);
        if (Math.Abs(adjustment) > toleranceWorld)
        {
            return false;
        }

        // Moving a Start edge forward shrinks the size, so the sign flips. For example, a Start
        // adjustment of +10 on a width of 65 leaves 55, below 60, so that candidate is rejected.
        var movesFarEdge = kind == MoveSnapKind.Start
            ? -adjustment
            : adjustment;
        var resultingSize = horizontal ? active.Width + movesFarEdge : active.Height + movesFarEdge;
        return resultingSize >= minimumSize;
    }

    /// <summary>
    /// Records the whole resize as one command from the start bounds to the live bounds, and does
    /// nothing when no resize is active.
    /// </summary>
    private void CommitResizeCommand()
    {
        if (_resizeSnippet is null)
        {
            return;
        }

        Corkboard.CommandManager.Execute(new SnippetResizeCommand(
            Corkboard,
            _resizeSnippet,
            _resizeStartBounds,
            _resizeLiveBounds));
    }

    /// <summary>
    /// During a resize, the snippet being resized reports its live bounds so drawing follows the
    /// drag before the command commits.
    /// </summary>
    private CanvasRect EffectiveBounds(Snippet snippet)
        => ReferenceEquals(snippet, _resizeSnippet)
            ? _resizeLiveBounds
            : snippet.Bounds;

    /// <summary>
    /// When no move snap exists, this falls through to the resize alignment guide, so one call
    /// draws either the move guides or the resize guides.
    /// </summary>
    private void DrawMoveAlignmentSnapGuide(DrawingContext context, double offsetX, double offsetY, double scale)
    {
        if (_moveAlignmentSnap is not { } snap)
        {
            DrawSnippetResizeAlignmentSnapGuide(context, offsetX, offsetY, scale);
            return;
        }
        var pen = _smartGuidePen;

        if (snap.Horizontal is { } horizontal)
        {
            var active = ScreenDraw.ToScreen(horizontal.ActiveBounds, offsetX, offsetY, scale);
            var neighbor = ScreenDraw.ToScreen(horizontal.NeighborGuidanceBounds, offsetX, offsetY, scale);
            // World coordinates become screen coordinates as world * scale + offset.
            var x = MoveSnapCoordinate(horizontal.NeighborGuidanceBounds, horizontal.Kind, true) * scale + offsetX;
            double top;
            double bottom;
            // A frame-content-center snap spans the neighbor's own extent plus 8 pixels on each
            // side, rather than the distance between the two centers.
            if (horizontal.IsFrameContentCenter)
            {
                var spanTop = neighbor.Top - 8;
                var spanBottom = neighbor.Bottom + 8;
                top = spanTop;
                bottom = spanBottom;
            }
            else
            {
                (top, bottom) = GuideExtent(active.Top + (active.Height / 2), neighbor.Top + (neighbor.Height / 2));
            }
            context.DrawLine(pen!, new Point(x, top), new Point(x, bottom));
        }

        if (snap.Vertical is { } vertical)
        {
            var active = ScreenDraw.ToScreen(vertical.ActiveBounds, offsetX, offsetY, scale);
            var neighbor = ScreenDraw.ToScreen(vertical.NeighborGuidanceBounds, offsetX, offsetY, scale);
            var y = MoveSnapCoordinate(vertical.NeighborGuidanceBounds, vertical.Kind, false) * scale + offsetY;
            double left;
            double right;
            if (vertical.IsFrameContentCenter)
            {
                var spanLeft = neighbor.Left - 8;
                var spanRight = neighbor.Right + 8;
                left = spanLeft;
                right = spanRight;
            }
            else
            {
                (left, right) = GuideExtent(active.Left + (active.Width / 2), neighbor.Left + (neighbor.Width / 2));
            }
            context.DrawLine(pen!, new Point(left, y), new Point(right, y));
        }
    }

    /// <summary>
    /// Draws the same kind of lines as the move guide, but takes the line position from
    /// NeighborBounds and NeighborKind.
    /// </summary>
    private void DrawSnippetResizeAlignmentSnapGuide(DrawingContext context, double offsetX, double offsetY, double scale)
    {
        if (_resizeAlignmentSnap is not { } snap)
        {
            return;
        }

        var pen = _smartGuidePen;
        if (snap.Horizontal is { } horizontal)
        {
            var active = ScreenDraw.ToScreen(horizontal.ActiveBounds, offsetX, offsetY, scale);
            var neighbor = ScreenDraw.ToScreen(horizontal.NeighborBounds, offsetX, offsetY, scale);
            var x = MoveSnapCoordinate(horizontal.NeighborBounds, horizontal.NeighborKind, true) * scale + offsetX;
            var (top, bottom) = GuideExtent(active.Top + (active.Height / 2), neighbor.Top + (neighbor.Height / 2));
            context.DrawLine(pen!, new Point(x, top), new Point(x, bottom));
        }

        if (snap.Vertical is { } vertical)
        {
            var active = ScreenDraw.ToScreen(vertical.ActiveBounds, offsetX, offsetY, scale);
            var neighbor = ScreenDraw.ToScreen(vertical.NeighborBounds, offsetX, offsetY, scale);
            var y = MoveSnapCoordinate(vertical.NeighborBounds, vertical.NeighborKind, false) * scale + offsetY;
            var (left, right) = GuideExtent(active.Left + (active.Width / 2), neighbor.Left + (neighbor.Width / 2));
            context.DrawLine(pen!, new Point(left, y), new Point(right, y));
        }
    }

    /// <summary>
    /// Spans from the nearer to the farther of the two centers, extended by 8 screen pixels at each
    /// end. Centers at 100 and 250 give 92 to 258.
    /// </summary>
    private static (double near, double far) GuideExtent(double activeCenter, double neighborCenter)
    {
        const double overhang = 8.0;
        var near = Math.Min(activeCenter, neighborCenter) - overhang;
        var far = Math.Max(activeCenter, neighborCenter) + overhang;
        return (near, far);
    }

    /// <summary>
    /// Draws matching size bars on the live rectangle and on the neighbor to show which dimension
    /// was matched.
    /// </summary>
    private void DrawResizeSizeSnapGuide(DrawingContext context, double offsetX, double offsetY, double scale)
    {
        if (_resizeSnippet is null || _resizeSizeSnap is not { } snap)
        {
            return;
        }

        var active = ScreenDraw.ToScreen(EffectiveBounds(_resizeSnippet), offsetX, offsetY, scale);
        var neighbor = ScreenDraw.ToScreen(snap.Neighbor.Bounds, offsetX, offsetY, scale);
        var pen = _smartGuidePen!;

        if (snap.MatchWidth)
        {
            DrawHorizontalSizeBar(context, active, pen);
            DrawHorizontalSizeBar(context, neighbor, pen);
        }

        if (snap.MatchHeight)
        {
            DrawVerticalSizeBar(context, active, pen);
            DrawVerticalSizeBar(context, neighbor, pen);
        }
    }

    private void DrawBackgroundSnapGuides(DrawingContext context, double offsetX, double offsetY, double scale)
    {
        var pen = _smartGuidePen!;
        if (_backgroundAlignmentSnap is { } alignment)
        {
            var active = ScreenDraw.ToScreen(alignment.Active, offsetX, offsetY, scale);
            if (alignment.HorizontalNeighbor is { } horizontal)
            {
                var neighbor = ScreenDraw.ToScreen(horizontal, offsetX, offsetY, scale);
                // GuideX is expected to have a value whenever HorizontalNeighbor is set. The world
                // x is converted through a 1x1 rectangle to get its screen position.
                var x = ScreenDraw.ToScreen(new CanvasRect((alignment.GuideX!.Value, alignment.Active.Top), 1, 1), offsetX, offsetY, scale).Left;
                var (top, bottom) = GuideExtent(active.Top + active.Height / 2, neighbor.Top + neighbor.Height / 2);
                context.DrawLine(pen, new Point(x, top), new Point(x, bottom));
            }

            if (alignment.VerticalNeighbor is { } vertical)
            {
                var neighbor = ScreenDraw.ToScreen(vertical, offsetX, offsetY, scale);
                var y = ScreenDraw.ToScreen(new CanvasRect((alignment.Active.Left, alignment.GuideY!.Value), 1, 1), offsetX, offsetY, scale).Top;
                var (left, right) = GuideExtent(active.Left + active.Width / 2, neighbor.Left + neighbor.Width / 2);
                context.DrawLine(pen, new Point(left, y), new Point(right, y));
            }
        }

        if (_backgroundSizeSnap is not { } size)
        {
            return;
        }
        var activeRect = ScreenDraw.ToScreen(size.Active, offsetX, offsetY, scale);
        var neighborRect = ScreenDraw.ToScreen(size.Neighbor, offsetX, offsetY, scale);
        if (size.MatchWidth)
        {
            DrawHorizontalSizeBar(context, activeRect, pen);
            DrawHorizontalSizeBar(context, neighborRect, pen);
        }
        if (size.MatchHeight)
        {
            DrawVerticalSizeBar(context, activeRect, pen);
            DrawVerticalSizeBar(context, neighborRect, pen);
        }
    }

    /// <summary>
    /// The bar sits 10 screen pixels above the rectangle, with end caps extending 4 pixels on each
    /// side of it.
    /// </summary>
    private static void DrawHorizontalSizeBar(DrawingContext context, Rect rect, IPen pen)
    {
        var y = rect.Top - 10;
        const double capHalfHeight = 4;
        context.DrawLine(pen, new Point(rect.Left, y), new Point(rect.Right, y));
        context.DrawLine(pen, new Point(rect.Left, y - capHalfHeight), new Point(rect.Left, y + capHalfHeight));
        context.DrawLine(pen, new Point(rect.Right, y - capHalfHeight), new Point(rect.Right, y + capHalfHeight));
    }

    /// <summary>
    /// This mirrors the horizontal bar, placed 10 pixels left of the rectangle.
    /// </summary>
    private static void DrawVerticalSizeBar(DrawingContext context, Rect rect, IPen pen)
    {
        var x = rect.Left - 10;
        const double capHalfWidth = 4;
        context.DrawLine(pen, new Point(x, rect.Top), new Point(x, rect.Bottom));
        context.DrawLine(pen, new Point(x - capHalfWidth, rect.Top), new Point(x + capHalfWidth, rect.Top));
        context.DrawLine(pen, new Point(x - capHalfWidth, rect.Bottom), new Point(x + capHalfWidth, rect.Bottom));
    }

    /// <summary>
    /// An additive drag copies the current selections as the base that every update starts from.
    /// Otherwise the base stays empty and the background selection is cleared at once; the snippet
    /// selection is replaced on the first update.
    /// </summary>
    private void BeginRubberBand(double worldX, double worldY, bool additive)
    {
        _isRubberBanding = true;
        _rubberBandStartWorld = new Point(worldX, worldY);
        _rubberBandCurrentWorld = _rubberBandStartWorld;
        _rubberBandBaseSelection.Clear();
        _rubberBandBaseBackgroundSelection.Clear();

        if (additive)
        {
            foreach (var snippet in _selected)
            {
                _rubberBandBaseSelection.Add(snippet);
            }

            foreach (var background in _selectedBackgrounds)
            {
                _rubberBandBaseBackgroundSelection.Add(background);
            }
        }
        else
        {
            ClearBackgroundSelection();
        }

        _drag.Begin(
            worldX,
            worldY,
            UpdateRubberBand,
            CommitRubberBand,
            CancelRubberBand);
    }

    /// <summary>
    /// Restores the selection saved at the start of the drag, then drops the base.
    /// </summary>
    private void CancelRubberBand()
    {
        _selected.Clear();
        foreach (var snippet in _rubberBandBaseSelection)
        {
            _selected.Add(snippet);
        }

        _selectedBackgrounds.Clear();
        foreach (var background in _rubberBandBaseBackgroundSelection)
        {
            _selectedBackgrounds.Add(background);
        }

        _selectedBackground = _selectedBackgrounds.FirstOrDefault();
        _isRubberBanding = false;
        _rubberBandBaseSelection.Clear();
        _rubberBandBaseBackgroundSelection.Clear();
        SendCorkboardEffects();
        InvalidateVisual();
    }

    /// <summary>
    /// Applies the final point, so the selection shown at release is the one kept.
    /// </summary>
    private void CommitRubberBand(double worldX, double worldY)
    {
        UpdateRubberBand(worldX, worldY);
        _isRubberBanding = false;
        _rubberBandBaseSelection.Clear();
        _rubberBandBaseBackgroundSelection.Clear();
        InvalidateVisual();
    }

    /// <summary>
    /// Rebuilds the selection from the base on every move, so shrinking the band deselects items it
    /// no longer covers.
    /// </summary>
    private void UpdateRubberBand(double worldX, double worldY)
    {
        _rubberBandCurrentWorld = new Point(worldX, worldY);

        _selected.Clear();
        foreach (var snippet in _rubberBandBaseSelection)
        {
            _selected.Add(snippet);
        }

        _selectedBackgrounds.Clear();
        foreach (var background in _rubberBandBaseBackgroundSelection)
        {
            _selectedBackgrounds.Add(background);
        }

        var selectionBounds = NormalizedRect(_rubberBandStartWorld, _rubberBandCurrentWorld);
        CanvasState.QuerySnippets(selectionBounds, _visibleBuffer);
        foreach (var snippet in _visibleBuffer)
        {
            // The query result is filtered again, and only snippets whose bounds overlap the band
            // are added.
            if (snippet.Bounds.Overlaps(selectionBounds))
            {
                _selected.Add(snippet);
            }
        }

        foreach (var background in Corkboard.BackgroundElements)
        {
            // A frame must lie entirely inside the band to be selected; any other background
            // element only needs to overlap it.
            var matches = background.Kind == CorkboardBackgroundElementKind.Frame
                ? Contains(selectionBounds, background.Bounds)
                : background.Bounds.Overlaps(selectionBounds);
            if (matches)
            {
                _selectedBackgrounds.Add(background);
            }
        }

        _selectedBackground = _selectedBackgrounds.FirstOrDefault();
        SendCorkboardEffects();
    }

    /// <summary>
    /// Edges are compared inclusively, so a rectangle equal to outer counts as contained.
    /// </summary>
    private static bool Contains(CanvasRect outer, CanvasRect inner)
        => outer.Left <= inner.Left && outer.Top <= inner.Top
           && outer.Right >= inner.Right && outer.Bottom >= inner.Bottom;
}
