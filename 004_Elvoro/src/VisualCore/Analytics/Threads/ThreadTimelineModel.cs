using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics.Threads;

/// <summary>One scene where a tag was present.</summary>
public sealed record SceneAppearance(
    int SceneIndex,
    Guid SceneId,
    string SceneTitle,
    ImmutableArray<string> BeatTitles);

/// <summary>One tag role moment within a scene.</summary>
public sealed record ThreadRoleMoment(
    string BeatTitle,
    AnalyticsThreadRole? Role,
    AnalyticsInputLayer Layer);

/// <summary>One scene where a revealed tag had draft or plan beat-role moments.</summary>
public sealed record ThreadSceneAppearance(
    int SceneIndex,
    Guid SceneId,
    string SceneTitle,
    ImmutableArray<ThreadRoleMoment> BeatRoles)
{
    /// <summary>
    /// Recomputed on every read from BeatRoles; it is not stored.
    /// </summary>
    public ThreadEventSource Source => DeriveSource(BeatRoles);

    private static ThreadEventSource DeriveSource(ImmutableArray<ThreadRoleMoment> beatRoles)
    {
        var hasDraft = false;
        var hasPlan = false;

        foreach (var beatRole in beatRoles)
        {
            // Every non-draft layer counts as plan.
            if (beatRole.Layer == AnalyticsInputLayer.Draft)
            {
                hasDraft = true;
            }
            else
            {
                hasPlan = true;
            }
        }

        // An empty BeatRoles falls through to Plan, e.g. (false, false) gives Plan.
        return (hasDraft, hasPlan) switch
        {
            (true, true) => ThreadEventSource.Both,
            (true, false) => ThreadEventSource.Manuscript,
            _ => ThreadEventSource.Plan
        };
    }
}
