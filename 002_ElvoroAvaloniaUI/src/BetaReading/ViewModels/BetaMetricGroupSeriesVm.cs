using System.Collections.Generic;

using Avalonia.Media;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>One series on the beta chart's per-group compare mode — a metric, the color that metric paints, and the
/// score the reader cohort gave that metric for each section.
/// </summary>
public sealed record BetaMetricGroupSeriesVm(
	/// <summary>The metric the cohort scores come from.</summary>
	System.Guid GroupId,
	/// <summary>The metric's display name.</summary>
	string GroupName,
	/// <summary>The metric's color.</summary>
	Color Color,
	/// <summary>Each section's score across the cohort for this metric, with null as no score on that section.</summary>
	IReadOnlyList<double?> Scores);
