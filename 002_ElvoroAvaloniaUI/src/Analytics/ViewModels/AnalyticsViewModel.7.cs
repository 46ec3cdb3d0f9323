using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Elvoro.Api;
using Elvoro.Api.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.CommandCore.RequestSignaling;
using Elvoro.Core.CommandCore.Results;
using Elvoro.Core.CommandCore.Results.Analytics.ConsequenceCone;
using Elvoro.Core.CommandCore.Results.Analytics.Frequency;
using Elvoro.Core.CommandCore.Results.Analytics.Geometry;
using Elvoro.Core.CommandCore.Results.Analytics.Shape;
using Elvoro.Core.CommandCore.Results.Analytics.Transition;
using Elvoro.Core.CommandCore.Results.Analytics.Heatmap;
using Elvoro.Core.CommandCore.Results.Analytics.StoryArcs.TagThreads;
using Elvoro.Core.CommandCore.Results.Analytics.StoryArcs.TagThreads.Complex;
using Elvoro.Core.CommandCore.Results.Analytics.StoryArcs.TagThreads.Simple;
using Elvoro.Core.CommandCore.Results.Analytics.StoryArcs.Aggregate;
using Elvoro.Core.CommandCore.Results.Analytics.Timelines;
using Elvoro.Core.Support;
using Elvoro.Core.Ids;
using Elvoro.AppDomain.Adapters.Workspace.ValueAdapters;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Persistence.Queries;
using Elvoro.AppDomain.Stories;
using Elvoro.AppDomain.Stories.Analytics;
using Elvoro.AppDomain.Workspace.Items.Branches.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Items.Timelines.Data;
using Elvoro.AppDomain.Workspace.Items.Timelines.EntryTracking;
using Elvoro.AppDomain.Workspace.Items.Focuses;
using Elvoro.AppDomain.Workspace.Items.Timelines.Results;
using Elvoro.AppDomain.Workspace.Items.Timelines.EntryTracking.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Sections;
using Elvoro.AppDomain.Workspace.Sections.Analytics;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AvaloniaUI.Analytics.Parts.Charts;
using Elvoro.AvaloniaUI.Analytics.Parts.Timelines;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Draft;
using Elvoro.AvaloniaUI.Analytics.ViewModels.StoryArcs;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.AvaloniaUI.Services.Adapters;
using Elvoro.AvaloniaUI.Services.Workspace.Dialogs;
using Elvoro.AvaloniaUI.Shared.Picker.Catalogs;
using Elvoro.AvaloniaUI.Shared.Registry;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Shell.Ribbon;
using Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;
using Elvoro.AvaloniaUI.Shell.Workspace.StatusBar;
using Elvoro.AvaloniaUI.Shell.Workspace.StatusBar.VisualCore;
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
        /// Pane selections held as one immutable value, so a whole set of choices can be captured
        /// and restored together and compared by value. Only some properties are declared here; the
        /// others are declared in the other part of this partial record.
        /// </summary>
        public AnalyticsMetricKeyChoice Metric { get; init; }
        public TagTypeChoice OutcomesType { get; init; }
        public DraftAggregationLayerChoice Aggregation { get; init; }
        public int DraftChartStyleTab { get; init; }
        public ArcEntityChoice Fortune { get; init; }
        public ArcEntityChoice RelationshipFrom { get; init; }
        public ArcEntityChoice RelationshipTo { get; init; }
        public ArcEntityChoice DraftTag { get; init; }
        /// <summary>
        /// Record equality compares list references, not contents, so two snapshots holding equal
        /// but separate lists are not equal.
        /// </summary>
        public IReadOnlyList<Guid> ThreadTagIds { get; init; }
        /// <summary>
        /// Null means no timeline focus is chosen, which is kept distinct from any Guid value.
        /// </summary>
        public Guid? TimelineFocusId { get; init; }
        public IReadOnlyList<Guid> TimelineFrameFocusIds { get; init; }
        public Guid? TimelineConnectorId { get; init; }
        public bool TimelineAllThreads { get; init; }
        /// <summary>
        /// One inner list per pane, so the outer index must match the pane order the consumer uses.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<Guid>> SceneFocusByPane { get; init; }
        public Guid? HeatmapFocusSubjectId { get; init; }

        /// <summary>
        /// Hand-written so positional deconstruction covers the properties from both parts. The out
        /// parameters follow declaration order, and callers bind by position, so any reorder or
        /// insertion must be mirrored here and at every deconstruction site.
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
            // Each out parameter shares its property's name, so "this." is needed to read the
            // property rather than the parameter.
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
            // List references are handed out as they are, without copying, so the caller sees the
            // same instances the snapshot holds.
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
    /// Records whether overlay comparison is on for a pane. RouteId is null when no route is bound.
    /// Equality uses the pane reference together with the flag and the route.
    /// </summary>
    private sealed record CompareState(IOverlayComparePane Pane, bool Enabled, Guid? RouteId);
}
