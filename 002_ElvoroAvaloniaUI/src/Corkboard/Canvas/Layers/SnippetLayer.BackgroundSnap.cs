/*
 * Adjusts a background element's resize rectangle so its moving edges snap to neighbouring
 * corkboard items. It first tries to align edges with a neighbour's edges, then falls back to
 * matching a neighbour's width or height. The last alignment and size snap are kept in fields so
 * the next frame can hold them within a wider tolerance. The file also copies, cuts and pastes
 * selected snippets, background elements and their inner connections through a clipboard tied to
 * one corkboard. Finally, it rebuilds the full compositor scene and sends it as one stamped batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Corkboard.Canvas.Composition;
using Elvoro.AvaloniaUI.Corkboard.ViewModels;
using Elvoro.AvaloniaUI.Text;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;
using Elvoro.Commands.AppDomain.Snippets;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Enums;
using Elvoro.VisualCore.Geometry;
using Rect = Elvoro.VisualCore.Geometry.Rect;

namespace Elvoro.AvaloniaUI.Corkboard.Canvas.Layers;

/// <summary>Corkboard snippets + connections layer.</summary>
internal sealed partial class SnippetLayer : CanvasLayer
{
    /// <summary>
    /// The previous call's snaps are read and then cleared, so only snaps confirmed in this call
    /// survive to the next frame. Tolerances are screen pixels turned into world units: at scale 2,
    /// edge and size tolerance is 3.5 and the sticky resize tolerance is 6.
    /// </summary>
    private Rect ApplyBackgroundResizeSnap(Rect proposed)
    {
        // Locals hold the remembered snaps before the fields are reset. The sticky checks below
        // still see last frame's values, while the fields end up holding only what this call sets.
        var alignment = _backgroundAlignmentSnap;
        var sizeSnap = _backgroundSizeSnap;
        _backgroundAlignmentSnap = null;
        _backgroundSizeSnap = null;
        if (CanvasVm == null) return proposed;
        // Clamping keeps a zero or negative scale from dividing by zero or flipping the
        // tolerances.
        var scale = Math.Max(0.001, CanvasVm.Scale);
        var tolerance = 7.0 / scale;
        var resizeTolerance = 12.0 / scale;
        // Corner handles set one horizontal and one vertical flag, and edge handles set one flag.
        // Axes with no flag are left unsnapped.
        var alignsLeft = _backgroundResizeHandle is ResizeHandle.Left or ResizeHandle.TopLeft or ResizeHandle.BottomLeft;
        var alignsRight = _backgroundResizeHandle is ResizeHandle.Right or ResizeHandle.TopRight or ResizeHandle.BottomRight;
        var alignsTop = _backgroundResizeHandle is ResizeHandle.Top or ResizeHandle.TopLeft or ResizeHandle.TopRight;
        var alignsBottom = _backgroundResizeHandle is ResizeHandle.Bottom or ResizeHandle.BottomLeft or ResizeHandle.BottomRight;
        // Start reads the left or top edge and End reads the right or bottom edge. For a Top-only
        // handle the horizontal kind is End, but the horizontal passes are skipped.
        var horizontalAxis = alignsLeft ? SnippetLayer.MoveSnapKind.Start : SnippetLayer.MoveSnapKind.End;
        var verticalAxis = alignsTop ? SnippetLayer.MoveSnapKind.Start : SnippetLayer.MoveSnapKind.End;

        CollectCorkboardSnapCandidates(CurrentWorldViewport());
        Rect? horizontalNeighbor = null;
        Rect? verticalNeighbor = null;
        var horizontalAdjustment = 0;
        var verticalAdjustment = 0;
        int? horizontalGuideX = null;
        int? verticalGuideY = null;
        var horizontalDistance = double.MaxValue;
        var verticalDistance = double.MaxValue;

        // Sticky alignment holds the remembered guide while the live edge stays within the resize
        // tolerance and the width stays at least 80. Example: guide 200, live left edge 206,
        // adjustment -6, so dragging the left edge grows the width by 6.
        if ((alignsLeft || alignsRight) && alignment is { } remembered && remembered.HorizontalNeighbor is { } remeberedNeighbor && remembered.GuideX is { } guideX)
        {
            var live = MoveSnapCoordinate(proposed, horizontalAxis, true);
            var adjustment = guideX - live;
            var proposedWidth = proposed.Width + (alignsLeft ? -adjustment : adjustment);
            if (Math.Abs(adjustment) <= resizeTolerance && proposedWidth >= 80)
            {
                horizontalNeighbor = remeberedNeighbor;
                horizontalAdjustment = adjustment;
                horizontalGuideX = guideX;
                // A distance of 0 means no candidate can win, since the loop needs a strictly
                // smaller distance. The remembered guide beats every neighbour.
                horizontalDistance = 0;
            }
        }

        if ((alignsTop || alignsBottom) && alignment is { } rememberedY && rememberedY.VerticalNeighbor is { } remeberedNeighborY && rememberedY.GuideY is { } guideY)
        {
            // The same sticky rule applies vertically, with a minimum height of 36 instead of 80.
            var live = MoveSnapCoordinate(proposed, verticalAxis, false);
            var adjustment = guideY - live;
            var proposedWidth = proposed.Height + (alignsTop ? -adjustment : adjustment);
            if (Math.Abs(adjustment) <= resizeTolerance && proposedWidth >= 36)
            {
                verticalNeighbor = remeberedNeighborY;
                verticalAdjustment = adjustment;
                verticalGuideY = guideY;
                verticalDistance = 0;
            }
        }

        // Each axis keeps the neighbour needing the smallest absolute adjustment. On ties the
        // strict less-than keeps the earlier candidate.
        foreach (var candidate in _corkboardSnapBuffer)
        {
            var neighbor = candidate.Bounds;

            if ((alignsLeft || alignsRight) &&
                TryResizeEdgeAdjustment(
                    proposed, neighbor, horizontalAxis,
                    horizontal: true, tolerance, minimumSize: 80,
                    out var adjustment) &&
                Math.Abs(adjustment) < horizontalDistance)
            {
                horizontalNeighbor = neighbor;
                horizontalAdjustment = adjustment;
                // The guide comes from the same edge kind on the neighbour, so a left edge lines
                // up with a neighbour's left edge.
                horizontalGuideX = MoveSnapCoordinate(neighbor, horizontalAxis, true);
                horizontalDistance = Math.Abs(adjustment);
            }

            if ((alignsTop || alignsBottom) &&
                TryResizeEdgeAdjustment(
                    proposed, neighbor, verticalAxis,
                    horizontal: false, tolerance, minimumSize: 36,
                    out adjustment) &&
                Math.Abs(adjustment) < verticalDistance)
            {
                verticalNeighbor = neighbor;
                verticalAdjustment = adjustment;
                verticalGuideY = MoveSnapCoordinate(neighbor, verticalAxis, false);
                verticalDistance = Math.Abs(adjustment);
            }
        }

        var left = proposed.Left;
        var right = proposed.Right;
        var top = proposed.Top;
        var bottom = proposed.Bottom;

        // Only the dragged edge moves, and the opposite edge stays where the proposal put it.
        if (horizontalNeighbor.HasValue)
        {
            if (alignsLeft) left += horizontalAdjustment;
            else right += horizontalAdjustment;
        }

        if (verticalNeighbor.HasValue)
        {
            if (alignsTop) top += verticalAdjustment;
            else bottom += verticalAdjustment;
        }

        // The rectangle is built from its four edges.
        var snapped = new Rect(left, top, right, bottom);
        if (horizontalNeighbor.HasValue || verticalNeighbor.HasValue)
        {
            // Stored only when an axis snapped. The next call then finds it in its sticky checks.
            _backgroundAlignmentSnap = new BackgroundAlignmentSnap(
                snapped, horizontalNeighbor, verticalNeighbor,
                horizontalGuideX, verticalGuideY);
        }

        // Size matching is considered only for moving axes that found no alignment. If both moving
        // axes aligned, the aligned rectangle is final.
        var sizeMatchesWidth = (alignsLeft || alignsRight) && horizontalNeighbor == null;
        var sizeMatchesHeight = (alignsTop || alignsBottom) && verticalNeighbor == null;
        if (!sizeMatchesWidth && !sizeMatchesHeight) return snapped;

        // The alignment pass found no edge under this frame. Within the same
        // resize tolerance, honour the dimension the last size snap agreed on;
        // otherwise look for the closest matching neighbour size.
        Rect? sizeNeighbor = null;
        var sizeMatchX = false;
        var sizeMatchY = false;
        var sizeClosenessFirst = double.MaxValue;
        // The last size snap is honoured while the proposed size stays within the resize tolerance
        // of that neighbour. The same 80 and 36 minimums apply.
        if (sizeSnap is { } s)
        {
            bool matchX = sizeMatchesWidth && s.MatchWidth && s.Neighbor.Width >= 80 &&
                Math.Abs(proposed.Width - s.Neighbor.Width) <= resizeTolerance;
            bool matchY = sizeMatchesHeight && s.MatchHeight && s.Neighbor.Height >= 36 &&
                Math.Abs(proposed.Height - s.Neighbor.Height) <= resizeTolerance;
            if (matchX || matchY)
            {
                sizeNeighbor = s.Neighbor; sizeMatchX = matchX; sizeMatchY = matchY;
                sizeClosenessFirst = 0;
            }
        }

        // Closeness adds the size difference on matched axes and the full tolerance on unmatched
        // ones. With tolerance 7, a width-only match with difference 2 scores 9, and a two-axis
        // match with differences 3 and 3 scores 6 and wins.
        if (sizeNeighbor == null)
        {
            foreach (var candidate in _corkboardSnapBuffer)
            {
                var neighbor = candidate.Bounds;
                var dw = Math.Abs(proposed.Width - neighbor.Width);
                var dh = Math.Abs(proposed.Height - neighbor.Height);
                var sx = sizeMatchesWidth && neighbor.Width >= 80 && dw <= tolerance;
                var sy = sizeMatchesHeight && neighbor.Height >= 36 && dh <= tolerance;
                if (!sx && !sy) continue;
                var closeness = (sx ? dw : tolerance) + (sy ? dh : tolerance);
                if (closeness >= sizeClosenessFirst) continue;
                sizeClosenessFirst = closeness;
                sizeNeighbor = neighbor; sizeMatchX = sx; sizeMatchY = sy;
            }
        }

        Rect size;
        if (sizeNeighbor is { } found) size = found;
        else return snapped;

        var sizedLeft = snapped.Left;
        var sizedRight = snapped.Right;
        var sizedTop = snapped.Top;
        var sizedBottom = snapped.Bottom;
        // Edges are inclusive, so a width of 50 from left 100 puts the right edge at 149. The edge
        // opposite the handle stays fixed.
        if (sizeMatchX)
        {
            if (alignsLeft) sizedLeft = sizedRight - size.Width + 1;
            else sizedRight = sizedLeft + size.Width - 1;
        }
        if (sizeMatchY)
        {
            if (alignsTop) sizedTop = sizedBottom - size.Height + 1;
            else sizedBottom = sizedTop + size.Height - 1;
        }
        var resized = new Rect(sizedLeft, sizedTop, sizedRight, sizedBottom);
        // Remembered so the next frame can keep this size within the resize tolerance.
        _backgroundSizeSnap = new BackgroundSizeSnap(resized, size, sizeMatchX, sizeMatchY);
        return resized;
    }

    /// <summary>
    /// Converts the control's pixel size and the canvas offset and scale into a world-space
    /// rectangle. Without a canvas view model it uses offset 0 and scale 1.
    /// </summary>
    private Rect CurrentWorldViewport()
    {
        var scale = Math.Max(0.001, CanvasVm?.Scale ?? 1.0);
        return WorldViewport.FromScreen(
            Bounds.Width,
            Bounds.Height,
            CanvasVm?.OffsetX ?? 0,
            CanvasVm?.OffsetY ?? 0,
            scale);
    }

    // ------------------------------------------------------------------
    // Clipboard: copy/cut/paste.
    // ------------------------------------------------------------------

    internal bool HasClipboardItems =>
        ReferenceEquals(_clipboardOwner, Corkboard) &&
        _clipboard is { Snippets.Count: > 0 } or { Backgrounds.Count: > 0 };

    /// <summary>
    /// Takes value snapshots of the selection, so later edits to the originals do not change what
    /// gets pasted. A connection is copied only when both of its ends are selected.
    /// </summary>
    internal bool CopySelectionToClipboard()
    {
        if (_selected.Count == 0 && _selectedBackgrounds.Count == 0) return false;

        // A hash set of selected ids keeps the connection filter to one lookup per end.
        var selectedSnippetIds = _selected.Select(snippet => snippet.Id.Value).ToHashSet();
        _clipboard = new CorkboardClipboard(
            _selected.Select(snippet => new ClipboardSnippet(
                snippet.Id.Value,
                snippet.Text,
                snippet.Color,
                snippet.Image,
                snippet.Bounds,
                snippet.ZIndex)).ToList(),
            _selectedBackgrounds.Select(element => new ClipboardBackground(
                element.Kind,
                element.Text,
                element.Bounds,
                element.Color,
                element.TextStyle)).ToList(),
            Corkboard.GetAllConnections()
                .Where(connection => selectedSnippetIds.Contains(connection.From.Id.Value) &&
                                     selectedSnippetIds.Contains(connection.To.Id.Value))
                .Select(connection => new ClipboardConnection(connection.From.Id.Value, connection.To.Id.Value))
                .ToList());
        // Ties the clipboard to this corkboard and restarts the paste offset at its first step.
        _clipboardOwner = Corkboard;
        _clipboardPasteCount = 0;
        return true;
    }

    /// <summary>
    /// Deletes the selection only if something was actually copied.
    /// </summary>
    internal bool CutSelectionToClipboard()
    {
        if (!CopySelectionToClipboard()) return false;
        DeleteSelected();
        return true;
    }

    /// <summary>
    /// Returns false when the clipboard is empty or was filled on another corkboard, because
    /// HasClipboardItems checks the owner.
    /// </summary>
    internal bool PasteClipboard()
    {
        var clipboard = _clipboard;
        if (clipboard == null || !HasClipboardItems) return false;

        // Each paste shifts further from the source: 24, then 48, then 72 world units on both
        // axes.
        var offset = 24 * (_clipboardPasteCount + 1);
        // New snippets are keyed by source id so copied connections can be rewired to the new
        // snippets' ids.
        var snippetsBySourceId = clipboard.Snippets.ToDictionary(
            snapshot => snapshot.SourceId,
            snapshot => new Snippet(snapshot.Text, snapshot.Color)
            {
                Image = snapshot.Image,
                Bounds = OffsetRect(snapshot.Bounds, offset, offset),
                ZIndex = snapshot.ZIndex
            });
        var backgrounds = clipboard.Backgrounds.Select(snapshot => new CorkboardBackgroundElement(
            snapshot.Kind,
            snapshot.Text,
            OffsetRect(snapshot.Bounds, offset, offset),
            snapshot.Color,
            snapshot.TextStyle)).ToList();
        var pasteCommands = new List<Command>();
        // All snippets go into one add command, with one command per background and one per
        // connection. A single command runs unwrapped, and more than one runs as a batch.
        if (snippetsBySourceId.Count > 0) pasteCommands.Add(new SnippetAddCommand(() => Corkboard, snippetsBySourceId.Values.ToList()));
        pasteCommands.AddRange(backgrounds.Select(element => (Command)new CorkboardBackgroundAddCommand(() => Corkboard, element)));
        pasteCommands.AddRange(clipboard.Connections.Select(connection => (Command)new SnippetConnectCommand(
            () => Corkboard,
            snippetsBySourceId[connection.FromSourceId].Id,
            snippetsBySourceId[connection.ToSourceId].Id)));
        var pasteCommand = pasteCommands.Count == 1 ? pasteCommands[0] : new BatchCommand(pasteCommands);
        if (!ExecuteAndRefresh(pasteCommand)) return false;

        // The selection is replaced by the pasted items only after the command succeeded.
        _selected.Clear();
        ClearBackgroundSelection();
        foreach (var snippet in snippetsBySourceId.Values) _selected.Add(snippet);
        foreach (var element in backgrounds) _selectedBackgrounds.Add(element);
        _selectedBackground = _selectedBackgrounds.FirstOrDefault();
        // Increments so the next paste of the same clipboard lands one step further.
        _clipboardPasteCount++;

        SendCorkboardEffects();
        InvalidateVisual();
        return true;
    }

    /// <summary>
    /// The compositor path is active once a content visual has been attached.
    /// </summary>
    internal bool CompositorActive => _contentVisual != null;

    /// <summary>
    /// Counts the batches sent by RefreshCompositor.
    /// </summary>
    internal int SnapshotPushCount { get; private set; }

    /// <summary>
    /// True while any drag, group move, resize, rubber band, connection gesture or text edit is in
    /// progress.
    /// </summary>
    private bool AnyCanvasGestureActive =>
        _resizeSnippet is not null ||
        _dragStartBounds.Count > 0 ||
        _groupMoveBackgroundStart.Count > 0 ||
        _backgroundGestureElement is not null ||
        _isRubberBanding ||
        IsConnecting ||
        _editingSnippet is not null;

    /// <summary>
    /// The visual calls back into RefreshCompositor whenever it asks for a full resync.
    /// </summary>
    internal void AttachContentVisual(CompositorContentVisual visual)
    {
        _contentVisual = visual;
        visual.FullSync = RefreshCompositor;
    }

    /// <summary>
    /// Does nothing until a content visual is attached and a corkboard is present. Otherwise it
    /// rebuilds every snippet, connection and background placement from the board.
    /// </summary>
    internal void RefreshCompositor()
    {
        if (!CompositorActive) return;
        if (Corkboard is not { } board) return;
        RefreshTypography();
        var snippets = new List<Snippet>(board.GetAllSnippets());
        // Snippets are pushed in the canvas state's draw order.
        snippets.Sort((a, b) => CanvasState.DrawOrderOf(a).CompareTo(CanvasState.DrawOrderOf(b)));

        // Reconcile image bitmaps, then build every placement; pending bitmaps
        // are backfilled afterward.
        _liveImageAssetIdBuffer.Clear();
        // Collects the image asset ids still in use so the image store can reconcile its bitmaps
        // to exactly that set.
        foreach (var snippet in snippets)
        {
            if (snippet.Image is { } image) _liveImageAssetIdBuffer.Add(image.Id.Value);
        }
        _imageStore.ReconcileToLiveAssets(_liveImageAssetIdBuffer);

        // The pending backfill list is cleared before placements are built, so the check at the
        // end sees only what this pass queued.
        var viewport = RecordRegion();
        _backfillPending.Clear();
        var placements = new List<SnippetPlacement>(snippets.Count);
        // The picture cache batch scope covers every placement build and closes after the loop.
        using (_pictureCache.BeginBatch())
        {
            foreach (var snippet in snippets)
                placements.Add(BuildPlacement(snippet, viewport));
        }

        // Each link carries both end snippets' body colours, falling back to gray when a colour
        // does not parse.
        var connections = new List<ConnectionLink>();
        foreach (var connection in board.GetAllConnections())
        {
            connections.Add(new ConnectionLink(
                connection.Id,
                connection.From.Id,
                connection.To.Id,
                BrushCache.ParseColor(connection.From.Color.BodyColor, Colors.Gray),
                BrushCache.ParseColor(connection.To.Color.BodyColor, Colors.Gray)));
        }

        // Background elements ride the same batch.
        var backgroundPlacements = board.BackgroundElements.Select(element =>
            new BackgroundElementPlacement(
                element.Id,
                element.Kind == CorkboardBackgroundElementKind.Frame,
                ReferenceEquals(element, _editingBackgroundElement) ? string.Empty : element.Text,
                EffectiveBackgroundBounds(element),
                BrushCache.ParseColor(element.Color.Highlight, Colors.Gray),
                BackgroundFillFor(element),
                BrushCache.ParseColor(element.Color.Highlight, Colors.White),
                element.TextStyle.FontSize,
                element.TextStyle.Bold,
                element.TextStyle.Alignment,
                element.TextStyle.Italic)).ToList();

        // The stamp is incremented before sending, so every batch carries a new value.
        SnapshotPushCount++;
        _contentVisual!.Send(new SnippetBatchMsg(placements, connections, ++_batchStamp,
            backgroundPlacements));
        // Image store memory and count are recorded only when pipeline statistics are enabled.
        if (PipelineStats.Enabled)
        {
            PipelineStats.Corkboard.RecordImageStore(_imageStore.ResidentBytes, _imageStore.Count);
        }

        // Pending bitmaps are ordered by distance from the viewport centre before backfill is
        // scheduled.
        if (_backfillPending.Count > 0)
        {
            SortBackfillByDistance(ViewportCentreWorld());
            ScheduleBackfill();
        }
    }
}
