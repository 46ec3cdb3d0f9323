using System.Collections.ObjectModel;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AppDomain.Analysis;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// A line graph for a Beta Reader who has reviewed more than once. Its inputs are
/// neutral: labels and values only, no sensibility vocabulary. X carries time (review
/// visit) or narrative position (story-graph/subview depth); Y carries group averages
/// (heat) or signed spectrum values (vector).
/// </summary>
public sealed class BetaTrendChartViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject, ICanvasPaneViewModel, IBetaFittedChart
{
    /// <summary>
    /// Full set of axis groups as given; never filtered, so unchecking and rechecking a layer can
    /// restore groups.
    /// </summary>
    private readonly IReadOnlyList<LineXAxisSpanSpec> _allAxisGroups;
    /// <summary>
    /// Filtered view of the groups above, rebuilt whenever layer selection changes.
    /// </summary>
    private IReadOnlyList<LineXAxisSpanSpec> _axisGroups;
    /// <summary>
    /// Replaced by AdoptViewState, so every read of stretch, camera and fit state must go through
    /// this field rather than a cached copy.
    /// </summary>
    private BetaChartViewState _viewState = new();

    /// <summary>Organisational chips an individual Beta Reader may include or exclude;
    /// seeded from the graph's author-set layers and then owned by <see cref="_viewState"/>.</summary>
    public ObservableCollection<AxisLayerChoice> AxisLayerChoices { get; } = [];

    public BetaTrendChartViewModel(
        string caption,
        IReadOnlyList<string> pointLabels,
        IReadOnlyList<string> axisLabels,
        IReadOnlyList<BetaTrendLineVm> lines,
        string valueUnit = "",
        IReadOnlyList<LineXAxisSpanSpec>? axisGroups = null,
        double? valueCeiling = null,
        int valueDecimals = 1,
        bool integerValueUnits = false,
        IReadOnlyList<BetaTrendMarkerVm>? markers = null,
        string? captionDetail = null,
        IReadOnlyList<string>? configuredLayerNames = null)
    {
        Caption = caption;
        CaptionDetail = captionDetail;
        PointLabels = pointLabels;
        AxisLabels = axisLabels;
        Lines = lines;
        ValueUnit = valueUnit;
        _allAxisGroups = axisGroups ?? Array.Empty<LineXAxisSpanSpec>();
        _axisGroups = _allAxisGroups;
        ValueCeiling = valueCeiling;
        ValueDecimals = valueDecimals;
        IntegerValueUnits = integerValueUnits;
        Markers = markers ?? Array.Empty<BetaTrendMarkerVm>();

        // Depth is zero-based, so the deepest group's depth plus one is the layer count; with no
        // groups one layer is still offered.
        var groupDepth = _allAxisGroups.Count == 0 ? 1 : _allAxisGroups.Max(group => group.Depth) + 1;
        // Choices are created with the change callback attached, so toggling a chip refilters
        // AxisGroups immediately.
        AxisLayerChoiceFactory.Sync(AxisLayerChoices, groupDepth, SceneAxis.Discourse, configuredLayerNames, OnAxisLayerCheckedChanged);
    }

    /// <summary>Outcome markers — circled flag icons over interim gap segments — on the
    /// scorecard's published X positions. Each lands over the segment of the most recent
    /// prior review at which its outcome's status was still live (vector outcomes
    /// verbatim; heat outcomes inverted per the completion/contention principle —
    /// see BetaReviewTrendStore comment).</summary>
    public IReadOnlyList<BetaTrendMarkerVm> Markers { get; }

    /// <summary>Author-defined axis scene groups for this composition, outermost first;
    /// empty for the single-review case (no prior data to connect selections to).
    /// Filtered to match the current per-group toggle state.</summary>
    public IReadOnlyList<LineXAxisSpanSpec> AxisGroups => _axisGroups;

    /// <summary>Positive Y ceiling shared by every line/group in the chart; vector
    /// graphs scale each line's signed values against this symmetric band, so lines
    /// both above and below their own zero-midpoint read against one shared 0.</summary>
    public double? ValueCeiling { get; }

    /// <summary>Unit suffix for Y-axis labels ("%", "pts", or "" for a vector range
    /// that runs both above and below zero).</summary>
    public string ValueUnit { get; }

    /// <summary>Decimal places Y-axis labels show — 2 for a heat 0..1 proportion
    /// (where 25% matters, the default 1 would round every value up a tier), 1 for
    /// vector/scaled units.</summary>
    public int ValueDecimals { get; }

    /// <summary>When true, Y-axis labels show whole numbers with no decimal places
    /// (vector versioning graphs whose segments are discrete add/remove steps, never
    /// fractions).</summary>
    public bool IntegerValueUnits { get; }

    public string Caption { get; }

    /// <summary>Secondary caption line — the ▲ ▼ sign key for a vector versioning graph.</summary>
    public string? CaptionDetail { get; }

    /// <summary>Tooltip label per time point (e.g. "v1 · Apr 5").</summary>
    public IReadOnlyList<string> PointLabels { get; }

    /// <summary>Axis label per time point — empty for provisional points.</summary>
    public IReadOnlyList<string> AxisLabels { get; }

    public IReadOnlyList<BetaTrendLineVm> Lines { get; }

    public bool HasSeveralLines => Lines.Count > 1;

    public Camera Camera => _viewState.Camera;

    public double XStretch
    {
        get => _viewState.XStretch;
        set
        {
            // Skipping equal values avoids a change notification loop with a bound slider.
            if (_viewState.XStretch.Equals(value)) return;
            _viewState.XStretch = value;
            OnPropertyChanged();
        }
    }

    public double XStretchMinimum => 0.5;
    public double XStretchMaximum => 6.0;

    /// <summary>
    /// Takes over a remembered view state. A stored layer selection is pushed onto the chips first;
    /// then OnAxisLayerCheckedChanged records the chips back into the state and refilters, so a
    /// state without a stored selection gains one matching the current chips.
    /// </summary>
    internal void AdoptViewState(BetaChartViewState viewState)
    {
        _viewState = viewState;
        if (_viewState.HasAxisLayerSelection)
        {
            // Setting IsChecked may fire the per-chip callback, each pass rewriting the state from
            // partly updated chips; the final call below settles it.
            var storedDepths = _viewState.SelectedAxisLayerDepths.ToHashSet();
            foreach (var choice in AxisLayerChoices)
                choice.IsChecked = storedDepths.Contains(choice.Depth);
        }

        OnAxisLayerCheckedChanged();
        // The stretch lives in the adopted state, so the binding must be told it may have changed.
        OnPropertyChanged(nameof(XStretch));
    }

    /// <summary>
    /// The selection flag is set even when nothing is checked, so an empty selection is remembered
    /// and later hides every group.
    /// </summary>
    private void OnAxisLayerCheckedChanged()
    {
        // Depths are copied out before clearing, since the chips are the source and the state set
        // is only a record of them.
        var selectedDepths = AxisLayerChoices.Where(choice => choice.IsChecked).Select(choice => choice.Depth).ToHashSet();
        _viewState.HasAxisLayerSelection = true;
        _viewState.SelectedAxisLayerDepths.Clear();
        foreach (var depth in selectedDepths)
            _viewState.SelectedAxisLayerDepths.Add(depth);
        _axisGroups = _allAxisGroups.Where(group => selectedDepths.Contains(group.Depth)).ToList();
        OnPropertyChanged(nameof(AxisGroups));
    }

    public bool HasBeenFitted => _viewState.HasBeenFitted;
    public bool HasManualXStretch => _viewState.HasManualXStretch;

    /// <summary>
    /// Records the fitted stretch without touching XStretch and raises no notification.
    /// </summary>
    public void MarkFitted(double fittedXStretch)
    {
        _viewState.FittedXStretch = fittedXStretch;
        _viewState.HasBeenFitted = true;
    }
}
