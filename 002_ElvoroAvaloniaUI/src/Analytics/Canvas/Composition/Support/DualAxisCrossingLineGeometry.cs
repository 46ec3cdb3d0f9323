/*
 * Immutable value pairing a datum key and scene label with one line's left and right coordinates.
 */
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

public readonly record struct DualAxisCrossingLineGeometry(
    ChartDatumKey Key,
    string SceneLabel,
    double LeftX,
    double LeftY,
    double RightX,
    double RightY);
