/*
 * Nested immutable records hold analytics drill-in and pane state as values: a surface paired with
 * its value, a drill-in snapshot, the chosen section with one tab index per pane, and the pane
 * selector choices.
 */
using System;
using System.Collections.Generic;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Draft;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Shell;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels
{
    public partial class AnalyticsViewModel : NavigableSectionViewModel, IAmbientRendererSource
    {
        /// <summary>
        /// Value may be null; record equality compares both members.
        /// </summary>
        private sealed record DrillInSurfaceState(DrillInSurface Surface, object? Value);

        /// <summary>
        /// Record equality compares Surfaces by list reference, not by elements, so snapshots
        /// holding separate but equal lists are unequal.
        /// </summary>
        private sealed record DrillInSnapshot(
            AnalyticsDrillInRequest Request,
            int SectionIndex,
            string ChipLabel,
            IReadOnlyList<DrillInSurfaceState> Surfaces,
            string AppliedFingerprint);

        /// <summary>
        /// One value carries the section and all six pane tab positions together.
        /// </summary>
        private sealed record SectionState(
            int Section, int ArcsTab, int PresenceTab, int TimelinesTab,
            int OutcomesTab, int ManuscriptTab, int DetailsTab);

        private sealed partial record PaneSelectorState(
            TagTypeChoice? GraphPrimary,
            TagTypeChoice? GraphSecondary,
            bool IsSecondGraphTypeShown,
            GraphModeChoice? GraphMode,
            GraphSourceChoice GraphSource,
            IReadOnlyList<Guid> TraitLensEntityIds,
            PresenceScopeChoice? PresenceScope,
            FrequencySortChoice FrequencySort,
            AnalyticsMetricKeyChoice Metric,
            TagTypeChoice OutcomesType,
            DraftAggregationLayerChoice Aggregation,
            int DraftChartStyleTab,
            ArcEntityChoice Fortune,
            ArcEntityChoice RelationshipFrom,
            ArcEntityChoice RelationshipTo,
            ArcEntityChoice DraftTag,
            IReadOnlyList<Guid> ThreadTagIds,
            Guid? TimelineFocusId,
            IReadOnlyList<Guid> TimelineFrameFocusIds,
            Guid? TimelineConnectorId,
            bool TimelineAllThreads,
            IReadOnlyList<IReadOnlyList<Guid>> SceneFocusByPane,
            Guid? HeatmapFocusSubjectId);
    }
}
