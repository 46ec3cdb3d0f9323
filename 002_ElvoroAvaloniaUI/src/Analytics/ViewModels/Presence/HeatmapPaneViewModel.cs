/*
 * Turns an analysis filter into a heatmap of subjects by columns for a canvas pane, and routes
 * header clicks to the scene editor and tag peek callbacks. Reconcile ranks frequencies through
 * PresenceProjection and picks one of three column builders: notes by scene, tags by beat or tags
 * by scene. It then publishes the titles, column scene ids, maximum count, beat flag and rows as
 * observable properties. The resolve delegates are read on each Reconcile, so a changed tag type,
 * note mode or sort key takes effect on the next rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Analytics.Frequency;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Presence;

public partial class HeatmapPaneViewModel : ObservableObject, ICanvasPaneViewModel, IAnalyticsPane,
    IMutationReconciler<AnalysisFilter>, ISceneFocusPane
{
    /// <summary>
    /// The Func fields supply the current choices each time Reconcile runs, and the two Action
    /// fields receive the targets of header clicks.
    /// </summary>
    private readonly AnalysisService service;
    private readonly Func<TagType> resolveTagType;
    private readonly Func<bool> resolveNoteReferences;
    private readonly Func<FrequencySortKey> resolveSortKey;
    private readonly Action<SceneId> openSceneEditor;
    private readonly Action<TagId> openTagPeek;

    /// The projection's mutation interest, surfaced read-only.
    public MutationInterest MutationInterest { get; } = PresenceProjection.MutationInterest;

    [ObservableProperty]
    private TagHeatmapRowVm[] rows = [];

    [ObservableProperty]
    private string[] columnTitles = [];

    [ObservableProperty]
    private int maxCount = 1;

    [ObservableProperty]
    private bool showBeatCount;

    [ObservableProperty]
    private bool hasNoData;

    [ObservableProperty]
    private IReadOnlyList<Guid> requestedFocusSceneIds = [];

    [ObservableProperty]
    private Guid? requestedFocusSubjectId;

    /// <summary>
    /// Holds one scene id per column, parallel to ColumnTitles; Reconcile sets it together with the
    /// titles and OpenSceneForColumn indexes it.
    /// </summary>
    internal Guid[] ColumnSceneIds { get; private set; } = [];

    public Camera Camera { get; } = new() { PanMarginScreen = 150 };

    public HeatmapPaneViewModel(
        AnalysisService service,
        Func<TagType> resolveTagType,
        Func<bool> resolveNoteReferences,
        Func<FrequencySortKey> resolveSortKey,
        Action<SceneId> openSceneEditor,
        Action<TagId> openTagPeek)
    {
        // Every dependency is required, so a null one fails construction at once instead of at the
        // first Reconcile or click.
        this.service = service ?? throw new ArgumentNullException(nameof(service));
        this.resolveTagType = resolveTagType ?? throw new ArgumentNullException(nameof(resolveTagType));
        this.resolveNoteReferences = resolveNoteReferences ?? throw new ArgumentNullException(nameof(resolveNoteReferences));
        this.resolveSortKey = resolveSortKey ?? throw new ArgumentNullException(nameof(resolveSortKey));
        this.openSceneEditor = openSceneEditor ?? throw new ArgumentNullException(nameof(openSceneEditor));
        this.openTagPeek = openTagPeek ?? throw new ArgumentNullException(nameof(openTagPeek));
    }

    /// <summary>
    /// Recompute the grid from the received filter. The detail grid
    /// always forces the filter's `CharactersOnly` off.
    /// </summary>
    public void Reconcile(AnalysisFilter context)
    {
        var ranking = PresenceProjection.Build(
            service, context, resolveTagType(), resolveSortKey());
        // Scenes are ordered over the adjusted filter, not the received one, and only the
        // beat-column builder uses them.
        var scenes = service.OrderedScenes(ranking.Filter);

        string[] titles;
        Guid[] sceneIds;
        Dictionary<Guid, TagHeatmapRowVm> rowsByTag;
        int maxCount;

        // Note mode takes precedence over the sort key; otherwise a BeatCount sort switches the
        // columns from scenes to beats.
        if (resolveNoteReferences())
        {
            (titles, sceneIds, rowsByTag, maxCount) = BuildNotePresenceColumns(ranking.Filter);
        }
        else if (ranking.SortKey == FrequencySortKey.BeatCount)
        {
            (titles, sceneIds, rowsByTag, maxCount) = BuildBeatPresenceColumns(scenes, ranking.Filter);
        }
        else
        {
            (titles, sceneIds, rowsByTag, maxCount) = BuildScenePresenceColumns(ranking.Filter);
        }

        ColumnTitles = titles;
        ColumnSceneIds = sceneIds;
        // Never below 1: an empty grid whose maximum is 0 still yields 1, and beat columns always
        // report 1.
        MaxCount = Math.Max(1, maxCount);
        // True exactly when the beat-column branch above was taken.
        ShowBeatCount = !resolveNoteReferences() && ranking.SortKey == FrequencySortKey.BeatCount;

        // Rows follow the ranked frequency list; subjects absent from the grid are left out.
        Rows = resolveNoteReferences()
            ? [.. rowsByTag.Values.OrderBy(row => row.TagName, StringComparer.CurrentCultureIgnoreCase)]
            : [.. ranking.Frequencies.Where(frequency => rowsByTag.ContainsKey(frequency.Tag.TagId)).Select(frequency => rowsByTag[frequency.Tag.TagId])];
        // True whenever no subject survived, including when every ranked tag is missing from the
        // grid.
        HasNoData = Rows.Length == 0;
    }

    private (string[], Guid[], Dictionary<Guid, TagHeatmapRowVm>, int) BuildScenePresenceColumns(
        AnalysisFilter filter)
    {
        var grid = service.BuildTagPresenceGrid(filter);
        // Keyed by tag id, so ToDictionary throws if the grid lists one tag twice; a row with
        // BeatCounts [0,2,1] has 2 present columns.
        var rowsByTag = grid.Rows.ToDictionary(
            row => row.Tag.TagId,
            row => new TagHeatmapRowVm(
                row.Tag.TagId,
                new TagId(row.Tag.TagId),
                row.Tag.Name,
                row.Tag.ColorHex,
                [.. row.BeatCounts],
                row.BeatCounts.Count(count => count > 0)));

        return (
            [.. grid.Scenes.Select(scene => scene.Title)],
            [.. grid.Scenes.Select(scene => scene.SceneId)],
            rowsByTag,
            grid.MaxBeatCount);
    }

    private (string[], Guid[], Dictionary<Guid, TagHeatmapRowVm>, int) BuildNotePresenceColumns(
        AnalysisFilter filter)
    {
        var grid = service.BuildNotePresenceGrid(filter);
        // Note rows carry no TagId, so OpenTagPeek ignores them; they also get a fixed colour and
        // a "Note: " name prefix.
        var rowsByTag = grid.Rows.ToDictionary(
            row => row.Note.NoteId,
            row => new TagHeatmapRowVm(
                row.Note.NoteId,
                null,
                "Note: " + row.Note.Title,
                "#CDAA6A",
                [.. row.SceneCounts],
                row.SceneCounts.Count(count => count > 0)));

        return (
            [.. grid.Scenes.Select(scene => scene.Title)],
            [.. grid.Scenes.Select(scene => scene.SceneId)],
            rowsByTag,
            grid.MaximumCount);
    }

    private static (string[], Guid[], Dictionary<Guid, TagHeatmapRowVm>, int) BuildBeatPresenceColumns(
        IReadOnlyList<Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData> scenes,
        AnalysisFilter filter)
    {
        var grid = BeatPresenceColumns.Build(scenes, filter);
        // Here the present count is the sum of all counts, not the number of non-zero columns:
        // counts [2,0,1] give 3.
        var rowsByTag = grid.Rows.ToDictionary(
            row => row.Tag.Id.Value,
            row => new TagHeatmapRowVm(
                row.Tag.Id.Value,
                row.Tag.Id,
                row.Tag.Name,
                row.Tag.Color.BodyColor,
                row.Counts,
                row.Counts.Sum()));

        // The maximum is fixed at 1 in this mode rather than taken from the counts.
        return (grid.ColumnTitles, grid.ColumnSceneIds, rowsByTag, 1);
    }

    /// <summary>
    /// Opens the scene of the given column in its editor.
    /// </summary>
    internal void OpenSceneForColumn(int columnIndex)
    {
        // The unsigned cast rejects negative and too-large indexes with one compare: -1 becomes
        // 4294967295, which exceeds any length.
        if ((uint)columnIndex >= (uint)ColumnSceneIds.Length)
        {
            return;
        }

        openSceneEditor(new SceneId(ColumnSceneIds[columnIndex]));
    }

    internal void OpenTagPeek(int rowIndex)
    {
        if ((uint)rowIndex >= (uint)Rows.Length)
        {
            return;
        }

        // Only tag rows have a TagId, so clicks on note rows do nothing.
        if (Rows[rowIndex].TagId is { } tagId)
        {
            openTagPeek(tagId);
        }
    }
}
