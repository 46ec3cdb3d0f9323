/*
 * Finds, per route, character tags that receive the designated dies outcome again after an earlier
 * one, and turns those per-route sites into review findings. Calculate places each dies
 * consequence on the route's scenes and connectors at a world position, sorts them, and reports
 * each tag's first repeated death. ToFindings then merges the arrays Calculate returned for
 * several routes. It groups them by tag, counts the routes on which each tag conflicts, and builds
 * one message and scene list per tag.
 */
using System.Collections.Immutable;
using Elvoro.VisualCore.Analytics.Explore;
using Elvoro.VisualCore.Analytics.Review;
using Elvoro.VisualCore.Analytics.Timelines;
using Elvoro.VisualCore.Graph;
using Elvoro.VisualCore.Map;

namespace Elvoro.VisualCore.Analytics.Diagnostics;

/// <summary>
/// The *dead character dies again* defect: a character-tag consequence
/// carrying the graph's distinguished <c>dies</c> outcome whose tag, in a
/// later route position, carries another <c>dies</c> consequence.
/// One site per (character tag × route) — the earliest death, then the
/// earliest later death.
/// </summary>
public sealed record DeathConflictSite(
    Guid CharacterTagId,
    Guid? DeathSceneId,
    string DeathSceneTitle,
    string DeathConnectReason,
    Guid? ConflictSceneId,
    string ConflictSceneTitle,
    string ConflictConnectReason);

/// <summary>
/// Calculates death-then-death sites over one route.
/// </summary>
public static class DeathConflictCalculator
{
    /// <summary>
    /// Calculates the sites of one route, ordered by the defect's position —
    /// at most one per character tag.
    /// </summary>
    public static ImmutableArray<DeathConflictSite> Calculate(
        MapTimelineFacts facts,
        FocusTimelineRoute route,
        Guid diesOutcomeId)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(route);

        HashSet<Guid> includedFocusIds = route.IncludedFocusIds.ToHashSet();
        // Maps each included focus to its start; scenes owned by focuses outside the route are
        // skipped because this lookup has no entry for them.
        Dictionary<Guid, int> focusStarts = facts.Focuses
            .Where(focus => includedFocusIds.Contains(focus.FocusId))
            .ToDictionary(focus => focus.FocusId, focus => focus.Start);

        // Events, in world order and with connectors before scenes at the
        // same position.
        List<DeathEvent> events = [];
        // Ordinal only grows, so every scene event gets a distinct value of 0 or more that keeps
        // discovery order among equal world positions.
        int ordinal = 0;
        foreach (MapSceneFact scene in facts.Scenes.Where(scene => focusStarts.ContainsKey(scene.OwnerFocusId)))
        {
            // A scene's world position is its focus start plus its own start, e.g. focus start 10
            // and scene start 3 give 13.
            int worldIndex = focusStarts[scene.OwnerFocusId] + scene.Start;
            foreach (MapConsequenceFact consequence in scene.Consequences)
            {
                // Only consequences with the dies outcome and at least one subject tag become
                // events.
                if (consequence.OutcomeId != diesOutcomeId
                    || consequence.SubjectTagIds.Length == 0)
                    continue;
                events.Add(new DeathEvent(
                    worldIndex,
                    ordinal++,
                    consequence.SubjectTagIds,
                    scene.SceneId,
                    scene.Title,
                    string.Empty));
            }
        }
        // A connector counts only when both of its focuses are in the route.
        foreach (MapConnectorFact connector in facts.Connectors.Where(connector =>
            includedFocusIds.Contains(connector.FromFocusId)
            && includedFocusIds.Contains(connector.ToFocusId)))
        {
            foreach (MapConsequenceFact consequence in connector.Consequences)
            {
                if (consequence.OutcomeId != diesOutcomeId
                    || consequence.SubjectTagIds.Length == 0)
                    continue;
                // Connector events use the merge index as position and ordinal -1, which sorts
                // them ahead of every scene event at the same position; they carry no scene id or
                // title, only the connect reason.
                events.Add(new DeathEvent(
                    connector.MergeIndex,
                    -1,
                    consequence.SubjectTagIds,
                    null,
                    string.Empty,
                    connector.ConnectReason));
            }
        }
        // Orders by world position, then ordinal; e.g. a connector at 13 (ordinal -1) comes before
        // scene events at 13 with ordinals 0 and 1.
        events.Sort((left, right) => left.WorldIndex == right.WorldIndex
            ? left.Ordinal.CompareTo(right.Ordinal)
            : left.WorldIndex.CompareTo(right.WorldIndex));

        // deaths keeps each tag's first death event, and reported limits each tag to at most one
        // site per route.
        Dictionary<Guid, DeathEvent> deaths = [];
        HashSet<Guid> reported = [];
        ImmutableArray<DeathConflictSite>.Builder sites = ImmutableArray.CreateBuilder<DeathConflictSite>();
        foreach (DeathEvent current in events)
        {
            foreach (Guid tagId in current.SubjectIds)
            {
                // A tag already dead and not yet reported yields a site pairing its first death
                // with this later one; reported.Add fails on later repeats, so a third death adds
                // nothing.
                if (deaths.TryGetValue(tagId, out DeathEvent death) && reported.Add(tagId))
                    sites.Add(new DeathConflictSite(
                        tagId,
                        death.SceneId,
                        death.SceneTitle,
                        death.ConnectReason,
                        current.SceneId,
                        current.SceneTitle,
                        current.ConnectReason));
            }
            // A death brands its tag only after the position itself was
            // checked.
            foreach (Guid tagId in current.SubjectIds)
                deaths.TryAdd(tagId, current);
        }
        // Sites come out in the sorted order of their second deaths.
        return sites.ToImmutable();
    }

    /// <summary>
    /// Findings across routes — one per character tag, with the number of
    /// affected routes appended when there is more than one route.
    /// </summary>
    public static ImmutableArray<ReviewFinding> ToFindings(
        IEnumerable<ImmutableArray<DeathConflictSite>> sitesByRoute,
        Func<Guid, string> resolveName,
        Func<Guid, Guid?> resolveTagTypeId)
    {
        ArgumentNullException.ThrowIfNull(sitesByRoute);
        ArgumentNullException.ThrowIfNull(resolveName);
        ArgumentNullException.ThrowIfNull(resolveTagTypeId);

        Dictionary<Guid, List<DeathConflictSite>> byTag = [];
        Dictionary<Guid, int> routeCounts = [];
        int routeTotal = 0;
        // routeTotal counts every route passed in, including routes with no sites, and serves as
        // the denominator of the route detail.
        foreach (ImmutableArray<DeathConflictSite> sites in sitesByRoute)
        {
            routeTotal++;
            HashSet<Guid> tagsOnRoute = [];
            foreach (DeathConflictSite site in sites)
            {
                if (!byTag.TryGetValue(site.CharacterTagId, out List<DeathConflictSite> list))
                    byTag[site.CharacterTagId] = list = [];
                list.Add(site);
                // tagsOnRoute makes a tag count once per route even if that route listed it more
                // than once.
                if (tagsOnRoute.Add(site.CharacterTagId))
                    routeCounts[site.CharacterTagId] = routeCounts.GetValueOrDefault(site.CharacterTagId) + 1;
            }
        }

        ImmutableArray<ReviewFinding>.Builder builder = ImmutableArray.CreateBuilder<ReviewFinding>(byTag.Count);
        foreach (var (tagId, list) in byTag)
        {
            // The message uses the first site recorded for the tag, taken from the earliest route
            // in which it appears.
            DeathConflictSite first = list[0];
            string death = SiteText(first.DeathSceneTitle, first.DeathConnectReason);
            string conflict = SiteText(first.ConflictSceneTitle, first.ConflictConnectReason);
            // With three routes and a tag conflicting on two, this gives " (2 of 3 timelines)";
            // with a single route it is empty.
            string routeDetail = routeTotal > 1
                ? $" ({routeCounts[tagId]} of {routeTotal} timelines)"
                : string.Empty;
            // Collects the death and conflict scenes of every site of the tag, dropping connector
            // ends, which have no scene id, and keeping the first reference for each scene id.
            ImmutableArray<AffectedSceneRef> scenes = list
                .SelectMany<DeathConflictSite, AffectedSceneRef?>(site => [
                    site.DeathSceneId is { } deathSceneId
                        ? new AffectedSceneRef(deathSceneId, site.DeathSceneTitle)
                        : null,
                    site.ConflictSceneId is { } conflictSceneId
                        ? new AffectedSceneRef(conflictSceneId, site.ConflictSceneTitle)
                        : null])
                .Where(scene => scene is not null)
                .Select(scene => scene!)
                .DistinctBy(scene => scene.SceneId)
                .ToImmutableArray();
            builder.Add(new ReviewFinding(
                ReviewFindingKind.DeathConflict,
                $"\"{resolveName(tagId)}\" dies in {death}, then again in {conflict}.{routeDetail}",
                tagId,
                Guid.Empty,
                -1,
                scenes,
                new ReviewFindingTarget(
                    PaneTarget.Path,
                    PrimaryTagTypeId: resolveTagTypeId(tagId),
                    ResultsFacet: ExploreResultsFacet.Consequences)));
        }
        return builder.ToImmutable();
    }

    private static string SiteText(string sceneTitle, string connectReason)
    {
        // Scene events carry a title and connector events a connect reason; when both are empty
        // the text falls back to "the story".
        if (sceneTitle.Length > 0)
            return $"\"{sceneTitle}\"";
        return connectReason.Length > 0 ? $"\"{connectReason}\"" : "the story";
    }

    /// <summary>
    /// One `dies` consequence at one world position.
    /// </summary>
    private readonly record struct DeathEvent(
        int WorldIndex,
        int Ordinal,
        ImmutableArray<Guid> SubjectIds,
        Guid? SceneId,
        string SceneTitle,
        string ConnectReason);
}
