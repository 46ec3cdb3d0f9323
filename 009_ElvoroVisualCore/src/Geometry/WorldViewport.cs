namespace Elvoro.VisualCore.Geometry;

/// <summary>
/// Pure mapping between world space and screen pixels. Stateless: every method
/// takes the viewport offset and scale as plain values.
/// </summary>
public static class WorldViewport
{
    public static (double Scale, double OffsetX, double OffsetY) ZoomAt(
        double delta, double screenX, double screenY,
        double scale, double offsetX, double offsetY,
        double stepFactor, double minScale, double maxScale, double minDelta)
    {
        // Any non-positive delta zooms out; only the sign of delta matters.
        var factor = delta > 0 ? stepFactor : 1.0 / stepFactor;
        var newScale = Math.Clamp(scale * factor, minScale, maxScale);
        // Changes smaller than minDelta, including zooming at the clamp limit, leave scale and
        // offsets untouched.
        if (Math.Abs(newScale - scale) < minDelta)
        {
            return (scale, offsetX, offsetY);
        }

        // The world point under the cursor is taken at the old scale and kept at the same screen
        // position under the new one. Example: scale 1, offset 0, cursor 100 zooming to 2 gives
        // offset -100.
        var (worldX, worldY) = ScreenToWorld(screenX, screenY, offsetX, offsetY, scale);
        return (newScale, screenX - worldX * newScale, screenY - worldY * newScale);
    }

    public static (double OffsetX, double OffsetY) OffsetForScaleAt(
        double targetScale, double anchorScreenX, double anchorScreenY, double offsetX, double offsetY, double scale)
    {
        var (worldX, worldY) = ScreenToWorld(anchorScreenX, anchorScreenY, offsetX, offsetY, scale);
        return (anchorScreenX - worldX * targetScale, anchorScreenY - worldY * targetScale);
    }

    /// <summary>
    /// The integer world rectangle covered by a screen of the given size.
    /// Floor/ceil is the overdraw margin.
    /// </summary>
    public static Rect FromScreen(double screenWidth, double screenHeight, double offsetX, double offsetY, double scale)
    {
        var left = (int)Math.Floor(-offsetX / scale);
        var top = (int)Math.Floor(-offsetY / scale);
        var right = (int)Math.Ceiling((screenWidth - offsetX) / scale);
        var bottom = (int)Math.Ceiling((screenHeight - offsetY) / scale);
        // Keeps the rectangle at least one world unit wide and tall when the screen size is zero
        // or tiny.
        right = Math.Max(left + 1, right);
        bottom = Math.Max(top + 1, bottom);
        return new Rect(left, top, right, bottom);
    }

    /// <summary>
    /// The same rectangle grown by a screen-pixel margin: the caller's overscan
    /// so content just off screen is already rendered when a pan or zoom
    /// reveals it. Floored/ceiled like the exact rect, so the overdraw is a
    /// whole number of world cells.
    /// </summary>
    public static Rect FromScreen(
        double screenWidth, double screenHeight,
        double offsetX, double offsetY, double scale,
        double marginScreenPx)
    {
        var exact = FromScreen(screenWidth, screenHeight, offsetX, offsetY, scale);
        // Negative margins count as zero; the pixel margin is rounded up to whole world units, so
        // at scale 4 a 10 px margin is 3 units.
        var marginWorld = (int)Math.Ceiling(Math.Max(0.0, marginScreenPx) / scale);
        if (marginWorld <= 0)
        {
            return exact;
        }

        return new Rect(
            exact.Left - marginWorld, exact.Top - marginWorld,
            exact.Right + marginWorld, exact.Bottom + marginWorld);
    }

    public static (double X, double Y) WorldToScreen(double worldX, double worldY, double offsetX, double offsetY, double scale)
    {
        return (worldX * scale + offsetX, worldY * scale + offsetY);
    }

    public static (double X, double Y) ScreenToWorld(double screenX, double screenY, double offsetX, double offsetY, double scale)
    {
        return ((screenX - offsetX) / scale, (screenY - offsetY) / scale);
    }

    /// <summary>
    /// Smooth-follow target offset for a World Mode follow: recenters
    /// <paramref name="worldX"/>/<paramref name="worldY"/> in the viewport, but
    /// proposes no move while that point is already within the central
    /// dead-zone fraction (0..1) of the viewport — the viewport holds still
    /// until the point drifts out of it. Null = no move needed.
    /// </summary>
    public static (double OffsetX, double OffsetY)? FollowOffset(
        double worldX, double worldY,
        double offsetX, double offsetY, double scale,
        double viewportWidth, double viewportHeight,
        double deadZoneFraction)
    {
        // A zero or negative scale or viewport gives no meaningful screen position, so no move is
        // proposed rather than dividing or centering on nothing.
        if (scale <= 0 || viewportWidth <= 0 || viewportHeight <= 0)
        {
            return null;
        }

        if (deadZoneFraction is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(deadZoneFraction));
        }

        var (screenX, screenY) = WorldToScreen(worldX, worldY, offsetX, offsetY, scale);
        var centerX = viewportWidth / 2;
        var centerY = viewportHeight / 2;
        var halfDeadX = viewportWidth * deadZoneFraction / 2;
        var halfDeadY = viewportHeight * deadZoneFraction / 2;
        // Both axes must be inside the dead zone to hold still; leaving it on either axis
        // recenters both.
        if (Math.Abs(screenX - centerX) <= halfDeadX && Math.Abs(screenY - centerY) <= halfDeadY)
        {
            return null;
        }

        // The proposed offset centers the point fully, not just back to the dead-zone edge.
        return (centerX - worldX * scale, centerY - worldY * scale);
    }

    /// <summary>
    /// World Mode's minimum scale: the scale at which a canvas of
    /// <paramref name="contentWidth"/> world units still spans
    /// <paramref name="minContentDrawnPx"/> drawn pixels, or — if that metric
    /// isn't configured — <paramref name="minContentViewportFraction"/> of
    /// <paramref name="viewportWidth"/>. Falls back to the flat
    /// <paramref name="fallbackMinScale"/> only when neither metric applies.
    /// </summary>
    public static double MinScaleForContent(
        double contentWidth,
        double minContentDrawnPx,
        double viewportWidth,
        double minContentViewportFraction,
        double fallbackMinScale)
    {
        if (contentWidth > 0 && minContentDrawnPx > 0)
        {
            // Example: content 2000 wide and 400 drawn pixels gives a minimum scale of 0.2.
            return minContentDrawnPx / contentWidth;
        }

        if (contentWidth > 0 && viewportWidth > 0 && minContentViewportFraction > 0)
        {
            return viewportWidth * minContentViewportFraction / contentWidth;
        }

        return fallbackMinScale;
    }

    public static double FitScale(
        double contentWidth, double contentHeight,
        double viewportWidth, double viewportHeight,
        double fillFraction, double minScale, double maxScale)
    {
        // A zero content size divides to infinity on that axis, so the other axis decides; both
        // zero makes raw infinite and the result maxScale.
        var raw = Math.Min(viewportWidth / contentWidth, viewportHeight / contentHeight) * fillFraction;
        return Math.Clamp(raw, minScale, maxScale);
    }

    /// <summary>
    /// Per-axis pan clamp: an axis where the content fits the viewport
    /// (including the margin on both sides) is always centered; an axis where
    /// it doesn't is clamped so that at least <paramref name="margin"/> pixels
    /// of content stay visible at each edge.
    /// </summary>
    public static double ClampPanAxis(
        double offset, double worldStart, double worldLength,
        double viewport, double margin, double scale)
    {
        var contentLength = worldLength * scale;
        var worldStartScreen = worldStart * scale;
        // Content that fits with its margins is centered, ignoring the incoming offset.
        if (contentLength + 2 * margin <= viewport)
        {
            return (viewport - contentLength) / 2 - worldStartScreen;
        }

        // hi keeps the content start at least margin pixels from the left or top edge, lo keeps
        // its end margin pixels from the other edge; since content overflows here, lo < hi.
        var hi = margin - worldStartScreen;
        var lo = viewport - margin - (worldStartScreen + contentLength);
        return Math.Clamp(offset, lo, hi);
    }

    /// <summary>
    /// The offset that centers a world rectangle in a viewport (not distorted;
    /// the caller must have picked a uniform scale).
    ///
    /// <paramref name="topAlignPaddingWorld"/> — when given — keeps the
    /// content's top edge at least that many world units below the viewport
    /// top: the vertical offset is the larger of the centered offset and
    /// <c>(padding - contentY) * scale</c>. Without it the offset is always
    /// the centered one.
    /// </summary>
    public static (double OffsetX, double OffsetY) FitOffset(
        double contentX, double contentY, double contentWidth, double contentHeight,
        double viewportWidth, double viewportHeight, double scale,
        double? topAlignPaddingWorld = null)
    {
        var offsetX = viewportWidth / 2 - (contentX + contentWidth / 2) * scale;
        var offsetY = viewportHeight / 2 - (contentY + contentHeight / 2) * scale;
        var centeredOffsetY = offsetY;
        if (topAlignPaddingWorld is { } padding)
        {
            // A larger offset moves content down, so Max only pushes it lower than centered, never
            // higher.
            offsetY = Math.Max((padding - contentY) * scale, centeredOffsetY);
        }
        return (offsetX, offsetY);
    }
}
