using System;
using System.Collections.Generic;
using Elvoro.AppDomain.Export;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;

namespace Elvoro.AppDomain.Library.StoryPosition
{
/// <summary>One node visited by <see cref="SceneTreeTraversal"/>. <see cref="Kind"/> says whether the visit is a folder or a scene;
/// <see cref="Folder"/> is the folder itself or the folder that holds <see cref="Scene"/>. <see cref="Depth"/> is 0 at the root
/// (root-level scenes share that depth).</summary>
public readonly record struct SceneTreeVisit(
SceneTreeNodeKind Kind,
SceneFolder Folder,
SceneFolder? Parent,
SceneData? Scene,
int Depth,
IReadOnlyList<string> Path,
int Index,
bool InScope)
{
public bool IsScene => Kind == SceneTreeNodeKind.Scene;

public bool IsFolder => Kind == SceneTreeNodeKind.Folder;
}

/// <summary>Pure, deterministic reading-order traversal of a StoryPosition <see cref="SceneFolder"/> tree. Folders interleave
/// with leaf scenes in declaration order (<see cref="SceneFolder"/> entries recurse; <see cref="Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData"/>
/// entries are leaves).
/// The optional <c>folderScope</c> keeps only folders that are selected or hold a selected folder: ancestors of a selected folder are
/// walked for structure but emit no leaves unless themselves selected.</summary>
public static class SceneTreeTraversal
{
private static readonly IReadOnlyList<string> EmptyPath = Array.Empty<string>();

/// <summary>Reading-order walk of <paramref name="root"/> yielding folders (skipped when pruned out of scope) and leaf scenes.</summary>
public static IEnumerable<SceneTreeVisit> Traverse(SceneFolder root, IReadOnlySet<Guid>? folderScope = null)
{
ArgumentNullException.ThrowIfNull(root);
// The root visit has depth 0, an empty path, sibling index 0 and no parent.
return Walk(root, parent: null, depth: 0, path: EmptyPath, siblingIndex: 0, folderScope);
}
/// <summary>Selection-bounded reading order: scenes must pass both export toggles and any StoryPosition folder scope;
/// folders below the root are emitted only for the PlanningPacket profile.</summary>
public static IEnumerable<SceneTreeVisit> ExportSelection(SceneFolder? root, ExportOptions options)
{
ArgumentNullException.ThrowIfNull(options);
if (root is null)
{
yield break;
}
foreach (var visit in Traverse(root, options.FolderScope))
{
if (visit.IsFolder)
{
// The root folder visit is never emitted here, even for PlanningPacket.
if (options.DocumentProfile == ExportDocumentProfile.PlanningPacket && visit.Depth > 0)
{
yield return visit;
}
continue;
}

if (visit.Scene is not { } scene)
{
continue;
}

if (options.OnScreenOnly && !scene.OnScreen)
{
continue;
}

if (options.RequiredSceneDataIds is { } required && !required.Contains(scene.Id.Value))
{
continue;
}

yield return visit;
}
}
/// <summary>The scenes of <paramref name="root"/> in reading order (scenes of folders outside the scope are skipped).</summary>
public static IReadOnlyList<SceneData> Scenes(SceneFolder? root, IReadOnlySet<Guid>? folderScope = null)
{
var list = new List<SceneData>();
if (root is null)
{
return list;
}
foreach (var visit in Traverse(root, folderScope))
{
if (visit.Scene is { } walkedScene)
{
list.Add(walkedScene);
}
}
return list;
}

private static IEnumerable<SceneTreeVisit> Walk(
SceneFolder folder,
SceneFolder? parent,
int depth,
IReadOnlyList<string> path,
int siblingIndex,
IReadOnlySet<Guid>? scope)
{
// A pruned folder yields nothing at all, including its own folder visit.
var includeSubtree = IntersectsScope(folder, scope);
if (!includeSubtree)
{
yield break;
}

// A null or empty scope means no scoping. An ancestor kept only to reach a selected folder is
// marked out of scope and its own scenes are dropped.
var folderInScope = scope is null || scope.Count <= 0 || scope.Contains(folder.Id.Value);
yield return new SceneTreeVisit(SceneTreeNodeKind.Folder, folder, parent, null, depth, path, siblingIndex, folderInScope);

// Root-level scenes get a null Parent, matching the root folder visit. Deeper scenes get their
// holding folder.
var sceneParent = parent is null ? null : folder;
var index = 0;
foreach (var explore in folder.Items.Items)
{
switch (explore)
{
case SceneFolder child:
// The index passed to the child is its position among all of this folder's items, counting scenes
// and pruned folders.
foreach (var childVisit in Walk(child, folder, depth + 1, Append(path, child.Name), index, scope))
{
yield return childVisit;
}

break;
case SceneData scene:
if (folderInScope)
{
yield return new SceneTreeVisit(SceneTreeNodeKind.Scene, folder, sceneParent, scene, depth, path, index, true);
}

break;
}

// Advances for every item, so Index stays the raw position even when items are skipped.
index++;
}
}

private static bool IntersectsScope(SceneFolder folder, IReadOnlySet<Guid>? scope)
{
// True when there is no scope, when this folder is selected, or when any nested folder is
// selected. The search is depth-first and stops at the first match.
if (scope is null || scope.Count <= 0 || scope.Contains(folder.Id.Value))
{
return true;
}

foreach (var explore in folder.Items.Items)
{
if (explore is SceneFolder child && IntersectsScope(child, scope))
{
return true;
}
}

return false;
}

private static IReadOnlyList<string> Append(IReadOnlyList<string> path, string name)
{
// Builds a new list so sibling paths never share or change each other's storage.
var next = new List<string>(path.Count + 1);
next.AddRange(path);
next.Add(name);
return next;
}
}
}
