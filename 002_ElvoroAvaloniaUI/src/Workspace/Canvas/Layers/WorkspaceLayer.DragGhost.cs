/*
 * Handles the connection hit-tests, the resize of a background focus span, drag cancellation, and
 * the drawing of translucent drag ghosts on the workspace canvas. A background resize runs as
 * BeginBackgroundFocusResize, then UpdateBackgroundFocusResizeGhost on each pointer move, then
 * CommitBackgroundFocusResize or ClearBackgroundFocusResize. Those calls fill the
 * _backgroundFocusResize* fields, which DrawDragGhost later reads alongside the scene, focus and
 * timestamp ghost state. Validation results are cached in per-interaction memos keyed on the
 * proposed span, so a validator is called only when the proposal changes. CancelDrag and
 * CancelActiveInteraction tear down every interaction's state together.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Workspace.Themes;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.VisualCore.Geometry;
using static System.Math;
using Point = Avalonia.Point;
using Rect = Elvoro.VisualCore.Geometry.Rect;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;
public sealed partial class WorkspaceLayer : CanvasLayer
{
    /// <summary>A directly connectable target under the cursor, overriding the nearest-span proposal.</summary>
    private Focus? HitConnectionPort(double worldX, double worldY, bool outputPort)
    {
        // With no workspace or camera there is nothing to hit, so no port is reported.
        if (Workspace is null || CanvasVm is null) return null;
        // A scene hit at this point suppresses port hits entirely, so the port test runs only
        // where no scene body is under the cursor.
        if (ResolveHit(worldX, worldY, forHover: false, allowSelectedFocusInterior: false).Kind
            == WorkspaceHitKind.Scene)
            return null; // Scene bodies own the pointer in zones where their face overlaps a connector.
        // The hit radius is 16 screen pixels converted to world units. At Scale 2 it is 8 world
        // px, giving a squared radius of 64, and squared distances are compared so no square root
        // is needed.
        double radius = 16.0 / CanvasVm.Scale;
        double hitRadiusSquared = radius * radius;
        return Workspace.GetAllFocuses()
            .Where(focus => !Workspace.IsBackgroundFocus(focus.Id))
            .Where(focus => outputPort || focus.Id != _connectionSource?.Id)
            .Select(focus => (Focus: focus, Port: ConnectionPortCentre(focus, outputPort)))
            .Where(candidate =>
            {
                double deltaX = worldX - candidate.Port.X;
                double deltaY = worldY - candidate.Port.Y;
                return deltaX * deltaX + deltaY * deltaY <= hitRadiusSquared;
            })
            .OrderBy(candidate =>
            {
                double deltaX = worldX - candidate.Port.X;
                double deltaY = worldY - candidate.Port.Y;
                return deltaX * deltaX + deltaY * deltaY;
            })
            .Select(candidate => candidate.Focus)
            .FirstOrDefault();
    }

    private ConnectionCandidate? HitConnectionTarget(double worldX, double worldY)
    {
        if (Workspace is null || CanvasVm is null || _layout is null) return null;
        // 9 screen pixels of slop in world units, applied on all four sides of the header strip
        // tested below.
        double slop = 9.0 / CanvasVm.Scale; // Generous lateral connection slop.
        var target = Workspace.GetAllFocuses()
            .Where(focus => focus.Id != _connectionSource?.Id
                && !Workspace.IsBackgroundFocus(focus.Id))
            .Select(focus => (Focus: focus, Bounds: VisualBoundsOf(focus)))
            .Where(candidate => worldX >= candidate.Bounds.Left - slop
                && worldX <= candidate.Bounds.Right + slop
                && worldY >= candidate.Bounds.Top - slop
                && worldY <= candidate.Bounds.Top + 48 + slop)
            .OrderBy(candidate => Abs(worldY - (candidate.Bounds.Top + 24.0)))
            .FirstOrDefault();
        // The query yields a value tuple, so "no match" shows up as the default tuple with a null
        // Focus rather than a null result.
        if (target.Focus is null) return null;
        // The cursor x is rounded to a whole pixel, mapped to a gap index and passed through
        // SpaceFloor before being used as the merge position.
        int mergeSpace = SpaceFloor(_layout.GapMap.PixelToIndex((int)Math.Round(worldX)));
        // The merge position is kept between Start and Start+Length-16. For Start 32 and Length 64
        // the allowed range is 32..80, so a cursor at index 100 merges at 80.
        mergeSpace = Math.Clamp(mergeSpace, target.Focus.Start, target.Focus.Start + target.Focus.Length - 16);
        return new ConnectionCandidate(target.Focus, mergeSpace);
    }

    internal Point ConnectionSourceGripCentre(Focus focus) => ConnectionSourceGripCentre(VisualBoundsOf(focus));
    private Point ConnectionSourceGripCentre(Rect bounds)
    {
        // The scale is floored at 0.001 so the division below cannot blow up, and a missing camera
        // counts as scale 1.
        double scale = Math.Max(1e-3, CanvasVm?.Scale ?? 1);
        // The grip sits 20 screen px outside the right edge, but never more than 24 world px. At
        // scale 0.5 that is min(40, 24) = 24; at scale 2 it is 10.
        double outward = Math.Min(20.0 / scale, 24.0);
        return new Point(bounds.Right + outward, (bounds.Top + bounds.Bottom) / 2);
    }

    private Point ConnectionPortCentre(Focus focus, bool outputPort)
    {
        var bounds = VisualBoundsOf(focus);
        // Ports sit at Top+24, the same header centre that HitConnectionTarget ranks against, so
        // ports and header hits line up.
        double centreY = bounds.Top + 24.0;
        return new Point(outputPort ? bounds.Right : bounds.Left, centreY);
    }
    private Point ConnectionMergeCentre(Focus focus, int mergeIndex)
    {
        var bounds = VisualBoundsOf(focus);
        // Without a layout there is no gap map, so the merge point falls back to the focus's left
        // edge.
        return new Point(_layout?.GapMap.LeftPx(mergeIndex) ?? bounds.Left,
            bounds.Top + 24.0);
    }
    public void SetPalette(ResourceWorkspacePalette palette)
    {
        _palette = palette;                          // draws pull from the active theme/overlay
        HoverStyle = HoverStyle.Default(palette); // hover colors flow through the renderer seam
        // Tint-style alt-hover renders the hovered body with its OWN flat settings
        // recolored to the theme's hover-border colour (so an actually applied border
        // width / fade / shadow still shows while the layer is hovered).
        AltHoverStyle = HoverStyle with { ColorOverlay = HoverStyle.BorderFill };
        // The compositor only needs a theme refresh when it is active; the immediate-mode path
        // picks up the new palette on the InvalidateVisual below.
        if (CompositorActive)
        {
            OnThemeChangedCompositor();
        }
        InvalidateVisual();
    }

    public HoverStyle AltHoverStyle { get; set; }
    public WorkspaceManager? Workspace
    {
        get => GetValue(WorkspaceProperty);
        set => SetValue(WorkspaceProperty, value);
    }

    public RecycleBin? LibraryRecycleBin { get; set; }

    public override Camera? CanvasVm
    {
        get => GetValue(CanvasVmProperty);
        set => SetValue(CanvasVmProperty, value);
    }
    public bool AnimationsEnabled
    {
        get => GetValue(AnimationsEnabledProperty);
        set => SetValue(AnimationsEnabledProperty, value);
    }
    public WorkspaceTimestampArea ActiveArea
    {
        get => GetValue(ActiveAreaProperty);
        set => SetValue(ActiveAreaProperty, value);
    }

    /// <summary>Union (world px) of every laid-out target — what fits the viewport. Null when nothing is laid out.</summary>
    public Avalonia.Rect? ContentWorldBounds()
    {
        // Returns null both when there is no layout and when the layout has no target bounds.
        var bounds = _layout?.TargetBounds;
        if (bounds is null || bounds.Count <= 0) return null;
        Rect? union = null;
        // Each laid-out rect is folded into a running union, starting from the first one.
        foreach (var r in bounds.Values) union = union is null ? r : union.Value.Union(r);
        if (union is not { } u) return null;
        double w = u.Right - u.Left, h = u.Bottom - u.Top;   // edges are float; the VM/Avalonia side is doubles
        // A union with zero or negative width or height, such as a single zero-width target,
        // yields null instead of an empty rect.
        return (w <= 0 || h <= 0) ? null : new Avalonia.Rect(u.Left, u.Top, w, h);
    }

    public event Action<Elvoro.AppDomain.Workspace.Items.Scenes.Presentation.WorkspaceScene>? SceneEditRequested;

    public void SetAltHoveredItems(IReadOnlyCollection<Guid> ids)
    {
        // The set is replaced, not merged. A null collection just clears it, ending every
        // alt-hover.
        _altHoveredIds.Clear();
        if (ids is not null) foreach (var id in ids) _altHoveredIds.Add(id);
        // Both compositor channels are refreshed before the repaint, so hover and trace effects
        // stay in step with the new id set.
        SendCompositorHover();
        SendTraceEffects();
        InvalidateVisual();
    }

    public event Action<Focus, int, int>? BackgroundFocusResizeCompleted; // focus, newStart, newLength

    /// <summary>
    /// Receives the focus and the proposed start and length; a null result, like a missing
    /// validator, is treated as valid.
    /// </summary>
    internal Func<Focus, int, int, SceneDropValidation>? BackgroundFocusResizeValidator { get; set; }

    internal void BeginBackgroundFocusResize(Focus focus, bool isLeftEdge, int worldX)
    {
        // The target is reported to the compositor as the dragged item for as long as the resize
        // lasts.
        _backgroundFocusResizeTarget = focus;
        SendDragEffect([focus.Id.Value]);
        _backgroundFocusResizeIsLeftEdge = isLeftEdge;
        // The original visual bounds are captured once here; every later ghost keeps their top and
        // bottom and only changes horizontally.
        _backgroundFocusResizeOriginRect = VisualBoundsOf(focus);
        _backgroundFocusResizeNewStart = focus.Start;
        _backgroundFocusResizeNewLength = focus.Length;
        // Hover is switched off for the duration of the resize; ClearBackgroundFocusResize
        // restores it by setting the filter back to null.
        HoverFilter = static _ => false;
        // The memo is reset so results from an earlier resize cannot be reused for this focus.
        _backgroundFocusResizeValidationMemo.Reset();
        // A ghost and a validity result exist from the first frame, before any pointer move.
        UpdateBackgroundFocusResizeGhost(worldX);
    }

    /// <summary>Recalculates the closed-edge proposal and validity for a decor focus-span resize.</summary>
    internal void UpdateBackgroundFocusResizeGhost(int worldX)
    {
        if (_backgroundFocusResizeTarget is null || _layout is null) return;
        var focus = _backgroundFocusResizeTarget;
        // The cursor pixel is converted to a gap index and passed through SpaceFloor.
        int spaceAtCursor = SpaceFloor(_layout.GapMap.PixelToIndex(worldX));
        if (_backgroundFocusResizeIsLeftEdge)
        {
            // When dragging the left edge, the right end stays fixed and the new start is clamped
            // to [0, rightStart-16], so the span is never shorter than 16. Example: Start 32,
            // Length 48 gives rightStart 80; a cursor at 90 gives start 64 and length 16, and a
            // cursor at -5 gives start 0 and length 80.
            int rightStart = focus.Start + focus.Length;
            _backgroundFocusResizeNewStart = Math.Clamp(spaceAtCursor, min: 0, max: rightStart - 16);
            _backgroundFocusResizeNewLength = rightStart - _backgroundFocusResizeNewStart;
        }
        else
        {
            // When dragging the right edge, the start stays fixed and the new right end is at
            // least Start+16, with no upper bound here. Example: Start 32 with the cursor at 20
            // gives length 16.
            int newRightStart = Math.Max(focus.Start + 16, spaceAtCursor);
            _backgroundFocusResizeNewStart = focus.Start;
            _backgroundFocusResizeNewLength = newRightStart - focus.Start;
        }

        int rightEdge = _backgroundFocusResizeNewStart + _backgroundFocusResizeNewLength;
        // Horizontal edges come from the gap map, using the inclusive right pixel of the new end,
        // while the vertical extent is copied from the original bounds.
        _backgroundFocusResizeGhostRect = new Rect(
            _layout.GapMap.LeftPx(_backgroundFocusResizeNewStart),
            _backgroundFocusResizeOriginRect.Top,
            _layout.GapMap.RightInclusivePx(rightEdge),
            _backgroundFocusResizeOriginRect.Bottom);
        // A cache hit fills the validity and reason fields directly. Pointer moves that land on
        // the same start and length never call the validator again.
        if (!_backgroundFocusResizeValidationMemo.TryGet(
            (_backgroundFocusResizeNewStart, _backgroundFocusResizeNewLength),
            out _backgroundFocusResizeIsValid,
            out _backgroundFocusResizeValidationReason))
        {
            var validation = BackgroundFocusResizeValidator?.Invoke(
                focus,
                _backgroundFocusResizeNewStart,
                _backgroundFocusResizeNewLength);
            // With no validator, or a null result, the proposal is valid and its reason reads "not
            // checked".
            _backgroundFocusResizeIsValid = validation?.IsValid ?? true;
            _backgroundFocusResizeValidationReason = validation?.Reason ?? "not checked";
            _backgroundFocusResizeValidationMemo.Store(
                (_backgroundFocusResizeNewStart, _backgroundFocusResizeNewLength),
                _backgroundFocusResizeIsValid,
                _backgroundFocusResizeValidationReason);
        }
        PublishBackgroundFocusResizeDebug();
        InvalidateVisual();
    }

    private void PublishBackgroundFocusResizeDebug()
    {
        // Debug text is built and published only while debug chrome is shown.
        if (!DebugChromeVisible) return;
        SceneDragDebugChanged?.Invoke(
            $"background focus resize\n" +
            $"start={_backgroundFocusResizeNewStart}, length={_backgroundFocusResizeNewLength}, valid={_backgroundFocusResizeIsValid}\n" +
            $"reason: {_backgroundFocusResizeValidationReason}");
    }

    internal void CommitBackgroundFocusResize()
    {
        // An invalid proposal or an unchanged span ends the resize without raising the event, but
        // the state is still cleared.
        if (_backgroundFocusResizeTarget is null || !_backgroundFocusResizeIsValid
            || (_backgroundFocusResizeNewStart == _backgroundFocusResizeTarget.Start
                && _backgroundFocusResizeNewLength == _backgroundFocusResizeTarget.Length))
        {
            ClearBackgroundFocusResize(); return;
        }
        var focus = _backgroundFocusResizeTarget;
        // The values are copied out first because ClearBackgroundFocusResize zeroes them. The
        // event then fires after the layer is already back to idle.
        int newStart = _backgroundFocusResizeNewStart, newLength = _backgroundFocusResizeNewLength;
        ClearBackgroundFocusResize();
        BackgroundFocusResizeCompleted?.Invoke(focus, newStart, newLength);
    }

    private void ClearBackgroundFocusResize()
    {
        // An empty list removes the drag effect that BeginBackgroundFocusResize sent to the
        // compositor.
        SendDragEffect([]);
        _backgroundFocusResizeTarget = null;
        _backgroundFocusResizeIsLeftEdge = false;
        _backgroundFocusResizeOriginRect = default; _backgroundFocusResizeGhostRect = default;
        _backgroundFocusResizeNewStart = _backgroundFocusResizeNewLength = 0;
        // Validity returns to its idle default of true, and the memo is emptied so the next resize
        // starts fresh.
        _backgroundFocusResizeIsValid = true;
        _backgroundFocusResizeValidationReason = "not checked";
        _backgroundFocusResizeValidationMemo.Reset();
        HoverFilter = null; InvalidateVisual();
    }

    public event Action<string>? SceneDragDebugChanged;
    internal bool DebugChromeVisible
    {
        get => _debugChromeVisible;
        set
        {
            // Setting the same value again skips the repaint.
            if (_debugChromeVisible == value) return;
            _debugChromeVisible = value;
            InvalidateVisual();
        }
    }
    // Abandon any in-progress drag without committing.

    internal void CancelDrag()
    {
        // The central drag is cancelled first, then every interaction's state is cleared. The
        // scene drag is cleared with its settle discarded, so nothing from the drag is committed.
        _drag.Cancel();
        ClearDrag(discardSceneSettle: true); ClearResize(); ClearFocusDrag(); ClearBackgroundFocusResize();
        ClearTimestampResize(); ClearTimestampShift(); ClearReasonCardReorder();
    }

    private void ResetDragValidationMemos()
    {
        // Empties all six validation memos, so the next proposal of any interaction is
        // revalidated.
        _sceneDropValidationMemo.Reset();
        _resizeValidationMemo.Reset();
        _focusDropValidationMemo.Reset();
        _backgroundFocusResizeValidationMemo.Reset();
        _timestampResizeValidationMemo.Reset();
        _timestampShiftValidationMemo.Reset();
    }

    /// <summary>Escape cancels the strongest active workspace interaction in priority order: pending connection → drag → idle. Returns whether any state was cancelled.</summary>
    internal bool CancelActiveInteraction()
    {
        // A pending or captured connection is cancelled before any drag is considered, and only
        // the connection is cancelled on this call.
        if (_connectionSource is not null || _connectionPointerCaptured)
        {
            CancelConnectionState();
            return true;
        }
        // Returns false when neither a connection nor a drag is active.
        if (!_drag.IsActive) return false;
        CancelDrag();
        return true;
    }

    public override void HandleCaptureCanceled()
    {
        // Losing pointer capture during a connection also raises FocusConnectionCanceled, which
        // the Escape path in CancelActiveInteraction does not do.
        if (_connectionPointerCaptured)
        {
            CancelConnectionState();
            FocusConnectionCanceled?.Invoke();
            return;
        }
        CancelDrag();
    }

    private (IPen validPen, IPen invalidPen, IBrush invalidFill) DragChromePens(ResourceWorkspacePalette palette)
    {
        // The cached pens are rebuilt when any is missing or when the palette or HoverStyle is a
        // different instance. Comparison is by reference, so an equal but new HoverStyle still
        // triggers a rebuild.
        if (_validDragChromePen is null
            || _invalidDragChromePen is null
            || _invalidDragGhostFill is null
            || !ReferenceEquals(_dragChromePaletteSource, palette)
            || !ReferenceEquals(_dragChromeStyleSource, HoverStyle))
        {
            _validDragChromePen = new ImmutablePen(
                new ImmutableSolidColorBrush(HoverStyle.BorderColor),
                2d);
            _invalidDragChromePen = new ImmutablePen(
                new ImmutableSolidColorBrush(palette.Invalid),
                2d);
            _invalidDragGhostFill = new ImmutableSolidColorBrush(palette.Invalid);
            _dragChromePaletteSource = palette;
            _dragChromeStyleSource = HoverStyle;
        }
        return (_validDragChromePen, _invalidDragChromePen, _invalidDragGhostFill);
    }

    private void DrawFocusSpanGhost(
        DrawingContext ctx,
        Rect worldRect,
        bool isValid,
        double offsetX,
        double offsetY,
        double scale,
        IPen validPen,
        IPen invalidChromePen,
        IBrush invalidChromeFill)
    {
        const double dragGhostCorner = 5.0;
        // Corner radii are given in world units and scaled to the screen. This ghost uses 5 while
        // DrawDragGhost uses 6.
        double cr = dragGhostCorner * scale;
        var chromePen = isValid ? validPen : invalidChromePen;
        var screen = ScreenDraw.ToScreen(worldRect, offsetX, offsetY, scale);
        // _palette is only dereferenced here when called from DrawDragGhost, which has already
        // returned if it is null.
        IBrush fill = isValid ? _palette!.DragGhostFill : invalidChromeFill;
        ctx.DrawRectangle(fill, chromePen, screen, cr, cr);
    }

    internal void DrawDragGhost(DrawingContext ctx, double offsetX, double offsetY, double scale)
    {
        // Nothing is drawn until SetPalette has supplied a palette.
        if (_palette == null) return;
        const double dragGhostCorner = 6.0;
        double cr = dragGhostCorner * scale;
        var (validChromePen, invalidChromePen, invalidChromeFill) = DragChromePens(_palette);

        // Translucent ghosts (55%) with a chrome border. Invalid = red.
        using (ctx.PushOpacity(0.55))
        {
            // chromePen is non-null only when the drop is invalid, which is the only case where
            // the outline below reads it.
            IPen? chromePen = _sceneDropIsValid ? null : invalidChromePen;
            // Scene ghosts are drawn only for Move or Swap cues, except that an invalid drop
            // always shows its ghosts.
            if (_sceneDropCue is SceneDropCue.Move or SceneDropCue.Swap || !_sceneDropIsValid)
            {
                IBrush tint = _sceneDropIsValid ? _palette.DragGhostFill : invalidChromeFill;
                IPen outline = _sceneDropIsValid ? validChromePen : chromePen!;
                for (int i = 0; i < _dragGhostRects.Count; i++)
                {
                    var screen = ScreenDraw.ToScreen(_dragGhostRects[i], offsetX, offsetY, scale);
                    ctx.DrawRectangle(tint, outline, screen, cr, cr);
                }
            }
            // A default rect means no resize ghost has been computed yet, so nothing is drawn.
            if (_resizeScene is not null && _resizeGhostRect != default)
            {
                var pen = _resizeDropIsValid ? validChromePen : invalidChromePen;
                var screen = ScreenDraw.ToScreen(_resizeGhostRect, offsetX, offsetY, scale);
                IBrush fill = _resizeDropIsValid ? _palette.DragGhostFill : invalidChromeFill;
                ctx.DrawRectangle(fill, pen, screen, cr, cr);
            }
            if (_dragFocusItem is not null && _focusDragGhostRect != default)
            {
                DrawFocusSpanGhost(ctx, _focusDragGhostRect, _focusDropIsValid, offsetX, offsetY, scale, validChromePen, invalidChromePen, invalidChromeFill);
            }
            if (_backgroundFocusResizeTarget is not null && _backgroundFocusResizeGhostRect != default)
            {
                DrawFocusSpanGhost(ctx, _backgroundFocusResizeGhostRect, _backgroundFocusResizeIsValid, offsetX, offsetY, scale, validChromePen, invalidChromePen, invalidChromeFill);
            }
            // Timestamp ghosts are drawn with square corners, unlike the rounded scene and focus
            // ghosts.
            if (_timestampResizeTarget is not null && _timestampResizeGhostRect != default)
            {
                var pen = _timestampResizeIsValid ? validChromePen : invalidChromePen;
                var screen = ScreenDraw.ToScreen(_timestampResizeGhostRect, offsetX, offsetY, scale);
                IBrush fill = _timestampResizeIsValid ? _palette.DragGhostFill : invalidChromeFill;
                ctx.DrawRectangle(fill, pen, screen);
            }
            if (_timestampShiftTarget is not null && _timestampShiftGhostRect != default)
            {
                var pen = _timestampShiftIsValid ? validChromePen : invalidChromePen;
                var screen = ScreenDraw.ToScreen(_timestampShiftGhostRect, offsetX, offsetY, scale);
                IBrush fill = _timestampShiftIsValid ? _palette.DragGhostFill : invalidChromeFill;
                ctx.DrawRectangle(fill, pen, screen);
            }
        }

        // These markers are drawn after the opacity scope closes, so they render at full opacity.
        DrawDropIndexMarker(ctx, offsetX, offsetY, scale);
        DrawTimestampShiftInsertionLine(ctx, offsetX, offsetY, scale);

        // New-lane add preview: a horizontal insertion bar on the seam instead of the vertical key seam.
        if (_dragFocusItem is not null
            && _lastFocusDropTarget is { IsNewLane: true } newLaneTarget)
        {
            DrawFocusInsertionBar(ctx, newLaneTarget, offsetX, offsetY, scale);
            return;
        }

        // The landing line uses the hover border colour when valid, the palette's Invalid colour
        // otherwise, and IndianRed only if the palette is null.
        if (_dragFocusItem is not null && _focusDragGhostRect != default)
            DrawLandingLineWorld(ctx, _focusDragGhostRect, offsetX, offsetY, scale, _focusDropIsValid ? HoverStyle.BorderColor : _palette?.Invalid ?? Colors.IndianRed);
    }

    /// <summary>Draws a vertical seam/index line in screen space, extended 6 px above and below.</summary>
    private static void DrawSeamLineScreen(DrawingContext context, double screenX, double screenTop, double screenBottom, Color color)
    {
        // 3px wide line — thicker than the hover border so seams read distinctly from focus outlines.
        var pen = new Pen(new SolidColorBrush(color, 1d), 3.0);
        // The 6 px extension is in screen pixels, so it stays the same size at every zoom level.
        context.DrawLine(pen, new Point(screenX, screenTop - 6), new Point(screenX, screenBottom + 6));
    }

    /// <summary>Symmetric overload taking world coordinates: derives screen endpoints from the viewport transform, then delegates to the canonical screen-space seam primitive.</summary>
    private static void DrawSeamLineWorld(DrawingContext context, double worldX, double worldTop, double worldBottom, double offsetX, double offsetY, double scale, Color color)
    {
        var (screenX, screenTop) = WorldViewport.WorldToScreen(worldX, worldTop, offsetX, offsetY, scale);
        // Only the Y of the bottom point is needed, because its X equals screenX.
        double screenBottom = WorldViewport.WorldToScreen(worldX, worldBottom, offsetX, offsetY, scale).Item2;
        DrawSeamLineScreen(context, screenX, screenTop, screenBottom, color);
    }

    /// <summary>Draws a horizontal landing line at the vertical center of the given screen-space rect — used as per-frame drag feedback.</summary>
    private static void DrawLandingLineScreen(DrawingContext context, Avalonia.Rect screenRect, Color color)
    {
        // The line spans the full screen width of the rect at its vertical midpoint.
        double landingY = (screenRect.Top + screenRect.Bottom) / 2;
        var pen = new Pen(new SolidColorBrush(color, 1d), 3.0);
        context.DrawLine(pen, new Point(screenRect.Left, landingY), new Point(screenRect.Right, landingY));
    }

    /// <summary>Symmetric overload taking a world-space rect: projects it to screen coords, then delegates to the canonical screen-space landing-line primitive.</summary>
    private static void DrawLandingLineWorld(DrawingContext context, Rect worldRect, double offsetX, double offsetY, double scale, Color color)
    {
        DrawLandingLineScreen(context, ScreenDraw.ToScreen(worldRect, offsetX, offsetY, scale), color);
    }

    public event Action<Focus, Lane, Lane, int, Rect>? FocusDragCompleted; // Rect = world drop rect

    public event Action<IReadOnlyList<Focus>, Focus, Lane, Lane, int, Rect>? BackgroundFocusGroupDragCompleted; // Background selection cohort, clicked item, lanes, newStart, world rect

    public event Action<IReadOnlyList<Focus>, Focus, Lane, int, int, Rect>? BackgroundFocusGroupDragCompletedToNewLane; // focuses, clicked item, source lane, newStart, newLaneBeforeIndex, world rect
}
