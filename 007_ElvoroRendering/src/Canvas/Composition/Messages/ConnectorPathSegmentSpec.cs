/*
 * Immutable connector segment given by a start point, two control points and an end point; the
 * fractions default to 0 and 1.
 */
namespace Elvoro.Rendering.Canvas.Composition.Messages;

public readonly record struct ConnectorPathSegmentSpec(
    double StartX,
    double StartY,
    double Control1X,
    double Control1Y,
    double Control2X,
    double Control2Y,
    double EndX,
    double EndY,
    double StartFraction = 0.0,
    double EndFraction = 1.0);
