using System.Collections.Generic;

using Avalonia.Media;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>One series on the beta chart's compare mode — a participating reader, that reader's identifying
/// color, and the score they gave each section (or null when the reader left the question blank).
/// </summary>
public sealed record BetaReaderScoreSeriesVm(
	/// <summary>The reader whose score this series carries.</summary>
	string ReaderName,
	/// <summary>That reader's identifying color.</summary>
	Color Color,
	/// <summary>The reader's score for each section, or null when they didn't score that question.</summary>
	IReadOnlyList<double?> Scores);
