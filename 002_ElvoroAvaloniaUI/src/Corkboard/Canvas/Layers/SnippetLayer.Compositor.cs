using System;
using Avalonia.Media;
using SkiaSharp;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Corkboard.Canvas.Composition;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.GlobalSupport.Structures;

namespace Elvoro.AvaloniaUI.Corkboard.Canvas.Layers;

/// <summary>
/// Compositor helpers on <see cref="SnippetLayer"/>: per-snippet picture cache, progressive
/// backfill, the shared image store budget, selection/hover effects and gesture previews.
/// </summary>
internal sealed partial class SnippetLayer
{
    /// <summary>Records the picture the compositor renders for <paramref name="snippet"/>.</summary>
    /// <param name="recordRegion">
    /// Viewport-derived record eligibility. <see langword="null"/> means the viewport is not yet
    /// measured, so every snippet is recorded.
    /// </param>
    /// <returns>The placement to ship to the compositor.</returns>
    private SnippetPlacement BuildPlacement(Snippet snippet, Rect? recordRegion)
    {
        var body = BrushCache.ParseColor(snippet.Color.BodyColor, Colors.Gray);
        var highlight = BrushCache.ParseColor(snippet.Color.Highlight, Colors.Gray);
        bool isImage = snippet.Image is not null;
        // Snippets inside the record region (or all of them while unmeasured) are recorded now.
        bool viewportEligible = recordRegion is not { } region0
            || region0.Overlaps(snippet.Bounds);
        if (viewportEligible)
        {
            var spec = SpecFor(snippet, body);
            CompositorPictureCache.Result pic = _pictureCache.Sync(
                snippet.Id.Value,
                spec.ContentHash(),
                () => SnippetPictureRecorder.Record(spec));
            return new SnippetPlacement(snippet.Id, snippet.Bounds, pic.Picture, pic.Version, highlight, body, isImage);
        }

        // Off-viewport: image pictures beyond the protected ring are dropped while over budget;
        // otherwise the resident picture is kept and a missing one is queued for backfill.
        if (isImage && ShouldEvictImagePicture(snippet.Bounds))
        {
            // Over budget and beyond the protected ring, the placement ships no picture with
            // version 0. The snippet is neither kept in the picture cache nor queued for backfill,
            // so its picture is dropped until it comes back into the record region.
            return new SnippetPlacement(snippet.Id, snippet.Bounds, null, 0, highlight, body, true);
        }

        // Off-viewport snippets keep any picture already in the cache rather than re-recording it,
        // so panning away does not cost a record.
        _pictureCache.Keep(snippet.Id.Value);
        var resident = _pictureCache.Get(snippet.Id.Value);
        // A snippet with no resident picture goes out with a null picture for now. BackfillTick
        // later records it and ships it in a SnippetContentMsg.
        if (resident is null)
            _backfillPending.Add(snippet);
        return new SnippetPlacement(snippet.Id, snippet.Bounds, resident?.Item1, resident?.Item2 ?? 0, highlight, body, isImage);
    }

    private SnippetContentSpec SpecFor(Snippet snippet, Color body)
        => SpecFor(snippet, body, snippet.Bounds);

    /// <summary>
    /// Content spec for <paramref name="snippet"/> at <paramref name="bounds"/>. Image decode is
    /// size-capped for display at the current zoom.
    /// </summary>
    private SnippetContentSpec SpecFor(Snippet snippet, Color body, Rect bounds)
    {
        if (snippet.Image is { } image)
        {
            var decoded = _imageStore.Get(image, ImageDisplayLongestSide(bounds));
            // contentStamp = image asset + decoded bitmap size.
            int contentStamp = decoded is null
                ? image.Id.GetHashCode()
                : HashCode.Combine(image.Id, decoded.Width, decoded.Height);
            return SnippetContentSpec.FromImage(bounds.Width, bounds.Height, body, decoded, contentStamp);
        }

        var text = snippet.Text;
        var fg = TextColorFor(body);
        return SnippetContentSpec.From(bounds.Width, bounds.Height, body, text, fg, _snippetFontFamily.Name);
    }

    /// <summary>
    /// Syncs the layer's font family and typeface from the content visual's FontFamily; no-op when
    /// unchanged.
    /// </summary>
    private void RefreshTypography()
    {
        var family = _contentVisual?.GetValue(CompositorContentVisual.FontFamilyProperty) ?? FontFamily.Default;
        if (Equals(_snippetFontFamily, family))
            return;
        _snippetFontFamily = family;
        _snippetTypeface = new Avalonia.Media.Typeface(family, FontStyle.Normal, FontWeight.Normal);
    }

    /// <summary>
    /// Longest-side decode hint in screen pixels: the world size times the zoom, so a zoomed-out
    /// view keeps one modest buffer per visible image.
    /// </summary>
    private int ImageDisplayLongestSide(Rect bounds)
    {
        // The scale is clamped to 1e-4 so a zero or negative zoom still gives a positive hint. For
        // example, 300×200 bounds at scale 0.5 give 150 px.
        double scale = Math.Max(1e-4, CanvasVm?.Scale ?? 1);
        double longestWorld = Math.Max(bounds.Width, bounds.Height);
        double displayPx = longestWorld * scale; // world→screen at current zoom
        // The hint is never below 1 px. Bounds of 300 at scale 0.001 give 0.3, which becomes 1.
        return (int)Math.Ceiling(Math.Max(1, displayPx));
    }

    /// <summary>Text colour over a fill: dark text when the fill prefers it, light text otherwise.</summary>
    private static Color TextColorFor(Color body)
    {
        var (lightText, darkText) = SampleSnippetTextPair();
        return ColorContrastEngine.PrefersDarkText(
            ColorContrastEngine.RelativeLuminance(body.R / 255.0, body.G / 255.0, body.B / 255.0))
            ? darkText : lightText;
    }

    internal void DisposeImageCache()
    {
        // Unsubscribe before disposing so no decode callback reaches this layer during or after
        // disposal.
        _imageStore.ImageDecoded -= OnImageDecoded;
        _imageStore.Dispose();
    }

    /// <summary>
    /// An image asset finished decoding: re-record and re-send the snippets showing it, then
    /// request a budget sweep.
    /// </summary>
    private void OnImageDecoded(Guid assetId)
    {
        // Decodes that finish while the compositor is inactive or no board is attached are
        // ignored.
        if (!CompositorActive || GetValue(CorkboardProperty) is not { } manager)
            return;

        foreach (var snippet in manager.GetAllSnippets())
        {
            if (snippet.Image is not { } image || image.Id.Value != assetId)
                continue;

            var body = BrushCache.ParseColor(snippet.Color.BodyColor, Colors.Gray);
            var spec = SpecFor(snippet, body);
            CompositorPictureCache.Result? pic = _pictureCache.RefreshOne(
                snippet.Id.Value,
                spec.ContentHash(),
                () => SnippetPictureRecorder.Record(spec));
            // When RefreshOne returns null, nothing is sent for that snippet.
            if (pic is { } fresh)
            {
                _contentVisual!.Send(new SnippetContentMsg(
                    snippet.Id, fresh.Picture, fresh.Version, snippet.Bounds));
            }
        }

        // A finished decode adds bytes to the store, so it may have pushed the store over budget.
        RequestImageBudgetSweep();
    }

    /// <summary>
    /// True when the image store is over budget and <paramref name="bounds"/> lie beyond the
    /// protected ring around the viewport.
    /// </summary>
    private bool ShouldEvictImagePicture(Rect bounds)
    {
        if (!_imageStore.OverBudget)
            return false;

        // While the viewport is unmeasured nothing is evicted, because the ring has no centre to
        // measure from.
        if (ViewportWorldRect() is not { } viewport)
            return false;

        // The factor 2 here must match the one in ProtectedImageAssetIds. Otherwise a picture
        // could be evicted while its bytes stay protected, or the reverse.
        return CanvasImageMath.BeyondProtectedRing(bounds, viewport, 2d);
    }

    /// <summary>Visible world rect for protection checks; <see langword="null"/> when unmeasured.</summary>
    private Rect? ViewportWorldRect()
    {
        if (CanvasVm is null || Bounds.Width <= 0 || Bounds.Height <= 0)
            return null;

        var wv = WorldViewport.FromScreen(Bounds.Width, Bounds.Height, CanvasVm.OffsetX, CanvasVm.OffsetY, CanvasVm.Scale);
        return new Rect(wv.Left, wv.Top, wv.Right, wv.Bottom);
    }

    /// <summary>
    /// Asset ids that must not be byte-trimmed: any image snippet whose bounds still lie within the
    /// protected ring around the visible viewport.
    /// </summary>
    private System.Collections.Generic.HashSet<Guid> ProtectedImageAssetIds()
    {
        var ids = new System.Collections.Generic.HashSet<Guid>();
        // While unmeasured, the set is empty, so the trim protects no asset.
        if (GetValue(CorkboardProperty) is not { } manager || ViewportWorldRect() is not { } viewport)
            return ids;

        foreach (var snippet in manager.GetAllSnippets())
        {
            if (snippet.Image is not { } image)
                continue;

            if (!CanvasImageMath.BeyondProtectedRing(snippet.Bounds, viewport, 2d))
                ids.Add(image.Id.Value);
        }

        return ids;
    }

    /// <summary>
    /// Post a background sweep after over-budget decodes; skipped while the user is dragging.
    /// </summary>
    internal void RequestImageBudgetSweep()
    {
        // The _imageSweepScheduled flag keeps at most one sweep posted at a time. Requests made
        // during a gesture are dropped, not deferred.
        if (!CompositorActive || _imageSweepScheduled || !_imageStore.OverBudget || AnyCanvasGestureActive)
            return;

        _imageSweepScheduled = true;
        var priority = SelectImageSweepPriority(backgroundOnly: true);
        Avalonia.Threading.Dispatcher.UIThread.Post(RunImageBudgetSweep, priority);
    }

    private static Avalonia.Threading.DispatcherPriority SelectImageSweepPriority(bool backgroundOnly)
        => backgroundOnly
            ? Avalonia.Threading.DispatcherPriority.Background
            : Avalonia.Threading.DispatcherPriority.Normal;

    private void RunImageBudgetSweep()
    {
        // Clear the flag before the guards so a later request can post again even if this run
        // returns early.
        _imageSweepScheduled = false;
        if (!CompositorActive || !_imageStore.OverBudget || AnyCanvasGestureActive)
            return;

        // Placements are refreshed before the trim, and the protected set is computed afterwards
        // from the current viewport.
        RefreshCompositor();
        _imageStore.TrimToBudget(ProtectedImageAssetIds());
    }

    /// <summary>
    /// The record eligibility band: the viewport expanded by one viewport-width/height of slack
    /// each side. <see langword="null"/> = the viewport is not yet measured.
    /// </summary>
    private Rect? RecordRegion()
    {
        if (CanvasVm is null || Bounds.Width <= 0 || Bounds.Height <= 0)
            return null;

        var wv = WorldViewport.FromScreen(Bounds.Width, Bounds.Height, CanvasVm.OffsetX, CanvasVm.OffsetY, CanvasVm.Scale);
        // Slack is at least one world unit per side. A viewport 800×600 in world units gives a
        // record region of 2400×1800.
        int slackX = Math.Max(1, wv.Width);
        int slackY = Math.Max(1, wv.Height);
        return new Rect(wv.Left - slackX, wv.Top - slackY, wv.Right + slackX, wv.Bottom + slackY);
    }

    /// <summary>World centre of the viewport; (0, 0) while unmeasured.</summary>
    private (double X, double Y) ViewportCentreWorld()
    {
        if (CanvasVm is null || Bounds.Width <= 0 || Bounds.Height <= 0)
            return (0, 0);

        return WorldViewport.ScreenToWorld(
            Bounds.Width / 2,
            Bounds.Height / 2,
            CanvasVm.OffsetX,
            CanvasVm.OffsetY,
            CanvasVm.Scale);
    }

    /// <summary>Sorts the backfill queue nearest-to-centre first.</summary>
    private void SortBackfillByDistance((double X, double Y) centre)
    {
        // Store the centre so that MovedFarEnough measures drift from the last sort, not from the
        // last tick.
        _lastBackfillSortCenter = centre;
        _backfillPending.Sort((a, b) =>
            DistanceSq(a, centre).CompareTo(DistanceSq(b, centre)));
    }

    private static double DistanceSq(Snippet s, (double X, double Y) c)
    {
        double cx = (s.Bounds.Left + s.Bounds.Right) / 2.0;
        double cy = (s.Bounds.Top + s.Bounds.Bottom) / 2.0;
        double dx = cx - c.X;
        double dy = cy - c.Y;
        return dx * dx + dy * dy;
    }

    /// <summary>
    /// Schedules a <see cref="BackfillTick"/> at background priority if one isn't already queued — the
    /// progressive backfill chain re-schedules itself until the queue drains.
    /// </summary>
    private void ScheduleBackfill()
    {
        // A single tick is pending at a time, and an empty queue posts nothing.
        if (_backfillScheduled || _backfillPending.Count == 0)
            return;
        _backfillScheduled = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(BackfillTick, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>One chunk of the progressive backfill.</summary>
    private void BackfillTick()
    {
        // Clear the flag first so the reschedule at the end of this tick can post the next one.
        _backfillScheduled = false;
        if (!CompositorActive || _backfillPending.Count == 0)
            return;

        // Re-sort only when the viewport moved materially since the last chunk — jittery
        // OffsetX/Scale on every tick would thrash the order for no visible benefit.
        var centre = ViewportCentreWorld();
        // Without a view model, MovedFarEnough is false and the queue keeps its previous order.
        if (MovedFarEnough(centre))
            SortBackfillByDistance(centre);

        // At most BackfillChunkSize pictures are recorded per tick, which keeps each background
        // callback short.
        int count = Math.Min(BackfillChunkSize, _backfillPending.Count);
        for (int i = 0; i < count; i++)
        {
            var snippet = _backfillPending[i];
            var body = BrushCache.ParseColor(snippet.Color.BodyColor, Colors.Gray);
            var spec = SpecFor(snippet, body);
            var pic = _pictureCache.Backfill(snippet.Id.Value, spec.ContentHash(), () => SnippetPictureRecorder.Record(spec));
            if (pic is { } record)
                _contentVisual!.Send(new SnippetContentMsg(snippet.Id, record.Picture, record.Version, snippet.Bounds));
        }

        // Drop the processed chunk whether or not it produced a picture, so the queue always drains.
        _backfillPending.RemoveRange(0, count);

        if (_backfillPending.Count > 0)
            ScheduleBackfill();
    }

    /// <summary>True when the viewport centre drifted more than half a viewport from the last sort.</summary>
    private bool MovedFarEnough((double X, double Y) centre)
    {
        if (CanvasVm is null || CanvasVm.Scale <= 0)
            return false;

        // Only the width is used for both axes. Bounds.Width 1000 at scale 2 gives viewHalf 250
        // world units, so the queue re-sorts once the centre drifts more than 250 units.
        double viewHalf = Bounds.Width / (2.0 * CanvasVm.Scale);
        double dx = centre.X - _lastBackfillSortCenter.X;
        double dy = centre.Y - _lastBackfillSortCenter.Y;
        return dx * dx + dy * dy > viewHalf * viewHalf;
    }

    /// <summary>
    /// Marks <paramref name="snippet"/> excluded (or clears it) from compositor rendering.
    /// No-op while the compositor is inactive.
    /// </summary>
    internal void SetSnippetExcluded(Snippet snippet, bool excluded)
    {
        if (!CompositorActive)
            return;
        // The compositor only receives the exclusion flag. Drawing the excluded snippet falls to
        // DrawExcludedGestureItems.
        _contentVisual!.Send(new SnippetExcludeMsg(snippet.Id, excluded));
    }

    /// <summary>
    /// Draws the snippets under an edit or resize gesture on this layer. Only text snippets are
    /// drawn here; a resized snippet that is also being edited is drawn once.
    /// </summary>
    private void DrawExcludedGestureItems(
        DrawingContext context, double scale, double offsetX, double offsetY)
    {
        if (_editingSnippet is null && _resizeSnippet is null)
            return;

        double iconSize = 14 * scale;
        double iconPadding = 8 * scale;
        double iconStrokeWidth = 8 * scale;

        // Image snippets are skipped here and stay with the compositor's picture path.
        if (_editingSnippet is { Image: null } editing)
            DrawSnippet(context, editing, offsetX, offsetY, scale, iconSize, iconPadding, iconStrokeWidth);
        // The reference check stops a snippet that is both edited and resized from being drawn
        // twice.
        if (_resizeSnippet is { Image: null } resizing && !ReferenceEquals(resizing, _editingSnippet))
            DrawSnippet(context, resizing, offsetX, offsetY, scale, iconSize, iconPadding, iconStrokeWidth);
    }

    /// <summary>
    /// Raises <c>SelectionChanged</c> when the selection signature changes, then pushes the current
    /// selection / hover effect state to the compositor.
    /// </summary>
    private void SendCorkboardEffects()
    {
        // The signature covers the counts and the ids in enumeration order, so the same set
        // enumerated differently counts as a change.
        var hash = new HashCode();
        hash.Add(_selected.Count);
        hash.Add(_selectedBackgrounds.Count);
        foreach (var selected in _selected)
            hash.Add(selected.Id.Value);
        foreach (var background in _selectedBackgrounds)
            hash.Add(background.Id);
        int signature = hash.ToHashCode();
        // SelectionChanged is raised even when the compositor is inactive, because this check
        // comes before the CompositorActive guard.
        if (signature != _notifiedSelectionSignature)
        {
            _notifiedSelectionSignature = signature;
            SelectionChanged?.Invoke();
        }

        if (!CompositorActive)
            return;

        if (_selected.Count == 0)
        {
            // A null spec and null ids clear the "selection" effect channel.
            _contentVisual!.Send(new ItemEffectsMsg("selection", null, null));
        }
        else
        {
            const double effectScale = 1.0;
            const double effectAlpha = 1.0;
            var selectionSpec = new ItemEffectSpec(
                effectScale,
                effectAlpha,
                null,
                RgbaColorAdapter.ToRgbaColor(SelectionBrush.Color),
                null,
                2d,
                8d,
                null,
                0d,
                0d,
                0,
                false);
            // The reusable buffer is copied into a new list, so the message never shares a list
            // that the next call clears.
            _selectionIdBuffer.Clear();
            foreach (var selected in _selected)
                _selectionIdBuffer.Add(selected.Id.Value);
            _contentVisual!.Send(new ItemEffectsMsg(
                "selection",
                selectionSpec,
                new System.Collections.Generic.List<System.Guid>(_selectionIdBuffer)));
        }

        if (_hoveredSnippet is null)
        {
            // A null spec and null ids clear the "hover" effect channel.
            _contentVisual!.Send(new ItemEffectsMsg("hover", null, null));
        }
        else
        {
            const double effectScale = 1.0;
            const double effectAlpha = 1.0;
            var hoverSpec = new ItemEffectSpec(
                effectScale,
                effectAlpha,
                null,
                null,
                null,
                0d,
                0d,
                RgbaColorAdapter.ToRgbaColor(HoverGlowBrush.Color),
                8d,
                4d,
                0,
                false);
            _contentVisual!.Send(new ItemEffectsMsg(
                "hover",
                hoverSpec,
                new[] { _hoveredSnippet.Id.Value }));
        }
    }

    /// <summary>
    /// Group-move preview: the first call ships the moving snippet and background ids, every call
    /// ships the current delta.
    /// </summary>
    private void SendMoveGroupDelta(int deltaX, int deltaY)
    {
        if (!CompositorActive)
            return;

        // The ids are sent once per gesture. ResetMovePreviewState clears _moveGroupSent so the
        // next gesture ships them again.
        if (!_moveGroupSent)
        {
            var ids = new System.Collections.Generic.List<SnippetId>(_dragStartBounds.Count);
            foreach (var snippet in _dragStartBounds.Keys)
                ids.Add(snippet.Id);
            var backgroundIds = new System.Collections.Generic.List<Guid>(_groupMoveBackgroundStart.Count);
            foreach (var background in _groupMoveBackgroundStart.Keys)
                backgroundIds.Add(background.Id);
            _contentVisual!.Send(new SnippetGroupDragStartMsg(ids, backgroundIds));
            _moveGroupSent = true;
        }

        _contentVisual!.Send(new SnippetGroupDragDeltaMsg(deltaX, deltaY));
    }

    /// <summary>Background-element move/resize preview: <c>BackgroundPositionMsg</c>.</summary>
    private void SendBackgroundPosition(CorkboardBackgroundElement element, Rect bounds)
    {
        if (CompositorActive)
            _contentVisual!.Send(new BackgroundPositionMsg(element.Id, bounds));
    }

    /// <summary>Ends the group-move preview with a single <c>…DragEndMsg</c> if one started.</summary>
    private void EndMoveGroupPreview()
    {
        if (CompositorActive && _moveGroupSent)
            _contentVisual!.Send(new SnippetGroupDragEndMsg());
        // State is reset even when the compositor is inactive, so the next gesture always starts
        // from zero deltas and a fresh start message.
        ResetMovePreviewState();
    }

    private void ResetMovePreviewState()
    {
        _moveDeltaX = 0;
        _moveDeltaY = 0;
        _moveGroupSent = false;
    }

    /// <summary>
    /// Pins the resized snippet's geometry in the compositor; image snippets are also re-recorded
    /// at the new bounds with a bumped version.
    /// </summary>
    private void SendResizeDragPin()
    {
        if (!CompositorActive || _resizeSnippet is null)
            return;
        var bounds = EffectiveBounds(_resizeSnippet);
        // The geometry is pinned for every resized snippet. Text snippets stop here because
        // DrawExcludedGestureItems draws them on this layer.
        _contentVisual!.Send(new DragPositionMsg(_resizeSnippet.Id.Value, bounds));
        if (_resizeSnippet.Image is null)
            return;
        var body = BrushCache.ParseColor(_resizeSnippet.Color.BodyColor, Colors.Gray);
        // The picture is recorded at the live gesture bounds rather than snippet.Bounds, which
        // bypasses the picture cache.
        var pic = SnippetPictureRecorder.Record(SpecFor(_resizeSnippet, body, bounds));
        // The pre-incremented version rises on every call, so each resize step carries a version
        // newer than the one before.
        _contentVisual.Send(new SnippetContentMsg(
            _resizeSnippet.Id,
            pic,
            ++_imageResizeVersion,
            bounds));
    }
}
