/*
 * Reuses FormattedText layouts across frames. A hit stamps the entry with the current frame, and a
 * miss builds and stores a new layout. BeginFrame advances a frame counter, and every 300th call
 * drops entries unused for more than 180 frames. Without regular BeginFrame calls, nothing is ever
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Media;

namespace Elvoro.AvaloniaUI.Workspace.Rendering.Core;

/// <summary>
/// <para>
/// When this returns a hit, the <see cref="Avalonia.Media.FormattedText"/> is shared.
/// Set any wrapping constraints you need via the constructor arguments — don't mutate the returned object afterwards, or you'll corrupt what the next caller sees.
/// If you need to adjust something post-construction, clone it or request a fresh one with different parameters and let the cache sort out the rest.
/// </para>
/// </summary>
internal static class TextLayoutCache
{
	/// <summary>
	/// Font size and the width and height limits are truncated to whole tenths. So 12.04 and 12.0
	/// both key as 120 and share whichever layout was built first.
	/// </summary>
	private readonly record struct TextKey(string? Text, int SizeTenths, IBrush? Brush, Typeface Typeface, int MaxWidthTenths, int MaxHeightTenths, int MaxLines, TextTrimming? Trimming)
		: IEquatable<TextKey>
	{
		public string? Text { get; init; } = Text;

		public int SizeTenths { get; init; } = SizeTenths;

		public IBrush? Brush { get; init; } = Brush;

		public Typeface Typeface { get; init; } = Typeface;

		public int MaxWidthTenths { get; init; } = MaxWidthTenths;

		public int MaxHeightTenths { get; init; } = MaxHeightTenths;

		public int MaxLines { get; init; } = MaxLines;

		public TextTrimming? Trimming { get; init; } = Trimming;
	}

	private record struct TextEntry(FormattedText Layout, int LastFrame);

	private const int EvictionCheckInterval = 300;
	/// <summary>
	/// 300 * 3 / 5 = 180 frames.
	/// </summary>
	private const int EvictionAge = EvictionCheckInterval * 3 / 5;

	private static readonly Dictionary<TextKey, TextEntry> Cache = [];
	/// <summary>
	/// Stale keys are collected first because a Dictionary cannot be changed while it is being
	/// enumerated. The list is reused across sweeps.
	/// </summary>
	private static readonly List<TextKey> EvictBuffer = [];

	private static int _frame;

	internal static void BeginFrame()
	{
		_frame++;
		if (_frame % EvictionCheckInterval is 0)
		{
			Evict();
		}
	}

	internal static FormattedText GetFormattedText(string text, double fontSize, IBrush brush, Typeface typeface)
		=> GetFormattedText(text, fontSize, brush, typeface, maxWidth: 0, maxHeight: 0, maxLines: 0, trimming: default);

	internal static FormattedText GetFormattedText(string text, double fontSize, IBrush brush, Typeface typeface, double maxWidth, double maxHeight)
		=> GetFormattedText(text, fontSize, brush, typeface, maxWidth, maxHeight, maxLines: 0, trimming: default);

	internal static FormattedText GetFormattedText(string text,
												    double fontSize,
													IBrush brush,
													Typeface typeface,
													double maxWidth,
													double maxHeight,
													int maxLines,
													TextTrimming? trimming)
	{
		var key = new TextKey(
			Text: text,
			SizeTenths: (int)(fontSize * 10),
			Brush: brush,
			Typeface: typeface,
			MaxWidthTenths: (int)(maxWidth * 10),
			MaxHeightTenths: (int)(maxHeight * 10),
			MaxLines: maxLines,
			Trimming: trimming
		);
		if (Cache.TryGetValue(key, out var entry))
		{
			// TextEntry is a struct, so the refreshed frame has to be written back into the
			// dictionary.
			Cache[key] = entry with { LastFrame = _frame };
			return entry.Layout;
		}

		// Culture and flow direction are fixed, which is why the key does not include them.
		var layout = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, fontSize, brush);
		if (maxWidth > 0)
		{
			layout.MaxTextWidth = maxWidth;
		}
		if (maxHeight > 0)
		{
			layout.MaxTextHeight = maxHeight;
		}
		if (maxLines > 0)
		{
			layout.MaxLineCount = maxLines;
		}
		if (trimming is not null)
		{
			layout.Trimming = trimming;
		}
		Cache[key] = new TextEntry(layout, _frame);
		return layout;
	}

	private static void Evict()
	{
		// For example, at frame 600 the cutoff is 420, so entries last used at frame 419 or
		// earlier are removed.
		var cutoff = _frame - EvictionAge;
		EvictBuffer.Clear();

		foreach (var (key, entry) in Cache)
		{
			if (entry.LastFrame < cutoff)
			{
				EvictBuffer.Add(key);
			}
		}

		foreach (var key in EvictBuffer)
		{
			Cache.Remove(key);
		}
	}
}
