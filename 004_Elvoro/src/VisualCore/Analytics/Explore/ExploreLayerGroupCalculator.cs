/*
 * Builds groups of ambient scenes from a folder tree, one layer per depth. Roots (folders without
 * a parent in the list) are walked depth first in SiblingOrder then FolderId order. Each folder
 * collects its own ambient scenes plus all of its descendants' and gets a post-order number. Each
 * depth then yields one group per folder with scenes, ordered by that number. It also adds an
 * Unfiled group for ambient scenes that no folder at that depth covers.
 */
namespace Elvoro.VisualCore.Analytics.Explore;

public static class ExploreLayerGroupCalculator
{
    public const string UnfiledLabel = "Unfiled";

    /// <summary>
    /// Order is the post-order index, so a folder's descendants always get smaller numbers than the
    /// folder itself.
    /// </summary>
    private sealed record FolderVisit(
        ExploreLayerFolder Folder,
        int Depth,
        int Order,
        IReadOnlySet<Guid> SceneIds);

    public static IReadOnlyList<ExploreLayerGroup> Calculate(
        IReadOnlyList<ExploreLayerFolder> folders,
        IReadOnlyList<Guid> ambientSceneIds,
        IReadOnlyList<string> configuredLayerNames)
    {
        ArgumentNullException.ThrowIfNull(folders);
        ArgumentNullException.ThrowIfNull(ambientSceneIds);
        ArgumentNullException.ThrowIfNull(configuredLayerNames);

        // With no ambient scenes there is nothing to group, so the result is empty.
        var ambient = ambientSceneIds.ToHashSet();
        if (ambient.Count == 0)
            return [];

        // Duplicate FolderId values make ToDictionary throw.
        var folderById = folders.ToDictionary(folder => folder.FolderId);
        // Children of folders absent from the list are left out here and handled as roots below.
        var childrenByParentId = folders
            .Where(folder => folder.ParentFolderId is Guid parentId && folderById.ContainsKey(parentId))
            .GroupBy(folder => folder.ParentFolderId!.Value)
            .ToDictionary(
                group => group.Key,
                group => group
                    .OrderBy(folder => folder.SiblingOrder)
                    .ThenBy(folder => folder.FolderId)
                    .ToArray());

        var visits = new List<FolderVisit>(folders.Count);
        var order = 0;
        // Folders on a parent cycle with no root above them are never visited.
        foreach (var folder in folders
            .Where(folder => folder.ParentFolderId is not Guid parentId || !folderById.ContainsKey(parentId))
            .OrderBy(folder => folder.SiblingOrder)
            .ThenBy(folder => folder.FolderId))
            Capture(folder, 0, ambient, childrenByParentId, visits, ref order);

        // If no folder holds an ambient scene, maxDepth is 0 and only one Unfiled group is
        // produced.
        var visitedFolders = visits.Where(visit => visit.SceneIds.Count > 0).ToArray();
        var maxDepth = visitedFolders.Length == 0 ? 0 : visitedFolders.Max(visit => visit.Depth);
        var groups = new List<ExploreLayerGroup>();
        for (var depth = 0; depth <= maxDepth; depth++)
        {
            var assigned = new HashSet<Guid>();
            foreach (var visit in visitedFolders
                .Where(visit => visit.Depth == depth)
                .OrderBy(visit => visit.Order))
            {
                assigned.UnionWith(visit.SceneIds);
                groups.Add(new ExploreLayerGroup(
                    visit.Folder.FolderId,
                    visit.Folder.Label,
                    depth,
                    AxisLayerNameDisplay.Label(depth, configuredLayerNames),
                    HasAuthoredLayerName(depth, configuredLayerNames),
                    visit.Order,
                    visit.SceneIds.ToArray()));
            }

            // Example: root A holds s1, its child B holds s2, and ambient is s1, s2, s3. Depth 0
            // gives A {s1, s2} and Unfiled {s3}, and depth 1 gives B {s2} and Unfiled {s1, s3}.
            var unfiledSceneIds = ambientSceneIds
                .Where(sceneId => ambient.Contains(sceneId) && !assigned.Contains(sceneId))
                .Distinct()
                .ToArray();
            if (unfiledSceneIds.Length > 0)
            {
                // Using int.MaxValue as the order places Unfiled after every folder group at this
                // depth.
                groups.Add(new ExploreLayerGroup(
                    null,
                    UnfiledLabel,
                    depth,
                    AxisLayerNameDisplay.Label(depth, configuredLayerNames),
                    HasAuthoredLayerName(depth, configuredLayerNames),
                    int.MaxValue,
                    unfiledSceneIds));
            }
        }

        return groups;
    }

    private static IReadOnlySet<Guid> Capture(
        ExploreLayerFolder folder,
        int depth,
        IReadOnlySet<Guid> ambient,
        IReadOnlyDictionary<Guid, ExploreLayerFolder[]> childrenByParentId,
        ICollection<FolderVisit> visits,
        ref int order)
    {
        var aggregated = folder.DirectSceneIds.Where(ambient.Contains).ToHashSet();
        if (childrenByParentId.TryGetValue(folder.FolderId, out var children))
        {
            foreach (var child in children)
                aggregated.UnionWith(Capture(child, depth + 1, ambient, childrenByParentId, visits, ref order));
        }

        visits.Add(new FolderVisit(folder, depth, order++, aggregated));
        return aggregated;
    }

    private static bool HasAuthoredLayerName(int depth, IReadOnlyList<string> configuredLayerNames) =>
        depth >= 0 && depth < configuredLayerNames.Count && !string.IsNullOrWhiteSpace(configuredLayerNames[depth]);
}
