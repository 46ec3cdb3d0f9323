/*
 * Keeps static lookup tables that let repeated drawing reuse immutable solid brushes, pens and
 * parsed colors. Pens take their brush from the brush table. When a table reaches its cap, it is
 * emptied entirely instead of evicting single entries.
 */
using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Elvoro.AvaloniaUI.Workspace.Rendering.Core;

internal static class BrushCache
{
	private const int MaximumCachedBrushes = 4096;
	private const int MaximumCachedColorStrings = 4096;

	private static readonly Dictionary<Color, ImmutableSolidColorBrush> BrushesByColor = [];
	private static readonly Dictionary<string, Color> ColorsByText = [];

	internal static IBrush GetSolidBrush(Color color)
	{
		if (BrushesByColor.TryGetValue(color, out var brush))
		{
			return brush;
		}

		// Once the table is full, everything is dropped instead of tracking usage. For example,
		// the 4097th distinct color empties the table, which then starts again with one entry.
		if (BrushesByColor.Count >= MaximumCachedBrushes)
		{
			BrushesByColor.Clear();
		}

		return BrushesByColor[color] = new ImmutableSolidColorBrush(color);
	}

	internal static Color ParseColor(string hex, Color fallback = default)
	{
		return TryParseColor(hex, out var color) ? color : fallback;
	}

	/// <summary>
	/// Null or empty text fails without touching the cache. Only successful parses are stored, so
	/// an unparseable string is parsed again on every call.
	/// </summary>
	internal static bool TryParseColor(string hex, out Color color)
	{
		if (string.IsNullOrEmpty(hex))
		{
			color = default;
			return false;
		}

		if (ColorsByText.TryGetValue(hex, out color))
		{
			return true;
		}

		if (!Color.TryParse(hex, out color))
		{
			return false;
		}
		if (ColorsByText.Count >= MaximumCachedColorStrings)
		{
			ColorsByText.Clear();
		}
		ColorsByText[hex] = color;
		return true;
	}
}

internal static class PenCache
{
	private const int MaximumCachedPens = 1024;

	private static readonly Dictionary<(Color Color, double Thickness), IPen> PensByAppearance = [];

	internal static IPen GetSolidPen(Color color, double thickness)
	{
		// Thickness is compared as an exact double, so 1.0 and 0.9999 each get their own pen.
		var key = (color, thickness);
		if (PensByAppearance.TryGetValue(key, out var pen))
		{
			return pen;
		}

		if (PensByAppearance.Count >= MaximumCachedPens)
		{
			PensByAppearance.Clear();
		}

		// Clearing the pen table leaves brushes alone, and the brush may be shared with other pens
		// of the same color.
		return PensByAppearance[key] = new Pen(BrushCache.GetSolidBrush(color), thickness);
	}
}
