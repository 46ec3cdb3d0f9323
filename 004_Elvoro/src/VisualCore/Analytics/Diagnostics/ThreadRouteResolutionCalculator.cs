/*
 * Finds thread tags whose plant and payoff state differs across sampled focus timeline routes, and
 * turns each one into a review finding. Both public calculators call ScanSampledRoutes. It caps
 * the routes, maps each route's focuses to their scenes, and puts those scenes in ambient order.
 * ScanRoute then records the last plant scene and last payoff scene of every tag. The calculators
 * compare these per-route states, and ResolveTimelineEntryIds orders the two anchor route ids by
 * sample position. No state is kept between calls.
 */
using System.Collections;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using Elvoro.VisualCore.Analytics.Explore;
using Elvoro.VisualCore.Analytics.Review;
using Elvoro.VisualCore.Analytics.Timelines;
using Elvoro.VisualCore.Graph;
using Elvoro.VisualCore.Map;

namespace Elvoro.VisualCore.Analytics.Diagnostics;

/// <summary>
/// Compares in-scope plant/payoff state across the ambient spine and focus branches.
/// Resolution is lexical within a route; inter-route writing order is not semantic timeline order.
/// </summary>
public static class ThreadRouteResolutionCalculator
{
    /// <summary>
    /// Reports tags that are planted and resolved in one sampled route but planted and unresolved
    /// in another. The finding points at the unresolved route's last plant scene.
    /// </summary>
    public static ImmutableArray<ReviewFinding> CalculateUnevenResolution(
        AnalyticsDataset dataset,
        MapTimelineFacts mapFacts,
        IReadOnlyList<Guid> ambientOrderedSceneIds,
        IEnumerable<FocusTimelineRoute> routes,
        int maxRoutes,
        Func<Guid, string> resolveName,
        IReadOnlyDictionary<FocusTimelineRoute, Guid>? routeEntryIds = null,
        AnalyticsInputLayer? sourceLayer = null)
    {
        var (sampled, capped) = ScanSampledRoutes(
            dataset,
            mapFacts,
            ambientOrderedSceneIds,
            routes,
            maxRoutes,
            sourceLayer);
        // A comparison needs at least two routes, so zero or one sampled route yields no findings.
        if (sampled.Count < 2)
            return [];

        var builder = ImmutableArray.CreateBuilder<ReviewFinding>();
        // Each tag id seen in any route is visited once, however many routes hold it.
        foreach (var tagId in sampled.SelectMany(scan => scan.States.Keys).Distinct())
        {
            RouteScan? planted = null;
            RouteScan? unpaid = null;
            foreach (var scan in sampled)
            {
                // A route where the tag is absent, or only paid off, is neither the resolved nor
                // the unresolved side.
                if (!scan.States.TryGetValue(tagId, out var state) || !state.HasPlant)
                    continue;
                // The ??= keeps the earliest route in sample order. With routes A resolved, B
                // unresolved and C unresolved, planted is A and unpaid is B, and C is never named.
                if (state.IsResolved)
                    planted ??= scan;
                else
                    unpaid ??= scan;
            }
            if (planted is null || unpaid is null)
                continue;

            var plant = planted.Value;
            var unpaidScan = unpaid.Value;
            var unpaidState = unpaidScan.States[tagId];
            // For example, 3 sampled routes with capped set gives " (3+ routes sampled)".
            var scope = ScopeQualifier(sampled.Count, capped);
            var refs = ImmutableArray.Create(
                new AffectedSceneRef(unpaidState.LastPlantSceneId, unpaidState.LastPlantSceneTitle, null));

            // The scene index is the position within the unpaid route's own ordered scene list,
            // not within the ambient list.
            builder.Add(new ReviewFinding(
                ReviewFindingKind.ThreadRouteResolution,
                $"\"{resolveName(tagId)}\": last planted in \"{unpaidState.LastPlantSceneTitle}\".{scope}",
                tagId,
                Guid.Empty,
                unpaidState.LastPlantSceneIndex,
                refs,
                new ReviewFindingTarget(
                    PaneTarget.Arcs,
                    FocusTagIds: [tagId],
                    RouteIds: ResolveTimelineEntryIds(plant, unpaidScan, routeEntryIds, sampled))));
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// Reports tags that no sampled route resolves, yet some route plants and some route pays off.
    /// A single route may do both if its payoff comes before its plant.
    /// </summary>
    public static ImmutableArray<ReviewFinding> CalculateExclusiveBranch(
        AnalyticsDataset dataset,
        MapTimelineFacts mapFacts,
        IReadOnlyList<Guid> ambientOrderedSceneIds,
        IEnumerable<FocusTimelineRoute> routes,
        int maxRoutes,
        Func<Guid, string> resolveName,
        IReadOnlyDictionary<FocusTimelineRoute, Guid>? routeEntryIds = null,
        AnalyticsInputLayer? sourceLayer = null)
    {
        var (sampled, capped) = ScanSampledRoutes(
            dataset,
            mapFacts,
            ambientOrderedSceneIds,
            routes,
            maxRoutes,
            sourceLayer);
        if (sampled.Count < 2)
            return [];

        var builder = ImmutableArray.CreateBuilder<ReviewFinding>();
        foreach (var tagId in sampled.SelectMany(scan => scan.States.Keys).Distinct())
        {
            // Any route that resolves the tag rules it out, so plant and payoff are never properly
            // ordered in one sampled route.
            if (sampled.Any(scan => scan.States.TryGetValue(tagId, out var state) && state.IsResolved))
                continue;

            RouteScan? plantRoute = null;
            RouteScan? payoffRoute = null;
            foreach (var scan in sampled)
            {
                if (!scan.States.TryGetValue(tagId, out var state))
                    continue;
                // Both checks run, so a route with a plant and a payoff can fill both slots.
                if (state.HasPlant)
                    plantRoute ??= scan;
                if (state.HasPayoff)
                    payoffRoute ??= scan;
            }
            if (plantRoute is null || payoffRoute is null)
                continue;

            var plant = plantRoute.Value;
            var payoff = payoffRoute.Value;
            // This happens when the first plant route is also the first payoff route. That route
            // is unresolved, so its last payoff comes before its last plant.
            if (plant.Route == payoff.Route)
            {
                // If the first payoff-bearing route is itself, pick another payoff route.
                var otherPayoff = sampled.FirstOrDefault(scan =>
                    scan.Route != plant.Route
                    && scan.States.TryGetValue(tagId, out var state)
                    && state.HasPayoff);
                // RouteScan is a struct, so FirstOrDefault gives a default scan with a null Route
                // when no other route pays off. The same-route pair is then still reported, and
                // ResolveTimelineEntryIds returns empty for it.
                if (otherPayoff.Route != null)
                    payoff = otherPayoff;
            }

            var plantState = plant.States[tagId];
            var payoffState = payoff.States[tagId];
            var refs = ImmutableArray.Create(
                new AffectedSceneRef(plantState.LastPlantSceneId, plantState.LastPlantSceneTitle, null),
                new AffectedSceneRef(payoffState.LastPayoffSceneId, payoffState.LastPayoffSceneTitle, null));

            builder.Add(new ReviewFinding(
                ReviewFindingKind.ThreadPlantPayoffExclusive,
                $"\"{resolveName(tagId)}\"{ScopeQualifier(sampled.Count, capped)}",
                tagId,
                Guid.Empty,
                plantState.LastPlantSceneIndex,
                refs,
                new ReviewFindingTarget(
                    PaneTarget.Arcs,
                    FocusTagIds: [tagId],
                    RouteIds: ResolveTimelineEntryIds(plant, payoff, routeEntryIds, sampled))));
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// Returns one scan per sampled route, in input order, plus whether more than maxRoutes routes
    /// were offered.
    /// </summary>
    private static (List<RouteScan> Routes, bool Capped) ScanSampledRoutes(
        AnalyticsDataset dataset,
        MapTimelineFacts mapFacts,
        IReadOnlyList<Guid> ambientOrderedSceneIds,
        IEnumerable<FocusTimelineRoute> routes,
        int maxRoutes,
        AnalyticsInputLayer? sourceLayer)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        ArgumentNullException.ThrowIfNull(mapFacts);
        ArgumentNullException.ThrowIfNull(ambientOrderedSceneIds);
        ArgumentNullException.ThrowIfNull(routes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxRoutes);

        // Taking one extra route detects the cap without enumerating everything. With maxRoutes 4
        // and 6 routes, 5 are taken, capped is true, and the fifth is dropped.
        var sampledRoutes = routes.Take(maxRoutes + 1).ToList();
        var capped = sampledRoutes.Count > maxRoutes;
        if (capped)
            sampledRoutes.RemoveAt(maxRoutes);

        // ToDictionary throws if two focuses share a FocusId.
        var sceneIdsByFocusId = mapFacts.Focuses.ToDictionary(
            static focus => focus.FocusId,
            static focus => focus.SceneDataIds);
        var scans = new List<RouteScan>(sampledRoutes.Count);
        foreach (var route in sampledRoutes)
        {
            // Focus ids missing from the map facts are ignored. A scene in several focuses is
            // counted once through the set.
            var routeScenes = route.IncludedFocusIds
                .Where(sceneIdsByFocusId.ContainsKey)
                .SelectMany(focusId => sceneIdsByFocusId[focusId])
                .ToHashSet();

            // The route's scenes are ordered by the ambient list. Route scenes missing from that
            // list are dropped, and scene order from map facts is ignored.
            var orderedScenes = ambientOrderedSceneIds
                .Where(routeScenes.Contains)
                .ToArray();

            scans.Add(new RouteScan(route, ScanRoute(dataset, orderedScenes, sourceLayer)));
        }

        return (scans, capped);
    }

    /// <summary>
    /// Computes, per tag, the last plant and last payoff position within the given ordered scene
    /// ids.
    /// </summary>
    private static ImmutableDictionary<Guid, RouteState> ScanRoute(
        AnalyticsDataset dataset,
        IReadOnlyList<Guid> sceneIds,
        AnalyticsInputLayer? sourceLayer)
    {
        var lastPlant = new Dictionary<Guid, SceneRole>();
        var lastPayoff = new Dictionary<Guid, SceneRole>();

        for (var index = 0; index < sceneIds.Count; index++)
        {
            // A scene without a scene entry or a moment list is skipped, but index still advances,
            // so positions stay aligned with sceneIds.
            if (!dataset.SceneById.TryGetValue(sceneIds[index], out var scene)
                || !dataset.MomentsBySceneId.TryGetValue(sceneIds[index], out var moments))
            {
                continue;
            }

            foreach (var moment in moments)
            {
                // A null sourceLayer means moments from every layer count.
                if (sourceLayer is { } filter && moment.Layer != filter)
                    continue;

                foreach (var role in moment.Roles)
                {
                    var sceneRole = new SceneRole(index, scene.SceneId, scene.Title);
                    // Later scenes overwrite earlier ones, so each dictionary ends with the last
                    // plant or payoff. Roles in the same scene share its index.
                    if (role.Role == AnalyticsThreadRole.Plant)
                        lastPlant[role.TagId] = sceneRole;
                    else if (role.Role == AnalyticsThreadRole.Payoff)
                        lastPayoff[role.TagId] = sceneRole;
                }
            }
        }

        var states = ImmutableDictionary.CreateBuilder<Guid, RouteState>();
        foreach (var tagId in lastPlant.Keys.Union(lastPayoff.Keys))
        {
            var hasPlant = lastPlant.TryGetValue(tagId, out var plantScene);
            var hasPayoff = lastPayoff.TryGetValue(tagId, out var payoffScene);
            // With >=, a payoff in the same scene as the plant counts as resolved. A plant at 2
            // with a payoff at 5 is resolved; a plant at 5 with a payoff at 2 is not.
            var resolved = hasPlant && hasPayoff && payoffScene.Index >= plantScene.Index;
            states[tagId] = new RouteState(
                hasPlant,
                hasPayoff,
                resolved,
                hasPlant ? plantScene : default,
                hasPayoff ? payoffScene : default);
        }

        return states.ToImmutable();
    }

    /// <summary>
    /// Returns the two anchor routes' entry ids, ordered by sample position (spine/ambient first).
    /// Returns empty when identities are unresolved, equal, or not present in the sampled list.
    /// </summary>
    private static ImmutableArray<Guid> ResolveTimelineEntryIds(
        RouteScan left,
        RouteScan right,
        IReadOnlyDictionary<FocusTimelineRoute, Guid>? routeEntryIds,
        IReadOnlyList<RouteScan> sampled)
    {
        if (routeEntryIds is null)
            return [];

        // Missing or empty ids, or both routes mapping to one id, give no route target.
        if (!routeEntryIds.TryGetValue(left.Route, out var leftId) || leftId == Guid.Empty
            || !routeEntryIds.TryGetValue(right.Route, out var rightId) || rightId == Guid.Empty
            || leftId == rightId)
        {
            return [];
        }

        var leftIndex = RouteIndex(sampled, left.Route);
        var rightIndex = RouteIndex(sampled, right.Route);
        if (leftIndex == rightIndex)
            return [];

        return leftIndex < rightIndex
            ? [.. new[] { leftId, rightId }]
            : [.. new[] { rightId, leftId }];
    }

    private static int RouteIndex(IReadOnlyList<RouteScan> sampled, FocusTimelineRoute route)
    {
        for (var index = 0; index < sampled.Count; index++)
        {
            if (sampled[index].Route == route)
                return index;
        }

        // int.MaxValue marks a route absent from the sample. If both are absent, the indexes match
        // and the caller returns empty.
        return int.MaxValue;
    }

    private static string ScopeQualifier(int count, bool capped)
        => $" ({count}{(capped ? "+" : string.Empty)} routes sampled)";

    /// <summary>
    /// Index is the position in the route's ordered scene list.
    /// </summary>
    private readonly record struct SceneRole(int Index, Guid SceneId, string Title);

    private readonly record struct RouteState(
        bool HasPlant,
        bool HasPayoff,
        bool IsResolved,
        SceneRole LastPlant,
        SceneRole LastPayoff)
    {
        /// <summary>
        /// These read through to the SceneRole values and return defaults when HasPlant or
        /// HasPayoff is false.
        /// </summary>
        public int LastPlantSceneIndex => LastPlant.Index;
        public Guid LastPlantSceneId => LastPlant.SceneId;
        public string LastPlantSceneTitle => LastPlant.Title;
        public Guid LastPayoffSceneId => LastPayoff.SceneId;
        public string LastPayoffSceneTitle => LastPayoff.Title;
    }

    private readonly record struct RouteScan(
        FocusTimelineRoute Route,
        ImmutableDictionary<Guid, RouteState> States);
}
