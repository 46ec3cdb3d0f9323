/*
 * Immutable record carrying camera offset, scale and an animating flag that defaults to false.
 */
namespace Elvoro.Rendering.Canvas.Composition.Messages;

public sealed record CameraMsg(
    double OffsetX,
    double OffsetY,
    double Scale,
    bool IsAnimating = false);
