/*
 * Handles three parts of snippet-layer interaction: snapping moved items into alignment, toggling
 * mixed selections, and drawing and resizing snippets. For a move, ApplyMoveAlignmentSnap takes
 * the cumulative drag delta and offsets the selection's start box. It gathers nearby items through
 * CollectCorkboardSnapCandidates and keeps or replaces the per-axis snap in _moveAlignmentSnap,
 * which carries state from one pointer event to the next. CaptureFrameContentCenterSnap fills
 * _frameContentCenterSnap, which the snap pass also reads, and BuildMoveCommand turns the final
 * old/new bounds into one undoable command. For a resize, BeginResize records the start state and
 * registers ApplyResize, CommitResizeGesture and CancelResizeGesture as the drag callbacks; those
 * three share the _resize* fields until the gesture ends.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.Commands.AppDomain.Snippets;
using Elvoro.Core.CommandCore;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;
using Elvoro.Rendering.Workspace.Core;
using Rect = Elvoro.VisualCore.Geometry.Rect;

namespace Elvoro.AvaloniaUI.Corkboard.Canvas.Layers
{
    internal sealed partial class SnippetLayer
    {
        /// <summary>
        /// Chooses the command from which maps are non-empty: the mixed command when both are, the
        /// snippet command when only snippets are, and otherwise the background command, which is
        /// also what an empty pair of maps produces. The mixed and background commands take a
        /// lambda that reads Corkboard when needed; the snippet command gets the current value.
        /// </summary>
        private Command BuildMoveCommand(System.Collections.Generic.IReadOnlyDictionary<System.Guid, (Rect Old, Rect New)> snippetMoves, System.Collections.Generic.IReadOnlyDictionary<System.Guid, (Rect Old, Rect New)> backgroundMoves) =>
            snippetMoves.Count > 0 && backgroundMoves.Count > 0
                ? new CorkboardMixedMoveCommand(() => Corkboard, snippetMoves, backgroundMoves)
                : snippetMoves.Count > 0
                    ? new SnippetMoveCommand(Corkboard, snippetMoves)
                    : new CorkboardBackgroundBoundsManyCommand(() => Corkboard, backgroundMoves);

        /// <summary>
        /// Clearing both start maps disarms the pending move: with both empty,
        /// ApplyMoveAlignmentSnap returns the raw delta and CaptureFrameContentCenterSnap captures
        /// nothing.
        /// </summary>
        private void ToggleMixedSelectionAfterMoveArm(Snippet snippet, CorkboardBackgroundElement background)
        {
            _dragStartBounds.Clear();
            _groupMoveBackgroundStart.Clear();
            _frameContentCenterSnap = null;
            _moveAlignmentSnap = null;
            ResetMovePreviewState();
            ToggleMixedSelection(snippet, background);
            InvalidateVisual();
        }

        private (int DeltaX, int DeltaY) ApplyMoveAlignmentSnap(int deltaX, int deltaY)
        {
            // The previous snap is kept in a local and the field is cleared, so every early return
            // leaves no snap. A new snap is stored only at the end, when an axis actually snapped.
            MoveAlignmentSnap? previousSnap = _moveAlignmentSnap;
            _moveAlignmentSnap = null;
            if ((_dragStartBounds.Count == 0 && _groupMoveBackgroundStart.Count == 0) || CanvasVm == null)
                return (deltaX, deltaY);
            // Both tolerances are screen pixels turned into world units: 7 to enter a snap and 12
            // to release one. At scale 2 they become 3.5 and 6 world units. The 0.001 floor keeps
            // the division finite.
            double scale = Math.Max(0.001, CanvasVm.Scale);
            double toleranceWorld = 7 / scale;
            double releaseToleranceWorld = 12 / scale;
            Rect viewport = WorldViewport.FromScreen(screenWidth: Bounds.Width, screenHeight: Bounds.Height, offsetX: CanvasVm.OffsetX, offsetY: CanvasVm.OffsetY, scale: scale);
            // Snapping compares the union of all moving items' start bounds, shifted by the whole
            // delta since the drag began, and not the position of each item.
            Rect active = OffsetRect(_moveStartBounds, deltaX, deltaY);
            CollectCorkboardSnapCandidates(viewport);
            MoveSnapAxis? horizontalSnap = null;
            MoveSnapAxis? verticalSnap = null;
            int horizontalAdjustment = 0;
            int verticalAdjustment = 0;
            // Starting at MaxValue lets the first candidate inside tolerance win; a retained axis
            // sets its score to 0 and is excluded from the candidate loops.
            double bestHorizontalScore = double.MaxValue;
            double bestVerticalScore = double.MaxValue;
            bool retainedHorizontal = false;
            bool retainedVertical = false;

            // Prefer the previous axis until the cumulative movement escapes the
            // wider release band. Once it does, the normal entry threshold and
            // candidate scoring choose the replacement or no snap.
            if (previousSnap?.Horizontal is { } previousHorizontal &&
                TryRetainMoveSnapAxis(active, previousHorizontal, releaseToleranceWorld, true, out horizontalAdjustment))
            {
                previousHorizontal.ActiveBounds = active;
                horizontalSnap = previousHorizontal;
                bestHorizontalScore = 0d;
                retainedHorizontal = true;
            }

            if (previousSnap?.Vertical is { } previousVertical &&
                TryRetainMoveSnapAxis(active, previousVertical, releaseToleranceWorld, false, out verticalAdjustment))
            {
                previousVertical.ActiveBounds = active;
                verticalSnap = previousVertical;
                bestVerticalScore = 0d;
                retainedVertical = true;
            }

            // Each candidate is scored on both axes on its own terms, so the X snap and the Y snap
            // may come from different items.
            foreach (CorkboardItem candidate in _corkboardSnapBuffer)
            {
                Rect guidanceBounds = candidate.Bounds;
                if (!retainedHorizontal)
                    TryChooseMoveSnapAxis(active, guidanceBounds, toleranceWorld, true, ref horizontalSnap, ref horizontalAdjustment, ref bestHorizontalScore);

                if (!retainedVertical)
                    TryChooseMoveSnapAxis(active, guidanceBounds, toleranceWorld, false, ref verticalSnap, ref verticalAdjustment, ref bestVerticalScore);
            }

            // The frame-content middle competes with the ordinary candidates on the same scores,
            // and per the comment in TryChooseCenterSnapAxis it also wins exact ties.
            if (_frameContentCenterSnap is { } frameContentCenterSnap)
            {
                Rect frameMiddleCandidate = OffsetRect(frameContentCenterSnap.Frame, deltaX, deltaY);
                if (!retainedHorizontal)
                    TryChooseCenterSnapAxis(frameMiddleCandidate, frameContentCenterSnap.Content, toleranceWorld, true, ref horizontalSnap, ref horizontalAdjustment, ref bestHorizontalScore);
                if (!retainedVertical)
                    TryChooseCenterSnapAxis(frameMiddleCandidate, frameContentCenterSnap.Content, toleranceWorld, false, ref verticalSnap, ref verticalAdjustment, ref bestVerticalScore);
            }

            // With no snap on either axis, the field stays null and the delta is returned
            // unchanged.
            if (!horizontalSnap.HasValue && !verticalSnap.HasValue)
                return (deltaX, deltaY);

            // Only the axis that snapped is corrected. Example: delta (37, 12) with a horizontal
            // adjustment of -3 gives (34, 12).
            deltaX += horizontalSnap.HasValue ? horizontalAdjustment : 0;
            deltaY += verticalSnap.HasValue ? verticalAdjustment : 0;
            // The stored ActiveBounds is the snapped box. On the next event TryRetainMoveSnapAxis
            // measures against it, so a retained snap keeps the box at this exact position.
            Rect snappedMoveBounds = OffsetRect(_moveStartBounds, deltaX, deltaY);
            _moveAlignmentSnap = new MoveAlignmentSnap(
                horizontalSnap is { } snappedHorizontal ? snappedHorizontal with { ActiveBounds = snappedMoveBounds } : null,
                verticalSnap is { } snappedVertical ? snappedVertical with { ActiveBounds = snappedMoveBounds } : null);
            return (deltaX, deltaY);
        }

        /// <summary>
        /// Retention compares Left or Top with the previously snapped box, whatever the snap kind.
        /// Holding that edge holds the whole box. Example at scale 1: snapped Left 100, new active
        /// Left 108 gives adjustment -8 (within 12), so the box stays at 100; at Left 113 the gap
        /// of 13 releases the snap.
        /// </summary>
        private static bool TryRetainMoveSnapAxis(Rect active, MoveSnapAxis previous, double releaseToleranceWorld, bool horizontal, out int adjustment)
        {
            int activeCoordinate = horizontal ? active.Left : active.Top;
            int guidanceCoordinate = horizontal ? previous.ActiveBounds.Left : previous.ActiveBounds.Top;
            adjustment = guidanceCoordinate - activeCoordinate;
            return Math.Abs(adjustment) <= releaseToleranceWorld;
        }

        /// <summary>
        /// Compares like with like: start with start, middle with middle, end with end. Example
        /// with tolerance 7: active 100..200 against candidate 104..230 gives start +4, middle 150
        /// vs 167 (17, rejected) and end 30 (rejected), so the axis snaps by +4.
        /// </summary>
        private static void TryChooseMoveSnapAxis(Rect active, Rect candidateGuidanceBounds, double toleranceWorld, bool horizontal, ref MoveSnapAxis? bestAxis, ref int bestAdjustment, ref double bestScore)
        {
            foreach (MoveSnapKind kind in MoveSnapKindValues)
            {
                int activeCoordinate = MoveSnapCoordinate(active, kind, horizontal);
                int guidanceCoordinate = MoveSnapCoordinate(candidateGuidanceBounds, kind, horizontal);
                int signedAdjustment = guidanceCoordinate - activeCoordinate;
                int adjustment = Math.Abs(signedAdjustment);
                // A result further off than the current best is skipped.
                if (adjustment > toleranceWorld || adjustment > bestScore)
                    continue;

                // On an exact tie the kind listed earlier in MoveSnapKindValues wins. A tie with
                // the same kind keeps the candidate seen first.
                if (adjustment == bestScore &&
                    bestAxis is { } tiedAxis &&
                    Array.IndexOf(MoveSnapKindValues, kind) >= Array.IndexOf(MoveSnapKindValues, tiedAxis.Kind))
                    continue;

                bestAxis = new MoveSnapAxis(active, candidateGuidanceBounds, kind);
                bestAdjustment = signedAdjustment;
                bestScore = adjustment;
            }
        }

        /// <summary>
        /// Only middles are compared: the moved frame's centre against the content's centre. The
        /// content bounds were captured when the move began and are not offset, so this snap
        /// centres the frame on content that stays where it was.
        /// </summary>
        private static void TryChooseCenterSnapAxis(Rect active, Rect contentBounds, double toleranceWorld, bool horizontal, ref MoveSnapAxis? bestAxis, ref int bestAdjustment, ref double bestScore)
        {
            const MoveSnapKind kind = MoveSnapKind.Middle;
            int activeCoordinate = MoveSnapCoordinate(active, kind, horizontal);
            int guidanceCoordinate = MoveSnapCoordinate(contentBounds, kind, horizontal);
            int signedAdjustment = guidanceCoordinate - activeCoordinate;
            int adjustment = Math.Abs(signedAdjustment);
            // Unlike TryChooseMoveSnapAxis, only a strictly worse score is rejected, so an equal
            // score replaces the current best.
            if (adjustment > toleranceWorld || adjustment > bestScore)
                return;

            // This command intentionally takes ownership even when an element's
            // own middle wins an exact tie, so frame-content coincidence is rare
            // but remains explicit and predictable.
            bestAxis = new MoveSnapAxis(active, contentBounds, kind, IsFrameContentCenter: true);
            bestAdjustment = signedAdjustment;
            bestScore = adjustment;
        }

        /// <summary>
        /// Captures only when exactly one background element and no snippets are moving, and that
        /// element is a Frame. The content box is the union of the snippets and other background
        /// elements lying wholly inside the frame's start bounds.
        /// </summary>
        private void CaptureFrameContentCenterSnap()
        {
            _frameContentCenterSnap = null;
            if (_dragStartBounds.Count != 0 || _groupMoveBackgroundStart.Count != 1)
                return;

            (CorkboardBackgroundElement frame, Rect frameBounds) = _groupMoveBackgroundStart.Single();
            if (frame.Kind != CorkboardBackgroundElementKind.Frame)
                return;

            Rect? contentBounds = null;
            _snippetSnapQueryBuffer.Clear();
            // The query is by frame bounds, so it may return snippets that only overlap the frame.
            // The Contains check below keeps only those fully inside.
            CanvasState.QuerySnippets(frameBounds, _snippetSnapQueryBuffer);
            foreach (Snippet snippet in _snippetSnapQueryBuffer)
            {
                if (!frameBounds.Contains(snippet.Bounds))
                    continue;
                contentBounds = contentBounds is { } bounds ? bounds.Union(snippet.Bounds) : snippet.Bounds;
            }

            foreach (CorkboardBackgroundElement container in Corkboard.BackgroundElements)
            {
                if (ReferenceEquals(container, frame) || !frameBounds.Contains(container.Bounds))
                    continue;
                contentBounds = contentBounds is { } bounds ? bounds.Union(container.Bounds) : container.Bounds;
            }

            // An empty frame has no meaningful content middle, so it deliberately
            // falls back to ordinary edge and peer-centre snapping.
            if (contentBounds is { } measuredContentBounds)
                _frameContentCenterSnap = (frameBounds, measuredContentBounds);
        }

        /// <summary>
        /// Rebuilds the candidate buffer on every snap pass. It takes snippets from a viewport
        /// query and background elements overlapping the viewport. It leaves out items being moved
        /// or resized, background elements in their own gesture, and anything lying inside a frame
        /// that is moving.
        /// </summary>
        private void CollectCorkboardSnapCandidates(Rect viewport)
        {
            _corkboardSnapBuffer.Clear();
            _snippetSnapQueryBuffer.Clear();
            CanvasState.QuerySnippets(viewport, _snippetSnapQueryBuffer);
            foreach (Snippet snippet in _snippetSnapQueryBuffer)
            {
                if (_dragStartBounds.ContainsKey(snippet) ||
                    ReferenceEquals(snippet, _resizeSnippet) ||
                    IsApparentContentOfActiveFrame(snippet))
                    continue;
                _corkboardSnapBuffer.Add(snippet);
            }

            foreach (CorkboardBackgroundElement background in Corkboard.BackgroundElements)
            {
                if (_groupMoveBackgroundStart.ContainsKey(background) ||
                    _backgroundGestureStarts.ContainsKey(background) ||
                    !background.Bounds.Overlaps(viewport) ||
                    IsApparentContentOfActiveFrame(background))
                    continue;
                _corkboardSnapBuffer.Add(background);
            }
        }

        /// <summary>
        /// Checks the frames' start bounds, not their live bounds, so an item counts as frame
        /// content if it lay wholly inside the frame when the gesture began.
        /// </summary>
        private bool IsApparentContentOfActiveFrame(CorkboardItem candidate)
        {
            foreach ((CorkboardBackgroundElement frame, Rect frameBounds) in _groupMoveBackgroundStart)
            {
                if (frame.Kind == CorkboardBackgroundElementKind.Frame && frameBounds.Contains(candidate.Bounds))
                    return true;
            }

            foreach ((CorkboardBackgroundElement frame, Rect frameBounds) in _backgroundGestureStarts)
            {
                if (frame.Kind == CorkboardBackgroundElementKind.Frame && frameBounds.Contains(candidate.Bounds))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Unions every moving snippet's and background element's start bounds. With nothing moving
        /// it returns the default Rect.
        /// </summary>
        private Rect CalculateMoveStartBounds()
        {
            Rect? bounds = null;
            foreach (Rect snippetBounds in _dragStartBounds.Values)
                bounds = bounds is { } existing ? existing.Union(snippetBounds) : snippetBounds;
            foreach (Rect backgroundBounds in _groupMoveBackgroundStart.Values)
                bounds = bounds is { } existing ? existing.Union(backgroundBounds) : backgroundBounds;
            return bounds ?? default;
        }

        /// <summary>
        /// Keeps width and height and shifts only the origin.
        /// </summary>
        private static Rect OffsetRect(Rect bounds, int deltaX, int deltaY) =>
            new Rect((bounds.Left + deltaX, bounds.Top + deltaY), bounds.Width, bounds.Height);

        /// <summary>
        /// Middle averages the two edges and rounds with Math.Round's default to-even rule.
        /// Example: Left 100, Right 201 gives 150.5, which rounds to 150. An unlisted kind falls
        /// back to the start edge.
        /// </summary>
        private static int MoveSnapCoordinate(Rect bounds, MoveSnapKind kind, bool horizontal)
        {
            return kind switch
            {
                MoveSnapKind.Start => horizontal ? bounds.Left : bounds.Top,
                MoveSnapKind.Middle => (int)Math.Round(((horizontal ? bounds.Left + bounds.Right : bounds.Top + bounds.Bottom) / 2d)),
                MoveSnapKind.End => horizontal ? bounds.Right : bounds.Bottom,
                _ => horizontal ? bounds.Left : bounds.Top,
            };
        }

        /// <summary>
        /// Clears both selections first, so afterwards at most one snippet and at most one
        /// background element are selected.
        /// </summary>
        private void SelectOnlyMixed(Snippet? snippet, CorkboardBackgroundElement? background)
        {
            _selected.Clear();
            ClearBackgroundSelection();
            if (snippet is not null) _selected.Add(snippet);
            if (background is not null) SelectOnlyBackground(background);
            SendCorkboardEffects();
            InvalidateVisual();
        }

        /// <summary>
        /// A non-null snippet takes precedence, and the background argument is then ignored. This
        /// method does not repaint; callers such as ToggleMixedSelectionAfterMoveArm do.
        /// </summary>
        private void ToggleMixedSelection(Snippet? snippet, CorkboardBackgroundElement? background)
        {
            if (snippet is not null)
            {
                if (!_selected.Remove(snippet)) _selected.Add(snippet);
            }
            else if (background is not null)
            {
                // Removing a background element makes the first remaining one, or null when none
                // remain, the primary _selectedBackground; adding one makes it primary.
                if (_selectedBackgrounds.Remove(background)) _selectedBackground = _selectedBackgrounds.FirstOrDefault();
                else { _selectedBackgrounds.Add(background); _selectedBackground = background; }
            }
            SendCorkboardEffects();
        }

        /// <summary>
        /// Creates all five pens together on first use; _selectionPen alone serves as the "already
        /// created" check.
        /// </summary>
        private void EnsurePens()
        {
            if (_selectionPen is not null) return;
            _selectionPen = new Pen(SelectionBrush, thickness: 2);
            _handlePen = new Pen(HandleBorderBrush, thickness: 1);
            _linkPreviewPen = new Pen(RubberBorderBrush, 1.5) { DashStyle = DashedLink };
            _ghostPen = new Pen(AccentBrush, 1.5) { DashStyle = DashedGhost };
            _smartGuidePen = new Pen(AccentBrush, 1.5) { DashStyle = DashedLink };
        }

        /// <summary>
        /// Only the transient chrome is drawn here. Nothing is drawn without a canvas view model or
        /// when TryBeginFrame declines the frame.
        /// </summary>
        protected override void OnDraw(DrawingContext context)
        {
            if (CanvasVm is null) return;

            EnsurePens();

            if (!TryBeginFrame(out double offsetX, out double offsetY, out double scale)) return;

            DrawTransientChrome(context, offsetX, offsetY, scale);
        }

        /// <summary>
        /// The body fill always draws, falling back to gray if the colour fails to parse. The
        /// outline and text draw only at detail scale, and the text is skipped for the snippet
        /// being edited. The selection outline draws at every scale.
        /// </summary>
        private void DrawSnippet(DrawingContext context, Snippet snippet, double offsetX, double offsetY, double scale,
            double screenFontSize, double cornerRadius, double textPadding)
        {
            var screenRect = EffectiveBounds(snippet).ToScreen(offsetX, offsetY, scale);
            var body = BrushCache.ParseColor(snippet.Color.BodyColor, Colors.Gray);
            context.DrawRectangle(BrushCache.GetSolidBrush(body), null, screenRect, cornerRadius, cornerRadius);
            if (Lod.ShouldDrawDetail(scale))
            {
                var highlight = PenCache.GetSolidPen(BrushCache.ParseColor(snippet.Color.Highlight, Colors.Gray), 1);
                context.DrawRectangle(null, highlight, screenRect, cornerRadius, cornerRadius);
                if (!ReferenceEquals(snippet, _editingSnippet) &&
                    Lod.ShouldDrawText(screenFontSize) &&
                    !string.IsNullOrEmpty(snippet.Text))
                    DrawSnippetText(context, snippet, screenRect, screenFontSize, textPadding, body);
            }
            if (_selected.Contains(snippet))
                context.DrawRectangle(null, _selectionPen, screenRect, cornerRadius, cornerRadius);
        }

        /// <summary>
        /// Padding is removed from both sides. Example: a 30-pixel-wide rect with 15 padding leaves
        /// width 0, so no text is drawn. The clip keeps long text inside the padded area.
        /// </summary>
        private void DrawSnippetText(DrawingContext context, Snippet snippet, Avalonia.Rect screenRect,
            double screenFontSize, double textPadding, Color bodyColor)
        {
            double left = screenRect.Left + textPadding;
            double top = screenRect.Top + textPadding;
            double maxWidth = Math.Max(0d, screenRect.Width - textPadding * 2d);
            double maxHeight = Math.Max(0d, screenRect.Height - textPadding * 2d);
            if (maxWidth <= 0d || maxHeight <= 0d) return;

            using DrawingContext.PushedState clip = context.PushClip(new Avalonia.Rect(left, top, maxWidth, maxHeight));
            // Dark or light text is picked from the relative luminance of the body colour, scaled
            // from 0..255 bytes to 0..1.
            bool preferDark = ColorContrastEngine.PrefersDarkText(
                ColorContrastEngine.RelativeLuminance(bodyColor.R / 255d, bodyColor.G / 255d, bodyColor.B / 255d));
            var brush = preferDark ? SnippetTextDarkBrush : SnippetTextLightBrush;
            var formatted = TextLayoutCache.GetFormattedText(
                Lod.TruncateLabel(snippet.Text), screenFontSize, brush, _snippetTypeface, maxWidth, maxHeight);
            context.DrawText(formatted, new Point(left, top));
        }

        /// <summary>
        /// Uses the same colour parsing, gray fallback and luminance test as DrawSnippetText, so
        /// callers get the brush the canvas would use.
        /// </summary>
        internal IBrush SnippetTextBrushFor(Snippet snippet)
        {
            var body = BrushCache.ParseColor(snippet.Color.BodyColor, Colors.Gray);
            bool preferDark = ColorContrastEngine.PrefersDarkText(
                ColorContrastEngine.RelativeLuminance(body.R / 255d, body.G / 255d, body.B / 255d));
            return preferDark ? SnippetTextDarkBrush : SnippetTextLightBrush;
        }

        /// <summary>
        /// Start bounds, live bounds and both pointer points are reset to this press. The anchor
        /// stays fixed for the whole gesture, while the last point is updated on every move for
        /// ReapplyResize.
        /// </summary>
        private void BeginResize(Snippet snippet, ResizeHandle handle, double worldX, double worldY)
        {
            _resizeSnippet = snippet;
            _resizeHandle = handle;
            _resizeStartBounds = snippet.Bounds;
            _resizeLiveBounds = snippet.Bounds;
            _resizeAnchorWorld = new Point(worldX, worldY);
            _resizeLastWorld = new Point(worldX, worldY);
            _resizeAlignmentSnap = null;
            _resizeSizeSnap = null;
            if (snippet.Image is null) SetSnippetExcluded(snippet, true);
            _drag.Begin(worldX, worldY,
                dragMoved: ApplyResize,
                committed: (_, _) => CommitResizeGesture(),
                canceled: CancelResizeGesture);
        }

        /// <summary>
        /// Clears the gesture state without issuing any command.
        /// </summary>
        private void CancelResizeGesture()
        {
            _resizeSnippet = null;
            _resizeHandle = ResizeHandle.None;
            _resizeAlignmentSnap = null;
            _resizeSizeSnap = null;
            _resizeLiveBounds = default;
            InvalidateVisual();
            RefreshCompositor();
        }

        /// <summary>
        /// CommitResizeCommand runs while the resize fields still describe the gesture; they are
        /// cleared only afterwards.
        /// </summary>
        private void CommitResizeGesture()
        {
            CommitResizeCommand();
            _resizeSnippet = null;
            _resizeHandle = ResizeHandle.None;
            _resizeAlignmentSnap = null;
            _resizeSizeSnap = null;
            _resizeLiveBounds = default;
            RebuildTree();
            InvalidateVisual();
        }

        /// <summary>
        /// Replays the last pointer position, so a modifier change takes effect without the pointer
        /// having to move.
        /// </summary>
        private void ReapplyResize()
        {
            // Constraint modifiers (aspect lock, etc.) may have changed - refresh the live bounds.
            if (_resizeSnippet is not null) ApplyResize(_resizeLastWorld.X, _resizeLastWorld.Y);
        }

        /// <summary>
        /// All edges are computed from the start bounds plus the rounded total delta from the
        /// anchor, not built up step by step. Example: TopLeft on 100,100..300,200 with a pointer
        /// move of (+20.4, -10.6) gives delta (20, -11), so left 120, top 89, right 300, bottom
        /// 200, before clamping.
        /// </summary>
        private void ApplyResize(double worldX, double worldY)
        {
            if (_resizeSnippet is null) return;
            _resizeLastWorld = new Point(worldX, worldY);

            int deltaX = (int)Math.Round(worldX - _resizeAnchorWorld.X);
            int deltaY = (int)Math.Round(worldY - _resizeAnchorWorld.Y);
            Rect start = _resizeStartBounds;

            // Which edges does this handle move? Corner handles move two edges, so they resize in both
            // axes at once; side handles move one edge and resize that axis alone.
            bool movesLeft = _resizeHandle is ResizeHandle.Left or ResizeHandle.TopLeft or ResizeHandle.BottomLeft;
            bool movesRight = _resizeHandle is ResizeHandle.Right or ResizeHandle.TopRight or ResizeHandle.BottomRight;
            bool movesTop = _resizeHandle is ResizeHandle.Top or ResizeHandle.TopLeft or ResizeHandle.TopRight;
            bool movesBottom = _resizeHandle is ResizeHandle.Bottom or ResizeHandle.BottomLeft or ResizeHandle.BottomRight;

            int left = movesLeft ? start.Left + deltaX : start.Left;
            int right = movesRight ? start.Right + deltaX : start.Right;
            int top = movesTop ? start.Top + deltaY : start.Top;
            int bottom = movesBottom ? start.Bottom + deltaY : start.Bottom;

            // Proportional scaling applies only to corner handles; on a side handle it is a no-op,
            // so a side resize in this mode stays purely single-axis.
            bool isCornerHandle = _resizeHandle is ResizeHandle.TopLeft or ResizeHandle.TopRight
                or ResizeHandle.BottomLeft or ResizeHandle.BottomRight;
            // Aspect lock needs Shift and a corner handle.
            bool lockAspect = _shiftHeld && isCornerHandle;
            if (lockAspect)
                (left, top, right, bottom) = LockAspectCorner(
                    ResizeAspectRatio(start), start, movesLeft, movesTop, left, top, right, bottom,
                    MinimumSnippetWidth, MinimumSnippetHeight);
            else
                (left, top, right, bottom) = ClampToMinimum(movesLeft, movesTop, left, top, right, bottom);

            var liveBounds = new Rect(left, top, right, bottom);
            if (lockAspect)
            {
                // Proportional resize guarantees uniform scale, so free edge snapping and
                // cross-axis strand alignment must never weaken that ratio.
                _resizeAlignmentSnap = null;
                _resizeSizeSnap = null;
            }
            else
            {
                // Snapping runs only on the unlocked path, and only after the minimum-size clamp.
                liveBounds = ApplyResizeSnap(liveBounds, movesLeft, movesRight, movesTop, movesBottom);
            }

            // A pin is sent only when the live rect actually changes, so pointer events that round
            // to the same rect send nothing.
            bool changed = !_resizeLiveBounds.Equals(liveBounds);
            _resizeLiveBounds = liveBounds;
            if (changed) SendResizeDragPin();
        }
    }
}
