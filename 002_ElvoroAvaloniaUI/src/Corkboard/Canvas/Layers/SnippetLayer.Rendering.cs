using Avalonia;
using Avalonia.Media;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Corkboard.ViewModels;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;

namespace Elvoro.AvaloniaUI.Corkboard.Canvas.Layers;

internal sealed partial class SnippetLayer
{
    // Draws overlays that should not be retained as repeatable background effects,
    // including temporary editor exclusions, in-progress authoring affordances,
    // and placement previews.
    private void DrawTransientChrome(DrawingContext context, double scale, double offsetX, double offsetY)
    {
        // Drawn first so every later overlay in this method paints above the exclusion and
        // background-selection marks.
        DrawExcludedGestureItems(context, scale, offsetX, offsetY);
        DrawBackgroundSelection(context, scale, offsetX, offsetY);

        var cornerRadius = 8 * scale;
        // The preview line only shows while a link source is set; it runs from the source edge
        // facing the cursor to the cursor itself.
        var havePreview = IsConnecting && _connectSource is not null;

        if (havePreview)
            DrawConnection(context, SnippetAnchorToward(_connectSource!, _connectCursorWorld), _connectCursorWorld, offsetX, offsetY, scale, _linkPreviewPen);

        // Handles are drawn on the snippet's bounding box.
        var resizeHandleTarget = ResizeHandleTarget;
        // Null whenever more than one snippet is selected, so a group selection never shows
        // handles.
        if (resizeHandleTarget is not null)
            DrawResizeHandles(context, resizeHandleTarget, offsetX, offsetY, scale);

        // Alignment guides are drawn after item chrome and before pointer overlays.
        DrawMoveAlignmentSnapGuide(context, offsetX, offsetY, scale);
        DrawResizeSizeSnapGuide(context, offsetX, offsetY, scale);
        // Background element guides are drawn above snippet chrome
        // so frame/label dragging is not hidden by the frame fill.
        DrawBackgroundSnapGuides(context, offsetX, offsetY, scale);

        if (_isRubberBanding)
        {
            // NormalizedRect orders the two corners, so dragging up or left still gives a
            // positive-size box.
            var sel = ScreenDraw.ToScreen(NormalizedRect(_rubberBandStartWorld, _rubberBandCurrentWorld), offsetX, offsetY, scale);
            context.DrawRectangle(RubberFillBrush, _linkPreviewPen, sel, radiusX: 0, radiusY: 0);
        }

        if (IsPlacingScene && _scenePlacementLiveBounds is { } sceneDrag)
        {
            // A dragged card previews the region it will take.
            context.DrawRectangle(PlaceGhostBrush, _ghostPen, ScreenDraw.ToScreen(sceneDrag, offsetX, offsetY, scale), cornerRadius, cornerRadius);
        }
        else if (IsPlacingScene)
        {
            // The scene ghost is a fixed 160×100 world-unit box centred on the cursor, so it grows
            // and shrinks with zoom.
            var ghostWidth = 160 * scale;
            var ghostHeight = 100 * scale;

            var (cx, cy) = Elvoro.VisualCore.Geometry.WorldViewport.WorldToScreen(_placePreviewWorld.X, _placePreviewWorld.Y, offsetX, offsetY, scale);
            var previewInSnippetScreen = new Rect(cx - ghostWidth / 2, cy - ghostHeight / 2, ghostWidth, ghostHeight);

            context.DrawRectangle(PlaceGhostBrush, _ghostPen, previewInSnippetScreen, cornerRadius, cornerRadius);
        }

        var backgroundKind = _placementTool switch
        {
            CorkboardPlacementTool.Frame => CorkboardBackgroundElementKind.Frame,
            CorkboardPlacementTool.Label => CorkboardBackgroundElementKind.Label,
            _ => (CorkboardBackgroundElementKind?)null,
        };

        // Only the Frame and Label tools reach this block; Scene and None map to null.
        if (backgroundKind is { } placementKind)
        {
            // Background modes are placement tools, not markers: the preview does
            // not depend on whether the cursor is over existing snippets.
            // Frames preview by drag bounds; labels preview their default
            // clickable bounds. Snippet placement ghosts remain snippet-only modes.
            if (_framePlacementLiveBounds is { } framePreview)
            {
                var framePreviewScreen = ScreenDraw.ToScreen(framePreview, offsetX, offsetY, scale);
                context.DrawRectangle(PlaceGhostBrush, _ghostPen, framePreviewScreen, cornerRadius, cornerRadius);
            }
            else if (placementKind == CorkboardBackgroundElementKind.Label &&
                     _backgroundPlacePreviewWorld is { } backgroundPreview)
            {
                // A label has no drag bounds, so its ghost uses the default placement bounds at
                // the hover point and square corners.
                var bounds = BackgroundPlacementBounds(backgroundPreview.X, backgroundPreview.Y);
                var boundsScreen = ScreenDraw.ToScreen(bounds, offsetX, offsetY, scale);
                context.DrawRectangle(PlaceGhostBrush, _ghostPen, boundsScreen, radiusX: 0, radiusY: 0);
            }
        }
    }

    /// <summary>Frames get a faint tint of their body colour; other background elements have no fill.</summary>
    private static Color BackgroundFillFor(CorkboardBackgroundElement element)
    {
        if (element.Kind != CorkboardBackgroundElementKind.Frame)
            return Colors.Transparent;

        var body = BrushCache.ParseColor(element.Color.BodyColor, Colors.Gray);
        // Alpha 20 of 255 is about 8% opacity, keeping the frame body readable behind the
        // snippets. An unparseable colour falls back to gray.
        return Color.FromArgb(20, body.R, body.G, body.B);
    }
}
