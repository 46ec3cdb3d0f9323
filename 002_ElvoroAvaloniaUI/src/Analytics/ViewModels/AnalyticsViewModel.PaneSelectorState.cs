/*
 * Defines two private immutable records nested in the Analytics view model. PaneSelectorState
 * snapshots the selector choices of the analytics panes, and CompareState pairs a compare pane
 * with an enabled flag and an optional route id. The snapshot's properties are init-only, so a
 * changed selection can be produced with a with-expression instead of by mutation. Its
 * hand-written Deconstruct lets a caller unpack every selection into locals in one positional
 * pattern.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Support;
using Elvoro.Core.Ids;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Draft;
using Elvoro.AvaloniaUI.Analytics.ViewModels.StoryArcs;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Shell.Ribbon;
using Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;
using Elvoro.VisualCore.Analytics.Arcs;
using Elvoro.VisualCore.Analytics.Frequency;
using Elvoro.VisualCore.Analytics.Timelines;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels;

/// <summary>
/// Navigable root section for the Analytics workspace.
/// View switches intentionally live in local Analytics ribbon controls,
/// not in global shell navigation.
/// </summary>
public partial class AnalyticsViewModel : NavigableSectionViewModel, IAmbientRendererSource
{
    private sealed partial record PaneSelectorState
    {
        /// <summary>
        /// Declaring the property by hand replaces the one a positional record would generate. This
        /// initializer, copying the same-named constructor parameter, is therefore what stores the
        /// value; without it the property would keep its default.
        /// </summary>
        public AnalyticsMetricKeyChoice Metric { get; init; } = Metric;
        public TagTypeChoice OutcomesType { get; init; } = OutcomesType;
        public DraftAggregationLayerChoice Aggregation { get; init; } = Aggregation;
        public int DraftChartStyleTab { get; init; } = DraftChartStyleTab;
        public ArcEntityChoice Fortune { get; init; } = Fortune;
        public ArcEntityChoice RelationshipFrom { get; init; } = RelationshipFrom;
        public ArcEntityChoice RelationshipTo { get; init; } = RelationshipTo;
        public ArcEntityChoice DraftTag { get; init; } = DraftTag;
        /// <summary>
        /// Record equality compares this member through the list object's own Equals, which for
        /// ordinary list types is by reference. Two snapshots holding equal ids in different list
        /// instances then count as unequal.
        /// </summary>
        public IReadOnlyList<Guid> ThreadTagIds { get; init; } = ThreadTagIds;
        /// <summary>
        /// Nullable, so a snapshot can carry no timeline focus at all, unlike
        /// TimelineFrameFocusIds, which holds any number of ids.
        /// </summary>
        public Guid? TimelineFocusId { get; init; } = TimelineFocusId;
        public IReadOnlyList<Guid> TimelineFrameFocusIds { get; init; } = TimelineFrameFocusIds;
        public Guid? TimelineConnectorId { get; init; } = TimelineConnectorId;
        public bool TimelineAllThreads { get; init; } = TimelineAllThreads;
        /// <summary>
        /// Nested list: each outer entry belongs to one pane and holds that pane's scene focus ids.
        /// Equality is by list reference at both levels.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<Guid>> SceneFocusByPane { get; init; } = SceneFocusByPane;
        public Guid? HeatmapFocusSubjectId { get; init; } = HeatmapFocusSubjectId;

        /// <summary>
        /// The out parameters set the positional order that callers unpack against, 23 values in
        /// all. Several of them share a type, such as the four ArcEntityChoice slots and the three
        /// Guid lists.
        /// </summary>
        public void Deconstruct(
            out TagTypeChoice GraphPrimary,
            out TagTypeChoice GraphSecondary,
            out bool IsSecondGraphTypeShown,
            out GraphModeChoice GraphMode,
            out GraphSourceChoice GraphSource,
            out IReadOnlyList<Guid> TraitLensEntityIds,
            out PresenceScopeChoice PresenceScope,
            out FrequencySortChoice FrequencySort,
            out AnalyticsMetricKeyChoice Metric,
            out TagTypeChoice OutcomesType,
            out DraftAggregationLayerChoice Aggregation,
            out int DraftChartStyleTab,
            out ArcEntityChoice Fortune,
            out ArcEntityChoice RelationshipFrom,
            out ArcEntityChoice RelationshipTo,
            out ArcEntityChoice DraftTag,
            out IReadOnlyList<Guid> ThreadTagIds,
            out Guid? TimelineFocusId,
            out IReadOnlyList<Guid> TimelineFrameFocusIds,
            out Guid? TimelineConnectorId,
            out bool TimelineAllThreads,
            out IReadOnlyList<IReadOnlyList<Guid>> SceneFocusByPane,
            out Guid? HeatmapFocusSubjectId)
        {
            // Each output is assigned from the matching member. Because callers deconstruct by
            // position, reordering the parameters would silently hand same-typed values to the
            // wrong locals without a compile error.
            GraphPrimary = this.GraphPrimary;
            GraphSecondary = this.GraphSecondary;
            IsSecondGraphTypeShown = this.IsSecondGraphTypeShown;
            GraphMode = this.GraphMode;
            GraphSource = this.GraphSource;
            TraitLensEntityIds = this.TraitLensEntityIds;
            PresenceScope = this.PresenceScope;
            FrequencySort = this.FrequencySort;
            Metric = this.Metric;
            OutcomesType = this.OutcomesType;
            Aggregation = this.Aggregation;
            DraftChartStyleTab = this.DraftChartStyleTab;
            Fortune = this.Fortune;
            RelationshipFrom = this.RelationshipFrom;
            RelationshipTo = this.RelationshipTo;
            DraftTag = this.DraftTag;
            ThreadTagIds = this.ThreadTagIds;
            TimelineFocusId = this.TimelineFocusId;
            TimelineFrameFocusIds = this.TimelineFrameFocusIds;
            TimelineConnectorId = this.TimelineConnectorId;
            TimelineAllThreads = this.TimelineAllThreads;
            SceneFocusByPane = this.SceneFocusByPane;
            HeatmapFocusSubjectId = this.HeatmapFocusSubjectId;
        }
    }

    /// <summary>
    /// Positional record, so equality and Deconstruct cover Pane, Enabled and RouteId in that
    /// order. Two states are equal only when the same pane compares equal, the flags match and the
    /// route ids match, with null equal to null.
    /// </summary>
    private sealed record CompareState(IOverlayComparePane Pane, bool Enabled, Guid? RouteId);
}
