/*
 * Drives a metric line chart pane. It keeps three pickers (metric, include-tags and marker filter)
 * in step with the project, asks the analysis service for the chosen metric's series under the
 * current filter, and turns that series into canvas line data, an optional compare-timeline
 * overlay, marker rules and x-axis groups. Selection, tag-inclusion, match-mode and compare
 * changes all funnel into RebuildMetricCurve, which reloads the series and every projection
 * derived from it. The Initialized flag keeps constructor-time setup from triggering rebuilds.
 * Hover and click share _pinnedSceneIndex: a click pins a scene and opens the editor, and hover is
 * ignored until the editor closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Controls.Arcs;
using Elvoro.AvaloniaUI.Analytics.Controls.Framework;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Analytics.ViewModels.SceneEdit;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Analysis.Results.Metrics;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Metrics;
using Elvoro.VisualCore.Analytics.Metrics;
using Elvoro.Core.Ids;
using Elvoro.AppDomain.Project;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Timelines;
using Avalonia.Media;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Tension;

public partial class MetricPaneViewModel : ChartPaneViewModelBase
{
    /// <summary>
    /// Called with the series and int.MaxValue so every axis depth is built; filtering to the
    /// selected depths happens afterwards.
    /// </summary>
    private readonly Func<IReadOnlyList<MetricPoint>, int, IReadOnlyList<XAxisSpan>> _buildXAxisGroups;
    /// <summary>
    /// Unfiltered axis groups from the last rebuild, kept so a change of axis-layer selection can
    /// refilter them without reloading the series.
    /// </summary>
    private IReadOnlyList<XAxisSpan> _fullMetricXAxisGroups;
    /// <summary>
    /// Canvas-ready projections filled by RebuildLineData; all three are null while MetricPoints is
    /// null.
    /// </summary>
    private IReadOnlyList<LineDatumSpec> _linePoints;
    private IReadOnlyList<LineDatumSpec> _overlayLinePoints;
    private IReadOnlyList<LineVerticalMarker> _verticalMarkers;

    public ObservableCollection<AnalyticsMetricKeyChoice> AnalyticsMetricChoices { get; } = new();
    public ObservableCollection<MetricTagChoice> MetricIncludeTagChoices { get; } = new();
    public ObservableCollection<MarkerChoice> MarkerFilterChoices { get; } = new();
    /// <summary>
    /// Picker predicates accept every item until UpdateItemAvailability replaces them; the setter
    /// is plain, so change notification is raised by hand after each replacement.
    /// </summary>
    public Func<IPickerEntity, bool> MetricItemAvailability { get; private set; } = _ => true;
    public Func<IPickerEntity, bool> MetricIncludeTagItemAvailability { get; private set; } = _ => true;
    public Func<IPickerEntity, bool> MarkerItemAvailability { get; private set; } = _ => true;

    // A marker carries its own color hex; it falls back to the neutral analytics tone only when the
    // value does not parse.
    private static Color FallbackMarkerColor => AnalyticsPalette.Neutral();

    public override MutationInterest MutationInterest { get; } = new(new[]
    {
        // Scene metric values and timeline spines are derived from scene presence.
        new MutationClause(EntityKinds.Scene | EntityKinds.Tag | EntityKinds.Timeline,
            ChangeAspects.Content | ChangeAspects.Association),
        // Scene catalogue, filters, marker prominence, and metric labels can alter the chart.
        new MutationClause(EntityKinds.Scene | EntityKinds.Marker | EntityKinds.Metric, ChangeAspects.Everything),
        // Optional inspector projection.
        new MutationClause(EntityKinds.Library, ChangeAspects.Everything),
    });

    [ObservableProperty] private string _metricCoverageText = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MetricIncludeMatchLabel))]
    private bool _metricIncludeRequiresAll;
    [ObservableProperty] private string _metricOverlayLabel;
    [ObservableProperty] private IReadOnlyList<MetricPoint> _metricOverlayPoints;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MetricEmptyStateText))]
    private IReadOnlyList<MetricPoint> _metricPoints;
    [ObservableProperty] private string _metricSummaryText = string.Empty;
    [ObservableProperty] private IReadOnlyList<XAxisSpan> _metricXAxisGroups;
    [ObservableProperty] private double _metricXStretch = 5.090909090909091;
    [ObservableProperty] private AnalyticsMetricKeyChoice _selectedAnalyticsMetric;

    /// <summary>
    /// Pickers are reconciled before a metric is selected, and the selection is made before
    /// Initialized is set, so the change handler skips the rebuild and the constructor itself
    /// builds no curve.
    /// </summary>
    public MetricPaneViewModel(ProjectManager project, AnalysisService service, WorkspaceManager workspace,
        IReadOnlyList<TimelineView> availableTimelines, Action<SceneId> openSceneEditor, Action dismissSceneEditor,
        ISceneEditSession editSession, Func<IReadOnlyList<MetricPoint>, int, IReadOnlyList<XAxisSpan>> buildXAxisGroups, ISettingsService settings)
        : base(project, service, workspace, availableTimelines, openSceneEditor, dismissSceneEditor, editSession, settings)
    {
        _buildXAxisGroups = buildXAxisGroups;

        ReconcileMetricChoices();
        ReconcileMetricIncludeTagChoices();
        MarkerChoiceFactory.Sync(MarkerFilterChoices, MarkerChoiceFactory.Definitions(project), OnMarkerFilterChanged);

        // Null when the dataset defines no metrics; later lookups then fall back to the default
        // tension id.
        SelectedAnalyticsMetric = AnalyticsMetricChoices.FirstOrDefault();
        Initialized = true;
    }

    /// <summary>
    /// Hides the hover inspector while the scene editor is open, even though HoveredScene may still
    /// hold a value.
    /// </summary>
    public bool HasHoveredScene => HoveredScene != null && !EditSession.IsOpen;

    /// <summary>
    /// Closing the editor clears the pin and the hover, and the hover setter also notifies
    /// HasHoveredScene. Opening changes only the edit-session state, so HasHoveredScene is raised
    /// explicitly.
    /// </summary>
    protected override void OnSceneEditorOpenChanged()
    {
        if (!EditSession.IsOpen)
        {
            _pinnedSceneIndex = -1;
            HoveredScene = null;
            return;
        }

        OnPropertyChanged(nameof(HasHoveredScene));
    }

    public string MetricIncludeMatchLabel => MetricIncludeRequiresAll ? "All" : "Any";

    /// <summary>
    /// Recomputed only when MetricPoints changes, as declared on that field.
    /// </summary>
    public string MetricEmptyStateText
    {
        get
        {
            if (MetricPoints is { Count: > 0 }) return null;
            // An unscoped filter with no include tags and no points means the workspace itself has
            // no charted scenes; any other empty result is blamed on the filter.
            if (!CurrentFilter.IsScoped && !MetricIncludeTagChoices.Any(choice => choice.IsIncluded))
                return "Add scenes to your workspace to chart this metric.";
            return "No scenes match the current filter.";
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHoveredScene))]
    private SceneDetailVm _hoveredScene;
    [ObservableProperty] private IReadOnlyList<MarkerOverlay> _markerOverlays;

    /// <summary>The current metric rendered directly in chart-authored canvas data.</summary>
    internal IReadOnlyList<LineDatumSpec> LinePoints => _linePoints;

    /// <summary>The optional compared-timeline metric rendered in the same coordinate space.</summary>
    internal IReadOnlyList<LineDatumSpec> OverlayLinePoints => _overlayLinePoints;

    /// <summary>Marker glyphs rendered as canvas-owned vertical rules.</summary>
    internal IReadOnlyList<LineVerticalMarker> LineVerticalMarkers => _verticalMarkers;

    /// <summary>
    /// The pickers are refreshed against the project first, so the rebuilt curve uses the
    /// reconciled metric selection, included tags and checked markers.
    /// </summary>
    protected override void OnReconcile(AnalysisFilter filter)
    {
        ReconcileMetricChoices();
        ReconcileMetricIncludeTagChoices();
        MarkerChoiceFactory.Sync(MarkerFilterChoices, MarkerChoiceFactory.Definitions(Project), OnMarkerFilterChanged);
        RebuildMetricCurve();
    }

    // Reconciles the metric picker against the dataset's metric definitions, keeping the current
    // selection when it still exists.
    private void ReconcileMetricChoices()
    {
        // The id is captured before reconciling because the choice instances can be replaced.
        var selected = SelectedAnalyticsMetric?.MetricKeyId;

        var definitions = Service.CaptureAnalyticsDataset().Metrics;
        // Existing choices are matched by metric id and kept as they are when name and color both
        // match; otherwise a fresh choice replaces them. Choices whose definitions no longer exist
        // are dropped by id.
        CollectionSync.ReconcileById(AnalyticsMetricChoices, definitions,
            definition => definition.MetricKeyId,
            choice => choice.MetricKeyId.Value,
            definition => new AnalyticsMetricKeyChoice(new MetricKeyId(definition.MetricKeyId), definition.Name, definition.ColorHex),
            (definition, choice) => choice.Display == definition.Name && choice.ColorHex == definition.ColorHex
                ? choice// Color follows the metric — a theme switch must recolor the picker swatch too.
                : new AnalyticsMetricKeyChoice(new MetricKeyId(definition.MetricKeyId), definition.Name, definition.ColorHex));

        // When the previously selected id vanished, target is null and the first remaining choice
        // is taken; an empty picker leaves the selection null.
        var target = selected != null ? AnalyticsMetricChoices.FirstOrDefault(choice => choice.MetricKeyId == selected.Value)
                                      : AnalyticsMetricChoices.FirstOrDefault();
        SelectedAnalyticsMetric = target ?? AnalyticsMetricChoices.FirstOrDefault();
    }

    private void ReconcileMetricIncludeTagChoices()
    {
        // Sorting by tag type name, then by tag name, groups the picker by type.
        var tags = Project.LibraryManager.Registry.Tags.Items
            .OrderBy(tag => tag.Type.Name)
            .ThenBy(tag => tag.Name)
            .ToList();

        // Existing choices are refreshed in place through SyncTag; new ones are wired to rebuild
        // the curve when toggled.
        CollectionSync.ReconcileById(MetricIncludeTagChoices, tags,
            tag => tag.Id, choice => choice.Tag.Id,
            tag => new MetricTagChoice(tag, tag.Name, OnMetricIncludeTagsChanged),
            (tag, choice) => choice.SyncTag(tag));
    }

    /// <summary>Selects a metric by id: used by the Overview picking a sparkline to inspect. Returns false
    /// when the metric is absent from the chartable set.</summary>
    public bool FocusMetric(Guid metricKeyId)
    {
        // Assigning the selection runs the change handler, which rebuilds the curve once
        // initialized.
        var target = AnalyticsMetricChoices.FirstOrDefault(entry => entry.MetricKeyId.Value == metricKeyId);
        if (target == null) return false;
        SelectedAnalyticsMetric = target;
        return true;
    }

    /// <summary>Rebuilds colors, markers, and data-pairs for the new palette.</summary>
    internal void RefreshThemeColors()
    {
        // Only markers and line data are rebuilt; the series and the summary stay as they are.
        var metricId = SelectedAnalyticsMetric?.MetricKeyId ?? new MetricKeyId(MetricRegistry.DefaultTensionId);
        BuildMarkerOverlays(CurrentFilter, metricId, MetricPoints ?? Array.Empty<MetricPoint>());
        RebuildLineData();
    }

    /// <summary>
    /// Raises no change notifications itself; callers raise LineVerticalMarkers when the canvas
    /// must notice.
    /// </summary>
    private void RebuildLineData()
    {
        var current = MetricPoints;
        if (current is null)
        {
            _linePoints = null;
            _overlayLinePoints = null;
            _verticalMarkers = null;
            return;
        }

        // Markers become vertical rules, drawn as icons when a live marker exists.
        List<LineVerticalMarker> markers = null;
        var overlays = MarkerOverlays;
        // A marker with a live project entry is drawn as an icon; without one it becomes a plain
        // named rule in the diagnostic color.
        if (overlays is { Count: > 0 })
        {
            markers = new List<LineVerticalMarker>(overlays.Count);
            foreach (var markerOverlay in overlays)
                markers.Add(markerOverlay.Marker is { } marker
                    ? MarkerChartIconFactory.Build(markerOverlay.SceneIndex, marker, markerOverlay.Color)
                    : new LineVerticalMarker(markerOverlay.SceneIndex, markerOverlay.Name,
                        markerOverlay.Color.ToRgbaColor()));
        }

        // One datum per point, in order, so index i here is the same scene index used by markers,
        // hover and selection; null values pass through unchanged.
        var line = new LineDatumSpec[current.Count];
        for (var i = 0; i < current.Count; i++)
        {
            var point = current[i];
            line[i] = new LineDatumSpec(point.Value, point.SceneTitle);
        }

        _linePoints = line;
        _verticalMarkers = markers;

        var overlay = MetricOverlayPoints;
        if (overlay is null) { _overlayLinePoints = null; return; }      // No compare timeline selected.
        var overlayLine = new LineDatumSpec[overlay.Count];
        for (var i = 0; i < overlay.Count; i++)
            overlayLine[i] = new LineDatumSpec(overlay[i].Value, null);
        _overlayLinePoints = overlayLine;
    }

    partial void OnMetricIncludeRequiresAllChanged(bool value)
    {
        if (Initialized) RebuildMetricCurve();
    }

    partial void OnSelectedAnalyticsMetricChanged(AnalyticsMetricKeyChoice value)
    {
        // Runs even before Initialized; only the curve rebuild is guarded.
        NotifyManualSelectorChanged();
        if (Initialized) RebuildMetricCurve();
    }

    private void OnMetricIncludeTagsChanged()
    {
        if (Initialized) RebuildMetricCurve();
    }

    /// <summary>
    /// Toggling a marker filter changes only which rules are drawn, so the series, summary and axis
    /// are left alone.
    /// </summary>
    private void OnMarkerFilterChanged()
    {
        if (!Initialized) return;
        var metricId = SelectedAnalyticsMetric?.MetricKeyId ?? new MetricKeyId(MetricRegistry.DefaultTensionId);
        BuildMarkerOverlays(CurrentFilter, metricId, MetricPoints ?? Array.Empty<MetricPoint>());
        RebuildLineData();
        OnPropertyChanged(nameof(LineVerticalMarkers));
    }

    protected override void ApplyAxisLayerSelection(IReadOnlySet<int> selectedDepths)
    {
        if (!Initialized) return;
        // Refilters the saved full groups, so layer toggles cost no service query.
        MetricXAxisGroups = _fullMetricXAxisGroups is null ? null
            : XAxisSpanBuilder.FilterToDepths(_fullMetricXAxisGroups, selectedDepths);
    }

    protected override void RefreshCompareProjection()
    {
        RebuildMetricCurve();
    }

    private void RebuildMetricCurve()
    {
        // Pin and hover hold indices into the old series, which may no longer match the new one,
        // so both are reset first.
        _pinnedSceneIndex = -1;
        HoveredScene = null;
        var filter = CurrentFilter;
        var metricId = SelectedAnalyticsMetric?.MetricKeyId ?? new MetricKeyId(MetricRegistry.DefaultTensionId);
        var includedTagIds = MetricIncludeTagChoices.Where(choice => choice.IsIncluded).Select(choice => choice.Tag.Id).ToHashSet();
        // With no included tags the plain series is used; otherwise scenes are narrowed by tag,
        // matching all or any of them according to MetricIncludeRequiresAll.
        var curve = includedTagIds.Count == 0
            ? Service.MetricSeries(filter, metricId)
            : Service.MetricSeriesForTags(filter, metricId, includedTagIds, MetricIncludeRequiresAll);
        // Coverage uses the filter alone, ignoring include tags; for example 12 scenes with a
        // value out of 40 reads "12/40 scenes".
        var coverage = Service.MetricCoverage(filter, metricId);
        MetricCoverageText = $"{coverage.Set}/{coverage.Total} scenes";
        MetricPoints = curve;
        // Availability is computed from the same filter, tags and curve just charted, so the
        // pickers grey out choices that would yield nothing.
        UpdateItemAvailability(filter, metricId, includedTagIds, curve);
        MetricSummaryText = FormatMetricSummary(AnalysisService.MetricSummary(curve));

        // When a compare timeline is selected, chart the same metric over that timeline's own scene
        // sequence as an overlay.
        var overlayTimeline = CompareTimeline;
        if (overlayTimeline != null)
        {
            // The overlay is the same metric over the compare timeline's own scene order, not a
            // tag-filtered series.
            MetricOverlayPoints = Service.MetricSeries(CompareFilterFor(overlayTimeline), metricId);
            MetricOverlayLabel = CompareTimelineChooser.ButtonLabel;
        }
        else
        {
            MetricOverlayPoints = null;
            MetricOverlayLabel = null;
        }

        BuildMarkerOverlays(filter, metricId, curve);
        // SetObservedAxisLayers receives every depth present before the groups are trimmed to the
        // selected depths.
        _fullMetricXAxisGroups = _buildXAxisGroups(curve, int.MaxValue);
        SetObservedAxisLayers(_fullMetricXAxisGroups);
        MetricXAxisGroups = _fullMetricXAxisGroups is null
            ? null
            : XAxisSpanBuilder.FilterToDepths(_fullMetricXAxisGroups, SelectedAxisLayerDepths);
        RebuildLineData();
        OnPropertyChanged(nameof(LineVerticalMarkers));
    }

    /// <summary>
    /// Walks the filtered scenes once and fills three sets, then publishes them as picker
    /// predicates.
    /// </summary>
    private void UpdateItemAvailability(AnalysisFilter filter, MetricKeyId selectedMetricId, IReadOnlySet<TagId> includedTagIds, IReadOnlyList<MetricPoint> series)
    {
        var dataset = Service.CaptureAnalyticsDataset();
        var availableMetricIds = new HashSet<MetricKeyId>();
        var availableTagIds = new HashSet<TagId>();
        var availableMarkerIds = new HashSet<MarkerId>();
        // Only scenes with a non-null value in the charted series can make their markers
        // available.
        var totalsSceneIds = series.Where(point => point.Value.HasValue).Select(point => point.SceneId).ToHashSet();

        foreach (var scene in Service.OrderedScenes(filter))
        {
            var sceneId = scene.Id.Value;
            // A scene's tags are the union of its moments' presences; a scene without moments gets
            // an empty set, which matches only when no include tags are chosen.
            var sceneTagIds = dataset.MomentsBySceneId.TryGetValue(sceneId, out var moments)
                ? moments.SelectMany(moment => moment.Presences).Select(presence => new TagId(presence.TagId)).ToHashSet()
                : new HashSet<TagId>();
            // Example: with A and B included in All mode, a scene tagged only A fails; in Any mode
            // it passes.
            var includeMatches = includedTagIds.Count == 0
                || (MetricIncludeRequiresAll ? includedTagIds.All(sceneTagIds.Contains) : includedTagIds.Any(sceneTagIds.Contains));

            // A metric is offered when some scene that passes the tag include has a value for it.
            if (includeMatches && dataset.SceneById.TryGetValue(sceneId, out var metricScene))
                foreach (var metric in metricScene.Metrics)
                    availableMetricIds.Add(new MetricKeyId(metric.MetricKeyId));

            // Tags are offered from scenes that have the selected metric. In Any mode a failing
            // scene still contributes, so with A included a scene tagged only B offers B as a way
            // to widen the set. In All mode only matching scenes contribute.
            if (dataset.SceneById.TryGetValue(sceneId, out var tagScene)
                && tagScene.Metrics.Any(metric => metric.MetricKeyId == selectedMetricId.Value)
                && (!MetricIncludeRequiresAll || includeMatches))
                availableTagIds.UnionWith(sceneTagIds);

            if (totalsSceneIds.Contains(sceneId) && dataset.SceneMarkersBySceneId.TryGetValue(sceneId, out var markers))
                availableMarkerIds.UnionWith(markers.Select(marker => new MarkerId(marker.MarkerId)));
        }

        // The lambdas capture the freshly built sets, so each call replaces the earlier predicates
        // wholesale.
        MetricItemAvailability = item =>
            item is AnalyticsMetricKeyChoice choice && availableMetricIds.Contains(choice.MetricKeyId);
        MetricIncludeTagItemAvailability = item =>
            item is MetricTagChoice choice && availableTagIds.Contains(choice.Tag.Id);
        MarkerItemAvailability = item =>
            item is MarkerChoice choice && availableMarkerIds.Contains(choice.Marker.Id);
        OnPropertyChanged(nameof(MetricItemAvailability));
        OnPropertyChanged(nameof(MetricIncludeTagItemAvailability));
        OnPropertyChanged(nameof(MarkerItemAvailability));
    }

    private void BuildMarkerOverlays(AnalysisFilter filter, MetricKeyId metricId, IReadOnlyList<MetricPoint> series)
    {
        var diagnostics = Service.MarkerDiagnostics(filter, metricId);
        // Marker choices left unchecked suppress their diagnostics.
        var visibleMarkerIds = MarkerFilterChoices.Where(choice => choice.IsChecked).Select(choice => choice.Marker.Id.Value).ToHashSet();
        // Maps each scene id to its point index, skipping points without a value, so markers can
        // attach only to plotted points.
        var pointIndex = series
            .Select((point, index) => (point.SceneId, index))
            .Where(item => series[item.index].Value.HasValue)
            .ToDictionary(item => item.SceneId, item => item.index);
        var overlays = new List<MarkerOverlay>(diagnostics.Length);
        foreach (var diagnostic in diagnostics)
        {
            if (!visibleMarkerIds.Contains(diagnostic.Marker.MarkerId)) continue;
            // A diagnostic whose scene is not a valued point in this series is dropped.
            if (!pointIndex.TryGetValue(diagnostic.SceneId, out var index)) continue;
            // A null live marker later yields a plain vertical rule instead of an icon.
            var live = MarkerChoiceFactory.Find(Project, new MarkerId(diagnostic.Marker.MarkerId));
            overlays.Add(new MarkerOverlay(diagnostic.Marker.Name, index,
                BrushCache.ParseColor(diagnostic.Marker.ColorHex, FallbackMarkerColor), live));
        }
        // Null, not an empty list, marks the absence of markers, matching the null checks in
        // RebuildLineData.
        MarkerOverlays = overlays.Count > 0 ? overlays : null;
    }

    /// <summary>
    /// A null stats object is treated as an empty result. Indices are zero-based and shown
    /// one-based.
    /// </summary>
    private static string FormatMetricSummary(MetricStats stats)
    {
        if (stats is null) return "No scenes match the current filter.";
        var parts = new List<string>
        {
            $"Peak: \"{stats.PeakSceneTitle}\" (scene {stats.PeakSceneIndex + 1}, value {stats.PeakValue:0.#})",
        };
        // Example: a jump of 2.25 at index 3 reads "Biggest rise: +2.2 into scene 4", since "0.#"
        // keeps at most one decimal and drops a trailing zero.
        if (stats.BiggestJump > 0)
            parts.Add($"Biggest rise: +{stats.BiggestJump:0.#} into scene {stats.BiggestJumpAtIndex + 1}");
        // Steps count transitions, so 3 rising steps from index 4 read "Longest build: 4 scenes
        // from scene 5".
        if (stats.LongestRisingRunSteps > 0)
            parts.Add($"Longest build: {stats.LongestRisingRunSteps + 1} scenes from scene {stats.RisingRunStartIndex + 1}");
        // The average always shows one decimal, for example 6 becomes "6.0".
        parts.Add($"Avg: {stats.AverageValue:0.0}");
        return string.Join("    ·    ", parts);
    }

    /// <summary>
    /// The scene index opened in the editor by a click, or -1 when none is pinned.
    /// </summary>
    private int _pinnedSceneIndex = -1;

    public void SetMetricHover(int index)
    {
        // While a scene is pinned, hover events leave the inspector untouched.
        if (_pinnedSceneIndex >= 0) return; // Once a scene is opened, the inspector holds until it closes.
        UpdateScene(index);
    }

    public void SetMetricSelected(int index)
    {
        // The index is pinned before range checks, so a negative index also unpins. Out-of-range
        // indices clear the hover and open nothing.
        _pinnedSceneIndex = index;
        UpdateScene(index);
        if (index < 0 || MetricPoints is null || index >= MetricPoints.Count) return;
        OpenSceneEditor(new SceneId(MetricPoints[index].SceneId));
    }

    private void UpdateScene(int index)
    {
        // Any index outside the current series clears the inspector.
        if (index < 0 || MetricPoints is null || index >= MetricPoints.Count) { HoveredScene = null; return; }
        var scene = new SceneId(MetricPoints[index].SceneId);
        var data = Project.LibraryManager.FindSceneData(scene);
        // A scene missing from the library yields no inspector; otherwise the detail can itself
        // open the editor.
        HoveredScene = data is null ? null : new SceneDetailVm(data.Id, data.Title, data.Summary, OpenSceneEditor);
    }
}
