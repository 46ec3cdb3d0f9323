/*
 * Describes a card action as a label plus a target: the pane to open and optional settings for it.
 * Nearly all settings are nullable, and the two id arrays are normalised to empty.
 */
using System.Collections.Immutable;
using Elvoro.VisualCore.Analytics.Graph;

namespace Elvoro.VisualCore.Analytics.Explore;

public sealed record ExploreCardTarget(
    PaneTarget PaneTarget,
    Guid? ScopeFolderId = null,
    Guid? PrimaryTagTypeId = null,
    Guid? SecondaryTagTypeId = null,
    AnalyticsInputLayer? SourceLayer = null,
    AnalyticsLinksMode? LinksMode = null,
    ImmutableArray<Guid> TraitLensEntityIds = default,
    Guid? MetricKeyId = null,
    ImmutableArray<Guid> FocusTagIds = default,
    Guid? RelationshipFromTagId = null,
    Guid? RelationshipToTagId = null,
    Guid? ActiveRouteId = null,
    Guid? CompareRouteId = null,
    ExploreResultsFacet? ResultsFacet = null,
    bool? SortByBeats = null,
    int? AggregationDepth = null,
    bool? UseBarChart = null)
{
    /// <summary>
    /// A default ImmutableArray, such as one produced by omitting the argument, is replaced with an
    /// empty one. Enumerating a default array throws, so readers can iterate this without an
    /// IsDefault check.
    /// </summary>
    public ImmutableArray<Guid> TraitLensEntityIds { get; init; } = TraitLensEntityIds.IsDefault ? [] : TraitLensEntityIds;

    /// <summary>
    /// Same normalisation as TraitLensEntityIds.
    /// </summary>
    public ImmutableArray<Guid> FocusTagIds { get; init; } = FocusTagIds.IsDefault ? [] : FocusTagIds;
}

public sealed record ExploreCardAction(string Label, ExploreCardTarget Target);
