using System.Collections.Generic;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

/// <summary>
/// One subject's two frames: <see cref="From"/> is where it is currently displayed, and <see cref="To"/> is where
/// it is going. <see cref="HasFrom"/> and <see cref="HasTo"/> mark whether each side is present.
/// </summary>
public readonly record struct MapTweenSubjectSpec(
    bool HasFrom, MapSubjectSpec From, bool HasTo, MapSubjectSpec To);

/// <summary>
/// A tween frame with one entry per subject. Each entry carries both its displayed
/// (<see cref="MapTweenSubjectSpec.From"/>) and its target (<see cref="MapTweenSubjectSpec.To"/>) positions;
/// the tween runs over the shared clock given by <see cref="StartTicks"/>/<see cref="DurationTicks"/> with
/// <see cref="FadeWindow"/> as the fade window.
/// </summary>
public sealed record MapTweenBatchMsg(
    IReadOnlyList<MapTweenSubjectSpec> Subjects, long StartTicks, long DurationTicks, double FadeWindow);

/// <summary>Clear the pending/active retained tween batch.</summary>
public sealed record ClearMapTweenMsg;

/// <summary>
/// Drop the actor's retained map frame.
/// </summary>
public sealed record DisposeMapFrameMsg;
