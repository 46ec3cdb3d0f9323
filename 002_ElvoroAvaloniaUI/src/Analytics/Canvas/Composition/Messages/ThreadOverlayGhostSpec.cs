/*
 * Value-type record tying one colour to a lane index and scene index pair.
 */
using Elvoro.VisualCore.Color;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
public readonly record struct ThreadOverlayGhostSpec(
	int LaneIndex,
	int SceneIndex,
	RgbaColor Color);
