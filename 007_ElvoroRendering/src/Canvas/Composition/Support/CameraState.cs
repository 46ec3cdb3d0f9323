/*
 * Holds the most recent camera offset, scale and animation flag and maps world coordinates to
 * screen coordinates with screen = world * Scale + offset. Scale starts at 1 and offsets at 0, so
 * before any message the mapping is the identity.
 */
using SkiaSharp;
using Elvoro.Rendering.Canvas.Composition.Messages;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Rendering.Canvas.Composition.Support;

/// <summary>
/// Last-known camera position.
/// </summary>
public sealed class CameraState
{
    public double OffsetX { get; private set; }
    public double OffsetY { get; private set; }
    public double Scale { get; private set; } = 1.0;
    public bool IsAnimating { get; private set; }

    /// <summary>
    /// A message with a non-finite value or a scale of zero or less is ignored entirely, so the
    /// previous state, including IsAnimating, stays in force.
    /// </summary>
    public void Apply(CameraMsg message)
    {
        if (!double.IsFinite(message.OffsetX)
            || !double.IsFinite(message.OffsetY)
            || !double.IsFinite(message.Scale)
            || message.Scale <= 0)
        {
            return;
        }

        OffsetX = message.OffsetX;
        OffsetY = message.OffsetY;
        Scale = message.Scale;
        IsAnimating = message.IsAnimating;
    }

    /// <summary>
    /// Only the left and top edges get the offset; width and height are just scaled. For example,
    /// Left 10 with Scale 2 and OffsetX 5 gives 25.
    /// </summary>
    public SKRect ScreenRect(Rect world)
    {
        var left = (float)(world.Left * Scale + OffsetX);
        var top = (float)(world.Top * Scale + OffsetY);
        return new SKRect(left, top, left + (float)(world.Width * Scale), top + (float)(world.Height * Scale));
    }

    public SKPoint ScreenPoint(PointD world) => new(
        (float)(world.X * Scale + OffsetX),
        (float)(world.Y * Scale + OffsetY));
}
