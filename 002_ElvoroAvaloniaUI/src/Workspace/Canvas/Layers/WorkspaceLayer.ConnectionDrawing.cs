/*
 * Draws the connection-gesture overlay on the workspace canvas and hit-tests its endpoint handles.
 * DrawConnectionGesture picks what to draw from layer state: the placement tool, the chosen source
 * focus, whether the source endpoint is being dragged, the hovered merge target and whether its
 * route is available. The helper methods take world coordinates and convert them with the same
 * offset and scale, so ports, cables, outlines and labels line up with the focuses drawn under
 * them. Port and handle sizes are fixed in screen pixels. HitConnectionHandle divides those same
 * pixel sizes by the zoom, so clicks match what is drawn.
 */
using Avalonia;
using Avalonia.Media;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Workspace.Themes;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Collections;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.AppDomain.Workspace.Rendering;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.Workspace.Canvas.Layers;

public sealed partial class WorkspaceLayer : CanvasLayer
{
    /// <summary>
    /// Chooses one of four overlays: the idle hint plus selection handles, output ports on every
    /// focus, the source-endpoint drag preview, or the source port with merge ports and either a
    /// prediction or a rubber cable.
    /// </summary>
    private void DrawConnectionGesture(
        DrawingContext context,
        double offsetX,
        double offsetY,
        double scale)
    {
        if (Workspace == null) return;

        // Outside the connect tool, only the hovered-focus hint and the selected item's handles
        // are drawn.
        if (PlacementTool != WorkspacePlacementTool.ConnectFocus)
        {
            DrawUnarmedConnectionHint(context, offsetX, offsetY, scale);
            DrawEndpointHandles(context, offsetX, offsetY, scale);
            return;
        }

        // Before a source is chosen, each non-background focus shows a hollow output port so the
        // user can pick where to start.
        if (_connectionSource == null)
        {
            foreach (var focus in Workspace.GetAllFocuses()
                .Where(focus => !Workspace.IsBackgroundFocus(focus.Id)))
                DrawConnectionPort(
                    context,
                    ConnectionPortCentre(focus, true),
                    HoverStyle.BorderColor,
                    offsetX,
                    offsetY,
                    scale,
                    false);
            return;
        }

        var source = _connectionSource;
        // While the source endpoint is dragged, merge ports are not drawn; the preview appears
        // only once a preview value exists.
        if (_movingConnectionSourceEndpoint)
        {
            DrawEndpointHandles(context, offsetX, offsetY, scale);
            if (_sourceEndpointPreview is { } endpointPreview)
                DrawSourceEndpointPrediction(context, source, endpointPreview, offsetX, offsetY, scale);
            return;
        }

        // The chosen source is marked with a filled port.
        DrawConnectionPort(
            context,
            ConnectionPortCentre(source, true),
            HoverStyle.BorderColor,
            offsetX,
            offsetY,
            scale,
            true);

        // Each candidate focus gets a hollow port at its start index, so even focuses that are not
        // hovered show a drop point.
        foreach (var focus in Workspace.GetAllFocuses()
                     .Where(focus => !focus.Id.Equals(source.Id) &&
                                     !Workspace.IsBackgroundFocus(focus.Id)))
        {
            DrawConnectionPort(
                context,
                ConnectionMergeCentre(focus, focus.Start),
                HoverStyle.BorderColor,
                offsetX,
                offsetY,
                scale,
                false);

            // Only the focus currently targeted gets the full row of merge ports, one every 16
            // index units from Start up to Start + Length exclusive; Start 32 and Length 40 give
            // ports at 32, 48 and 64.
            if (_connectionTarget != null &&
                _connectionTarget.Focus.Id.Equals(focus.Id))
                for (var i = focus.Start; i < focus.Start + focus.Length; i += 16)
                {
                    // A port is drawn filled only when its index equals the target's MergeIndex,
                    // so a MergeIndex that is not on the 16-step grid from Start fills none.
                    var selectedMerge = _connectionTarget != null &&
                                        _connectionTarget.Focus.Id.Equals(focus.Id) &&
                                        _connectionTarget.MergeIndex == i;
                    // Only the selected port turns the invalid colour; the other ports keep the
                    // hover colour even when the target is invalid.
                    var invalidMerge = selectedMerge && _connectionTarget is not { IsValid: true };
                    var color = invalidMerge ? _palette?.Invalid ?? Colors.IndianRed : HoverStyle.BorderColor;
                    DrawConnectionPort(
                        context,
                        ConnectionMergeCentre(focus, i),
                        color,
                        offsetX,
                        offsetY,
                        scale,
                        selectedMerge);
                }
        }

        // A full prediction needs both a target and an available route; otherwise the cable simply
        // follows the cursor.
        if (_connectionTarget != null && !_connectionPreviewRouteUnavailable)
        {
            DrawConnectionPrediction(context, source, _connectionTarget, offsetX, offsetY, scale);
            return;
        }

        DrawConnectionRubberCable(
            context,
            ConnectionPortCentre(source, true),
            _connectionCursorWorld,
            offsetX,
            offsetY,
            scale,
            HoverStyle.BorderColor);
    }

    /// <summary>
    /// Shows a single output port on the hovered focus, as a hint that it can be connected. The
    /// hint is skipped when fewer than two focuses exist, because there would be nothing to connect
    /// to, and it is skipped for background focuses.
    /// </summary>
    private void DrawUnarmedConnectionHint(
        DrawingContext context,
        double offsetX,
        double offsetY,
        double scale)
    {
        if (Workspace == null || Workspace.GetAllFocuses().Count < 2 ||
            _hoveredItem is not Focus focus ||
            Workspace.IsBackgroundFocus(focus.Id))
            return;

        DrawConnectionPort(
            context,
            ConnectionPortCentre(focus, true),
            HoverStyle.BorderColor,
            offsetX,
            offsetY,
            scale,
            false);
    }

    /// <summary>
    /// Draws up to two handles for the current selection: the source resize grip on a selected
    /// focus's first outgoing connection, and the target port of a selected connection. A handle is
    /// filled when it is the selected handle kind.
    /// </summary>
    private void DrawEndpointHandles(
        DrawingContext context,
        double offsetX,
        double offsetY,
        double scale)
    {
        // While a gesture-scoped hover is active, the handles are hidden.
        if (GestureScopedHoverActive) return;

        if (SelectedFocusSourceResize() is { } resize)
            DrawSourceResizeHandle(
                context,
                ConnectionSourceGripCentre(resize.Branch),
                HoverStyle.BorderColor,
                offsetX,
                offsetY,
                scale,
                _selectedConnectionHandle == ConnectionHandleKind.Source);

        if (SelectedConnectionTarget() is { } selected)
            DrawConnectionPort(
                context,
                ConnectionMergeCentre(selected.Target, selected.Connection.MergeIndexIn(selected.Target)),
                HoverStyle.BorderColor,
                offsetX,
                offsetY,
                scale,
                _selectedConnectionHandle == ConnectionHandleKind.Target);
    }

    /// <summary>
    /// Port glyph: a ring with a 7 px radius and a 2 px stroke, and a 2.25 px centre dot. The
    /// ring's inside is solid when filled, otherwise the same colour at alpha 48. Sizes are in
    /// screen pixels, so they stay the same at any zoom.
    /// </summary>
    private static void DrawConnectionPort(
        DrawingContext context,
        Point worldCentre,
        Color color,
        double offsetX,
        double offsetY,
        double scale,
        bool filled)
    {
        var centre = ToScreenPoint(worldCentre, offsetX, offsetY, scale);
        var brush = new SolidColorBrush(color);
        const double radius = 7;
        context.DrawEllipse(
            filled ? brush : new SolidColorBrush(Color.FromArgb(48, color.R, color.G, color.B)),
            new Pen(brush, 2),
            centre,
            radius,
            radius);
        context.DrawEllipse(brush, null, centre, 2.25, 2.25);
    }

    /// <summary>
    /// Draws a 28 by 16 screen-pixel pill whose corner radius is half its height, so both ends are
    /// fully round. Its fill alpha is 112 when selected and 56 otherwise.
    /// </summary>
    private static void DrawSourceResizeHandle(
        DrawingContext context,
        Point worldCentre,
        Color color,
        double offsetX,
        double offsetY,
        double scale,
        bool filled)
    {
        var centre = ToScreenPoint(worldCentre, offsetX, offsetY, scale);
        var brush = new SolidColorBrush(color);
        var fill = new SolidColorBrush(Color.FromArgb(filled ? (byte)112 : (byte)56, color.R, color.G, color.B));
        const double width = 28;
        const double height = 16;
        var rect = new Avalonia.Rect(centre.X - width / 2, centre.Y - height / 2, width, height);
        var radius = height / 2;
        var pen = new Pen(brush, 2);
        context.DrawRectangle(fill, pen, rect, radius, radius);

        // Two chevrons, each set 4 px in from an end, point outward to show that the endpoint can
        // be dragged left or right.
        const double inset = 4;
        const double arrowLength = 4;
        const double arrowHalfWidth = 3;
        var left = rect.Left + inset;
        var right = rect.Right - inset;
        context.DrawLine(pen, new Point(left + arrowLength, centre.Y - arrowHalfWidth), new Point(left, centre.Y));
        context.DrawLine(pen, new Point(left, centre.Y), new Point(left + arrowLength, centre.Y + arrowHalfWidth));
        context.DrawLine(pen, new Point(right - arrowLength, centre.Y - arrowHalfWidth), new Point(right, centre.Y));
        context.DrawLine(pen, new Point(right, centre.Y), new Point(right - arrowLength, centre.Y + arrowHalfWidth));
    }

    /// <summary>
    /// Draws a dashed cubic Bezier, 6 px on and 3 px off, from the source port to a free world
    /// point. The control points are computed in world space and converted together with the
    /// endpoints, so the curve keeps its shape at any zoom.
    /// </summary>
    private void DrawConnectionRubberCable(
        DrawingContext context,
        Point fromWorld,
        Point toWorld,
        double offsetX,
        double offsetY,
        double scale,
        Color color)
    {
        var (control1, control2) =
            ConnectionAnchorMath.PreviewBezierControls(fromWorld, toWorld);
        var geometry = new StreamGeometry();
        using (var geometryContext = geometry.Open())
        {
            // The figure is started unfilled and ended open, so the curve is only stroked.
            geometryContext.BeginFigure(ToScreenPoint(fromWorld, offsetX, offsetY, scale), false);
            geometryContext.CubicBezierTo(
                ToScreenPoint(control1, offsetX, offsetY, scale),
                ToScreenPoint(control2, offsetX, offsetY, scale),
                ToScreenPoint(toWorld, offsetX, offsetY, scale),
                true);
            geometryContext.EndFigure(false);
        }

        var pen = new Pen(new SolidColorBrush(color), 2)
        {
            DashStyle = new DashStyle(new[] { 6d, 3d }, 0)
        };
        context.DrawGeometry(null, pen, geometry);
    }

    /// <summary>
    /// Previews moving a source focus's end: it outlines the proposed bounds, shades the strip
    /// between the old and new right edges, and draws a boundary line at the new edge with a grip
    /// and a label above it.
    /// </summary>
    private void DrawSourceEndpointPrediction(
        DrawingContext context,
        Focus source,
        SourceEndpointPreview preview,
        double offsetX,
        double offsetY,
        double scale)
    {
        var sourceBounds = VisualBoundsOf(source);
        var color = preview.IsValid
            ? HoverStyle.BorderColor
            : _palette?.Invalid ?? Colors.IndianRed;
        var pen = new Pen(new SolidColorBrush(color), 2 );
        context.DrawRectangle(
            null,
            pen,
            ScreenDraw.ToScreen(preview.Bounds, offsetX, offsetY, scale),
            5 * scale,
            5 * scale);

        // The strip is drawn only when the right edge actually moves.
        if (preview.Bounds.Right != sourceBounds.Right)
        {
            var removedLeft = Math.Min(
                preview.Bounds.Right,
                sourceBounds.Right);
            var removedRight = Math.Max(
                preview.Bounds.Right,
                sourceBounds.Right);
            var removedRect = ScreenDraw.ToScreen(
                new Elvoro.VisualCore.Geometry.Rect(
                    removedLeft,
                    sourceBounds.Top,
                    removedRight,
                    sourceBounds.Bottom),
                offsetX,
                offsetY,
                scale);
            // Shrinking draws a removed-area style; growing tints the added strip at 22% opacity.
            // For example, an old right edge of 300 and a preview edge of 260 shade 260–300 as
            // removed.
            if (preview.Bounds.Right < sourceBounds.Right)
                DrawRemovedAreaPreview(context, removedRect, color);
            else
                context.DrawRectangle(
                    new SolidColorBrush(WithOpacity(color, 0.22)),
                    null,
                    removedRect,
                    0,
                    0);
        }

        // Converts the top and bottom of the new right edge to screen space for the vertical
        // boundary line.
        var (boundaryX, top) = WorldViewport.WorldToScreen(
            preview.Bounds.Right,
            preview.Bounds.Top,
            offsetX,
            offsetY,
            scale);
        var boundaryBottomY = WorldViewport.WorldToScreen(
            preview.Bounds.Right,
            preview.Bounds.Bottom,
            offsetX,
            offsetY,
            scale).Y;
        context.DrawLine(
            pen,
            new Point(boundaryX, top),
            new Point(boundaryX, boundaryBottomY));
        DrawSourceResizeHandle(context,
            ConnectionSourceGripCentre(preview.Bounds), color, offsetX, offsetY, scale, true);
        // A valid preview labels the old and proposed end spaces; an invalid one shows the
        // preview's reason instead.
        DrawConnectionLabelText(
            context,
            preview.IsValid
                ? SourceEndpointPredictionLabel(source, preview.EndIndex)
                : preview.Reason,
            preview.IsValid,
            boundaryX,
            top,
            scale);
    }

    /// <summary>
    /// Previews the connection to a merge target: a tinted band over the top 48 world units of the
    /// target, a vertical rope at the merge gap, and a label above the rope.
    /// </summary>
    private void DrawConnectionPrediction(
        DrawingContext context,
        Focus source,
        ConnectionTarget target,
        double offsetX,
        double offsetY,
        double scale)
    {
        // The gap map from the layout is needed to place the rope, so nothing is drawn without a
        // layout.
        if (_layout == null) return;
        var targetBounds = VisualBoundsOf(target.Focus);
        var color = target.IsValid
            ? HoverStyle.BorderColor
            : _palette?.Invalid ?? Colors.IndianRed;
        var pen = new Pen(new SolidColorBrush(color), 2);
        var outlineRect = ScreenDraw.ToScreen(
            new Elvoro.VisualCore.Geometry.Rect(
                targetBounds.Left,
                targetBounds.Top,
                targetBounds.Right,
                targetBounds.Top + 48),
            offsetX,
            offsetY,
            scale);
        // The band fill is the outline colour at 14% opacity, so the focus's content stays visible
        // underneath.
        context.DrawRectangle(
            new SolidColorBrush(WithOpacity(color, 0.14)),
            pen,
            outlineRect,
            5 * scale,
            5 * scale);

        // The rope's x position comes from the left edge of the gap at the merge index.
        var mergeX = _layout.GapMap.LeftPx(target.MergeIndex);
        var sourceBounds = VisualBoundsOf(source);
        // The rope spans from the higher top to the lower bottom of the two focuses, so it always
        // crosses both of them.
        var top = Math.Min(sourceBounds.Top, targetBounds.Top);
        var bottom = Math.Max(sourceBounds.Bottom, targetBounds.Bottom);
        var (boundaryX, ropeTopY) = WorldViewport.WorldToScreen(
            mergeX,
            top,
            offsetX,
            offsetY,
            scale);
        var ropeBottomY = WorldViewport.WorldToScreen(
            mergeX,
            bottom,
            offsetX,
            offsetY,
            scale).Y;
        context.DrawLine(
            pen,
            new Point(boundaryX, ropeTopY),
            new Point(boundaryX, ropeBottomY));
        DrawConnectionLabelText(
            context,
            target.IsValid
                ? ConnectionPredictionLabel(source, target.Focus)
                : target.Reason,
            target.IsValid,
            boundaryX,
            ropeTopY,
            scale);
    }

    /// <summary>
    /// Draws a single-line label pill centred on the boundary x and placed above it. The text is 12
    /// px times scale and is trimmed with an ellipsis beyond 360 px times scale.
    /// </summary>
    private void DrawConnectionLabelText(
        DrawingContext context,
        string text,
        bool isValid,
        double boundaryScreenX,
        double boundaryScreenTop,
        double scale)
    {
        var color = isValid
            ? HoverStyle.BorderColor
            : _palette?.Invalid ?? Colors.IndianRed;
        var brush = new SolidColorBrush(color);
        var formattedText = new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            Typeface.Default,
            12 * scale,
            brush)
        {
            MaxTextWidth = 360 * scale,
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis
        };
        var paddingX = 8 * scale;
        var paddingY = 4 * scale;
        var width = formattedText.Width + paddingX * 2;
        var height = formattedText.Height + paddingY * 2;
        // The pill's bottom sits 6 px times scale above the given top. For example, at scale 1 a
        // text 100 px wide gives a pill 116 px wide starting 58 px left of the boundary.
        var rect = new Avalonia.Rect(
            boundaryScreenX - width / 2,
            boundaryScreenTop - height - 6 * scale,
            width,
            height);
        context.DrawRectangle(
            new SolidColorBrush(HoverStyle.BorderFill),
            new Pen(brush, scale),
            rect,
            5 * scale,
            5 * scale);
        context.DrawText(
            formattedText,
            new Point(rect.Left + paddingX, rect.Top + paddingY));
    }

    /// <summary>
    /// Builds a label with the source name, then an arrow, then the target name.
    /// </summary>
    private static string ConnectionPredictionLabel(Focus source, Focus target)
    {
        var otherName = FocusLabel(source);
        var targetName = FocusLabel(target);
        return $"{otherName} → {targetName}";
    }

    /// <summary>
    /// Space numbers come from integer division by 16 plus one. For example, Start 16 with Length
    /// 40 ends at 56, which is space 4, and a proposed end of 80 is space 6.
    /// </summary>
    private static string SourceEndpointPredictionLabel(Focus source, int proposedEndIndex)
    {
        var oldSurface = source.Start + source.Length;
        var oldSpaces = oldSurface / 16 + 1;
        var proposedSpaces = proposedEndIndex / 16 + 1;
        return $"{FocusLabel(source)} ends at space {oldSpaces} → space {proposedSpaces}";
    }

    /// <summary>
    /// Uses the focus's concept when it has non-blank text; otherwise it falls back to the type
    /// followed by "branch".
    /// </summary>
    private static string FocusLabel(Focus focus)
    {
        if (!string.IsNullOrWhiteSpace(focus.Concept)) return focus.Concept;
        return $"{focus.Type} branch";
    }

    /// <summary>
    /// Wraps the world-to-screen tuple in an Avalonia point for drawing calls.
    /// </summary>
    private static Point ToScreenPoint(Point world, double offsetX, double offsetY, double scale)
    {
        var (screenX, screenY) = WorldViewport.WorldToScreen(world.X, world.Y, offsetX, offsetY, scale);
        return new Point(screenX, screenY);
    }

    /// <summary>
    /// Hit-tests the two selection handles at a world point. Screen-pixel sizes plus a 9 px margin
    /// are divided by the zoom, so at scale 2 the grip accepts points within 11.5 world units
    /// horizontally and 8.5 vertically of its centre.
    /// </summary>
    internal ConnectionHandleHit? HitConnectionHandle(double worldX, double worldY)
    {
        // Without a canvas view model the zoom is taken as 1.
        var scale = CanvasVm?.Scale ?? 1;
        const double extraHitScreenPixels = 9;
        var hits = new List<ConnectionHandleHit>(2);
        if (SelectedFocusSourceResize() is { } resize)
        {
            var centre = ConnectionSourceGripCentre(resize.Branch);
            const double halfWidth = 14;
            const double halfHeight = 8;
            var handleWidth = (halfWidth + extraHitScreenPixels) / scale;
            var handleHeight = (halfHeight + extraHitScreenPixels) / scale;
            // The grip uses a rectangular test that matches its pill shape; the target port uses a
            // circular one.
            if (Math.Abs(worldX - centre.X) <= handleWidth &&
                Math.Abs(worldY - centre.Y) <= handleHeight)
                hits.Add(new ConnectionHandleHit(
                    resize.Outgoing,
                    ConnectionHandleKind.Source,
                    centre));
        }

        if (SelectedConnectionTarget() is { } selected)
        {
            var centre = ConnectionMergeCentre(
                selected.Target,
                selected.Connection.MergeIndexIn(selected.Target));
            var handleRadius = (7 + extraHitScreenPixels) / scale;
            if (SquaredDistance(worldX, worldY, centre) <= handleRadius * handleRadius)
                hits.Add(new ConnectionHandleHit(
                    selected.Connection,
                    ConnectionHandleKind.Target,
                    centre));
        }

        // When both handles are hit, the one whose centre is nearer wins; null is returned when
        // neither is hit.
        return hits
            .Select(candidate => (Candidate: candidate,
                Distance: SquaredDistance(worldX, worldY, candidate.Centre)))
            .OrderBy(candidate => candidate.Distance)
            .Select(candidate => (ConnectionHandleHit?)candidate.Candidate)
            .FirstOrDefault();
    }

    /// <summary>
    /// Offers a source resize only when exactly one focus is selected, that focus is found and is
    /// not a background focus, and it has at least one outgoing connection. The first outgoing
    /// connection is the one used.
    /// </summary>
    internal (Focus Branch, FocusConnect Outgoing)? SelectedFocusSourceResize()
    {
        if (Workspace == null || _selectedFocusIds.Count != 1) return null;
        var branch = Workspace.FindFocus(_selectedFocusIds.First());
        if (branch == null || Workspace.IsBackgroundFocus(branch.Id)) return null;
        return branch.Outgoing.Items.Count == 0 ? null : (branch, branch.Outgoing.Items[0]);
    }

    /// <summary>
    /// Returns null when no connection is selected, or when the connection or its target focus can
    /// no longer be found in the workspace.
    /// </summary>
    private (FocusConnect Connection, Focus Target)? SelectedConnectionTarget()
    {
        if (_selectedConnectionId is not { } connectionId)
            return null;
        var connection = Workspace?.FindConnect(connectionId);
        if (connection == null)
            return null;
        var targetFocus = Workspace?.FindFocus(connection.ToId);
        return targetFocus == null ? null : (connection, targetFocus);
    }

    /// <summary>
    /// Squared distance avoids a square root; callers compare it with a squared radius or use it
    /// only for ordering.
    /// </summary>
    private static double SquaredDistance(double worldX, double worldY, Point centre)
    {
        var x = worldX - centre.X;
        var y = worldY - centre.Y;
        return x * x + y * y;
    }

    /// <summary>
    /// Hit-tests output ports by delegating with the flag set to true, the same value the drawing
    /// code passes when placing output ports.
    /// </summary>
    public Focus? HitOutputConnectionPort(double worldX, double worldY)
    {
        return HitConnectionPort(worldX, worldY, true);
    }
}
