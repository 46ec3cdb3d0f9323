/*
 * Turns explore cards and review findings into an analytics destination made of a pane number, an
 * optional sub-tab index and a breadcrumb label such as "Arcs ▸ Threads". ForExploreCard and
 * ForReviewFinding choose a sub-tab from the pane and the target's fields, and then pass the pane,
 * the index and the results facet to Build, which joins the section, sub-tab and facet labels.
 * ForExploreKind and ForReviewKind start from a kind alone, build a sample target for it and reuse
 * those two paths. Tab constants are indices within a single pane, so the same number names
 * different tabs in different panes.
 */
using System;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Elvoro.VisualCore.Analytics.Explore;
using Elvoro.VisualCore.Analytics.Review;
using Elvoro.VisualCore.Analytics.Timelines;

namespace Elvoro.VisualCore.Analytics;

public static class AnalyticsDestinationResolver
{
    /// <summary>
    /// Placed between each breadcrumb part that Build appends.
    /// </summary>
    public const string DestinationSeparator = " ▸ ";

    /// <summary>
    /// Several of these share the value 0 across panes, so SubTabLabel reads an index only together
    /// with its pane.
    /// </summary>
    private const int ArcsMetricsTab = 0;
    private const int ArcsFortunesTab = 1;
    private const int ArcsRelationshipsTab = 2;
    private const int ArcsThreadsTab = 3;
    private const int PathFlowTab = 0;
    private const int PathResultsTab = 1;
    private const int PathOrderTab = 2;
    private const int ManuscriptWordCountTab = 0;
    private const int PresenceHeatmapTab = 0;
    private const int DetailsReviewTab = 0;

    /// <summary>
    /// A pane without its own label falls back to its enum name.
    /// </summary>
    public static string SectionLabel(PaneTarget pane) => pane switch
    {
        PaneTarget.Links => "Links",
        PaneTarget.Arcs => "Arcs",
        PaneTarget.Presence => "Presence",
        PaneTarget.Path => "Path",
        PaneTarget.Details => "Details",
        PaneTarget.Manuscript => "Manuscript",
        _ => pane.ToString(),
    };

    public static AnalyticsDestination ForExploreCard(ExploreCardTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);

        // Switch arms are tried in order, so for Arcs a metric key beats a route, a route beats
        // relationship tags, and more than one focus tag also means Relationships. If none of
        // these apply, the result is Fortunes. For example, a target with both a metric key and a
        // route resolves to Metrics. Panes that are not listed get null, so their label has no
        // sub-tab.
        int? subTabIndex = target.PaneTarget switch
        {
            PaneTarget.Path => PathResultsTab,
            PaneTarget.Arcs when target.MetricKeyId is not null => ArcsMetricsTab,
            PaneTarget.Arcs when target.ActiveRouteId is not null => ArcsThreadsTab,
            PaneTarget.Arcs when target.RelationshipFromTagId is not null || target.RelationshipToTagId is not null
                => ArcsRelationshipsTab,
            PaneTarget.Arcs when target.FocusTagIds.Length > 1 => ArcsRelationshipsTab,
            PaneTarget.Arcs => ArcsFortunesTab,
            PaneTarget.Manuscript => ManuscriptWordCountTab,
            _ => null,
        };

        // The facet is passed along every time, but Build only shows it for Path Results.
        return Build(target.PaneTarget, subTabIndex, target.ResultsFacet);
    }

    /// <summary>
    /// DestinationShape supplies a target built from the kind, which then takes the same route as a
    /// real card.
    /// </summary>
    public static AnalyticsDestination ForExploreKind(ExploreCardKind kind) =>
        ForExploreCard(ExploreCardKindDisplay.DestinationShape(kind));

    public static AnalyticsDestination ForReviewFinding(
        PaneTarget pane,
        ReviewFindingKind kind,
        ReviewFindingTarget? target)
    {
        // With a null target, each target?. check is false, so Path falls to Results. Arcs with
        // neither a thread kind nor a metric key falls to null, which leaves the label as just
        // "Arcs".
        int? subTabIndex = pane switch
        {
            PaneTarget.Path when target?.DivergenceFocusId is not null
                              || target?.GraphFocusIds.Length > 0
                              || target?.GraphConnectorId is not null
                              || target?.GraphScope is not null => PathFlowTab,
            PaneTarget.Path => PathResultsTab,
            PaneTarget.Arcs when kind is
                ReviewFindingKind.UnpaidPlant or
                ReviewFindingKind.PayoffWithoutPlant or
                ReviewFindingKind.ThreadRouteResolution or
                ReviewFindingKind.ThreadPlantPayoffExclusive => ArcsThreadsTab,
            PaneTarget.Arcs when target?.MetricKeyId is not null => ArcsMetricsTab,
            PaneTarget.Presence => PresenceHeatmapTab,
            PaneTarget.Manuscript => ManuscriptWordCountTab,
            PaneTarget.Details => DetailsReviewTab,
            _ => null,
        };

        // A null target gives a null facet, so no facet label is added.
        return Build(pane, subTabIndex, target?.ResultsFacet);
    }

    /// <summary>
    /// Builds sample targets whose set fields steer ForReviewFinding toward a sub-tab. For the
    /// choice-path kinds, the non-null GraphScope alone selects Flow, which gives "Path ▸ Flow".
    /// For the thread kinds, the kind alone selects Threads, whatever the target holds. Kinds with
    /// no destination return null.
    /// </summary>
    public static AnalyticsDestination? ForReviewKind(ReviewFindingKind kind) => kind switch
    {
        ReviewFindingKind.MetricGap => ForReviewFinding(
            PaneTarget.Arcs,
            kind,
            new ReviewFindingTarget(PaneTarget.Arcs, null, Guid.Empty)),
        ReviewFindingKind.DeathConflict => ForReviewFinding(
            PaneTarget.Path,
            kind,
            new ReviewFindingTarget(
                PaneTarget.Path,
                ResultsFacet: ExploreResultsFacet.Consequences)),
        ReviewFindingKind.MissingPov
        or ReviewFindingKind.PovNotPresent => null,
        ReviewFindingKind.UnpaidPlant
        or ReviewFindingKind.PayoffWithoutPlant
        or ReviewFindingKind.ThreadRouteResolution
        or ReviewFindingKind.ThreadPlantPayoffExclusive => ForReviewFinding(
            PaneTarget.Arcs,
            kind,
            new ReviewFindingTarget(
                PaneTarget.Arcs,
                null,
                null,
                null,
                ImmutableCollectionsMarshal.AsImmutableArray(new[] { Guid.Empty }))),
        ReviewFindingKind.DraftStatusMismatch => ForReviewFinding(
            PaneTarget.Manuscript,
            kind,
            new ReviewFindingTarget(PaneTarget.Manuscript)),
        ReviewFindingKind.ImportantTagGap => ForReviewFinding(
            PaneTarget.Presence,
            kind,
            new ReviewFindingTarget(
                PaneTarget.Presence,
                null,
                null,
                Guid.Empty,
                ImmutableCollectionsMarshal.AsImmutableArray(new[] { Guid.Empty }))),
        ReviewFindingKind.ForcedChoicePath
        or ReviewFindingKind.EmptyChoicePath
        or ReviewFindingKind.ChoiceBypass
        or ReviewFindingKind.ConnectorWithoutReason => ForReviewFinding(
            PaneTarget.Path,
            kind,
            new ReviewFindingTarget(
                PaneTarget.Path,
                null,
                null,
                null,
                default,
                default,
                null,
                ImmutableCollectionsMarshal.AsImmutableArray(new[] { Guid.Empty }),
                GraphScope: TimelineTreeScope.AllThreads)),
        ReviewFindingKind.UnusedDefinition => null,
        _ => null,
    };

    private static AnalyticsDestination Build(
        PaneTarget pane,
        int? subTabIndex,
        ExploreResultsFacet? resultsFacet)
    {
        var target = SectionLabel(pane);
        var subTab = SubTabLabel(pane, subTabIndex);
        // SubTabLabel gives null when the index is null or not known for that pane, and then the
        // label is only the section.
        if (subTab is not null)
        {
            target += DestinationSeparator + subTab;
        }

        // An example: pane Path, index 1 and facet Relationships give "Path ▸ Results ▸
        // Relationships". Any other pane or tab ignores the facet.
        if (pane == PaneTarget.Path && subTabIndex == PathResultsTab && resultsFacet is { } facet)
        {
            target += DestinationSeparator + ResultsFacetLabel(facet);
        }

        // The pane's enum value is stored as its integer.
        return new AnalyticsDestination((int)pane, subTabIndex, target);
    }

    /// <summary>
    /// The Order label is defined, but neither resolver in this class ever selects PathOrderTab.
    /// </summary>
    private static string? SubTabLabel(PaneTarget pane, int? subTabIndex) => pane switch
    {
        PaneTarget.Arcs => subTabIndex switch
        {
            ArcsMetricsTab => "Metrics",
            ArcsFortunesTab => "Fortunes",
            ArcsRelationshipsTab => "Relationships",
            ArcsThreadsTab => "Threads",
            _ => null,
        },
        PaneTarget.Path => subTabIndex switch
        {
            PathFlowTab => "Flow",
            PathResultsTab => "Results",
            PathOrderTab => "Order",
            _ => null,
        },
        PaneTarget.Presence => subTabIndex switch
        {
            PresenceHeatmapTab => "Heatmap",
            _ => null,
        },
        PaneTarget.Manuscript => subTabIndex switch
        {
            ManuscriptWordCountTab => "Word Count",
            _ => null,
        },
        PaneTarget.Details => subTabIndex switch
        {
            DetailsReviewTab => "Review",
            _ => null,
        },
        _ => null,
    };

    /// <summary>
    /// Consequences is shown to the user as "Outcomes". Unlisted facets fall back to their enum
    /// name.
    /// </summary>
    private static string ResultsFacetLabel(ExploreResultsFacet facet) => facet switch
    {
        ExploreResultsFacet.Tags => "Tags",
        ExploreResultsFacet.Relationships => "Relationships",
        ExploreResultsFacet.Consequences => "Outcomes",
        _ => facet.ToString(),
    };
}
