using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>
/// One line in a dual-axis crossing chart. The <see cref="ToldPosition"/>
/// is plotted on the left axis (scene order, unitless), and
/// <see cref="StoryTimePosition"/> is plotted on the right axis
/// (total seconds since story start, as Unix-epoch Ticks would be
/// unreadable in the chart — the viewmodel converts Ticks to seconds
/// before constructing this struct).
///
/// <para>
/// Both positions are free to range independently; the renderer
/// rescales each axis to its own min/max so you can read the cause-vs-
/// effect crossing pattern even when Told spans 1..N and StoryTime
/// spans minutes-to-hours. No common ratio is forced between the two
/// scales — that's the whole point of the dual-axis form: the line's
/// slope between the two axes represents the story's Told/StoryTime
/// ratio directly.
/// </para>
/// </summary>
public readonly record struct DualAxisCrossingLineSpec(
    string SceneLabel,
    double ToldPosition,
    double StoryTimePosition,
    RgbaColor LineColor);
