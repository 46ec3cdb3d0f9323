using System;
using System.Collections.Generic;
using System.Linq;

using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Project;

namespace Elvoro.AppDomain.BetaReading;

/// <summary>
/// A resolved, current (or preserved but unavailable) answer target – the feedback-side mirror of
/// <see cref="FeedbackLinkDescriptor"/>.
/// </summary>
public sealed record BetaFeedbackTargetDescriptor(
    Guid WorkspaceId,
    string WorkspaceName,
    Guid TargetId,
    BetaFeedbackTargetKind TargetKind,
    string LevelName,
    string StoryPath,
    string Title,
    int CoveredSceneCount,
    bool IsAvailable,
    IReadOnlyList<Guid> CurrentSceneIds)
{
    /// <summary>"1 scene" / "12 scenes".</summary>
    public string CoverageText => CoveredSceneCount == 1 ? "1 scene" : $"{CoveredSceneCount:N0} scenes";

    /// <summary>The "Target unavailable..." tooltip shown on a preserved, unresolved answer.</summary>
    public string AvailabilityTooltip => IsAvailable
        ? string.Empty
        : "This target is no longer available. Feedback has been preserved.";
}

/// <summary>
/// Resolves feedback targets against the currently loaded project: every folder and scene in every open workspace,
/// so a participant's answer never hides on a path they cannot choose. Unresolved answers fall back to a preserved,
/// unavailable descriptor; an import's own level name (e.g. a Elvoro export) overrides the generic "Folder".
/// </summary>
public sealed class BetaFeedbackTargetCatalog
{
    private readonly IReadOnlyList<BetaFeedbackTargetDescriptor> _targets;

    private BetaFeedbackTargetCatalog(IReadOnlyList<BetaFeedbackTargetDescriptor> targets) => _targets = targets;

    /// <summary>Builds the catalog from every open workspace's current story, off-screen, and potential-ideas
    /// trees. <paramref name="levelNames"/> names folder levels by depth; folders beyond the given names (or
    /// without any) are called "Folder".</summary>
    public static BetaFeedbackTargetCatalog Build(ProjectManager project, IReadOnlyList<string>? levelNames = null)
    {
        ArgumentNullException.ThrowIfNull(project);

        List<BetaFeedbackTargetDescriptor> targets = new List<BetaFeedbackTargetDescriptor>();

        foreach (ProjectWorkspace workspace in project.Workspaces)
        {
            AddTree(targets, workspace, workspace.StoryScenePosition, levelNames);
            AddTree(targets, workspace, workspace.OffScreenScenePosition, levelNames);
            AddTree(targets, workspace, workspace.PotentialScenePosition, levelNames);

            // Scenes that no tree walk reached are still listed, with an empty story path, so an
            // answer aimed at one still resolves. This pass must run after all three AddTree
            // calls, or the richer descriptor from the tree would be skipped.
            foreach (Workspace.Items.Scenes.Data.SceneData scene in workspace.Workspace.GetAllScenes().Select(item => item.Scene.Data))
            {
                // A scene already added through a tree walk above keeps that richer descriptor (its full
                // breadcrumb) instead of being added again here.
                if (targets.Any(target => target.WorkspaceId == workspace.Id && target.TargetKind == BetaFeedbackTargetKind.Scene && target.TargetId == scene.Id.Value))
                    continue;

                // A scene always covers exactly itself: count 1 and a one-item scene list.
                targets.Add(new BetaFeedbackTargetDescriptor(
                    workspace.Id,
                    workspace.Name,
                    scene.Id.Value,
                    BetaFeedbackTargetKind.Scene,
                    "Scene",
                    string.Empty,
                    scene.Title,
                    1,
                    true,
                    new[] { scene.Id.Value }));
            }
        }

        return new BetaFeedbackTargetCatalog(targets);
    }

    /// <summary>Resolves a stored entry against the current targets, or returns a preserved, unavailable
    /// descriptor built from the entry's own captured identity and metadata – never silently discards the answer.</summary>
    public BetaFeedbackTargetDescriptor Resolve(BetaFeedbackEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        List<BetaFeedbackTargetDescriptor> matches = _targets
            .Where(target => target.TargetId == entry.TargetId && target.TargetKind == entry.TargetKind)
            .ToList();

        BetaFeedbackTargetDescriptor? resolved = null;
        // With a workspace id only that workspace's match counts. Without one, a target id found
        // in several workspaces is ambiguous and falls through to the unavailable descriptor
        // instead of picking one.
        if (entry.WorkspaceId != Guid.Empty)
            resolved = matches.FirstOrDefault(target => target.WorkspaceId == entry.WorkspaceId);
        else if (matches.Count == 1)
            resolved = matches[0];

        if (resolved is not null)
        {
            // An import's own level name (e.g. Elvoro export placement) is applied when it resolves to a
            // currently available folder that only carries the generic "Folder" level name.
            if (entry.TargetKind == BetaFeedbackTargetKind.Folder && !string.IsNullOrWhiteSpace(entry.ImportedLevelName)
                && string.Equals(resolved.LevelName, "Folder", StringComparison.Ordinal))
            {
                resolved = resolved with { LevelName = entry.ImportedLevelName.Trim() };
            }

            return resolved;
        }

        // A known workspace that no longer yields this target still shows its current name; the
        // imported name is used when the id is empty or the workspace has no targets left.
        string workspaceName = entry.WorkspaceId == Guid.Empty
            ? entry.ImportedWorkspaceName
            : _targets.FirstOrDefault(target => target.WorkspaceId == entry.WorkspaceId)?.WorkspaceName ?? entry.ImportedWorkspaceName;
        string levelName = string.IsNullOrWhiteSpace(entry.ImportedLevelName)
            ? entry.TargetKind == BetaFeedbackTargetKind.Scene ? "Scene" : "Folder"
            : entry.ImportedLevelName.Trim();
        // Title falls back from the imported title to the source reference, then to "Unavailable
        // target", so the preserved answer never shows a blank title.
        string title = string.IsNullOrWhiteSpace(entry.ImportedTitle)
            ? (string.IsNullOrWhiteSpace(entry.SourceTargetReference) ? "Unavailable target" : entry.SourceTargetReference.Trim())
            : entry.ImportedTitle.Trim();

        // An unavailable descriptor has no current scenes, and a negative imported count is
        // clamped to 0.
        return new BetaFeedbackTargetDescriptor(
            entry.WorkspaceId,
            workspaceName,
            entry.TargetId,
            entry.TargetKind,
            levelName,
            entry.ImportedStoryPath.Trim(),
            title,
            Math.Max(0, entry.ImportedCoveredSceneCount),
            false,
            Array.Empty<Guid>());
    }

    /// <summary>Finds the currently available descriptor matching an exact workspace/target/kind identity, or null.</summary>
    public BetaFeedbackTargetDescriptor? Find(Guid workspaceId, Guid targetId, BetaFeedbackTargetKind targetKind) =>
        _targets.FirstOrDefault(target => target.WorkspaceId == workspaceId && target.TargetId == targetId && target.TargetKind == targetKind);

    /// <summary>
    /// Walks one root tree, adding a descriptor for every folder below the root and every scene,
    /// with its breadcrumb joined by " &gt; ".
    /// </summary>
    private static void AddTree(List<BetaFeedbackTargetDescriptor> targets, ProjectWorkspace workspace, SceneFolder root, IReadOnlyList<string>? levelNames)
    {
        foreach (SceneTreeVisit visit in SceneTreeTraversal.Traverse(root))
        {
            if (visit.IsFolder && visit.Depth > 0)
            {
                // The folder's scene count and ids come from SceneTreeTraversal.Scenes, so
                // CoveredSceneCount and CurrentSceneIds always agree.
                IReadOnlyList<Workspace.Items.Scenes.Data.SceneData> scenes = SceneTreeTraversal.Scenes(visit.Folder);
                // The root (depth 0) has no level; the first level name belongs to depth 1.
                int levelIndex = visit.Depth - 1;
                // With levelNames ["Part", "Chapter"], depth 1 is "Part", depth 2 "Chapter", depth
                // 3 and deeper "Folder".
                string folderLevelName = levelNames is { Count: > 0 } && levelIndex < levelNames.Count ? levelNames[levelIndex] : "Folder";

                AddIfAbsent(targets, new BetaFeedbackTargetDescriptor(
                    workspace.Id,
                    workspace.Name,
                    visit.Folder.Id.Value,
                    BetaFeedbackTargetKind.Folder,
                    folderLevelName,
                    string.Join(" > ", visit.Path),
                    visit.Folder.Name,
                    scenes.Count,
                    true,
                    scenes.Select(scene => scene.Id.Value).ToList()));
            }

            if (visit.Scene is { } scene)
            {
                AddIfAbsent(targets, new BetaFeedbackTargetDescriptor(
                    workspace.Id,
                    workspace.Name,
                    scene.Id.Value,
                    BetaFeedbackTargetKind.Scene,
                    "Scene",
                    string.Join(" > ", visit.Path),
                    scene.Title,
                    1,
                    true,
                    new[] { scene.Id.Value }));
            }
        }
    }

    /// <summary>
    /// Identity is workspace, target id and kind together; a folder and a scene may share an id
    /// without clashing. The first descriptor added for an identity wins.
    /// </summary>
    private static void AddIfAbsent(List<BetaFeedbackTargetDescriptor> targets, BetaFeedbackTargetDescriptor descriptor)
    {
        // Linear scan per add, so building is quadratic in the number of targets.
        if (!targets.Any(target => target.WorkspaceId == descriptor.WorkspaceId && target.TargetId == descriptor.TargetId && target.TargetKind == descriptor.TargetKind))
            targets.Add(descriptor);
    }
}
