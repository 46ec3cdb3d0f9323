using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Workspace.Rendering.Core;

public readonly record struct TransitionPlan(Rect From, Rect To, bool Fade, double DurationMs, double DelayMs, CurveKind Curve = CurveKind.Standard);


public static class TransitionPlanner
{
	/// <summary>describes how a newly-placed item should arrive: zoom out from a tight anchor (the parent's handle), fading in; or glide into a refreshed position.</summary>
	public static TransitionPlan Plan(Rect currentBounds,
									  Rect targetBounds,
									  Entrance? entrance,
									  CurveKind curve = CurveKind.Standard)
	{
		// An explicit entrance takes priority over the current bounds.
		if (entrance is { } enter)
		{
			// Without an anchor, the item zooms from its own target rectangle.
			var anchor = enter.Anchor ?? targetBounds;
			var from = AnimMath.ScaleFromCenter(anchor, enter.FromScale);
			// A missing or non-positive duration falls back to 280 ms.
			return new TransitionPlan(from, targetBounds, enter.Fade, DurationMs: enter.DurationMs is > 0 ? enter.DurationMs.Value : 280d, enter.DelayMs, curve);
		}
		// Default bounds mean the item has no prior position; it shrinks in from twice its target
		// size while fading in.
		if (currentBounds == default)
		{
			return new TransitionPlan(AnimMath.ScaleFromCenter(targetBounds, 2d), targetBounds, Fade: true, DurationMs: 280d, DelayMs: 0d, curve);
		}
		// An item with a known position glides without fading, taking slightly longer (360 ms).
		return new TransitionPlan(currentBounds, targetBounds, Fade: false, DurationMs: 360d, DelayMs: 0d, curve);
	}
}
