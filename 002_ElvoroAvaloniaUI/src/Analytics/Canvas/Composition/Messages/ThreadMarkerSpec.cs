using System.Collections.Generic;

using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>
/// Single declaration of a thread-edit's visual mark on a scene strip of the analytics timeline.
/// Each <see cref="ThreadMomentMarkSpec"/> in <see cref="Moments"/> paints a marker on its consumer scene;
/// all markers at once form one thread of movements across the lane.
///
/// The producer supplies the lane, the anchor scene, the display data (label + colour + ordered markers);
/// the consumer anchors each marker at its consumer scene's left vertical edge across its lane-offset row,
/// across the scene strip's full height. The first marker sits exactly at the anchor scene's left edge.
///
/// Sentinel semantics:
///   - LaneIndex used only by consumer lane-offset lookup; never invalid for declared markers.
///   - SceneIndex is the anchor scene's index — the row of the FIRST moment's mark.
/// </summary>
public readonly record struct ThreadMarkerSpec(
    int LaneIndex,
    int SceneIndex,
    string Label,
    RgbaColor ThreadColor,
    IReadOnlyList<ThreadMomentMarkSpec> Moments);
