using SkiaSharp;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

/// <summary>
/// Centre-stick banner for the large-graph pause state: a top-centre status pill carrying the
/// message plus a right-side <c>Resume</c> button.
///
/// Geometry contract. World coordinates are in dip with origin at the host top-left and the pill
/// centred horizontally; banner height is <see cref="BannerHeight"/>. When the host is too narrow to
/// fit the full pill with at least <see cref="MinUsableBannerWidth"/> of usable width, every rect
/// is <see cref="SKRect.Empty"/> and the renderer draws nothing.
///
/// Result trace: ResumeButtonRect returns the right cell within the banner; the message cell covers
/// the banner width left of the button.
/// </summary>
public static class GraphPauseView
{
    public const string BannerText = "Large graph · physics paused";
    public const string ResumeText = "Resume";

    private const float BannerWidth = 322f;
    private const float BannerHeight = 34f;
    private const float BannerTopMargin = 16f;
    private const float EdgeClampMargin = 8f;

    private const float PillWidth = 86f;
    private const float PillHeight = 24f;
    private const float PillRightInset = 6f;
    private const float MinUsableBannerWidth = 98f;
    private const float MinUsableBannerHeight = 50f;
    private const float MinCaptionWidth = 40f;

    /// <summary>
    /// Top-centre banner. Returns <see cref="SKRect.Empty"/> when the host's width or height is
    /// smaller than the documented lower bounds — the renderer treats that as "do not paint".
    /// </summary>
    public static SKRect BannerRect(double width, double height)
    {
        // The banner shrinks to the host width minus an 8 dip margin on each side, so a 200 dip
        // host gets a 184 dip banner.
        var bannerWidth = (float)Math.Min(GraphPauseView.BannerWidth, width - 2 * GraphPauseView.EdgeClampMargin);
        // Too narrow a banner or too short a host makes every rect derived from this one empty, so
        // nothing is painted or hit-tested.
        if (bannerWidth < GraphPauseView.MinUsableBannerWidth || height < GraphPauseView.MinUsableBannerHeight)
        {
            return SKRect.Empty;
        }

        var left = (float)Math.Max(GraphPauseView.EdgeClampMargin, (width - bannerWidth) / 2.0);
        // Clamps the centred left edge so the right edge keeps an 8 dip margin; the outer Max
        // keeps the left edge from going below the margin.
        left = (float)Math.Min(left, Math.Max(GraphPauseView.EdgeClampMargin, width - bannerWidth - GraphPauseView.EdgeClampMargin));
        // Top is 16 dip when the host is tall enough; on shorter hosts it moves up so the bottom
        // keeps an 8 dip margin, but never above 8 dip.
        var top = (float)Math.Min(GraphPauseView.BannerTopMargin, Math.Max(GraphPauseView.EdgeClampMargin, height - GraphPauseView.BannerHeight - GraphPauseView.EdgeClampMargin));
        return new SKRect(left, top, left + bannerWidth, top + GraphPauseView.BannerHeight);
    }

    /// <summary>
    /// Right-end <c>Resume</c> button rect. Empty when the banner is empty.
    /// </summary>
    public static SKRect ResumeButtonRect(double width, double height)
    {
        var banner = GraphPauseView.BannerRect(width, height);
        // An empty banner must give an empty button, otherwise the inset arithmetic would yield a
        // real-looking rect near the origin.
        if (banner.Width <= 0f || banner.Height <= 0f)
        {
            return SKRect.Empty;
        }

        // The pill is centred vertically inside the banner: 34 dip banner and 24 dip pill leave 5
        // dip above and below.
        var top = banner.MidY - (GraphPauseView.PillHeight / 2f);
        var left = banner.Right - GraphPauseView.PillRightInset - GraphPauseView.PillWidth;
        return new SKRect(left, top, left + GraphPauseView.PillWidth, top + GraphPauseView.PillHeight);
    }

    /// <summary>
    /// Message cell — the banner minus the Resume button and symmetric padding. Empty when there
    /// is not enough room to draw the label meaningfully.
    /// </summary>
    public static SKRect CaptionRect(double width, double height)
    {
        var banner = GraphPauseView.BannerRect(width, height);
        if (banner.Width <= 0f || banner.Height <= 0f)
        {
            return SKRect.Empty;
        }

        var button = GraphPauseView.ResumeButtonRect(width, height);
        var left = banner.Left + 12f;
        var right = button.Left - 8f;
        // With the minimum 98 dip banner the caption is 98 - 12 - 8 - 6 - 86 = -14 dip, so narrow
        // banners keep the button but drop the caption.
        if (right - left < GraphPauseView.MinCaptionWidth)
        {
            return SKRect.Empty;
        }

        return new SKRect(left, banner.Top, right, banner.Bottom);
    }

    /// <summary>
    /// True when the cursor position (host pixels) falls inside the Resume rect. Mirrors the
    /// renderer's hit-test gating: suppressed when the banner cannot fit.
    /// </summary>
    public static bool HitResume(double screenX, double screenY, double width, double height)
    {
        // Uses the same rect the renderer draws, so clicks are ignored exactly when no button is
        // visible.
        var button = GraphPauseView.ResumeButtonRect(width, height);
        if (button.Width <= 0f || button.Height <= 0f)
        {
            return false;
        }

        // Edges are inclusive on all four sides.
        return screenX >= button.Left && screenX <= button.Right
            && screenY >= button.Top && screenY <= button.Bottom;
    }
}
