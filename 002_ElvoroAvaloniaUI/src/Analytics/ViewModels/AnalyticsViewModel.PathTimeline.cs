/*
 * Handles the path-timeline side of the analytics view model: choosing a path timeline, building
 * the timeline tree model from workspace focuses and connections, and building consequence chains
 * ordered by scene position. Choosing a timeline refreshes the results timeline choices. Once the
 * model is initialized, it also retires any drill-in and queues the four outcome-related panes for
 * rebuild, which happens at once only while the section is active. Consequence chains keep each
 * entry's discourse rank in SceneIndex but are sorted by discourse or chronology order, depending
 * on UseChronologyAxis. BuildPathFilter copies the current filter and narrows it to the selected
 * timeline.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Analytics.Timelines;
using Elvoro.VisualCore.Graph;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels;

public partial class AnalyticsViewModel
{
    private void SelectPathTimeline(TimelineView timeline)
    {
        // Choosing the timeline that is already selected, compared by Id, does nothing, so the
        // panes are not dirtied again.
        if (_selectedPathTimeline?.Id == timeline.Id)
        {
            return;
        }

        _selectedPathTimeline = timeline;

        RefreshResultsTimelineChoices();

        // Before initialization only the selection and the results choices change, and no pane is
        // queued.
        if (!_initialized)
        {
            return;
        }

        // The drill-in is retired and every pane that depends on the path timeline is marked
        // dirty, so none of them keeps showing results from the previous path.
        RetireDrillIn();
        _dirtyPanes.Add(OutcomesPane);
        _dirtyPanes.Add(RelationshipOutcomesPane);
        _dirtyPanes.Add(ConsequenceChainPane);
        _dirtyPanes.Add(NonlinearOrderPane);
        UpdateResultsTagTypeAvailability();

        // When the section is inactive the panes stay in the dirty set, to be reconciled later
        // instead of now.
        if (_isActiveSection)
        {
            ReconcileVisibleDirtyPanes();
        }
    }

    public void ReconcilePathTimelinePickers()
    {
        PathTimelineChooser.ReconcileFromProject();
        RefreshResultsTimelineChoices();
    }

    private void SyncSelectedTimeline(TimelineView timeline)
    {
        SetProperty(ref _selectedTimeline, timeline, nameof(SelectedTimeline));
    }

    private TimelineTreeData BuildTreeModel(TimelineTreeScope scope)
    {
        List<Focus> focuses = _project.WorkspaceManager.GetAllFocuses();
        // One resolver is built here and shared by every outcome and tag lookup for the tree.
        LibraryDefinitionResolver definitions = new LibraryDefinitionResolver(
            _project.LibraryManager,
            _project.LibraryRecycleBin,
            null);

        // Each focus contributes its scenes in Start order, deduplicated by scene-data Id, so a
        // scene placed twice adds its consequences once, with the scene title as provenance.
        // Connections are collected from every focus's outgoing list and deduplicated by Id, so
        // each connection appears once and uses its connect reason as provenance.
        return TimelineTreeBuilder.Build(
            _project.WorkspaceManager.CaptureFocusGraph(),
            focuses
                .Select(focus => new TimelineTreeFocusFacts(
                    focus.Id.Value,
                    focus.Concept,
                    focus.Color.BodyColor,
                    focus.Scenes.Items
                        .OrderBy(scene => scene.Start)
                        .Select(scene => scene.Scene.Data)
                        .DistinctBy(scene => scene.Id)
                        .SelectMany(scene => scene.Consequences.Items
                            .Select(consequence => BuildTimelineOutcome(consequence, scene.Title, definitions)))
                        .ToImmutableArray(),
                    focus.Type == FocusType.Choice))
                .ToArray(),
            focuses
                .SelectMany(focus => focus.Outgoing.Items)
                .DistinctBy(connection => connection.Id)
                .Select(connection => new TimelineTreeConnectionFacts(
                    connection.Id.Value,
                    connection.ConnectReason,
                    connection.Consequences.Items
                        .Select(consequence => BuildTimelineOutcome(consequence, connection.ConnectReason, definitions))
                        .ToImmutableArray()))
                .ToArray(),
            scope);
    }

    private static TimelineTreeOutcome BuildTimelineOutcome(
        ConsequenceData consequence,
        string provenance,
        LibraryDefinitionResolver definitions)
    {
        // An unresolved outcome yields the name "?" and an empty color. Unresolved tags are
        // filtered out before names and Ids are taken, so both arrays stay the same length and in
        // the same order.
        Outcome? outcome = definitions.FindOutcome(consequence.OutcomeId);
        ImmutableArray<BaseTag> tags = consequence.SubjectTagIds
            .Select(definitions.FindTag)
            .Where(tag => tag is not null)
            .ToImmutableArray();

        return new TimelineTreeOutcome(
            consequence.Id.Value,
            outcome?.Name ?? "?",
            outcome?.ColorHex ?? string.Empty,
            tags.Select(tag => tag.Name).ToImmutableArray(),
            consequence.Scale,
            consequence.Text ?? string.Empty,
            provenance,
            tags.Select(tag => tag.Id.Value).ToImmutableArray());
    }

    private IReadOnlyList<(string TimelineName, ImmutableArray<ConsequenceChainEntry> Events)> BuildConsequenceChains()
    {
        // Produces one titled chain for each timeline returned by ResolveOutcomeTimelines, in that
        // order.
        return ResolveOutcomeTimelines()
            .Select(BuildConsequenceChain)
            .ToArray();
    }

    private (string TimelineName, ImmutableArray<ConsequenceChainEntry> Events) BuildConsequenceChain(TimelineView timeline)
    {
        // The route lists the timeline's included focus Ids and passes an empty second list.
        ImmutableArray<ConsequenceChainEntry> raw = _service.ConsequenceChain(
            _project.WorkspaceManager,
            new FocusTimelineRoute(
                timeline.IncludedFocusIds.Select(id => id.Value).ToImmutableArray(),
                ImmutableArray<Guid>.Empty));
        IReadOnlySet<SceneId> required = _project.WorkspaceManager.SceneDataIdsForTimeline(timeline);

        // The discourse order is always computed, because each entry's SceneIndex reports its
        // narrative rank even when chronology decides the sort.
        AnalysisFilter narrativeFilter = AnalysisFilter.Unfiltered;
        narrativeFilter.RequiredSceneDataIds = required;
        narrativeFilter.Axis = SceneAxis.Discourse;
        IReadOnlyList<SceneData> narrativeScenes = _service.OrderedScenes(narrativeFilter);

        IReadOnlyList<SceneData> activeScenes;
        if (!UseChronologyAxis)
        {
            activeScenes = narrativeScenes;
        }
        else
        {
            AnalysisFilter chronologyFilter = AnalysisFilter.Unfiltered;
            chronologyFilter.RequiredSceneDataIds = required;
            chronologyFilter.Axis = SceneAxis.Chronology;
            chronologyFilter.ChronologyPositions = BuildChronologyPositions();
            activeScenes = _service.OrderedScenes(chronologyFilter);
        }

        Dictionary<Guid, int> narrativeRank = narrativeScenes
            .Select((scene, index) => (Scene: scene, Index: index))
            .ToDictionary(entry => entry.Scene.Id.Value, entry => entry.Index);

        Dictionary<Guid, int> activeRank = activeScenes
            .Select((scene, index) => (Scene: scene, Index: index))
            .ToDictionary(entry => entry.Scene.Id.Value, entry => entry.Index);

        // If an entry is anchored to a scene with narrative rank 2 and chronology rank 0, it gets
        // SceneIndex 2 but sorts first under chronology. An entry with no anchor, or whose anchor
        // is not in the order, gets -1 and int.MaxValue. Such entries go to the end, and the
        // original ordinal keeps them in their incoming order.
        ImmutableArray<ConsequenceChainEntry> events = raw
            .Select((entry, ordinal) =>
            {
                // Entries that have no scene of their own are placed by their destination scene.
                Guid? anchor = entry.SceneId ?? entry.DestinationSceneId;

                int narrativeIndex = anchor is Guid narrativeId && narrativeRank.TryGetValue(narrativeId, out int narrative)
                    ? narrative
                    : -1;
                int activeIndex = anchor is Guid activeId && activeRank.TryGetValue(activeId, out int active)
                    ? active
                    : int.MaxValue;

                ConsequenceChainEntry ranked = entry with { SceneIndex = narrativeIndex };
                return (Entry: ranked, ActiveIndex: activeIndex, Ordinal: ordinal);
            })
            .OrderBy(entry => entry.ActiveIndex)
            .ThenBy(entry => entry.Ordinal)
            .Select(entry => entry.Entry)
            .ToImmutableArray();

        return (timeline.Title, events);
    }

    private TimelineView? ResolveOutcomeTimeline()
    {
        // Null when no path timeline has been selected.
        return _selectedPathTimeline;
    }

    private AnalysisFilter BuildPathFilter()
    {
        TimelineView? timeline = ResolveOutcomeTimeline();

        // With no timeline, the copy keeps the current settings but carries an empty
        // required-scene set.
        if (timeline is null)
        {
            AnalysisFilter empty = _currentFilter with { };
            empty.RequiredSceneDataIds = new HashSet<SceneId>();
            return empty;
        }

        // `with { }` copies the filter, so _currentFilter is not changed by the narrowing below.
        AnalysisFilter filter = _currentFilter with { };
        filter.RequiredSceneDataIds = _workspace.SceneDataIdsForTimeline(timeline);
        filter.IncludedFocusIds = timeline.IncludedFocusIds.Select(id => id.Value).ToHashSet();
        return filter;
    }
}
