namespace Elvoro.VisualCore.Geometry;

/// <summary>
/// Pure UX-only layout geometry for the workspace: Focus, Reason cards and
/// connector routing, measured in physical pixels.
/// </summary>
public static class WorkspaceGeometry
{
    public const int BackgroundDisclosureHeight = 48;
    public const int BackgroundSectionGap = 120;
    public const int FocusVerticalPad = 80;
    public const int TimestampHeaderHeight = 72;
    public const int SceneTopPad = 80;
    public const int FocusHeaderHeight = 48;
    public const int FocusHeaderCornerRadius = 5;
    public const int ReasonCardWidth = 152;
    /// <summary>
    /// Minimum horizontal reach of a Reason column's connector arm.
    /// <see cref="ReasonConnectorArmFor"/> widens it for each additional
    /// outgoing connector.
    /// </summary>
    public const int ReasonConnectorArm = 48;
    public const int ReasonGapWidth =
        ReasonCardWidth + 2 * ReasonConnectorArm;

    /// <summary>
    /// The arm grows with the number of outgoing lines: for 5 connectors it is max(48, 5*8+24) =
    /// 64, and zero or one connector keeps the 48 minimum.
    /// </summary>
    public static int ReasonConnectorArmFor(int outgoingCount)
        => Math.Max(ReasonConnectorArm,
            Math.Max(1, outgoingCount) * ConnectorLineWidth + ConnectorRouteSpacing);
    public const int ReasonCardHeight = 88;
    public const int ReasonCardStackGap = 14;
    public const int ConnectorPortSpacing = 12;
    public const int ConnectorPortMaximumOffset = 14;

    public static int ReasonGapWidthFor(int outgoingCount)
        => ReasonCardWidth + 2 * ReasonConnectorArmFor(outgoingCount);

    /// <summary>
    /// Height of a stack of Reason cards, one per connector, separated by
    /// <see cref="ReasonCardStackGap"/>.
    /// </summary>
    public static int ReasonFanHeight(int connectorCount)
        => Math.Max(1, connectorCount) * ReasonCardHeight +
            (Math.Max(1, connectorCount) - 1) * ReasonCardStackGap;

    /// <summary>
    /// Width (physical pixels) of the arrow at the target terminal.
    /// </summary>
    public const double ConnectorTargetArrowWidth = 8;
    public const int ConnectorRouteSpacing = 24;
    public const int ConnectorRouteMaximumOffset = 48;
    public const int ConnectorObstacleClearance = 12;
    public const int ReasonCardFocusClearance = 32;
    /// <summary>
    /// Derived from the route spacing: 24/3 = 8, so the line width follows any change to
    /// ConnectorRouteSpacing.
    /// </summary>
    public const int ConnectorLineWidth = ConnectorRouteSpacing / 3;
    public const int ConnectorRouteCornerRadius = ConnectorRouteSpacing;
    /// <summary>
    /// 24*2 + 8 = 56.
    /// </summary>
    public const int ConnectorEndpointStubLength = ConnectorRouteSpacing * 2 + ConnectorLineWidth;
    public const int ConnectorShelfPitch = ConnectorRouteSpacing;
    public const int ConnectorShelfBandInset = ConnectorRouteSpacing / 2;
    public const int ConnectorSourceCombStep = ConnectorLineWidth;
    public const int ConnectorJogCollapseThreshold = ConnectorRouteSpacing;
    public const int ConnectorEntryJogCollapseReach = ConnectorRouteSpacing + ConnectorPortSpacing;
    public const int ReasonCardPlacementStride =
        ReasonCardHeight + ReasonCardStackGap;

    /// <summary>
    /// Upper bound on the alternate rows searched when placing a Reason card.
    /// </summary>
    public const int ReasonCardPlacementSearchLimit = 64;

    /// <summary>
    /// Maximum horizontal reach of a local connector entry.
    /// </summary>
    public const int ConnectorLocalEntryReach = 256;

    /// <summary>
    /// Pitch between adjacent fan members: preferredPitch, compressed so the
    /// total span never exceeds halfSpan on either side of the midpoint.
    /// </summary>
    private static double CompressedFanSpacing(int count, double preferredPitch, double halfSpan)
    {
        if (count <= 1)
        {
            return 0;
        }

        // For 4 members with pitch 12 and half-span 14: min(12, 28/3 ≈ 9.33) = 9.33, giving
        // offsets of about ±14 and ±4.67.
        return Math.Min(preferredPitch, 2 * halfSpan / (count - 1));
    }

    public static double ConnectorPortOffset(int index, int count)
    {
        if (count <= 1)
        {
            return 0;
        }

        var clampedIndex = Math.Clamp(index, 0, count - 1);
        var portSpacing = CompressedFanSpacing(
            count,
            ConnectorPortSpacing,
            ConnectorPortMaximumOffset);
        // Centres the fan on zero, and an out-of-range index is clamped to the nearest end member;
        // for 3 ports the offsets are -12, 0 and 12.
        return (clampedIndex - (count - 1) / 2d) * portSpacing;
    }

    /// <summary>
    /// Left-entry port offsets, compressed to fit the target box.
    /// </summary>
    public static double ConnectorLeftPortOffset(int index, int count)
    {
        if (count <= 1)
        {
            return 0;
        }

        var clampedIndex = Math.Clamp(index, 0, count - 1);
        var portSpacing = ConnectorLeftPortSpacing(count);
        return (clampedIndex - (count - 1) / 2d) * portSpacing;
    }

    public static double ConnectorLeftPortSpacing(int count)
    {
        const double boxClearance = 15;
        return CompressedFanSpacing(count, ConnectorPortSpacing, boxClearance);
    }

    /// <summary>
    /// Top-entry port offsets, compressed so the group spans at most
    /// <paramref name="halfSpan"/> on either side of its centre.
    /// </summary>
    public static double ConnectorTopPortOffset(
        int index,
        int count,
        double halfSpan)
    {
        if (count <= 1)
        {
            return 0;
        }

        var clampedIndex = Math.Clamp(index, 0, count - 1);
        var portSpacing = ConnectorTopPortSpacing(count, halfSpan);
        return (clampedIndex - (count - 1) / 2d) * portSpacing;
    }

    public static double ConnectorTopPortSpacing(int count, double halfSpan)
        => CompressedFanSpacing(count, ConnectorPortSpacing, halfSpan);

    /// <summary>
    /// Left-entry port Y positions. A single incoming wire stays at the Focus
    /// box center; fan-in prefers route-spacing ticks, compressed to the box's
    /// inner active zone.
    /// </summary>
    public static double[] LeftEntryPortYs(int count, Rect target)
    {
        // A count of zero or less makes the array too short for the index below and throws.
        var ys = new double[count];
        var centerY = target.Top + WorkspaceTargetMetrics.FocusTargetBoxSize / 2d;
        if (count <= 1)
        {
            ys[0] = centerY;
            return ys;
        }

        const int boundaryInset = WorkspaceTargetMetrics.EntryBoundaryInset;
        var activeTop = target.Top + boundaryInset;
        var activeBottom = Math.Max(activeTop, target.Top + WorkspaceTargetMetrics.FocusTargetBoxSize - boundaryInset);
        var activeSpan = activeBottom - activeTop;
        // Preferred pitch is one route spacing, shrunk so the fan fits inside the inset active
        // zone.
        var fanSpan = Math.Min(activeSpan, (count - 1) * ConnectorRouteSpacing);

        // The one-pixel minimum spacing can make the fan wider than the active zone, and then the
        // shifts below are skipped and the fan stays centred.
        var spacing = Math.Max(1.0, fanSpan / (double)(count - 1));
        var actualSpan = spacing * (count - 1);
        var first = centerY - actualSpan / 2.0;
        // Shifts a fan that fits back inside the active zone when the centre is too close to one
        // end.
        if (actualSpan <= activeSpan)
        {
            if (first < activeTop)
            {
                first = activeTop;
            }

            if (first + actualSpan > activeBottom)
            {
                first = activeBottom - actualSpan;
            }
        }

        for (var index = 0; index < count; index++)
        {
            ys[index] = first + index * spacing;
        }

        return ys;
    }

    public static double ConnectorLeftArrowBodyWidth(
        int index,
        int count,
        double cameraScale,
        double casingWidth,
        double preferredBodyWidth,
        double minimumBodyWidth)
    {
        if (count <= 1)
        {
            return preferredBodyWidth;
        }

        var physicalPortSpacing = ConnectorLeftPortSpacing(count) *
            Math.Max(0, cameraScale);
        // A zero or negative camera scale leaves no room, so no body is drawn.
        if (physicalPortSpacing <= 0)
        {
            return 0;
        }

        // The body may use the port spacing that remains after both
        // neighbouring casings.
        var clearBodySpacing = physicalPortSpacing - 2 * casingWidth;
        if (clearBodySpacing >= minimumBodyWidth)
        {
            return Math.Min(preferredBodyWidth, clearBodySpacing);
        }

        // For highly compressed many-port fans the distance between two
        // adjacent ports can be less than casing-to-casing clearance. Then
        // only every n-th port keeps a minimum-width body so that no two
        // retained bodies overlap.
        var independentStride = Math.Max(
            1,
            (int)Math.Ceiling((minimumBodyWidth + 2 * casingWidth) /
                physicalPortSpacing));
        var retainedIndex = Math.Clamp(index, 0, count - 1);
        return retainedIndex % independentStride == 0
            ? minimumBodyWidth
            : 0;
    }

    /// <summary>
    /// Width of a target-side corridor: the terminal
    /// <see cref="ConnectorEndpointStubLength"/> plus one route spacing per
    /// lane beyond the first, plus one port spacing.
    /// </summary>
    public static int ConnectorTargetSeamWidth(int laneCount)
        => ConnectorEndpointStubLength + Math.Max(0, laneCount - 1) * ConnectorRouteSpacing + ConnectorPortSpacing;

    /// <summary>
    /// Width of a Reason fan-in corridor: one route spacing per lane (at
    /// least one), plus one more route spacing.
    /// </summary>
    public static int ConnectorMergeGutterWidth(int laneCount)
        => Math.Max(1, laneCount) * ConnectorRouteSpacing + ConnectorRouteSpacing;

    /// <summary>
    /// Height of a dedicated horizontal shelf band for a given number of
    /// routed passes: <see cref="ConnectorShelfBandInset"/>, plus
    /// <see cref="ConnectorShelfPitch"/> between consecutive passes, plus one
    /// physical pixel.
    /// </summary>
    public static int ConnectorShelfBandHeight(int routeCount)
        => ConnectorShelfBandInset + Math.Max(0, routeCount - 1) * ConnectorShelfPitch + 1;

    /// <summary>
    /// Symmetric vertical offset for the route at <paramref name="index"/>
    /// of <paramref name="count"/>, measured from the shared lane's center.
    /// Compresses the same way <see cref="ConnectorPortOffset"/> does, within
    /// <see cref="ConnectorRouteMaximumOffset"/>.
    /// </summary>
    public static double ConnectorRouteOffset(int index, int count)
    {
        if (count <= 1)
        {
            return 0;
        }

        var clampedIndex = Math.Clamp(index, 0, count - 1);
        var verticalSpacing = CompressedFanSpacing(
            count,
            ConnectorRouteSpacing,
            ConnectorRouteMaximumOffset);
        return (clampedIndex - (count - 1) / 2d) * verticalSpacing;
    }

    /// <summary>
    /// Shrinks <paramref name="footprint"/> by the Space inset on the left,
    /// the vacant remainder of the last Space on the right, and
    /// <paramref name="verticalPad"/> at top and bottom. Returns the footprint
    /// unchanged when the result would be empty.
    /// </summary>
    public static Rect SceneBodyOf(
        Rect footprint,
        int spaceInset,
        int length,
        int spaceLength,
        int pixelPerIndex,
        int verticalPad)
    {
        if (spaceLength <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(spaceLength));
        }

        if (pixelPerIndex <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(pixelPerIndex));
        }

        if (verticalPad < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(verticalPad));
        }

        var leftInset = spaceInset * pixelPerIndex;
        // Pixels from the end of the span to the next Space boundary; the outer modulo turns an
        // exact fit into 0 rather than a full spaceLength.
        var rightInset = ((spaceLength - ((spaceInset + length) % spaceLength)) % spaceLength) * pixelPerIndex;
        var left = footprint.Left + leftInset;
        var right = footprint.Right - rightInset;
        var top = footprint.Top + verticalPad;
        var bottom = footprint.Bottom - verticalPad;
        // A too-small footprint is returned unchanged, never an inverted rectangle.
        return left <= right && top <= bottom ? new Rect(left, top, right, bottom) : footprint;
    }

    /// <summary>
    /// Modulo result in [0, modulus), also for negative values.
    /// </summary>
    public static int NonNegativeModulo(int value, int modulus)
    {
        var remainder = value % modulus;
        // C# % keeps the sign of the dividend, so -3 % 8 is -3; this lifts it to 5. A modulus of
        // zero throws DivideByZeroException.
        return remainder < 0 ? remainder + modulus : remainder;
    }

    /// <summary>
    /// The span [<paramref name="absoluteStart"/>, absoluteStart + length)
    /// snapped outward to whole <paramref name="spaceLength"/> multiples on
    /// both ends, together with the span's offset from the snapped start.
    /// <paramref name="absoluteStart"/> may be negative.
    /// </summary>
    public static (int First, int Past, int Offset) OccupiedSpaceRange(int absoluteStart, int length, int spaceLength)
    {
        var end = absoluteStart + length;
        var first = absoluteStart - NonNegativeModulo(absoluteStart, spaceLength);
        // Rounds the end up to a multiple: with start -3, length 10 and spaceLength 8, first is
        // -8, end is 7, past is 8, and offset is 5.
        var past = end + NonNegativeModulo(-end, spaceLength);
        return (first, past, absoluteStart - first);
    }

    /// <summary>
    /// Whether <paramref name="space"/> lies within the snapped range
    /// [First, Past) of <see cref="OccupiedSpaceRange"/>.
    /// </summary>
    public static bool OccupiesSpace(int absoluteStart, int length, int space, int spaceLength)
    {
        var (first, past, _) = OccupiedSpaceRange(absoluteStart, length, spaceLength);
        // Compares the value of space directly against the snapped bounds, so it must be given in
        // the same units as absoluteStart.
        return space >= first && space < past;
    }
}
