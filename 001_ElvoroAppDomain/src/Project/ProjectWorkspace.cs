/*
 * Holds a workspace's identity, trimmed name, workspace and timeline managers, and three scene
 * folders (story, off-screen, potential), and checks that scene data across them stays consistent.
 * The constructor wires the timeline manager into the workspace and fills in empty folders for
 * missing off-screen and potential arguments. ScenePositionFor picks a folder from a scene's
 * OnScreen flag. ThrowIfInvalidSceneRootMembership cross-checks workspace scenes, the three
 * folders, an optional recycled set and every potential link, and throws InvalidOperationException
 * at the first broken rule. Both private membership helpers write into dictionaries and sets the
 * caller owns, so the order of the calls decides which error a bad graph reports.
 */
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.Core.Ids;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Timelines;

namespace Elvoro.AppDomain.Project;

/// <summary>
/// Durable graph state for an ordered project workspace.
/// </summary>
public sealed class ProjectWorkspace
{
    /// <summary>
    /// Rejects an empty id, a blank name, and a null workspace, timeline manager or story folder;
    /// each check throws before the fields after it are set.
    /// </summary>
    public ProjectWorkspace(
        Guid id,
        string? name,
        WorkspaceManager workspace,
        TimelineManager timelineManager,
        SceneFolder storyScenePosition,
        SceneFolder? offScreenScenePosition = null,
        SceneFolder? potentialScenePosition = null)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("A workspace id is required.", nameof(id));
        }

        Id = id;
        Name = NormalizeName(name);
        Workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        TimelineManager = timelineManager ?? throw new ArgumentNullException(nameof(timelineManager));
        // Runs only after the null check above, so the workspace receives the same non-null
        // timeline manager this object exposes.
        Workspace.TimelineManager = TimelineManager;
        StoryScenePosition = storyScenePosition ?? throw new ArgumentNullException(nameof(storyScenePosition));
        // Missing optional folders become new empty folders, so these two properties are never
        // null.
        OffScreenScenePosition = offScreenScenePosition ?? new SceneFolder();
        PotentialScenePosition = potentialScenePosition ?? new SceneFolder();
    }

    public Guid Id { get; }
    public string Name { get; private set; }
    public WorkspaceManager Workspace { get; }
    public TimelineManager TimelineManager { get; }
    public SceneFolder StoryScenePosition { get; }
    public SceneFolder OffScreenScenePosition { get; }
    public SceneFolder PotentialScenePosition { get; }

    /// <summary>
    /// On-screen data maps to the story folder and all other data to the off-screen folder; this
    /// method never returns the potential folder.
    /// </summary>
    public SceneFolder ScenePositionFor(SceneData sceneData)
    {
        ArgumentNullException.ThrowIfNull(sceneData);
        return sceneData.OnScreen
            ? StoryScenePosition
            : OffScreenScenePosition;
    }

    public void ThrowIfInvalidSceneRootMembership(
        IEnumerable<SceneData>? recycledSceneData = null)
    {
        // Several workspace cards may share one SceneData instance, and that is accepted; two
        // distinct instances with the same id throw.
        Dictionary<SceneId, SceneData> activeScenesById = [];
        foreach (SceneData data in Workspace
            .GetAllScenes()
            .Select(scene => scene.Scene.Data))
        {
            if (activeScenesById.TryGetValue(data.Id, out SceneData? existing)
                && !ReferenceEquals(existing, data))
            {
                throw new InvalidOperationException(
                    $"Workspace scene data id '{data.Id.Value:D}' is held by distinct instances.");
            }

            activeScenesById[data.Id] = data;
        }

        // Each folder's members are materialized once because they are walked more than once
        // below.
        SceneData[] storyMembers = StoryScenePosition
            .GetAllOfType<SceneData>()
            .ToArray();
        SceneData[] offScreenMembers = OffScreenScenePosition
            .GetAllOfType<SceneData>()
            .ToArray();
        SceneData[] potentialMembers = PotentialScenePosition
            .GetAllOfType<SceneData>()
            .ToArray();
        // A null recycled set is treated as empty.
        SceneData[] recycleMembers = (recycledSceneData ?? []).ToArray();
        // recycleById collects every canonical instance by id: first the members of the three
        // folders, then the recycled items. Any id that appears twice anywhere fails at its first
        // repeat.
        Dictionary<SceneId, SceneData> recycleById = [];
        HashSet<SceneId> activeRootIds = [];
        HashSet<SceneId> potentialRootIds = [];
        HashSet<SceneId> recycleIds = [];
        // Story members must have OnScreen true and off-screen members must have it false.
        // activeRootIds gathers both groups so later steps can tell active placements from
        // potential ones.
        RequireRootMembership(storyMembers, true, recycleById, activeRootIds);
        RequireRootMembership(
            offScreenMembers,
            false,
            recycleById,
            activeRootIds);
        // The potential folder skips the OnScreen check but still shares recycleById. An id
        // already filed under the story or off-screen folder therefore throws here.
        RequirePotentialRootMembership(
            potentialMembers,
            recycleById,
            potentialRootIds);

        // Potential targets may not own links themselves, which keeps links one level deep.
        if (potentialMembers.Any(sceneData => sceneData.Potentials.Items.Count > 0))
        {
            throw new InvalidOperationException(
                "Scene data filed under the potential-scene root cannot own nested potential links.");
        }

        // Recycled items join the same map, so an item that is both filed in a folder and recycled
        // has two homes and throws.
        foreach (SceneData data in recycleMembers)
        {
            if (!recycleById.TryAdd(data.Id, data))
            {
                throw new InvalidOperationException(
                    $"Scene data '{data.Id.Value:D}' has more than one canonical Library home.");
            }

            _ = recycleIds.Add(data.Id);
        }

        // Each workspace card's data must resolve to the very instance held in the folders or the
        // recycled set, and it must not live only in the potential folder. For example, data held
        // only in the potential folder passes the first two checks and fails the third.
        foreach ((SceneId id, SceneData data) in activeScenesById)
        {
            if (!recycleById.TryGetValue(id, out SceneData? canonical))
            {
                throw new InvalidOperationException(
                    $"Workspace scene data '{id.Value:D}' is absent from the Library and Recycle Bin.");
            }

            if (!ReferenceEquals(canonical, data))
            {
                throw new InvalidOperationException(
                    $"Workspace scene data '{id.Value:D}' is not the canonical Library instance.");
            }

            if (!activeRootIds.Contains(id)
                && !recycleIds.Contains(id))
            {
                throw new InvalidOperationException(
                    $"Active workspace scene data '{id.Value:D}' is filed under the potential-scene root.");
            }
        }

        // Links are gathered from story, off-screen and recycled owners; members of the potential
        // folder were already shown to own none.
        Dictionary<PotentialSceneId, PotentialScene> potentialsById = [];
        HashSet<SceneId> associatedSceneIds = [];
        foreach (SceneData sceneData in storyMembers.Concat(offScreenMembers).Concat(recycleMembers))
        {
            foreach (PotentialScene link in sceneData.Potentials.Items)
            {
                if (potentialsById.TryGetValue(
                    link.Id,
                    out PotentialScene? existing))
                {
                    // Reaching the same link object twice means two owners share it; a different
                    // object with the same id means a duplicate copy.
                    string problem = ReferenceEquals(existing, link)
                        ? "is owned by more than one scene"
                        : "is held by distinct instances";
                    throw new InvalidOperationException(
                        $"Potential link '{link.Id.Value:D}' {problem}.");
                }

                potentialsById.Add(link.Id, link);
                SceneData associatedData = link.Data;
                // Each target may be linked only once across all owners.
                if (!associatedSceneIds.Add(associatedData.Id))
                {
                    throw new InvalidOperationException(
                        $"Potential scene data '{associatedData.Id.Value:D}' is linked more than once.");
                }

                // Targets follow the same canonical-instance rule as workspace cards, but they
                // must sit in the potential folder or the recycled set.
                if (!recycleById.TryGetValue(
                    associatedData.Id,
                    out SceneData? canonical))
                {
                    throw new InvalidOperationException(
                        $"Potential scene data '{associatedData.Id.Value:D}' is absent from the Library and Recycle Bin.");
                }

                if (!ReferenceEquals(canonical, associatedData))
                {
                    throw new InvalidOperationException(
                        $"Potential scene data '{associatedData.Id.Value:D}' is not the canonical Library instance.");
                }

                if (!potentialRootIds.Contains(associatedData.Id)
                    && !recycleIds.Contains(associatedData.Id))
                {
                    throw new InvalidOperationException(
                        $"Potential scene data '{associatedData.Id.Value:D}' is filed under an active-scene root.");
                }
            }
        }

        // A recycled target passes the checks above even when a workspace card still shows it, so
        // this last pass rejects any id that is both.
        if (activeScenesById.Keys.Any(associatedSceneIds.Contains))
        {
            throw new InvalidOperationException(
                "Scene data cannot be both an active Workspace card subject and a potential target.");
        }
    }

    /// <summary>
    /// The name is checked before it is assigned, so a failing rename leaves the old name in place.
    /// </summary>
    public void Rename(string? name)
    {
        Name = NormalizeName(name);
    }

    /// <summary>
    /// Used for both the story and the off-screen folders; canonicalById and memberIds belong to
    /// the caller and are changed in place.
    /// </summary>
    private static void RequireRootMembership(
        IEnumerable<SceneData> members,
        bool expectedOnScreen,
        IDictionary<SceneId, SceneData> canonicalById,
        ISet<SceneId> memberIds)
    {
        foreach (SceneData data in members)
        {
            if (data.OnScreen != expectedOnScreen)
            {
                throw new InvalidOperationException(
                    $"Scene data '{data.Id.Value:D}' is filed under the wrong scene root.");
            }

            if (!canonicalById.TryAdd(data.Id, data))
            {
                throw new InvalidOperationException(
                    $"Scene data '{data.Id.Value:D}' is filed more than once.");
            }

            _ = memberIds.Add(data.Id);
        }
    }

    /// <summary>
    /// Works like RequireRootMembership without the OnScreen rule, so either flag value is accepted
    /// here.
    /// </summary>
    private static void RequirePotentialRootMembership(
        IEnumerable<SceneData> members,
        IDictionary<SceneId, SceneData> canonicalById,
        ISet<SceneId> memberIds)
    {
        // The potential-scene root is mode neutral.
        foreach (SceneData data in members)
        {
            if (!canonicalById.TryAdd(data.Id, data))
            {
                throw new InvalidOperationException(
                    $"Scene data '{data.Id.Value:D}' is filed more than once.");
            }

            _ = memberIds.Add(data.Id);
        }
    }

    /// <summary>
    /// Trims the name and rejects an empty result: null or "   " throws ArgumentException, while "
    /// Draft  " becomes "Draft".
    /// </summary>
    private static string NormalizeName(string? name)
    {
        string normalized = (name ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            throw new ArgumentException("A workspace name is required.", nameof(name));
        }

        return normalized;
    }
}
