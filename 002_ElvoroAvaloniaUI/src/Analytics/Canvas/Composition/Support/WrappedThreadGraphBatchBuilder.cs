/*
 * Turns groups of thread nodes and their offshoot children into one tree batch for the canvas
 * renderer, plus hit-test data. Build measures each node and offshoot, asks WrappedSpineLayout for
 * centres and routes per group, and stacks the groups downward. It then emits node specs,
 * positions, edges and headers in matching order. LayOutLabelLinks repeats the label layout to
 * place linked text spans, and the returned bounds cover headers, boxes and route points.
 */
using SkiaSharp;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;
using Elvoro.VisualCore.Graph;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

internal static class WrappedThreadGraphBatchBuilder
{
    /// <summary>
    /// The nodes, positions and placements lists grow in lockstep, so a placement's index is the
    /// spec's position in both the node and the position lists.
    /// </summary>
    internal static WrappedThreadBatchBuild Build(IReadOnlyList<WrappedThreadGroupFact> groups, RgbaColor edgeColor, RgbaColor labelColor, string fontFamily, RgbaColor? offshootEdgeColor = null)
    {
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(fontFamily);
        // When every group is empty, an empty batch and default bounds are returned before any
        // font is created.
        if (groups.Count == 0 || groups.All(group => group.Nodes.Count == 0))
            return new WrappedThreadBatchBuild(new TreeBatchMsg(Array.Empty<TreeNodeSpec>(), Array.Empty<TreeEdgeSpec>(), 420, 120, 80, 96, null, false, null), default, Array.Empty<WrappedThreadNodePlacement>(), Array.Empty<WrappedThreadLabelLinkPlacement>());
        using var fonts = new SkiaFontCache(128);
        var nodeFont = fonts.GetFont(fontFamily, 13f, true);
        var nodes = new List<TreeNodeSpec>(); var positions = new List<PointD>(); var edges = new List<TreeEdgeSpec>(); var placements = new List<WrappedThreadNodePlacement>(); var linkPlacements = new List<WrappedThreadLabelLinkPlacement>(); var headers = new List<TreeHeaderSpec>();
        // Fallback colour for offshoot connectors: the offshoot edge colour, or the main edge
        // colour if none is given, at alpha 196.
        var spine = WithAlpha(offshootEdgeColor ?? edgeColor, 196);
        const double offshootSize = 46;
        const int offshootDirection = 3;
        var y = 96d;
        // y is the top of the next group; a title puts its baseline 14 below y and moves the group
        // down by 32.
        foreach (var group in groups.Where(candidate => candidate.Nodes.Count > 0))
        {
            if (!string.IsNullOrWhiteSpace(group.Title))
            {
                headers.Add(new TreeHeaderSpec(group.Title!, new(80, y + 14), labelColor));
                y += 32;
            }
            var boxes = group.Nodes.Select(node => MeasureNodeBox(nodeFont, node.Label)).ToArray();
            var offshootBoxes = group.Nodes.Select(node => node.Offshoots.Select(offshoot => new WrappedSpineChild(MeasureOffshootWidth(nodeFont, offshoot.Label, offshoot.Marker, offshoot.ValenceGlyph), offshootSize)).ToArray()).ToArray();
            var lane = WrappedSpineLayout.Calculate(group.Nodes.Select((_, index) => new WrappedSpineItem(boxes[index].Width, boxes[index].Height, offshootBoxes[index])).ToArray(), y, 80, offshootDirection, 292, 64, 28, 18, 18, 26, 18);
            // Reset for each group, so no spine edge joins one group's last node to the next
            // group's first.
            Guid? previous = null;
            for (var index = 0; index < group.Nodes.Count; index++)
            {
                var node = group.Nodes[index];
                var center = lane.Centers[index];
                // Ids are new on every call and not stable across rebuilds; the fact Id is carried
                // separately in the placement.
                var current = Guid.NewGuid();
                nodes.Add(new TreeNodeSpec(current, node.Label, boxes[index].Width, boxes[index].Height, node.Fill, labelColor));
                positions.Add(center);
                placements.Add(new(nodes.Count - 1, node.Id, false, node.Detail, ToCoreRect(RectD.FromCenter(center, boxes[index].Width, boxes[index].Height))));
                if (previous is { } parent)
                {
                    // Route index - 1 runs from the previous node to this one; a four-point route
                    // is drawn as RightSibling, any other as Forward.
                    var route = lane.SpineRoutes[index - 1];
                    edges.Add(new(Guid.NewGuid(), parent, current, edgeColor, edgeColor, RoutePoints: route, Style: route.Count == 4 ? TreeEdgeStyle.RightSibling : TreeEdgeStyle.Forward));
                }
                previous = current;
                for (var offshootIndex = 0; offshootIndex < node.Offshoots.Count; offshootIndex++)
                {
                    var offshoot = node.Offshoots[offshootIndex];
                    var childCenter = lane.ChildCenters[index][offshootIndex];
                    var childId = Guid.NewGuid();
                    var childWidth = offshootBoxes[index][offshootIndex].Width;
                    var spec = new TreeNodeSpec(childId, offshoot.Label, childWidth, offshootSize, offshoot.Fill, labelColor, 7, 2, offshoot.Marker, offshoot.MarkerColor, offshoot.BorderColor, offshoot.RelationshipAccentColor, offshoot.ValenceGlyph);
                    var rectangle = RectD.FromCenter(childCenter, childWidth, offshootSize);
                    // Link rectangles are stored on the spec for drawing and also as link
                    // placements keyed by node index and link index.
                    var labelLinkRects = LayOutLabelLinks(nodeFont, spec, rectangle, offshoot.LabelLinks);
                    if (labelLinkRects.Count > 0)
                        spec = spec with { LabelLinkRects = labelLinkRects.Select(link => link.Rect).ToArray() };
                    nodes.Add(spec); positions.Add(childCenter);
                    placements.Add(new(nodes.Count - 1, offshoot.Id, true, offshoot.Detail, ToCoreRect(rectangle)));
                    for (var linkIndex = 0; linkIndex < labelLinkRects.Count; linkIndex++)
                        linkPlacements.Add(new(nodes.Count - 1, linkIndex, labelLinkRects[linkIndex].Id, labelLinkRects[linkIndex].Rect));
                    var route = lane.ChildRoutes[index][offshootIndex];
                    // A zero alpha on the offshoot's edge colour is treated as unset, so the spine
                    // colour is used.
                    var connector = offshoot.EdgeColor.A == 0 ? spine : WithAlpha(offshoot.EdgeColor, 196);
                    edges.Add(new(Guid.NewGuid(), current, childId, connector, connector, RoutePoints: route));
                }
            }
            // The next group starts 128 below this lane's reported bottom.
            y = lane.Bottom + 128;
        }
        RectD? bounds = null;
        var labelFont = fonts.GetFont(fontFamily, 14f, false);
        foreach (var heading in headers)
        {
            // The header extent is the label's width in the 14-size font and 14 units of height
            // above the baseline.
            var rect = new RectD(heading.WorldBaseline.X, heading.WorldBaseline.Y - 14, labelFont.MeasureText(heading.Label), 14);
            bounds = bounds?.Union(rect) ?? rect;
        }
        for (var index = 0; index < nodes.Count; index++)
        {
            var rect = RectD.FromCenter(positions[index], nodes[index].Width, nodes[index].Height);
            bounds = bounds?.Union(rect) ?? rect;
        }
        // Route points are added as zero-size rectangles, so bends outside the node boxes still
        // lie within the bounds.
        foreach (var route in edges.SelectMany(edge => edge.RoutePoints ?? Array.Empty<PointD>()))
        {
            var hit = new RectD(route.X, route.Y, 0, 0);
            bounds = bounds?.Union(hit) ?? hit;
        }
        var batch = new TreeBatchMsg(nodes, edges, 420, 120, 80, 96, positions, false, headers);
        return new(batch, ToCoreRect(bounds ?? new(0, 0, 0, 0)), placements, linkPlacements);
    }

    /// <summary>
    /// Returns one rectangle for each overlap of a link span with a rendered line, so a link that
    /// wraps yields several entries with the same id.
    /// </summary>
    private static IReadOnlyList<(Guid Id, Rect Rect)> LayOutLabelLinks(
        SKFont font,
        TreeNodeSpec spec,
        RectD nodeRect,
        IReadOnlyList<WrappedThreadLabelLinkFact>? links)
    {
        if (links is not { Count: > 0 }) return Array.Empty<(Guid Id, Rect Rect)>();

        // 15.34 is 13 × 1.18, the line step MeasureNodeBox uses.
        const double lineHeight = 15.34;
        var layout = TimelineTreeGeometry.LayOutNodeLabel(spec, font);
        var left = nodeRect.X + layout.LeftInset;
        var right = nodeRect.Right - layout.RightInset;
        var centre = (left + right) / 2;
        // Centres the lines vertically; for three lines at centre y 100, top = 100 − 15.34 + 4.55
        // = 89.21, so the baselines are 89.21, 104.55 and 119.89.
        var top = nodeRect.Center.Y - lineHeight * (layout.Lines.Count - 1) / 2 + 4.55;
        var result = new List<(Guid Id, Rect Rect)>();
        var searchFrom = 0;
        for (var lineIndex = 0; lineIndex < layout.Lines.Count; lineIndex++)
        {
            // The trailing ellipsis is stripped so the truncated text can be found in the full
            // label. A line that is not found is skipped, and searchFrom moves only past lines
            // that were found, so repeated text maps to its later occurrence.
            var visibleLine = layout.Lines[lineIndex].TrimEnd('…');
            var lineStart = spec.Label.IndexOf(visibleLine, searchFrom, StringComparison.Ordinal);
            if (lineStart < 0) continue;
            var lineEnd = lineStart + visibleLine.Length;
            var textWidth = font.MeasureText(visibleLine);
            var visibleLeft = centre - textWidth / 2;
            foreach (var link in links)
            {
                // Clips the link to this line; a link at 5 with length 10 on a line covering 0 to
                // 8 gives the segment 5 to 8, offset by the width of the first 5 characters.
                var segmentStart = Math.Max(link.Start, lineStart);
                var segmentEnd = Math.Min(link.Start + link.Length, lineEnd);
                if (segmentStart >= segmentEnd) continue;
                var prefix = visibleLine[..(segmentStart - lineStart)];
                var segment = visibleLine[(segmentStart - lineStart)..(segmentEnd - lineStart)];
                var segmentLeft = visibleLeft + font.MeasureText(prefix);
                var width = font.MeasureText(segment);
                var baseline = top + lineIndex * lineHeight;
                result.Add((link.Id, ToCoreRect(new RectD(segmentLeft, baseline - 13, width, lineHeight))));
            }
            searchFrom = lineEnd;
        }
        return result;
    }

    /// <summary>
    /// Adds 14, plus 25 for a marker and 20 for a valence glyph, to the label width, then clamps
    /// the result to 46..208; a label 100 wide with both gives 159.
    /// </summary>
    private static double MeasureOffshootWidth(SKFont font, string label, TreeNodeMarker marker, string? valenceGlyph) =>
        Math.Clamp(font.MeasureText(label) + 14d + (marker == TreeNodeMarker.None ? 0 : 25) + (valenceGlyph is null ? 0 : 20), 46, 208);

    private static (double Width, double Height) MeasureNodeBox(SKFont font, string label)
    {
        const double maximumTextWidth = 156;
        var lines = TimelineTreeGeometry.WrapLabel(font, label, maximumTextWidth);
        var width = lines.Count == 0 ? 0 : lines.Max(line => (double)font.MeasureText(line));
        // The first line is 13 tall and each further line adds 15.34; three lines give 43.68 and a
        // box height of 61.68, while one line's 31 is raised to 38. An empty wrap gives the
        // minimum box of 118 by 38.
        var height = lines.Count == 0 ? 0 : 13 + (lines.Count - 1) * 13 * 1.18;
        return (Math.Clamp(width + 28, 118, 184), Math.Max(38, height + 18));
    }

    private static RgbaColor WithAlpha(RgbaColor color, byte alpha) => color with { A = alpha };
    /// <summary>
    /// Math.Round rounds halves to even by default, so 2.5 becomes 2; the values passed are the
    /// rounded left, top, right and bottom edges.
    /// </summary>
    private static Rect ToCoreRect(RectD rectangle) => new((int)Math.Round(rectangle.X), (int)Math.Round(rectangle.Y), (int)Math.Round(rectangle.Right), (int)Math.Round(rectangle.Bottom));
}
