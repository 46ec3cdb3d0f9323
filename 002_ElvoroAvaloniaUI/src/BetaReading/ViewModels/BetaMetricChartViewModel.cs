using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Controls.Framework;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AppDomain.Analysis;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>The author's current standing on one metric after a reviewed beta file has been read.</summary>
public sealed class BetaMetricChartViewModel : ObservableObject, ICanvasPaneViewModel, IBetaFittedChart
{
    /// <summary>
    /// The series the chart plots against the author's own points; kept as given and never copied.
    /// </summary>
    private readonly IReadOnlyList<LineDatumSpec> _points;
    private readonly IReadOnlyList<LineDatumSpec> _authorPoints;
    private readonly IReadOnlyList<LineXAxisSpanSpec> _allAxisGroups;
    /// <summary>
    /// The tiers actually shown, always a subset of _allAxisGroups filtered by the checked depths;
    /// rebuilt whenever a layer choice changes.
    /// </summary>
    private IReadOnlyList<LineXAxisSpanSpec> _axisGroups;
    /// <summary>
    /// Holds everything the author has adjusted on this chart, so a replacement view model can take
    /// it over through AdoptViewState instead of starting fresh.
    /// </summary>
    private BetaChartViewState _viewState = new();

    /// <summary>The horizontal allotment each point claims.</summary>
    public double XStretch
    {
        get => _viewState.XStretch;
        set
        {
            // Equal values return without raising a change, so a binding that writes back the same
            // stretch does not loop.
            if (_viewState.XStretch.Equals(value))
            {
                return;
            }

            _viewState.XStretch = value;
            OnPropertyChanged();
        }
    }

    /// <summary>The smallest point allotment this shared chart allows.</summary>
    public double XStretchMinimum => 0.5;

    /// <summary>The widest point allotment this shared chart allows.</summary>
    public double XStretchMaximum => 6d;

    /// <summary>The visible axis-tier choices in top-to-bottom order.</summary>
    public ObservableCollection<AxisLayerChoice> AxisLayerChoices { get; } = [];

    public BetaMetricChartViewModel(
        string metricName,
        IReadOnlyList<LineDatumSpec> points,
        IReadOnlyList<string> bucketLabels,
        IReadOnlyList<string> axisLabels,
        IReadOnlyList<BetaReaderScoreSeriesVm> readerSeries,
        IReadOnlyList<LineXAxisSpanSpec> axisGroups,
        IReadOnlyList<LineDatumSpec>? authorPoints = null,
        BetaMetricWidestGapVm? widestGap = null,
        IReadOnlyList<BetaMetricCurveLegendVm>? legend = null,
        IReadOnlyList<BetaMetricGroupSeriesVm>? groupSeries = null,
        IReadOnlyList<string>? configuredLayerNames = null)
    {
        MetricName = metricName;
        _points = points;
        BucketLabels = bucketLabels;
        AxisLabels = axisLabels;
        ReaderSeries = readerSeries;
        GroupSeries = groupSeries ?? [];
        _allAxisGroups = axisGroups;
        _axisGroups = axisGroups;
        _authorPoints = authorPoints ?? [];
        WidestGap = widestGap;
        Legend = legend ?? [];
        // Depths count from zero, so the deepest group's depth plus one gives the tier count; with
        // no groups there is still one tier, e.g. depths 0 and 2 give three tiers.
        int layerCount = axisGroups.Count == 0 ? 1 : axisGroups.Max(group => group.Depth) + 1;
        AxisLayerChoiceFactory.Sync(
            AxisLayerChoices,
            layerCount,
            SceneAxis.Discourse,
            configuredLayerNames: configuredLayerNames,
            onCheckedChanged: OnAxisLayerCheckedChanged);
    }

    /// <summary>Where to go looking for the weakest segment when the number drops.</summary>
    public BetaMetricWidestGapVm? WidestGap { get; }

    /// <summary>Metric display name.</summary>
    public string MetricName { get; }

    /// <summary>Density buckets across the complete manuscript path.</summary>
    public IReadOnlyList<string> BucketLabels { get; }

    /// <summary>Chapters or narrative generations below the x-axis.</summary>
    public IReadOnlyList<string> AxisLabels { get; }

    /// <summary>Actual submitted score histories from reviewed beta files.</summary>
    public IReadOnlyList<BetaReaderScoreSeriesVm> ReaderSeries { get; }

    /// <summary>
    /// Mean scores for the author's named groups of beta scenes, one curve per group across
    /// the whole manuscript. Empty when no group curves were given.
    /// </summary>
    public IReadOnlyList<BetaMetricGroupSeriesVm> GroupSeries { get; }

    /// <summary>The displayed axis-label tiers.</summary>
    public IReadOnlyList<LineXAxisSpanSpec> AxisGroups => _axisGroups;

    /// <summary>What each drawn line means, in the order the page lists the curves.</summary>
    public IReadOnlyList<BetaMetricCurveLegendVm> Legend { get; }

    /// <summary>Whether there is anything enumerating to fold away.</summary>
    public bool HasLegend => Legend.Count > 0;

    /// <summary>Whether the legend is unfolded to list every curve.</summary>
    public bool IsLegendExpanded
    {
        get => _viewState.IsLegendExpanded;
        set
        {
            if (_viewState.IsLegendExpanded == value)
            {
                return;
            }

            _viewState.IsLegendExpanded = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The camera lives in the view state too, so pan and zoom carry over with AdoptViewState.
    /// </summary>
    public Camera Camera => _viewState.Camera;

    internal void AdoptViewState(BetaChartViewState viewState)
    {
        _viewState = viewState;
        // A state that has never recorded a selection leaves the freshly synced choices as they
        // are; otherwise every choice is set from the saved depths, so a tier the saved state
        // lacks is unchecked.
        if (_viewState.HasAxisLayerSelection)
        {
            HashSet<int> savedDepths = _viewState.SelectedAxisLayerDepths.ToHashSet();
            foreach (AxisLayerChoice choice in AxisLayerChoices)
            {
                choice.IsChecked = savedDepths.Contains(choice.Depth);
            }
        }

        // Called even when no selection was restored, which also marks the adopted state as having
        // one and re-filters the tiers against it.
        OnAxisLayerCheckedChanged();
        // The adopted state may hold different values, so both bindings are told to reread them.
        OnPropertyChanged(nameof(XStretch));
        OnPropertyChanged(nameof(IsLegendExpanded));
    }

    private void OnAxisLayerCheckedChanged()
    {
        HashSet<int> selectedDepths = AxisLayerChoices
            .Where(choice => choice.IsChecked)
            .Select(choice => choice.Depth)
            .ToHashSet();
        // Set before the depths are copied so an adopted state always keeps whatever is checked
        // now, including an empty selection.
        _viewState.HasAxisLayerSelection = true;
        _viewState.SelectedAxisLayerDepths.Clear();
        foreach (int depth in selectedDepths)
        {
            _viewState.SelectedAxisLayerDepths.Add(depth);
        }

        // A new list rather than an edit in place, so listeners of AxisGroups see a changed
        // reference.
        _axisGroups = _allAxisGroups.Where(group => selectedDepths.Contains(group.Depth)).ToList();
        OnPropertyChanged(nameof(AxisGroups));
    }

    /// <summary>Whether the displayed point allotment has been fitted after its data arrived.</summary>
    public bool HasBeenFitted => _viewState.HasBeenFitted;

    /// <summary>Whether the author has chosen a value away from the fitted allotment.</summary>
    public bool HasManualXStretch => _viewState.HasManualXStretch;

    /// <summary>Records the allotment fitted to the measured chart.</summary>
    public void MarkFitted(double fittedXStretch)
    {
        // Only records the fitted value; XStretch itself is left to the caller and no change
        // notification is raised here.
        _viewState.FittedXStretch = fittedXStretch;
        _viewState.HasBeenFitted = true;
    }

    // Exposed for XAML/code-behind translation only.
    internal IReadOnlyList<LineDatumSpec> LinePoints => _points;

    internal IReadOnlyList<LineDatumSpec> AuthorLinePoints => _authorPoints;

    /// <summary>Whether the author has a score history on this metric to draw.</summary>
    public bool HasAuthorLine => _authorPoints.Count > 0;
}
