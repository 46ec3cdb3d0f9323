using System;
using System.Collections.Generic;
using Elvoro.VisualCore.Analytics;
using Elvoro.VisualCore.Analytics.Explore;
using Elvoro.VisualCore.Analytics.Graph;
using Elvoro.VisualCore.Analytics.Timelines;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels;

/// <summary>
/// Deep-link into another Analytics section.
/// </summary>
/// <param name="SectionIndex">Parent tab index.</param>
/// <param name="SubTabIndex">Child tab index.</param>
/// <param name="ScopeFolderId">Optional folder scope filter.</param>
/// <param name="ChipLabel">Human-readable filter summary.</param>
/// <param name="GraphFocusId">Single focus override.</param>
/// <param name="GraphFocusIds">Multi-focus override list.</param>
/// <param name="GraphConnectorId">Connector focus.</param>
/// <param name="GraphScope">Timelines tree scope.</param>
/// <param name="FocusSceneIds">Scene focus.</param>
/// <param name="PrimaryTagTypeId">Primary tag type.</param>
/// <param name="SecondaryTagTypeId">Secondary tag type.</param>
/// <param name="LinksSourceLayer">Links source layer.</param>
/// <param name="LinksMode">Links mode.</param>
/// <param name="TraitLensEntityIds">Multi-select traits.</param>
/// <param name="MetricKeyId">Metric dimension key.</param>
/// <param name="FocusTagIds">Multi-tag focus.</param>
/// <param name="RelationshipFromTagId">Relationship source tag.</param>
/// <param name="RelationshipToTagId">Relationship target tag.</param>
/// <param name="ActiveRouteId">Active route.</param>
/// <param name="CompareRouteId">Comparison route.</param>
/// <param name="ResultsFacet">Explore results facet.</param>
/// <param name="SortByBeats">Sort toggle.</param>
/// <param name="AggregationDepth">Aggregation depth.</param>
/// <param name="UseBarChart">Chart style.</param>
public sealed record AnalyticsDrillInRequest(
    int SectionIndex,
    int? SubTabIndex = null,
    Guid? ScopeFolderId = null,
    string ChipLabel = "",
    Guid? GraphFocusId = null,
    IReadOnlyList<Guid>? GraphFocusIds = null,
    Guid? GraphConnectorId = null,
    TimelineTreeScope GraphScope = TimelineTreeScope.Decisions,
    IReadOnlyList<Guid>? FocusSceneIds = null,
    Guid? PrimaryTagTypeId = null,
    Guid? SecondaryTagTypeId = null,
    AnalyticsInputLayer? LinksSourceLayer = null,
    AnalyticsLinksMode? LinksMode = null,
    IReadOnlyList<Guid>? TraitLensEntityIds = null,
    Guid? MetricKeyId = null,
    IReadOnlyList<Guid>? FocusTagIds = null,
    Guid? RelationshipFromTagId = null,
    Guid? RelationshipToTagId = null,
    Guid? ActiveRouteId = null,
    Guid? CompareRouteId = null,
    ExploreResultsFacet? ResultsFacet = null,
    bool? SortByBeats = null,
    int? AggregationDepth = null,
    bool? UseBarChart = null);
