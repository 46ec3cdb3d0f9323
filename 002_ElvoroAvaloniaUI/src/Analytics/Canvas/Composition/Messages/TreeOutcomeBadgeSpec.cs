/*
 * Value-type record grouping a world rectangle, an integer count and a colour, compared by value.
 */
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
public readonly record struct TreeOutcomeBadgeSpec(
	Rect WorldRect,
	int Count,
	RgbaColor Color);
