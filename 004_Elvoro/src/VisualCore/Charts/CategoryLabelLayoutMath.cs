/*
 * Geometry for category-axis labels: whether a label fits its slot unrotated, and the extent of a
 * label rotated about its right-aligned anchor. Sizes pass through Validate, which rejects
 * negative or non-finite values, and angles are in degrees.
 */
namespace Elvoro.VisualCore.Charts;

public static class CategoryLabelLayoutMath
{
    public static bool NeedsAngle(double labelWidth, double slotWidth, double clearance)
    {
        Validate(labelWidth, nameof(labelWidth));
        Validate(slotWidth, nameof(slotWidth));
        Validate(clearance, nameof(clearance));
        // The comparison is strict, so a label plus clearance that exactly fills the slot needs no
        // angle.
        return labelWidth + clearance > slotWidth;
    }

    public static double ProjectedWidth(double width, double height, double angleDegrees)
    {
        Validate(width, nameof(width));
        Validate(height, nameof(height));
        // The angle's sign is dropped, so -30 and 30 degrees give the same extent. For example, a
        // 100 by 20 label at 90 degrees projects to a width of about 20.
        var angle = Math.Abs(angleDegrees) * Math.PI / 180.0;
        return width * Math.Cos(angle) + height * Math.Sin(angle);
    }

    public static double ProjectedHeight(double width, double height, double angleDegrees)
    {
        Validate(width, nameof(width));
        Validate(height, nameof(height));
        var angle = Math.Abs(angleDegrees) * Math.PI / 180.0;
        return width * Math.Sin(angle) + height * Math.Cos(angle);
    }

    public static double RightAlignedLabelBandDepth(
        double width,
        double height,
        double baselinePad,
        double angleDegrees)
    {
        Validate(width, nameof(width));
        Validate(height, nameof(height));
        Validate(baselinePad, nameof(baselinePad));
        if (!double.IsFinite(angleDegrees))
        {
            throw new ArgumentOutOfRangeException(nameof(angleDegrees));
        }

        var angle = angleDegrees * Math.PI / 180.0;
        var sin = Math.Sin(angle);
        var cos = Math.Cos(angle);
        // Here the angle's sign is kept. The clearance is the furthest downward reach among the
        // rotated corners, and it is never below zero. At 0 degrees it is 0, so the depth is
        // height + baselinePad.
        var perpendicularClearance = Math.Max(
            Math.Max(-width * sin - height * cos, -width * sin),
            Math.Max(-height * cos, 0.0));
        return height + baselinePad + perpendicularClearance;
    }

    public static HorizontalLabelBounds RightAlignedHorizontalBounds(
        double width,
        double height,
        double angleDegrees)
    {
        Validate(width, nameof(width));
        Validate(height, nameof(height));
        if (!double.IsFinite(angleDegrees))
        {
            throw new ArgumentOutOfRangeException(nameof(angleDegrees));
        }

        var angle = angleDegrees * Math.PI / 180.0;
        var sin = Math.Sin(angle);
        var cos = Math.Cos(angle);
        // These are the corner offsets relative to the anchor at 0, and the anchor is included in
        // the min and max. For example, a 100-wide label at 0 degrees spans -100 to 0.
        var bottomRight = -width * cos + height * sin;
        var topLeft = -width * cos;
        var bottomLeft = height * sin;
        return new HorizontalLabelBounds(
            Math.Min(Math.Min(bottomRight, topLeft), Math.Min(bottomLeft, 0.0)),
            Math.Max(Math.Max(bottomRight, topLeft), Math.Max(bottomLeft, 0.0)));
    }

    private static void Validate(double value, string parameterName)
    {
        if (!double.IsFinite(value) || value < 0.0)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }
}
