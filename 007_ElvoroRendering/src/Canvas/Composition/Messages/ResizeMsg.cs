/*
 * A message record carrying width, height and render scaling as unchecked doubles.
 */
namespace Elvoro.Rendering.Canvas.Composition.Messages;

public sealed record ResizeMsg(double Width, double Height, double RenderScaling);
