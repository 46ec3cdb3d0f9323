/*
 * A value-equal struct holding two floats, FracLeft and FracRight, with no range checks.
 */
namespace Elvoro.Rendering.Canvas.Composition.Messages;

public readonly record struct SceneSlice(float FracLeft, float FracRight);
