/*
 * Computes the geometry for drawing tree nodes and edges on a timeline canvas: how much space each
 * node's marks reserve, how its label wraps, where its glyph cells sit, and how edges become
 * rounded Skia paths. LayOutNodeLabel is the entry point for labels. It calls NodeLabelInsets and
 * then WrapLabel, which calls Ellipsize when lines must be cut. For edges, AttachmentPolyline
 * clips a route's ends to the node outlines, and TraceRoute turns the point list into cubic
 * segments. LoopbackArc supplies a four-point route that dips below the node area, and the helpers
 * share no state.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using SkiaSharp;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Graph;
using Rect = Avalonia.Rect;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

/// <summary>
/// Holds no fields. The only side effect is TraceRoute appending to the path it is given.
/// </summary>
internal static class TimelineTreeGeometry
{
    /// <summary>
    /// Serves both as the suffix added by Ellipsize and, in LayOutNodeLabel, as the narrowest
    /// column worth wrapping into.
    /// </summary>
    private const string Ellipsis = "…";

    /// <summary>
    /// Computes the horizontal space carried by a node's typed marker, semantic glyph lead and
    /// terminal glyph/outcome marks. They are reserved at the edge of the complete row so a marker
    /// never displaces or clips the authored label text.
    /// </summary>
    public static (double Left, double Right) NodeLabelInsets(TreeNodeSpec spec)
    {
        // Without an override the padding is 14. For example, with a marker and a semantic glyph,
        // left = 14 + 25 + 25 = 64. With a valence glyph and an outcome badge, right = 14 + 20 +
        // 26 = 60.
        var innerPadding = spec.LabelPaddingOverridePx ?? 14d;
        var left = innerPadding
            + (spec.Marker == TreeNodeMarker.None ? 0 : 25)
            + (spec.SemanticGlyph is null ? 0 : 25);
        var right = innerPadding
            + (spec.ValenceGlyph is null ? 0 : 20)
            + (spec.TerminalGlyph is null ? 0 : 22)
            + (spec.OutcomeBadge is null ? 0 : 26);
        return (left, right);
    }

    /// <summary>
    /// Lays out one authored node label once. Layout, rendering and accessibility then consume the
    /// same bounded lines, so a bottleneck or completed provenance state cannot consume the text.
    /// </summary>
    public static NodeLabelLayout LayOutNodeLabel(TreeNodeSpec spec, SKFont font)
    {
        var (left, right) = NodeLabelInsets(spec);
        // This can be zero or negative for narrow nodes with many marks. The check below catches
        // that before wrapping.
        var width = spec.Width - left - right;
        // If the column cannot hold even the ellipsis, no lines are produced. Ellipsize could not
        // fit its suffix there anyway.
        if (width < font.MeasureText(Ellipsis))
        {
            return new NodeLabelLayout(left, right, []);
        }
        return new NodeLabelLayout(left, right, WrapLabel(font, spec.Label, width, spec.MaxLabelLines));
    }

    /// <summary>
    /// The text rectangle between marker, semantic glyph and terminal glyph/badge. Labels remain
    /// centred inside this content box rather than starting beneath a status glyph.
    /// </summary>
    public static RectD NodeLabelColumn(RectD nodeRect, double leftInset, double rightInset)
    {
        // Clamped so insets wider than the node give an empty column instead of a negative width.
        var width = Math.Max(0, nodeRect.Width - leftInset - rightInset);
        return new RectD(nodeRect.X + leftInset, nodeRect.Y, width, nodeRect.Height);
    }

    /// <summary>The 16px semantic-concept cell centred in the lead column.</summary>
    public static RectD NodeSemanticGlyphCell(RectD nodeRect, double horizontalPadding)
    {
        // The cell centre sits 12.5 px past the padding, the middle of a 25 px slot like the ones
        // NodeLabelInsets reserves at the left.
        var cellCenterInset = horizontalPadding + 12.5;
        return RectD.FromCenter(
            new PointD(nodeRect.X + cellCenterInset, nodeRect.Y + (nodeRect.Height / 2d)),
            16d,
            16d);
    }

    /// <summary>The 14px terminal/outcome glyph cell, inset from the node's lower-right corner.</summary>
    public static RectD NodeTerminalGlyphCell(RectD nodeRect, double horizontalPadding)
    {
        var glyphSize = 14d;
        var insetBottom = 4d;
        // With padding 14 the 14 px cell is centred 14 + 4 + 7 = 25 px left of the right edge and
        // 4 + 7 = 11 px above the bottom.
        return RectD.FromCenter(
            new PointD(
                nodeRect.Right - horizontalPadding - insetBottom - (glyphSize / 2d),
                nodeRect.Bottom - insetBottom - (glyphSize / 2d)),
            glyphSize,
            glyphSize);
    }

    public static IReadOnlyList<PointD> LoopbackArc(NodePlacement source, NodePlacement target, RectD nodeBounds)
    {
        var horizontalDistance = Math.Abs(source.Center.X - target.Center.X);
        // The bulge rises from 0 toward 1 as the ends move apart, so the arc height stays between
        // 48 and 420. For a distance of 1500, bulge = 1 − e^−1 ≈ 0.632 and arcHeight ≈ 48 + 235 =
        // 283.
        var bulge = 1 - Math.Exp(-horizontalDistance / 1500);
        var arcHeight = 48 + (372 * bulge);
        // The horizontal run of the arc lies 56 + arcHeight below the bottom of the whole node
        // area, so it clears every node.
        var arcY = nodeBounds.Bottom + 56 + arcHeight;
        return
        [
            source.Center,
            new PointD(source.Center.X + (source.Width / 2) + 90, arcY),
            new PointD(target.Center.X - (target.Width / 2) - 90, arcY),
            target.Center
        ];
    }

    /// <summary>
    /// Writes a learner-readable rounded route using unit tangents along a monotone point sequence.
    /// This preserves straight spine and siding segments while curving every bend consistently.
    /// </summary>
    public static SKPoint TraceRoute(SKPath path, IReadOnlyList<PointD> points, double curveFactor)
    {
        // Needs at least two points, because points[1] is read unconditionally.
        var directions = new PointD[points.Count];
        // The start tangent is forced horizontal, pointing toward the next point's side.
        directions[0] = new PointD(points[1].X >= points[0].X ? 1 : -1, 0);
        for (var index = 1; index < points.Count - 1; index++)
        {
            // An interior tangent follows the chord from the previous point to the next one. If
            // those two coincide, the previous tangent is reused.
            directions[index] = Direction(points[index - 1], points[index + 1], directions[index - 1]);
        }
        directions[^1] = Direction(points[^2], points[^1], directions[^2]);

        path.MoveTo(ToSkPoint(points[0]));
        var endPoint = ToSkPoint(points[^1]);
        for (var index = 0; index < points.Count - 1; index++)
        {
            var start = points[index];
            var end = points[index + 1];
            // The first control point is offset only by the horizontal span, so a purely vertical
            // segment leaves a tangent that starts at its start point. For a horizontal segment
            // from (0,0) to (100,0) with factor 0.5, both controls land at (50,0) and the segment
            // stays straight.
            var horizontalSpan = Math.Abs(end.X - start.X) * curveFactor;
            var pointDistance = Distance(start, end) * curveFactor;
            var firstControl = new PointD(start.X + (directions[index].X * horizontalSpan), start.Y + (directions[index].Y * horizontalSpan));
            var secondControl = new PointD(end.X - (directions[index + 1].X * pointDistance), end.Y - (directions[index + 1].Y * pointDistance));
            // After the loop this holds the final segment's second control point, which is what
            // the method returns.
            endPoint = ToSkPoint(secondControl);
            path.CubicTo(ToSkPoint(firstControl), endPoint, ToSkPoint(end));
        }
        return endPoint;
    }

    private static PointD Direction(PointD from, PointD to, PointD fallback)
    {
        var x = to.X - from.X;
        var y = to.Y - from.Y;
        var length = Math.Sqrt((x * x) + (y * y));
        // A length at or below double.Epsilon is treated as zero, so no division by zero occurs.
        return length <= double.Epsilon ? fallback : new PointD(x / length, y / length);
    }

    private static double Distance(PointD first, PointD second)
    {
        var x = second.X - first.X;
        var y = second.Y - first.Y;
        return Math.Sqrt((x * x) + (y * y));
    }

    private static SKPoint ToSkPoint(PointD point) => new((float)point.X, (float)point.Y);

    public static PointD CubicPointAt(
        PointD start,
        PointD firstControl,
        PointD secondControl,
        PointD end,
        double amount)
    {
        // This is the Bernstein form of a cubic Bézier. Amount 0 gives start and 1 gives end, and
        // at 0.5 the weights are 1/8, 3/8, 3/8 and 1/8.
        var inverse = 1 - amount;
        var startWeight = inverse * inverse * inverse;
        var firstControlWeight = 3 * inverse * inverse * amount;
        var secondControlWeight = 3 * inverse * amount * amount;
        var endWeight = amount * amount * amount;
        return new PointD(
            (start.X * startWeight) + (firstControl.X * firstControlWeight) + (secondControl.X * secondControlWeight) + (end.X * endWeight),
            (start.Y * startWeight) + (firstControl.Y * firstControlWeight) + (secondControl.Y * secondControlWeight) + (end.Y * endWeight));
    }

    /// <summary>
    /// Needs a non-empty route. The box covers only the listed points, not any curve drawn between
    /// them.
    /// </summary>
    public static RectD RouteBounds(IReadOnlyList<PointD> route)
    {
        var left = route[0].X;
        var right = route[0].X;
        var top = route[0].Y;
        var bottom = route[0].Y;
        for (var index = 1; index < route.Count; index++)
        {
            left = Math.Min(left, route[index].X);
            right = Math.Max(right, route[index].X);
            top = Math.Min(top, route[index].Y);
            bottom = Math.Max(bottom, route[index].Y);
        }
        return new RectD(left, top, right - left, bottom - top);
    }

    public static IReadOnlyList<string> WrapLabel(
        SKFont font,
        string label,
        double maximumWidth,
        int? maximumLines = null)
    {
        // Null, empty or whitespace-only labels produce no lines.
        if (string.IsNullOrWhiteSpace(label)) return [];

        // Only spaces split words, and runs of spaces collapse. Tabs and newlines stay inside
        // words.
        var words = label.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        List<string> lines = [];
        var current = string.Empty;

        // Writes to the enclosing current and lines. On return, current holds the word, or the
        // last fragment of a word too wide to fit.
        void AddWordOrFragments(string word)
        {
            if (font.MeasureText(word) <= maximumWidth)
            {
                current = word;
                return;
            }

            // Rare unsplit learner labels still wrap at character boundaries rather than overflowing.
            var fragment = string.Empty;
            foreach (var character in word)
            {
                var candidate = fragment + character;
                // The length guard puts at least one character on each line, even if a single
                // character is wider than the limit.
                if (fragment.Length > 0 && font.MeasureText(candidate) > maximumWidth)
                {
                    lines.Add(fragment);
                    fragment = character.ToString();
                }
                else
                {
                    fragment = candidate;
                }
            }
            current = fragment;
        }

        foreach (var word in words)
        {
            if (current.Length == 0)
            {
                AddWordOrFragments(word);
                continue;
            }

            // Greedy fill: each word joins the current line while the joined text still fits.
            var candidate = current + " " + word;
            if (font.MeasureText(candidate) <= maximumWidth)
            {
                current = candidate;
                continue;
            }

            lines.Add(current);
            current = string.Empty;
            AddWordOrFragments(word);
        }

        if (current.Length > 0) lines.Add(current);

        // A null or non-positive limit means no limit. For example, five lines with a limit of 2
        // keep the first two and ellipsize the second.
        if (maximumLines is > 0 && lines.Count > maximumLines.Value)
        {
            lines.RemoveRange(maximumLines.Value, lines.Count - maximumLines.Value);
            // The last kept line always gets the ellipsis, even when it would have fit untouched.
            lines[^1] = Ellipsize(font, lines[^1], maximumWidth);
        }

        return lines;
    }

    private static string Ellipsize(SKFont font, string line, double maximumWidth)
    {
        var trimmed = line.TrimEnd();
        // Drops one character at a time and trims any exposed trailing spaces. If nothing fits,
        // the result is the ellipsis alone.
        while (trimmed.Length > 0 && font.MeasureText(trimmed + Ellipsis) > maximumWidth)
        {
            trimmed = trimmed[..^1].TrimEnd();
        }
        return trimmed + Ellipsis;
    }

    public static List<PointD> AttachmentPolyline(
        IReadOnlyList<PointD> route,
        NodePlacement source,
        NodePlacement target,
        TreeEdgeStyle style)
    {
        var sourceRect = RectD.FromCenter(source.Center, source.Width, source.Height);
        var targetRect = RectD.FromCenter(target.Center, target.Width, target.Height);
        PointD startPoint;
        PointD endPoint;
        // Orthogonal edges attach at the mid-right of the source and the mid-left of the target,
        // whatever the route's ends are.
        if (style == TreeEdgeStyle.Orthogonal)
        {
            startPoint = new PointD(sourceRect.Right, source.Center.Y);
            endPoint = new PointD(targetRect.X, target.Center.Y);
        }
        else
        {
            // Clips along the ray from the source centre toward the second route point against the
            // rounded outline. If that fails, it falls back to the plain rectangle's exit point,
            // so the route needs at least two points.
            startPoint = GraphConnectorGeometry.TryIntersectRoundedRectangle(sourceRect, TreeAffordanceTheme.NodeCornerRadiusPx, source.Center, route[1], out var requestedStart) ? requestedStart : sourceRect.RayExit(route[1]);
            endPoint = GraphConnectorGeometry.TryIntersectRoundedRectangle(targetRect, TreeAffordanceTheme.NodeCornerRadiusPx, route[^2], target.Center, out var requestedEnd) ? requestedEnd : targetRect.RayExit(route[^2]);
        }

        // Only the first and last route points are replaced, so the polyline has the same count as
        // the route.
        var polyline = new List<PointD>(route.Count) { startPoint };
        for (var index = 1; index < route.Count - 1; index++)
        {
            polyline.Add(route[index]);
        }
        polyline.Add(endPoint);
        return polyline;
    }

    /// <summary>
    /// A whole-row inset plus pre-wrapped, exactly bounded label lines. Storing lines with insets
    /// makes the marker/glyph geometry, text bounds and wrapping decision one immutable source.
    /// </summary>
    public readonly record struct NodeLabelLayout(
        double LeftInset,
        double RightInset,
        IReadOnlyList<string> Lines);
}

/// <summary>
/// Carries one offshoot node's data. Unset colours default to default(RgbaColor), and the optional
/// glyph and link list default to null.
/// </summary>
internal readonly record struct WrappedThreadOffshootFact(
    Guid Id,
    string Label,
    string Detail,
    RgbaColor Fill,
    TreeNodeMarker Marker = TreeNodeMarker.None,
    RgbaColor MarkerColor = default,
    RgbaColor BorderColor = default,
    RgbaColor EdgeColor = default,
    RgbaColor? RelationshipAccentColor = null,
    string? ValenceGlyph = null,
    IReadOnlyList<WrappedThreadLabelLinkFact>? LabelLinks = null);

internal readonly record struct WrappedThreadLabelLinkFact(Guid Id, int Start, int Length);
