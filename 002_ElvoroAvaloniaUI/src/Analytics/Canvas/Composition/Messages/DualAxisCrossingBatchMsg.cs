using System.Collections.Generic;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>
/// Batch of lines sharing the same dual-axis layout: one line per
/// scene-on-the-active-trace, left axis in Told units, right axis in
/// StoryTimeSeconds, each axis independently auto-ranged.
/// Orchestrator for Premise/Structure/TellTwice/DualAxisView.
///
/// <para>
/// Like <see cref="Line2DBatchMsg"/> for samples, this groups many
/// line specs with a single layout so the renderer can:
/// (a) compute per-axis ranges once via
/// <see cref="DualAxisCrossingLayout.Compute"/>,
/// (b) draw many lines without rebuilding the layout N times,
/// (c) let per-scene hue variation ride inside each spec.
/// </para>
///
/// <para>
/// Using identical axis labels and ranges for every line in the
/// batch is deliberate: a dashboard that wants "scene 1 on teal,
/// scene 2 on lavender" submits one batch of two specs. A dashboard
/// that wants "this trace on teal, that trace on lavender" submits
/// two separate batches (one per trace). The primitive doesn't
/// enforce which grouping you pick; that's the orchestrator's call.
/// </para>
/// </summary>
public sealed record DualAxisCrossingBatchMsg(
    IReadOnlyList<DualAxisCrossingLineSpec> Lines,
    string ToldAxisLabel,
    string StoryTimeAxisLabel,
    IReadOnlyList<LineXAxisSpanSpec>? ToldAxisGroups = null);
