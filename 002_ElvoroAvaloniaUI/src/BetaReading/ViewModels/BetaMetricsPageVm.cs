/*
 * Backs the beta-reading metrics page by holding the metric list, chart, overview, overlay and
 * note texts it is given, and reporting the reader's choices outward. Setting the metric, view tab
 * or author-curve toggle passes through generated setters into the partial On...Changed hooks,
 * which invoke the constructor's callbacks. The constructor writes backing fields directly, so the
 * starting values trigger no callbacks. Two filter-choice records for dispositions and reactions
 * sit alongside.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.BetaReading;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public sealed partial class BetaMetricsPageVm : ObservableObject, IBetaReadingPage
{
    private readonly Action<Guid> _onMetricChanged;
    private readonly Action<bool> _onShowAuthorCurveChanged;
    private readonly Action<BetaMetricsViewTab> _onViewChanged;

    public const string MetricsKey = "page:metrics";

    [ObservableProperty]
    private BetaMetricChoice? _selectedMetric;

    /// <summary>
    /// ViewChoices exposes this same static list, so the selected view is always an instance that
    /// is also in the bound list.
    /// </summary>
    public static IReadOnlyList<BetaMetricsViewChoice> AvailableViewChoices { get; } =
    [
        new(BetaMetricsViewTab.Graph, "Graph", "Plot one metric across the story."),
        new(BetaMetricsViewTab.Overview, "Overview", "Compare metric averages by scope.")
    ];

    public IReadOnlyList<BetaMetricsViewChoice> ViewChoices { get; } = AvailableViewChoices;

    [ObservableProperty]
    private BetaMetricsViewChoice _selectedView = AvailableViewChoices[0];

    [ObservableProperty]
    private bool _showAuthorCurve;

    public BetaMetricsPageVm(
        IReadOnlyList<BetaMetricChoice> metricChoices,
        Guid selectedMetricKeyId,
        BetaMetricChartViewModel chart,
        string factsText,
        Action<Guid> onMetricChanged,
        BetaMetricAuthorOverlayVm overlay,
        Action<bool> onShowAuthorCurveChanged,
        BetaMetricsOverviewVm overview,
        BetaMetricsViewTab selectedView,
        Action<BetaMetricsViewTab> onViewChanged,
        string orphanNoteText)
    {
        ArgumentNullException.ThrowIfNull(orphanNoteText);
        ArgumentNullException.ThrowIfNull(metricChoices);
        ArgumentNullException.ThrowIfNull(chart);
        ArgumentNullException.ThrowIfNull(factsText);
        ArgumentNullException.ThrowIfNull(onMetricChanged);
        ArgumentNullException.ThrowIfNull(overlay);
        ArgumentNullException.ThrowIfNull(onShowAuthorCurveChanged);
        ArgumentNullException.ThrowIfNull(overview);
        ArgumentNullException.ThrowIfNull(onViewChanged);

        MetricChoices = metricChoices;
        Chart = chart;
        FactsText = factsText;
        Overlay = overlay;
        Overview = overview;
        OrphanNoteText = orphanNoteText;
        _onMetricChanged = onMetricChanged;
        _onShowAuthorCurveChanged = onShowAuthorCurveChanged;
        _onViewChanged = onViewChanged;
        _showAuthorCurve = overlay.IsShown;
        // Falls back to the first choice when no choice has the requested key id. With an empty
        // list, SelectedMetric stays null.
        _selectedMetric = metricChoices.FirstOrDefault(choice => choice.MetricKeyId == selectedMetricKeyId) ?? metricChoices.FirstOrDefault();
        // First throws InvalidOperationException if selectedView is neither Graph nor Overview.
        _selectedView = AvailableViewChoices.First(choice => choice.Tab == selectedView);
    }

    public string Key => MetricsKey;

    public string Title => "Metrics";

    /// <summary>
    /// Only a count of exactly one uses singular wording. N0 adds group separators, so 1200 shows
    /// as "1,200 metrics" under an English culture.
    /// </summary>
    public string Subtitle => MetricChoices.Count == 1
        ? "1 metric"
        : $"{MetricChoices.Count:N0} metrics";

    public IReadOnlyList<BetaMetricChoice> MetricChoices { get; }

    public bool IsGraphView => SelectedView.Tab == BetaMetricsViewTab.Graph;

    public bool IsOverviewView => SelectedView.Tab == BetaMetricsViewTab.Overview;

    /// <summary>
    /// The metric picker is only worth showing when there is more than one metric to choose
    /// between.
    /// </summary>
    public bool HasMetricChoice => MetricChoices.Count > 1;

    public BetaMetricChartViewModel Chart { get; }

    public BetaMetricsOverviewVm Overview { get; }

    public string FactsText { get; }

    public BetaMetricAuthorOverlayVm Overlay { get; }

    public string OrphanNoteText { get; }

    public bool HasOrphanNote => OrphanNoteText.Length > 0;

    public string OrphanNoteTooltip => "Their scores are kept. You can read what those readers said on the Comments page, where the places the story no longer has keep their own rows.";

    /// <summary>
    /// IsGraphView and IsOverviewView are computed properties, so bindings need these explicit
    /// notices before the callback runs.
    /// </summary>
    partial void OnSelectedViewChanged(BetaMetricsViewChoice value)
    {
        OnPropertyChanged(nameof(IsGraphView));
        OnPropertyChanged(nameof(IsOverviewView));
        _onViewChanged(value.Tab);
    }

    partial void OnSelectedMetricChanged(BetaMetricChoice? value)
    {
        // Clearing the selection to null is not reported, so the callback only ever receives real
        // metric ids.
        if (value is not null)
        {
            _onMetricChanged(value.MetricKeyId);
        }
    }

    partial void OnShowAuthorCurveChanged(bool value) => _onShowAuthorCurveChanged(value);
}

public sealed record BetaDispositionFilterChoice(BetaDispositionFilter Filter, string Label);

public sealed record BetaReactionFilterChoice(BetaFeedbackReaction? Reaction, string Label)
{
    public bool IsAll => Reaction is null;

    /// <summary>
    /// The "all" entry uses a fixed "funnel" glyph name in place of a reaction glyph.
    /// </summary>
    public string Glyph => Reaction is { } reaction
        ? BetaFeedbackReaderVocabularyDisplay.Glyph(reaction)
        : "funnel";

    /// <summary>
    /// A null Reaction matches every reaction, while any other value matches only an equal
    /// reaction.
    /// </summary>
    public bool Matches(BetaFeedbackReaction reaction) => Reaction is null || reaction == Reaction;
}
