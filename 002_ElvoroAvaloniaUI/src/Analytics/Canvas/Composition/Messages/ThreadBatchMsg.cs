/*
 * Immutable record carrying thread lanes, a scene count and markers; omitted rules, overlay
 * ghosts, overlay label and x-axis groups stay null, OverlaySceneCount and ViewportWidth default
 * to zero, and XStretch to one.
 */
using System.Collections.Generic;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
public sealed record ThreadBatchMsg(
	IReadOnlyList<ThreadLaneSpec> Lanes,
	int SceneCount,
	IReadOnlyList<ThreadMarkerSpec> Markers,
	IReadOnlyList<LineVerticalMarker>? Rules = null,
	IReadOnlyList<ThreadOverlayGhostSpec>? OverlayGhosts = null,
	int OverlaySceneCount = 0,
	string? OverlayLabel = null,
	IReadOnlyList<LineXAxisSpanSpec>? XAxisGroups = null,
	double ViewportWidth = 0,
	double XStretch = 1);
