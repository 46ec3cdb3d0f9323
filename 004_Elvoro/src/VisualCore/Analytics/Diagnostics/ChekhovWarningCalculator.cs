/*
 * Turns per-moment Plant and Payoff roles into review findings for tags whose setup and resolution
 * do not line up in scene order. ScanPlantsAndPayoffs walks the ordered scene list once and
 * records, for each tag, the last scene holding a Plant role and the last holding a Payoff role.
 * CalculateReviewFindings then compares those two positions in one loop over plants and a second
 * loop over payoffs, so all unpaid-plant findings come before all payoff-without-plant findings.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Elvoro.VisualCore.Analytics.Review;

namespace Elvoro.VisualCore.Analytics.Diagnostics;

/// Chekhov warning (diagnostic): a Tag with a Plant role and no Payoff role
/// at or after its latest plant warns as planted but not paid off. A Tag
/// with a Payoff role but no Plant role at all is reported as paid off
/// without being planted.
///
/// Scene ORDER, not MOMENT order: roles are moment flags, but positions are
/// compared by scene index, and no distance arithmetic exists here.
public static class ChekhovWarningCalculator
{
    /// <summary>
    /// An empty orderedSceneIds, or scenes whose moments carry no Plant or Payoff roles, yields an
    /// empty array; passing null for sourceLayer counts moments from every layer.
    /// </summary>
    public static ImmutableArray<ReviewFinding> CalculateReviewFindings(
        AnalyticsDataset dataset,
        IReadOnlyList<Guid> orderedSceneIds,
        AnalyticsInputLayer? sourceLayer)
    {
        ArgumentNullException.ThrowIfNull(dataset);
        ArgumentNullException.ThrowIfNull(orderedSceneIds);

        (Dictionary<Guid, SceneRole> plantedByTagId, Dictionary<Guid, SceneRole> payoffByTagId)
            = ScanPlantsAndPayoffs(dataset, orderedSceneIds, sourceLayer);

        ImmutableArray<ReviewFinding>.Builder findings = ImmutableArray.CreateBuilder<ReviewFinding>();
        foreach ((Guid tagId, SceneRole plantRole) in plantedByTagId)
        {
            // Both indices are the latest seen for the tag, so a payoff before a later re-plant
            // still counts as unpaid: plants at scenes 2 and 7 with a payoff at 5 give 5 < 7 and
            // an UnpaidPlant finding at scene 7. A Plant and a Payoff in the same scene have equal
            // indices and count as paid off.
            bool paidOff = payoffByTagId.TryGetValue(tagId, out SceneRole payoffRole) &&
                           payoffRole.Index >= plantRole.Index;
            if (paidOff)
            {
                continue;
            }

            // A tag id with no entry in TagById produces no finding, since the message needs the
            // tag's name.
            if (dataset.TagById.TryGetValue(tagId, out AnalyticsTagFacts? tag))
            {
                ImmutableArray<AffectedSceneRef> affected = ImmutableArray.Create(
                    new AffectedSceneRef(plantRole.SceneId, plantRole.Title, null));
                findings.Add(new ReviewFinding(
                    Kind: ReviewFindingKind.UnpaidPlant,
                    Message: $"\"{tag.Name}\": planted at scene {plantRole.Index}.",
                    TagId: tagId,
                    RelatedTagId: Guid.Empty,
                    SceneIndex: plantRole.Index,
                    AffectedScenes: affected,
                    Target: new ReviewFindingTarget(PaneTarget.Arcs, FocusTagIds: ImmutableArray.Create(tagId))));
            }
        }

        foreach ((Guid tagId, SceneRole payoffRole) in payoffByTagId)
        {
            // Any plant, even one after this payoff, excludes the tag here; a plant that follows
            // every payoff was already reported by the first loop as an unpaid plant.
            if (plantedByTagId.ContainsKey(tagId))
            {
                continue;
            }

            if (dataset.TagById.TryGetValue(tagId, out AnalyticsTagFacts? tag))
            {
                ImmutableArray<AffectedSceneRef> affected = ImmutableArray.Create(
                    new AffectedSceneRef(payoffRole.SceneId, payoffRole.Title, null));
                findings.Add(new ReviewFinding(
                    Kind: ReviewFindingKind.PayoffWithoutPlant,
                    Message: $"\"{tag.Name}\": pays off at scene {payoffRole.Index}.",
                    TagId: tagId,
                    RelatedTagId: Guid.Empty,
                    SceneIndex: payoffRole.Index,
                    AffectedScenes: affected,
                    Target: new ReviewFindingTarget(PaneTarget.Arcs, FocusTagIds: ImmutableArray.Create(tagId))));
            }
        }

        return findings.ToImmutable();
    }

    private readonly record struct SceneRole(int Index, Guid SceneId, string Title);

    private static (Dictionary<Guid, SceneRole> Planted, Dictionary<Guid, SceneRole> PaidOff) ScanPlantsAndPayoffs(
        AnalyticsDataset dataset,
        IReadOnlyList<Guid> orderedSceneIds,
        AnalyticsInputLayer? sourceLayer)
    {
        Dictionary<Guid, SceneRole> planted = new();
        Dictionary<Guid, SceneRole> payoff = new();

        for (int sceneIndex = 0; sceneIndex < orderedSceneIds.Count; sceneIndex++)
        {
            // The index stays the position in orderedSceneIds even when a scene is skipped below,
            // so reported scene numbers are zero-based positions in the caller's list, not counts
            // of scenes that had moments.
            Guid sceneId = orderedSceneIds[sceneIndex];
            if (!dataset.SceneById.TryGetValue(sceneId, out AnalyticsSceneFacts? scene) ||
                !dataset.MomentsBySceneId.TryGetValue(sceneId, out ImmutableArray<AnalyticsMoment> moments))
            {
                continue;
            }

            foreach (AnalyticsMoment moment in moments)
            {
                if (sourceLayer is { } sourceLayerValue && moment.Layer != sourceLayerValue)
                {
                    continue;
                }

                foreach (AnalyticsRole role in moment.Roles)
                {
                    SceneRole location = new(sceneIndex, scene.SceneId, scene.Title);
                    if (role.Role == AnalyticsThreadRole.Plant)
                    {
                        // Assignment overwrites, so after the scan each entry holds the last scene
                        // in order that planted the tag; payoff entries behave the same way.
                        planted[role.TagId] = location;
                    }
                    else if (role.Role == AnalyticsThreadRole.Payoff)
                    {
                        payoff[role.TagId] = location;
                    }
                }
            }
        }

        return (planted, payoff);
    }
}
