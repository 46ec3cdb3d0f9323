/*
 * Bundles an optional thread batch message, which may be null, with a thread timeline layout as
 * one returned value.
 */
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.VisualCore.Analytics;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Presentation;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

internal sealed record AnalyticsThreadBatchBuild(
	ThreadBatchMsg? Batch, ThreadTimelineGeometry.Layout Layout);
