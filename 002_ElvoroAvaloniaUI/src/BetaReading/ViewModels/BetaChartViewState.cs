/*
 * Holds the chart's mutable view state: a camera, the horizontal stretch beside the last fitted
 * stretch, fit status, legend expansion and selected axis layer depths.
 */
using System.Collections.Generic;
using Elvoro.AvaloniaUI.Canvas;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>Viewport, axis layer visibility and legend state of the chart.</summary>
public sealed class BetaChartViewState
{
    public Camera Camera { get; } = new();

    public double XStretch { get; set; } = 5.090909090909091;
    public double FittedXStretch { get; set; } = 5.090909090909091;
    /// <summary>
    /// Any exact difference from the fitted stretch counts as manual; both start equal, so a fresh
    /// state reports none.
    /// </summary>
    public bool HasManualXStretch => !XStretch.Equals(FittedXStretch);
    public bool HasBeenFitted { get; set; }

    public bool IsLegendExpanded { get; set; } = true;
    public bool HasAxisLayerSelection { get; set; }
    public HashSet<int> SelectedAxisLayerDepths { get; } = [];
}
