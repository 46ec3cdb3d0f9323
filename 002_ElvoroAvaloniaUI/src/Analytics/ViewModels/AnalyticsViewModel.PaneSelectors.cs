/*
 * Applies a drill-in request's optional selections to the analytics panes, and can also capture,
 * restore or fingerprint those same pane selections. ApplyPaneSelectors sends each field of the
 * request that is set to the pane it targets. Scene focus goes to the single pane picked by
 * section and sub-tab, and focus tags are applied per sub-tab. CapturePaneSelectors and
 * RestorePaneSelectors mirror each other field for field, and both store scene focus by position
 * in the order SceneFocusPanes returns. The compare helpers at the end record each overlay-compare
 * pane's flag and chosen route.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Presence;
using Elvoro.AvaloniaUI.Analytics.ViewModels.StoryArcs;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.VisualCore.Analytics.Explore;
using Elvoro.VisualCore.Analytics.Timelines;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels
{
    public partial class AnalyticsViewModel : NavigableSectionViewModel, IAmbientRendererSource
    {
        /// <summary>
        /// Only fields the request sets are applied. When a field is set but its id matches no
        /// choice, most selectors keep their current value; the relationship selectors are cleared
        /// instead.
        /// </summary>
        private void ApplyPaneSelectors(AnalyticsDrillInRequest request)
        {
            // The timeline pane is only touched when the request targets it; a request with
            // default Decisions scope and no focus or connector keeps the pane's existing focus and
            // thread mode.
            if (request.GraphFocusId is not null
                || (request.GraphFocusIds is { Count: > 0 })
                || request.GraphConnectorId is not null
                || request.GraphScope != TimelineTreeScope.Decisions)
            {
                // Scope becomes a plain flag here, so any targeted request whose scope is not
                // AllThreads turns all-threads mode off, even when only a focus id was given.
                TimelinePane.ShowAllThreads = request.GraphScope == TimelineTreeScope.AllThreads;
                TimelinePane.RequestedFocusId = request.GraphFocusId;
                // A missing list becomes an empty array, so the pane's frame focus is reset rather
                // than left null or stale.
                TimelinePane.RequestedFrameFocusIds = request.GraphFocusIds ?? Array.Empty<Guid>();
                TimelinePane.RequestedConnectorId = request.GraphConnectorId;
            }

            ApplySceneFocus(request);

            if (request.FocusTagIds is { Count: > 0 })
            {
                ApplyFocusTags(request);
            }

            if (request.PrimaryTagTypeId is { } primaryTypeId)
            {
                // The match is made by tag type id. Section 0 sets the graph's primary type.
                // Section 2 searches the presence scope choices separately and keeps the current
                // scope if none matches. Any other section sets the outcomes tag type. In section
                // 0 with no match, nothing changes.
                var primary       = TagTypeChoices.FirstOrDefault(choice => choice.Type?.Id.Value == primaryTypeId);
                if (request.SectionIndex == 0 && primary is not null) GraphPane.SelectedGraphPrimaryType = primary;
                else if (request.SectionIndex == 2)
                    SelectedPresenceScope = PresenceScopeChoices.FirstOrDefault(choice => choice.Type?.Id.Value == primaryTypeId)
                                             ?? SelectedPresenceScope;
                else if (primary is not null) SelectedOutcomesTagType = primary;
            }

            if (request.SecondaryTagTypeId is { } secondaryTypeId)
            {
                GraphPane.SelectedGraphSecondaryType =
                    TagTypeChoices.FirstOrDefault(choice => choice.Type?.Id.Value == secondaryTypeId)
                    ?? GraphPane.SelectedGraphSecondaryType;
            }

            // The second graph type is shown whenever a secondary id is present, even if no choice
            // matched it above.
            if (request.SecondaryTagTypeId is not null) GraphPane.IsSecondGraphTypeShown = true;

            if (request.LinksMode is { } linksMode)
            {
                GraphPane.SelectedGraphMode = GraphPane.GraphModeChoices.FirstOrDefault(choice => choice.Mode == linksMode)
                                               ?? GraphPane.SelectedGraphMode;
            }

            if (request.LinksSourceLayer is { } sourceLayer)
            {
                GraphPane.SelectedGraphSource = GraphPane.GraphSourceChoices.FirstOrDefault(choice => choice.Layer == sourceLayer)
                                                 ?? GraphPane.SelectedGraphSource;
            }

            // An empty list is ignored, so the lens keeps its current checked entities.
            if (request.TraitLensEntityIds is { Count: > 0 } traitLensEntityIds)
                GraphPane.SelectTraitLensEntities(traitLensEntityIds);

            if (request.MetricKeyId is { } metricKeyId)
            {
                MetricPane.FocusMetric(metricKeyId);
            }

            if (request.SortByBeats is { } sortByBeats)
            {
                // The flag picks the first choice whose key agrees with it: true picks the first
                // BeatCount choice, and false picks the first choice that is not BeatCount.
                SelectedFrequencySortKey =
                    FrequencySortChoices.FirstOrDefault(choice => (choice.Key == FrequencySortKey.BeatCount) == sortByBeats)
                    ?? SelectedFrequencySortKey;
            }

            if (request.AggregationDepth is { } depth)
            {
                var layer = DraftPane.AggregationLayerChoices.FirstOrDefault(choice => choice.Depth == depth);
                if (layer is not null) DraftPane.SelectedAggregationLayer = layer;
            }

            if (request.UseBarChart is { } useBarChart)
            {
                // True selects chart style tab 1 and false selects tab 0.
                DraftPane.SelectedChartStyleTabIndex = useBarChart ? 1 : 0;
            }

            if (request.ResultsFacet is { } resultsFacet)
            {
                // Relationships maps to tab 1, Consequences to tab 2, every other facet to tab 0.
                ActiveOutcomesTabIndex = resultsFacet switch
                {
                    ExploreResultsFacet.Relationships => 1,
                    ExploreResultsFacet.Consequences => 2,
                    _ => 0
                };
            }

            if (request.RelationshipFromTagId is { } fromTagId)
            {
                // There is no fallback here, so an id missing from FromChoices sets SelectedFrom
                // to null.
                RelationshipPane.SelectedFrom = RelationshipPane.FromChoices.FirstOrDefault(choice => choice.Id.Value == fromTagId);
            }

            if (request.RelationshipToTagId is { } toTagId)
            {
                RelationshipPane.SelectedTo = RelationshipPane.ToChoices.FirstOrDefault(choice => choice.Id.Value == toTagId);
            }
        }

        private void ApplySceneFocus(AnalyticsDrillInRequest request)
        {
            // A null or empty scene list returns before any pane is touched, so every pane keeps
            // its previous scene focus.
            var scenes = request.FocusSceneIds ?? Array.Empty<Guid>();
            if (scenes.Count == 0)
            {
                return;
            }

            // Sections and sub-tabs without a scene pane, such as (0, 0), apply no scene focus.
            ISceneFocusPane? pane = SceneFocusPaneFor(request);
            if (pane is null)
            {
                return;
            }

            if (pane is HeatmapPaneViewModel heatmapPane)
            {
                // The heatmap subject becomes the request's first focus tag, or is cleared to null
                // when there are none.
                heatmapPane.RequestedFocusSubjectId = request.FocusTagIds is { Count: > 0 }
                    ? request.FocusTagIds[0]
                    : null;
            }

            pane.RequestedFocusSceneIds = scenes;
        }

        /// <summary>
        /// The pane is chosen by the (section, sub-tab) pair. For example, (1, 2) gives the
        /// relationship pane and (2, 1) gives null.
        /// </summary>
        private ISceneFocusPane? SceneFocusPaneFor(AnalyticsDrillInRequest request) =>
            (request.SectionIndex, request.SubTabIndex) switch
            {
                (1, 0) => MetricPane,
                (1, 1) => FortunePane,
                (1, 2) => RelationshipPane,
                (1, 3) => ThreadTimelinePane,
                (2, 0) => HeatmapPane,
                (5, 0) => DraftPane,
                _ => null
            };

        private void ApplyFocusTags(AnalyticsDrillInRequest request)
        {
            // The hash set gives constant-time membership checks. It is only reached when
            // FocusTagIds has at least one entry, because the caller checks this first.
            var focusTagIds = request.FocusTagIds.ToHashSet();
            if (request.SectionIndex == 1)
            {
                switch (request.SubTabIndex)
                {
                    case 1:
                        // The pick is the first choice in list order whose id is in the set, not
                        // the first id in request order. With no match the fortune is set to null.
                        FortunePane.SelectedFortune = FortunePane.FortuneChoices.FirstOrDefault(
                            choice => focusTagIds.Contains(choice.Id!.Value));
                        break;
                    case 2:
                        // The same tag set feeds both sides, and each side independently takes its
                        // own first match from its own choice list.
                        RelationshipPane.SelectedFrom = RelationshipPane.FromChoices.FirstOrDefault(
                            choice => focusTagIds.Contains(choice.Id!.Value));
                        RelationshipPane.SelectedTo = RelationshipPane.ToChoices.FirstOrDefault(
                            choice => focusTagIds.Contains(choice.Id!.Value));
                        break;
                    case 3:
                        foreach (ThreadGraphChoice choice in ThreadTimelinePane.ThreadGraphChoices)
                        {
                            // Selection is set exactly: thread choices outside the set are
                            // deselected, not left as they were.
                            choice.IsSelected = focusTagIds.Contains(choice.Tag.Id.Value);
                        }
                        break;
                }
            }

            // This check is separate from the section 1 switch, so the draft tag passages pane (5,
            // 2) also receives focus tags.
            if (request.SectionIndex == 5 && request.SubTabIndex == 2)
            {
                TagPassagesPane.SelectedTag = TagPassagesPane.TagChoices.FirstOrDefault(
                    choice => focusTagIds.Contains(choice.Id!.Value));
            }
        }

        /// <summary>
        /// The thread selection and timeline frame ids are copied into new arrays, so later changes
        /// to the panes do not alter the snapshot. Scene focus is stored per pane in
        /// SceneFocusPanes order.
        /// </summary>
        private PaneSelectorState CapturePaneSelectors() =>
            new(
                GraphPane.SelectedGraphPrimaryType,
                GraphPane.SelectedGraphSecondaryType,
                GraphPane.IsSecondGraphTypeShown,
                GraphPane.SelectedGraphMode,
                GraphPane.SelectedGraphSource,
                GraphPane.CaptureCheckedTraitLensEntityIds(),
                SelectedPresenceScope,
                SelectedFrequencySortKey,
                MetricPane.SelectedAnalyticsMetric,
                SelectedOutcomesTagType,
                DraftPane.SelectedAggregationLayer,
                DraftPane.SelectedChartStyleTabIndex,
                FortunePane.SelectedFortune,
                RelationshipPane.SelectedFrom,
                RelationshipPane.SelectedTo,
                TagPassagesPane.SelectedTag,
                ThreadTimelinePane.ThreadGraphChoices.Where(choice => choice.IsSelected)
                    .Select(choice => choice.Tag.Id.Value).ToArray(),
                TimelinePane.RequestedFocusId,
                TimelinePane.RequestedFrameFocusIds.ToArray(),
                TimelinePane.RequestedConnectorId,
                TimelinePane.ShowAllThreads,
                SceneFocusPanes().Select(pane => pane.RequestedFocusSceneIds).ToArray(),
                HeatmapPane.RequestedFocusSubjectId);

        /// <summary>
        /// The order here is the index contract for PaneSelectorState.SceneFocusByPane. Reordering,
        /// adding or removing a pane changes which pane each stored scene list is restored to.
        /// </summary>
        private IReadOnlyList<ISceneFocusPane> SceneFocusPanes() =>
        [
            MetricPane,
            FortunePane,
            RelationshipPane,
            ThreadTimelinePane,
            HeatmapPane,
            DraftPane
        ];

        /// <summary>
        /// Every field is written, nulls included, unlike ApplyPaneSelectors. A restore therefore
        /// fully replaces the current selections instead of merging into them.
        /// </summary>
        private void RestorePaneSelectors(PaneSelectorState state)
        {
            GraphPane.SelectedGraphPrimaryType = state.GraphPrimary;
            GraphPane.SelectedGraphSecondaryType = state.GraphSecondary;
            GraphPane.IsSecondGraphTypeShown = state.IsSecondGraphTypeShown;
            GraphPane.SelectedGraphMode = state.GraphMode;
            GraphPane.SelectedGraphSource = state.GraphSource;
            GraphPane.SelectTraitLensEntities(state.TraitLensEntityIds);
            SelectedPresenceScope = state.PresenceScope;
            SelectedFrequencySortKey = state.FrequencySort;
            MetricPane.SelectedAnalyticsMetric = state.Metric;
            SelectedOutcomesTagType = state.OutcomesType;
            DraftPane.SelectedAggregationLayer = state.Aggregation;
            DraftPane.SelectedChartStyleTabIndex = state.DraftChartStyleTab;
            FortunePane.SelectedFortune = state.Fortune;
            RelationshipPane.SelectedFrom = state.RelationshipFrom;
            RelationshipPane.SelectedTo = state.RelationshipTo;
            TagPassagesPane.SelectedTag = state.DraftTag;
            // A thread choice is selected only if its tag id was selected at capture time. Tags
            // added since then come back unselected.
            var threadTagIds = state.ThreadTagIds.ToHashSet();
            foreach (ThreadGraphChoice choice in ThreadTimelinePane.ThreadGraphChoices)
            {
                choice.IsSelected = threadTagIds.Contains(choice.Tag.Id.Value);
            }
            TimelinePane.RequestedFocusId = state.TimelineFocusId;
            TimelinePane.RequestedFrameFocusIds = state.TimelineFrameFocusIds;
            TimelinePane.RequestedConnectorId = state.TimelineConnectorId;
            TimelinePane.ShowAllThreads = state.TimelineAllThreads;
            IReadOnlyList<ISceneFocusPane> scenePanes = SceneFocusPanes();
            // This pairs scene lists with panes by position, so SceneFocusByPane needs at least as
            // many entries as SceneFocusPanes returns.
            for (var index = 0; index < scenePanes.Count; index++)
            {
                scenePanes[index].RequestedFocusSceneIds = state.SceneFocusByPane[index];
            }
            HeatmapPane.RequestedFocusSubjectId = state.HeatmapFocusSubjectId;
        }

        private string FingerprintPaneSelectors()
        {
            // The fields are joined with colons in the same order as the capture, and null values
            // become empty segments. Trait lens, thread and frame id lists are sorted, so the same
            // set checked in a different order gives the same string. Scene lists stay in their
            // stored order, with commas inside a pane and "/" between panes.
            return $"selectors={GraphPane.SelectedGraphPrimaryType?.Type?.Id}:{GraphPane.SelectedGraphSecondaryType?.Type?.Id}:{GraphPane.IsSecondGraphTypeShown}:{GraphPane.SelectedGraphMode?.Mode}:{GraphPane.SelectedGraphSource?.Layer}:{string.Join(",", GraphPane.CaptureCheckedTraitLensEntityIds().OrderBy(id => id))}:{SelectedPresenceScope?.Type?.Id}:" +
                   $"{SelectedFrequencySortKey?.Key}:{MetricPane.SelectedAnalyticsMetric?.MetricKeyId}:{SelectedOutcomesTagType?.Type?.Id}:{DraftPane.SelectedAggregationLayer?.Depth}:{DraftPane.SelectedChartStyleTabIndex}:{FortunePane.SelectedFortune?.Id}:" +
                   $"{RelationshipPane.SelectedFrom?.Id}:{RelationshipPane.SelectedTo?.Id}:{TagPassagesPane.SelectedTag?.Id}:{string.Join(",", ThreadTimelinePane.ThreadGraphChoices.Where(choice => choice.IsSelected).Select(choice => choice.Tag.Id.Value).OrderBy(id => id))}:{TimelinePane.RequestedFocusId}:{string.Join(",", TimelinePane.RequestedFrameFocusIds.OrderBy(id => id))}:{TimelinePane.RequestedConnectorId}:{TimelinePane.ShowAllThreads}:{string.Join("/", SceneFocusPanes().Select(pane => string.Join(",", pane.RequestedFocusSceneIds)))}:{HeatmapPane.RequestedFocusSubjectId}";
        }

        /// <summary>
        /// A null id clears the selected timeline, and an id not found in AvailableTimelines also
        /// leaves it null.
        /// </summary>
        private void SetActiveRoute(Guid? routeId) =>
            SelectedTimeline = routeId is { } id
                ? AvailableTimelines.FirstOrDefault(timeline => timeline.Id.Value == id)
                : null;

        /// <summary>
        /// One pane's compare flag and compared route; the route is null while none is picked.
        /// </summary>
        private static CompareState CaptureCompareState(IOverlayComparePane pane) =>
            new(pane, pane.IsCompareEnabled, pane.CompareTimelineChooser.SelectedTimeline?.Id.Value);

        /// <summary>
        /// This pairs one CompareState per pane returned by ComparePanes with the result comparison
        /// route ids.
        /// </summary>
        private CompareSnapshot CaptureCompareStates() =>
            new(
                ComparePanes().Select(CaptureCompareState).ToArray(),
                CaptureResultComparisonRouteIds());
    }
}
