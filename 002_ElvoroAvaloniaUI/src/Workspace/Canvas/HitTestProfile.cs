/*
 * Turns an item's visual bounds into its hit box by looking up a rule for the item's exact runtime
 * type. A rule can return null to leave that type out of hit testing. Calls chain, and a later
 * call for the same type replaces the earlier rule.
 */
using System;
using System.Collections.Generic;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Workspace.Canvas;

public sealed class HitTestProfile
{
	private readonly Dictionary<System.Type, Func<GridIdentity, Rect, Rect?>> _hitboxes = [];
	private Func<GridIdentity, Rect, Rect?> _fallback = (_, visual) => visual;

	public HitTestProfile Set<T>(Func<T, Rect, Rect?> hitbox) where T : GridIdentity
	{
		// The cast cannot fail here, because HitboxOf only picks this entry when the item's
		// runtime type is exactly T.
		_hitboxes[typeof(T)] = (item, visual) => hitbox((T)item, visual);
		return this;
	}

	public HitTestProfile Exclude<T>() where T : GridIdentity
	{
		_hitboxes[typeof(T)] = (_, _) => null;
		return this;
	}

	public HitTestProfile SetFallback(Func<GridIdentity, Rect, Rect?> hitbox)
	{
		_fallback = hitbox;
		return this;
	}

	/// <summary>
	/// Matching uses GetType(), so subclasses of a registered type fall through to the fallback.
	/// </summary>
	public Rect? HitboxOf(GridIdentity item, Rect visualBounds)
		=> (_hitboxes.TryGetValue(item.GetType(), out var hitbox) ? hitbox : _fallback)(item, visualBounds);
}
