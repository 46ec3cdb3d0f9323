using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Analysis.Results;
using Elvoro.AppDomain.Analysis.Results.Metrics;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Controls.Arcs;
using Elvoro.AvaloniaUI.Analytics.Controls.Framework;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Usage;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Analytics.Draft;
using Elvoro.VisualCore.Charts;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Draft;

/// <summary>
/// Draft Overview analytics pane: a word-count chart with adjustable X-axis
/// aggregation plus a manuscript-statistics tile column.
/// </summary>
public sealed partial class DraftOverviewPaneViewModel : ObservableObject, ICanvasPaneViewModel, IAnalyticsPane, IMutationReconciler<AnalysisFilter>, ISceneFocusPane
{
    private const int SecondsPerMinute = 60;
    private readonly Func<IReadOnlyList<SceneId>, int, IReadOnlyList<XAxisSpan>> _buildXAxisGroupsForSceneIds;
    private readonly LibraryDefinitionResolver _definitions;
    private readonly Action _dismissSceneEditor;

    private readonly LibraryManager _library;
    private readonly Action<SceneId> _openSceneInEditor;
    private readonly AnalysisService _service;
    private readonly ISettingsService _settings;
    private SceneAxis _currentAxis;

    private AnalysisFilter _currentFilter;

    private IReadOnlyList<LineVerticalMarker>? _draftVerticalMarkers;

    // The un-aggregated span set (full nesting depth) for the current scene selection, and the
    // caller-supplied builder used to fetch it. Kept so switching the aggregation Layer is a pure
    // local reprojection (QuantizeTiledSpan + remap) with no re-query and no layout.
    private IReadOnlyList<XAxisSpan>? _fullXAxisGroups;
    private SceneId[] _sceneIds = Array.Empty<SceneId>();

    // Buckets of the current aggregation choice: each point is the summed word count of a bucket,
    // and marker icons sit at bucket indices.
    private IReadOnlyList<IndexedHierarchyBucket> _pointBuckets = Array.Empty<IndexedHierarchyBucket>();
    private SceneId?[] _pointSceneIds = Array.Empty<SceneId?>();

    // Per-scene word counts from the analysis service.
    private IReadOnlyList<SceneWordCount> _counts = Array.Empty<SceneWordCount>();
    [ObservableProperty]
    private ChartStyle _chartStyle;

    [ObservableProperty]
    public partial DraftAggregationLayerChoice? SelectedAggregationLayer { get; set; }

    [ObservableProperty]
    public partial int SelectedChartStyleTabIndex { get; set; }

    [ObservableProperty]
    public partial string AvgWordsPerParagraphText { get; set; } = "0";

    [ObservableProperty]
    public partial string AvgWordsPerSceneText { get; set; } = "0";

    [ObservableProperty]
    public partial string AvgWordsPerSentenceText { get; set; } = "0";

    [ObservableProperty]
    public partial Func<IPickerEntity, bool> MarkerItemAvailability { get; set; } = _ => true;

    // The current point set and its X-axis groups.
    [ObservableProperty]
    public partial IReadOnlyList<LineDatumSpec>? DraftPoints { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<XAxisSpan>? DraftXAxisGroups { get; set; }

    [ObservableProperty]
    public partial double DraftXStretch { get; set; } = 5.090909090909091;

    [ObservableProperty]
    public partial bool HasReadingLevelStatistic { get; set; }

    [ObservableProperty]
    public partial string LongestSceneText { get; set; } = "·";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanOpenLongestScene))]
    public partial RelayCommand? OpenLongestSceneCommand { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanOpenShortestScene))]
    public partial RelayCommand? OpenShortestSceneCommand { get; set; }

    [ObservableProperty]
    public partial int ObservedMaxLayers { get; set; } = 1;

    [ObservableProperty]
    public partial string PageCountText { get; set; } = "≈ 0 pages";

    // Pinned point index; cleared on every reconcile.
    private int _pinnedSceneIndex = -1;

    [ObservableProperty]
    public partial string ReadingLevelText { get; set; } = "·";

    [ObservableProperty]
    public partial string ReadingTimeText { get; set; } = "0m";

    [ObservableProperty]
    public partial string ShortestSceneText { get; set; } = "·";

    [ObservableProperty]
    public partial bool ShowBarCategoryLabels { get; set; } = true;

    [ObservableProperty]
    public partial string TotalCharactersNoSpacesText { get; set; } = "0";

    [ObservableProperty]
    public partial string TotalCharactersText { get; set; } = "0";

    [ObservableProperty]
    public partial string TotalParagraphsText { get; set; } = "0";

    [ObservableProperty]
    public partial string TotalSentencesText { get; set; } = "0";

    [ObservableProperty]
    public partial string TotalWordsText { get; set; } = "0";

    internal Action? ManualSelectorChanged { get; set; }

    public bool CanOpenLongestScene => OpenLongestSceneCommand is not null;

    public bool CanOpenShortestScene => OpenShortestSceneCommand is not null;

    /// <summary>
    /// Scene metadata and appearance changes are left out because they do not affect word counts or
    /// the chart. Marker and folder, chapter or part changes are always of interest.
    /// </summary>
    public MutationInterest MutationInterest { get; } = new MutationInterest(
    [
        new MutationClause(EntityKinds.Scene, ChangeAspects.Everything & ~ChangeAspects.Metadata),
        new MutationClause(EntityKinds.Marker, ChangeAspects.Everything),
        new MutationClause(EntityKinds.Library | EntityKinds.Project, ChangeAspects.Everything)
    ]);

    /// <summary>Canvas camera for the chart.</summary>
    public Camera Camera { get; } = new();

    public ObservableCollection<MarkerChoice> MarkerFilterChoices { get; } = new();
    public ObservableCollection<DraftAggregationLayerChoice> AggregationLayerChoices { get; } = new();

    /// <summary>One row per multi-scene folder level: name, words-per-folder, folder count.</summary>
    public ObservableCollection<FolderLevelStatRowVm> LevelStatistics { get; } = new();
    public ObservableCollection<AxisLayerChoice> AxisLayerChoices { get; } = new();
    [ObservableProperty]
    public partial IReadOnlyList<Guid> RequestedFocusSceneIds { get; set; } = Array.Empty<Guid>();

    public DraftOverviewPaneViewModel(
        AnalysisService service,
        LibraryManager library,
        LibraryDefinitionResolver definitions,
        Action<SceneId> openSceneInEditor,
        Action dismissSceneEditor,
        Func<IReadOnlyList<SceneId>, int, IReadOnlyList<XAxisSpan>> buildXAxisGroupsForSceneIds,
        ISettingsService settings)
    {
        _service = service;
        _library = library;
        _definitions = definitions ?? throw new ArgumentNullException(nameof(definitions));
        _openSceneInEditor = openSceneInEditor;
        _dismissSceneEditor = dismissSceneEditor;
        _buildXAxisGroupsForSceneIds = buildXAxisGroupsForSceneIds;
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        MarkerChoiceFactory.Sync(MarkerFilterChoices, MarkerChoiceFactory.Definitions(_library, _definitions), OnMarkerFilterChanged);
        // This subscription is released in Teardown. Without that call the settings service keeps
        // this pane alive.
        _settings.Changed += OnUserSettingsChanged;
    }

    private static Avalonia.Media.Color UndraftedColor => AnalyticsPalette.Neutral();

    /// <summary>
    /// Word count of the whole filtered story — what the chart graphs —
    /// as a bare integer for the pop-up's icon adornment.
    /// </summary>
    public int TotalWordCount { get; private set; }

    /// <summary>
    /// The singular form is used only for exactly one word. Zero reads "0 words".
    /// </summary>
    public string TotalWordCountText => TotalWordCount == 1 ? "1 word" : $"{TotalWordCount} words";

    public bool IsLineChartStyle => ChartStyle == ChartStyle.Line;
    public bool IsBarChartStyle => ChartStyle == ChartStyle.Bar;

    public bool HasLevelStatistics => LevelStatistics.Count > 0;

    public bool HasNoScenes => _sceneIds.Length == 0;

    /// <summary>
    /// The empty-state sentence the view shows when <see cref="HasNoScenes"/>.
    /// Branches on whether the filter is narrowing a non-empty story, so the
    /// two cases get different wording; null when there is data to chart.
    /// </summary>
    public string? DraftEmptyStateText
    {
        get
        {
            if (!HasNoScenes) return null;
            return _currentFilter.IsScoped
                ? "No scenes match the current filter."
                : "Add scenes to your workspace to chart word counts.";
        }
    }

    /// <summary>
    /// Smallest stretch at which the bars stay apart, floored at 0.5.
    /// </summary>
    public double DraftXStretchMin => System.Math.Max(0.5, BarSpacingMath.MinimumStretch(64d, 0.6, 4d));
    public double DraftXStretchMax => 6d;

    public void Reconcile(AnalysisFilter filter)
    {
        // Marker choices are re-synced on every reconcile, as in the constructor, so added or
        // removed marker definitions show up without rebuilding the pane.
        MarkerChoiceFactory.Sync(MarkerFilterChoices, MarkerChoiceFactory.Definitions(_library, _definitions), OnMarkerFilterChanged);
        _currentAxis = filter.Axis;
        _currentFilter = filter;
        // Point indices change with the new data, so an older pin would refer to the wrong point.
        _pinnedSceneIndex = -1;

        // Fetch the un-aggregated span set once per selection refresh (scene-set changes only — the
        // aggregation Layer control never re-queries) and seed the per-axis aggregation choices.
        IReadOnlyList<SceneWordCount> counts = _service.SceneWordCounts(filter);
        _counts = counts;

        Dictionary<SceneId, SceneData> sceneById = _library.StoryScenePosition
            .GetAllOfType<SceneData>()
            .ToDictionary(scene => scene.Id);
        // The marker picker offers only markers stamped on at least one scene in the filtered
        // counts. Scenes missing from the story scene position contribute none.
        HashSet<MarkerId> availableMarkerIds = counts
            .Select(count => new SceneId(count.SceneId))
            .Where(sceneById.ContainsKey)
            .SelectMany(sceneId => sceneById[sceneId].MarkerIds)
            .ToHashSet();
        MarkerItemAvailability = entity => entity is MarkerChoice marker &&
                                           availableMarkerIds.Contains(marker.Marker.Id);
        _sceneIds = counts.Select(count => new SceneId(count.SceneId)).ToArray();
        OnPropertyChanged(nameof(HasNoScenes));
        OnPropertyChanged(nameof(DraftEmptyStateText));

        // Gauge metric: total word count of the whole filtered story.
        TotalWordCount = counts.Sum(count => count.WordCount);
        OnPropertyChanged(nameof(TotalWordCount));
        OnPropertyChanged(nameof(TotalWordCountText));

        // Axis groups must be rebuilt after _sceneIds and _counts are set, because the bucket math
        // and the point sums read both.
        RebuildAxisGroups();
        RebuildManuscriptStatistics(filter);
    }

    public void Teardown()
    {
        _settings.Changed -= OnUserSettingsChanged;
    }

    internal IReadOnlyList<LineVerticalMarker>? LineVerticalMarkers => _draftVerticalMarkers;

    private void ApplyAggregationSelection()
    {
        // Depth -1 means no aggregation, with one bucket per scene. It is also the value used when
        // nothing is selected.
        int selectedDepth = SelectedAggregationLayer?.Depth ?? -1;
        IReadOnlyList<IndexedHierarchySpan> fullSpans = IndexedSpans();

        _pointBuckets = HierarchyBucketMath.BuildBuckets(_counts.Count, fullSpans, selectedDepth);
        RebuildPoints();

        // An un-aggregated (scene) projection keeps the full multi-level axis; an aggregated one
        // remaps its groups from the same full span set.
        if (_fullXAxisGroups == null)
            DraftXAxisGroups = null;
        else if (selectedDepth < 0)
        {
            HashSet<int> visibleDepths = AxisLayerChoices
                .Where(choice => choice.IsChecked)
                .Select(choice => choice.Depth)
                .ToHashSet();
            DraftXAxisGroups = _fullXAxisGroups
                .Where(span => visibleDepths.Contains(span.Depth))
                .ToArray();
        }
        else
        {
            HashSet<int> visibleDepths = AxisLayerChoices
                .Where(choice => choice.IsChecked)
                .Select(choice => choice.Depth)
                .ToHashSet();
            DraftXAxisGroups = HierarchyBucketMath.RemapSpans(fullSpans, _pointBuckets, selectedDepth)
                .Where(span => visibleDepths.Contains(span.Depth))
                .Select(span => new XAxisSpan(span.Label, span.StartIndex, span.EndIndex, span.Depth))
                .ToArray();
        }

        RebuildMarkerOverlays();
    }

    /// <summary>
    /// Re-resolves the palette-backed point and marker icon colors against the live theme.
    /// </summary>
    internal void RefreshThemeColors()
    {
        RebuildPoints();
        RebuildMarkerOverlays();
    }

    private void RebuildPoints()
    {
        // One point per current-aggregation bucket, summing the word counts of the scenes it spans.
        var datumSpecs = new LineDatumSpec[_pointBuckets.Count];
        var sceneIds = new SceneId?[_pointBuckets.Count];

        for (int i = 0; i < _pointBuckets.Count; i++)
        {
            IndexedHierarchyBucket bucket = _pointBuckets[i];

            // The bar style tints buckets without any draft-sourced scene in the undrafted color;
            // the line style leaves the point color unset.
            int wordCount = 0;
            bool isDraftSourced = false;
            // Bucket ranges are inclusive at both ends. A bucket spanning indices 2 to 4 sums
            // three scenes.
            for (int j = bucket.StartIndex; j <= bucket.EndIndex; j++)
            {
                wordCount += _counts[j].WordCount;
                isDraftSourced |= _counts[j].IsDraftSourced;
            }

            // A bucket without a label takes its category from the first scene it covers.
            string fallbackCategory = bucket.Label ?? _counts[bucket.StartIndex].Title;
            // Only the bar style gets the undrafted tint, and only when none of the bucket's
            // scenes is draft-sourced. A single draft-sourced scene keeps the whole bucket at the
            // default color.
            Avalonia.Media.Color? color = ChartStyle == ChartStyle.Bar && !isDraftSourced ? UndraftedColor : null;
            datumSpecs[i] = new LineDatumSpec(wordCount, fallbackCategory, null, RgbaColorAdapter.ToRgbaColor(color), true, 0);

            // Only an unlabeled bucket covering a single item maps back to a scene. Any labeled or
            // multi-scene bucket gets null, so clicking its point opens nothing.
            sceneIds[i] = bucket.Label == null && bucket.StartIndex == bucket.EndIndex
                ? new SceneId(_counts[bucket.StartIndex].SceneId) : null;
        }

        _pointSceneIds = sceneIds;
        DraftPoints = datumSpecs;
    }

    /// <summary>
    /// Refetches the un-aggregated span set for the current scene selection at a layer count high
    /// enough to keep the full nesting depth (no truncation), then re-applies the current
    /// aggregation choice. Re-queries and lays out exactly when the scene set changes.
    /// </summary>
    private void RebuildAxisGroups()
    {
        const int AllLayers = int.MaxValue;
        _fullXAxisGroups = _buildXAxisGroupsForSceneIds(_sceneIds, AllLayers);

        // This is floored at 1 so the layer choices and axis toggles keep one depth even when the
        // span set has no rows.
        int maxLayers = Math.Max(1, XAxisSpanBuilder.RowCount(_fullXAxisGroups));
        // Assigning the same value does not raise OnObservedMaxLayersChanged, so the choices are
        // refreshed here directly. When the value does change, the generated setter's handler does
        // the refresh instead.
        if (ObservedMaxLayers == maxLayers)
            RefreshAggregationLayerChoices();
        else
            ObservedMaxLayers = maxLayers;

        // This runs even after the refresh, which applies the selection itself, so
        // _fullXAxisGroups just fetched is always projected at least once.
        ApplyAggregationSelection();
    }

    private void OnUserSettingsChanged(UserSettings _) => RefreshAggregationLayerChoices();

    private void RefreshAggregationLayerChoices()
    {
        int selectedDepth = SelectedAggregationLayer?.Depth ?? -1;

        var next = new List<(int Depth, string Display)> { (-1, "Scenes") };
        // The chronology (timestamp) axis offers a single aggregation level at depth 0, whatever
        // ObservedMaxLayers is.
        if (_currentAxis == SceneAxis.Chronology)
        {
            next.Add((0, "Timestamps"));
        }
        else
        {
            for (int depth = 0; depth < ObservedMaxLayers; depth++)
                next.Add((depth, Elvoro.AppDomain.Settings.StoryAxisLayerSettings.DisplayName(depth, _settings.Current.StoryAxisLayerNames)));
        }

        CollectionSync.ReconcileById(AggregationLayerChoices, next,
            model => model.Depth,
            choice => choice.Depth,
            model => new DraftAggregationLayerChoice(model.Depth, model.Display),
            (model, choice) => { choice.Display = model.Display; return choice; });

        // The previous selection is kept by depth. If that depth no longer exists, for example
        // after switching to the timestamp axis, the selection falls back to entry 0. That entry
        // is always the "Scenes" choice at depth -1 added above.
        SelectedAggregationLayer = AggregationLayerChoices.FirstOrDefault(choice => choice.Depth == selectedDepth)
                                 ?? AggregationLayerChoices[0];

        AxisLayerChoiceFactory.Sync(AxisLayerChoices, ObservedMaxLayers, _currentAxis,
            _settings.Current.StoryAxisLayerNames, OnAxisLayerVisibilityChanged);

        ApplyAggregationSelection();
    }

    private void OnAxisLayerVisibilityChanged()
    {
        // Before any counts load, changing a layer's visibility has nothing to project.
        if (_counts.Count > 0)
            ApplyAggregationSelection();
    }

    /// <summary>
    /// Rebuilds the manuscript-statistics tiles (words, characters, average words
    /// per paragraph/sentence/scene) and the folder-level statistics grid for the given filter.
    /// </summary>
    private void RebuildManuscriptStatistics(AnalysisFilter filter)
    {
        DraftManuscriptStatistics stats = _service.DraftManuscriptStatistics(filter);
        TotalWordsText = $"{stats.TotalWords:N0}";
        TotalCharactersText = $"{stats.TotalCharacters:N0}";
        TotalCharactersNoSpacesText = $"{stats.TotalCharactersNoSpaces:N0}";
        TotalParagraphsText = $"{stats.TotalParagraphs:N0}";
        TotalSentencesText = $"{stats.TotalSentences:N0}";
        AvgWordsPerParagraphText = stats.AvgWordsPerParagraph.ToString("N1");
        AvgWordsPerSentenceText = stats.AvgWordsPerSentence.ToString("N1");
        AvgWordsPerSceneText = stats.AvgWordsPerScene.ToString("N1");
        LongestSceneText = FormatSceneStatistic(stats.LongestScene);
        ShortestSceneText = FormatSceneStatistic(stats.ShortestScene);
        OpenLongestSceneCommand = BuildSceneStatisticOpen(stats.LongestScene);
        OpenShortestSceneCommand = BuildSceneStatisticOpen(stats.ShortestScene);
        // The reading level is shown only once the draft has words and at least one sentence.
        HasReadingLevelStatistic = stats.TotalWords > 0 && stats.TotalSentences > 0;
        ReadingLevelText = HasReadingLevelStatistic
            ? FormatReadingLevel(stats.ReadingLevelGrade)
            : "·";
        // Minutes are converted to whole seconds before formatting. For example, 2.5 minutes
        // rounds to 150 seconds.
        ReadingTimeText = Elvoro.AvaloniaUI.Analytics.ViewModels.Usage.UsageFormat.Duration((int)System.Math.Round(stats.EstimatedReadingMinutes * SecondsPerMinute), true);
        PageCountText = FormatPageCount(stats.EstimatedPageCount);

        CollectionSync.SyncInPlace(LevelStatistics, stats.LevelStatistics.Select(level =>
            new FolderLevelStatRowVm(
                level.LevelName,
                $"{level.AvgWordsPerFolder:N1} words",
                level.FolderCount)).ToList());
        OnPropertyChanged(nameof(HasLevelStatistics));
    }

    private static string FormatSceneStatistic(SceneWordCount? scene)
    {
        return scene is null ? "·" : $"{scene.Title} ({scene.WordCount:N0} words)";
    }

    private CommunityToolkit.Mvvm.Input.RelayCommand? BuildSceneStatisticOpen(SceneWordCount? scene)
    {
        // No longest or shortest scene gives a null command, and CanOpenLongestScene or
        // CanOpenShortestScene then reports false.
        return scene is null
            ? null
            : new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
            {
                _openSceneInEditor(new SceneId(scene.SceneId));
            });
    }

    /// <summary>
    /// The grade is rounded and floored at 1, so a computed grade of 0.4 reads "1st-grade reading
    /// level" and never "0th".
    /// </summary>
    private static string FormatReadingLevel(double grade) => Ordinal(Math.Max(1, (int)Math.Round(grade))) + "-grade reading level";

    private static string Ordinal(int number)
    {
        // Numbers ending in 11, 12 or 13 take "th" whatever their last digit. That gives 11th,
        // 112th and 213th, while 21 gives 21st and 102 gives 102nd.
        int lastTwo = number % 100;
        if (lastTwo is 11 or 12 or 13)
        {
            return $"{number}th";
        }

        int last = number % 10;
        return last switch
        {
            1 => $"{number}st",
            2 => $"{number}nd",
            3 => $"{number}rd",
            _ => $"{number}th"
        };
    }

    /// <summary>
    /// This matches the word count above: only exactly one page is singular.
    /// </summary>
    private static string FormatPageCount(int pageCount) => pageCount == 1 ? "≈ 1 page" : $"≈ {pageCount:N0} pages";

    // ---- marker filter + marker legend ----------------------------------

    private void OnMarkerFilterChanged() => RebuildMarkerOverlays();

    /// <summary>
    /// Rebuilds the chart's marker icons: one per checked marker on each charted scene,
    /// placed at the bucket that holds the scene. Cleared outright when no markers are
    /// filtered on, or when no data has loaded.
    /// </summary>
    private void RebuildMarkerOverlays()
    {
        HashSet<MarkerId> selectedMarkerIds = MarkerFilterChoices
            .Where(choice => choice.IsChecked)
            .Select(choice => choice.Marker.Id)
            .ToHashSet();
        // With no checked markers or no loaded data, the overlay is set to null and the change is
        // still raised, so the view drops any icons already drawn.
        if (selectedMarkerIds.Count == 0 || _counts.Count == 0)
        {
            _draftVerticalMarkers = null;
            OnPropertyChanged(nameof(LineVerticalMarkers));
            return;
        }

        // Scene data (with its marker stamps) comes from the library's story scene position.
        Dictionary<SceneId, SceneData> sceneById = _library.StoryScenePosition
            .GetAllOfType<SceneData>()
            .ToDictionary(scene => scene.Id);

        var placements = new List<LineVerticalMarker>();
        for (int i = 0; i < _counts.Count; i++)
        {
            // Scenes in the counts that the story scene position no longer holds are skipped, not
            // treated as errors.
            if (!sceneById.TryGetValue(new SceneId(_counts[i].SceneId), out SceneData? scene))
                continue;
            // A scene that falls in no bucket gets no marker icons.
            int bucketIndex = HierarchyBucketMath.BucketIndexForItem(_pointBuckets, i);
            if (bucketIndex < 0) continue;

            foreach (MarkerId markerId in scene.MarkerIds)
            {
                if (!selectedMarkerIds.Contains(markerId)) continue;
                Marker? marker = _definitions.FindMarker(markerId);
                if (marker is null) continue;
                placements.Add(MarkerChartIconFactory.Build(bucketIndex, marker, UndraftedColor));
            }
        }

        // An empty placement list is published as null, the same state as "no markers filtered
        // on".
        _draftVerticalMarkers = placements.Count > 0 ? placements : null;
        OnPropertyChanged(nameof(LineVerticalMarkers));
    }

    /// <summary>
    /// Quantizes the full X-axis span set into index spans over the per-scene counts.
    /// </summary>
    private IReadOnlyList<IndexedHierarchySpan> IndexedSpans()
    {
        // With no spans or no counts, the buckets are built from an empty span set.
        if (_fullXAxisGroups == null || _counts.Count == 0)
            return Array.Empty<IndexedHierarchySpan>();

        // Each span is quantized against the current count total, so the resulting index ranges
        // line up with _counts and with the buckets built from them.
        return _fullXAxisGroups
            .Select(span => HierarchyBucketMath.QuantizeTiledSpan(
                span.Label,
                span.StartIndex,
                span.EndIndex,
                span.Depth,
                _counts.Count))
            .ToArray();
    }

    internal IReadOnlyList<int> PointIndicesForScenes(IReadOnlyList<Guid> sceneIds)
    {
        ArgumentNullException.ThrowIfNull(sceneIds);

        if (sceneIds.Count == 0 || _pointBuckets.Count == 0)
            return Array.Empty<int>();

        // A HashSet passed in by the caller is reused as is. Any other list is copied into a set
        // for constant-time lookups.
        HashSet<Guid> wantedSceneIds = sceneIds as HashSet<Guid> ?? new HashSet<Guid>(sceneIds);
        var pointIndices = new List<int>();
        for (int pointIndex = 0; pointIndex < _pointBuckets.Count; pointIndex++)
        {
            IndexedHierarchyBucket bucket = _pointBuckets[pointIndex];
            for (int sourceIndex = bucket.StartIndex; sourceIndex <= bucket.EndIndex; sourceIndex++)
            {
                // The unsigned cast rejects negative indices and indices past the last count in
                // one test. The loop stops there, so a bucket whose range runs beyond the
                // per-scene counts never indexes out of range.
                if ((uint)sourceIndex >= (uint)_counts.Count)
                    break;

                if (!wantedSceneIds.Contains(_counts[sourceIndex].SceneId))
                    continue;

                // Each point is reported at most once, even if several wanted scenes fall inside
                // its bucket.
                pointIndices.Add(pointIndex);
                break;
            }
        }

        return pointIndices;
    }

    /// <summary>
    /// Pins the point at <paramref name="index"/> and, when it stands for a single scene,
    /// opens that scene in the editor.
    /// </summary>
    public void SetDraftSelected(int index)
    {
        _pinnedSceneIndex = index;
        // The pin is stored even when the index is out of range or names an aggregated bucket. The
        // editor opens only for a point that stands for exactly one scene, meaning its entry in
        // _pointSceneIds is non-null.
        if (index < 0 || index >= _pointSceneIds.Length || _pointSceneIds[index] is not { } sceneId) return;
        _openSceneInEditor(sceneId);
    }

    partial void OnChartStyleChanged(ChartStyle value)
    {
        // The tab index and the chart style set each other, with Bar as tab 1 and Line as tab 0.
        // The loop stops because the generated setters raise change events only when the value
        // actually differs.
        SelectedChartStyleTabIndex = value == ChartStyle.Bar ? 1 : 0;
        OnPropertyChanged(nameof(IsLineChartStyle));
        OnPropertyChanged(nameof(IsBarChartStyle));
        // Points are rebuilt on a style change because the bar style alone applies the undrafted
        // tint.
        if (_counts.Count > 0)
            RebuildPoints();
    }

    partial void OnObservedMaxLayersChanged(int value) => RefreshAggregationLayerChoices();

    partial void OnSelectedAggregationLayerChanged(DraftAggregationLayerChoice? value)
    {
        ManualSelectorChanged?.Invoke();
        // The manual-change callback fires before the data guard, so it runs even while the pane
        // is still empty.
        if (_counts.Count > 0)
            ApplyAggregationSelection();
    }

    partial void OnSelectedChartStyleTabIndexChanged(int value)
    {
        ManualSelectorChanged?.Invoke();
        ChartStyle = value == 1 ? ChartStyle.Bar : ChartStyle.Line;
    }
}
