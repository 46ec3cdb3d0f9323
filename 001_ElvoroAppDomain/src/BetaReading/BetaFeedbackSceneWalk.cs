using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.Structures.Trees;

namespace Elvoro.AppDomain.BetaReading;

/// <summary>
/// Resolves a beta-feedback sheet's story walk: the scenes it covers, in
/// story-tree traversal order. Thin composition over the library's story tree;
/// nothing here decides layout.
/// </summary>
public static class BetaFeedbackSceneWalk
{
  /// <summary>
  /// The traversal depth of the story root folder's own visit; first-level
  /// folders sit at <c>RootDepth + 1</c>.
  /// </summary>
  private const int RootDepth = 0;

  /// <summary>
  /// Added to <see cref="BetaFeedbackSheetUnit.FolderDepth"/> to get the tree
  /// depth of the folders it names, and subtracted from a folder's tree depth
  /// to get the depth of its parent.
  /// </summary>
  private const int TraversalDepthOffset = 1;

  /// <summary>
  /// The scenes the sheet covers, in story-tree depth-first order (subfolder
  /// scenes included). When <paramref name="requiredSceneIds"/> is given, scenes
  /// outside the set are omitted.
  /// </summary>
  /// <param name="library">Library holding the story tree.</param>
  /// <param name="folderScope">
  /// Folder ids the sheet covers; null or empty means the whole document.
  /// </param>
  /// <param name="requiredSceneIds">
  /// Optional subset of scene ids; null means every in-scope scene.
  /// </param>
  /// <param name="folderScopeIsExplicit">
  /// True when the folders were explicitly selected, where the folder itself is
  /// the surface container: its own prose scenes are covered, subfolders are not.
  /// </param>
  /// <param name="rootSceneIds">
  /// Scenes selected directly at the story root; ignored without an explicit folder scope.
  /// </param>
  public static IReadOnlyList<BetaFeedbackSceneRow> Collect(
    LibraryManager library,
    IReadOnlySet<Guid>? folderScope,
    IReadOnlySet<Guid>? requiredSceneIds = null,
    bool folderScopeIsExplicit = false,
    IReadOnlySet<Guid>? rootSceneIds = null)
  {
    ArgumentNullException.ThrowIfNull(library);
    List<BetaFeedbackSceneRow> rows = [];
    // Folder visits produce no row, and under a subset only the listed scenes pass. Order follows
    // the walk.
    foreach (SceneTreeVisit visit in WalkVisits(library, folderScope, folderScopeIsExplicit, rootSceneIds))
      if (requiredSceneIds is null || (visit.Scene is { } sceneInSubset && requiredSceneIds.Contains(sceneInSubset.Id.Value)))
        if (visit.Scene is { } scene)
          rows.Add(new BetaFeedbackSceneRow(scene, visit.Parent, visit.Path));
    return rows;
  }

  /// <summary>
  /// The sheet's declared units (<see cref="BetaFeedbackSheetUnitKind.EveryScene"/>,
  /// <see cref="BetaFeedbackSheetUnitKind.FoldersAtDepth"/>,
  /// <see cref="BetaFeedbackSheetUnitKind.EveryFolder"/>) resolved to the uniform
  /// <see cref="BetaFeedbackUnitRow"/> a header-agnostic reader renders, in
  /// story-tree traversal order, honoring the same folder scope, required-scene
  /// subset, and explicit-selection flag as <see cref="Collect"/>. Under a
  /// required-scene subset only units holding a required scene are kept, and
  /// they carry only the required scenes.
  /// </summary>
  public static IReadOnlyList<BetaFeedbackUnitRow> CollectUnits(
    LibraryManager library,
    IReadOnlySet<Guid>? folderScope,
    BetaFeedbackSheetUnit unit,
    IReadOnlySet<Guid>? requiredSceneIds = null,
    bool folderScopeIsExplicit = false,
    IReadOnlySet<Guid>? rootSceneIds = null)
  {
    ArgumentNullException.ThrowIfNull(library);
    return unit.Kind switch
    {
      BetaFeedbackSheetUnitKind.EveryScene =>
        CollectEveryScene(library, folderScope, requiredSceneIds, folderScopeIsExplicit, rootSceneIds),
      BetaFeedbackSheetUnitKind.FoldersAtDepth =>
        CollectFoldersAtDepth(library, folderScope, unit.FolderDepth, requiredSceneIds,
          folderScopeIsExplicit, rootSceneIds),
      BetaFeedbackSheetUnitKind.EveryFolder =>
        CollectEveryFolder(library, folderScope, requiredSceneIds, folderScopeIsExplicit, rootSceneIds),
      _ => throw new ArgumentOutOfRangeException(nameof(unit), unit, "Unhandled beta-feedback sheet unit.")
    };
  }

  /// <summary>
  /// The union of every declared unit's rows, deduplicated by (title id, kind)
  /// keeping the first occurrence — e.g. a folder at depth N and every folder
  /// both naming the same folder keep a single row.
  /// </summary>
  public static IReadOnlyList<BetaFeedbackUnitRow> CollectDesignatedUnits(
    LibraryManager library,
    IReadOnlySet<Guid>? folderScope,
    IReadOnlyList<BetaFeedbackSheetUnit> units,
    IReadOnlySet<Guid>? requiredSceneIds = null,
    bool folderScopeIsExplicit = false,
    IReadOnlySet<Guid>? rootSceneIds = null)
  {
    ArgumentNullException.ThrowIfNull(units);
    // An empty unit list returns before the library is used.
    if (units.Count == 0)
      return [];
    return units
      .SelectMany(unit => CollectUnits(library, folderScope, unit, requiredSceneIds,
        folderScopeIsExplicit, rootSceneIds))
      .GroupBy(row => (row.TargetId, row.Kind))
      .Select(group => group.First())
      .ToList();
  }

  /// <summary>
  /// Depth-first story sequence for every in-scope scene and folder, independent
  /// of how they group. Keyed by scene or folder id (global to the library,
  /// never a grid position); re-traverses on each call so the result is always
  /// the current story tree, never a snapshot.
  /// </summary>
  /// <param name="library">Library holding the story tree.</param>
  /// <param name="folderScope">
  /// Folder ids the walk covers; null or empty means the whole document.
  /// </param>
  /// <param name="requiredSceneIds">
  /// Optional subset of scene ids the caller considers "included"; null means
  /// every in-scope scene is included.
  /// </param>
  /// <param name="folderScopeIsExplicit">
  /// True when the folders were explicitly selected, where the folder itself is
  /// the surface container: its own prose scenes are covered, subfolders are not.
  /// </param>
  /// <param name="rootSceneIds">
  /// Scenes selected directly at the story root; ignored without an explicit folder scope.
  /// </param>
  public static IReadOnlyDictionary<Guid, int> DfsSequence(
    LibraryManager library,
    IReadOnlySet<Guid>? folderScope,
    IReadOnlySet<Guid>? requiredSceneIds = null,
    bool folderScopeIsExplicit = false,
    IReadOnlySet<Guid>? rootSceneIds = null)
  {
    ArgumentNullException.ThrowIfNull(library);
    List<SceneTreeVisit> visits = WalkVisits(library, folderScope, folderScopeIsExplicit, rootSceneIds).ToList();

    // Under a required-scene subset only folders on a path to a required scene
    // occupy a sequence position.
    HashSet<Guid>? folderIdsOnPathToRequired = null;
    if (requiredSceneIds is not null)
    {
      folderIdsOnPathToRequired = [];
      List<Guid> pathFolderIdsStack = [];
      foreach (SceneTreeVisit visit in visits)
      {
        if (visit.IsFolder)
        {
          // Pop the stack back to this depth so it stays in sync with the
          // folder path of the current visit.
          if (pathFolderIdsStack.Count > visit.Depth)
            pathFolderIdsStack.RemoveRange(visit.Depth, pathFolderIdsStack.Count - visit.Depth);
          pathFolderIdsStack.Add(visit.Folder!.Id.Value);
        }
        else if (visit.Scene is { } sceneVisit && requiredSceneIds.Contains(sceneVisit.Id.Value))
          foreach (Guid pathFolderId in pathFolderIdsStack)
            folderIdsOnPathToRequired.Add(pathFolderId);
      }
    }

    Dictionary<Guid, int> sequenceBySceneId = [];
    int nextSequencePosition = 0;
    foreach (SceneTreeVisit visit in visits)
    {
      if (requiredSceneIds is not null && visit.Scene is { } subsetScene
        && !requiredSceneIds.Contains(subsetScene.Id.Value))
        continue;
      // A folder with no required scene beneath it is skipped and takes no number. The counter
      // only advances on kept visits, so positions stay dense from 0 with no gaps.
      if (requiredSceneIds is not null && visit.IsFolder && !folderIdsOnPathToRequired!.Contains(visit.Folder!.Id.Value))
        continue;
      Guid visitedItemId = visit.IsScene ? visit.Scene!.Id.Value : visit.Folder!.Id.Value;
      // Scenes and folders share one numbering and one key space. A scene at position 3 and its
      // folder at position 2 are told apart only by their ids.
      sequenceBySceneId[visitedItemId] = nextSequencePosition;
      nextSequencePosition += 1;
    }
    return sequenceBySceneId;
  }

  /// <summary>Every folder id in the library's story tree, for explicit selection.</summary>
  public static IReadOnlySet<Guid> AllFolderIds(LibraryManager library)
  {
    ArgumentNullException.ThrowIfNull(library);
    return library.StoryScenePosition
      .GetAllOfType<SceneFolder>()
      .Select(folder => folder.Id.Value)
      .ToHashSet();
  }

  /// <summary>
  /// Names of the sheet's folder scope for its context block, in story-tree
  /// order. Null or empty scope means the whole document.
  /// </summary>
  public static IReadOnlyList<string> ScopeNames(LibraryManager library, IReadOnlySet<Guid>? folderScope)
  {
    // Returns early for an empty scope without reading the library.
    if (folderScope is null || folderScope.Count == 0)
      return [];
    List<string> names = [];
    CollectScopeNames(library.StoryScenePosition, folderScope, names);
    return names;
  }

  private static void CollectScopeNames(SceneFolder folder, IReadOnlySet<Guid> folderScope, List<string> names)
  {
    // The descent stops at the first selected folder on each branch. A selected folder nested
    // under another selected folder is not named separately.
    foreach (SceneFolder subfolder in folder.Items.Items.OfType<SceneFolder>())
    {
      if (folderScope.Contains(subfolder.Id.Value))
        names.Add(subfolder.Name);
      else
        CollectScopeNames(subfolder, folderScope, names);
    }
  }

  /// <summary>Every in-scope scene as a uniform <see cref="BetaFeedbackUnitRow"/>.</summary>
  private static IReadOnlyList<BetaFeedbackUnitRow> CollectEveryScene(
    LibraryManager library,
    IReadOnlySet<Guid>? folderScope,
    IReadOnlySet<Guid>? requiredSceneIds,
    bool folderScopeIsExplicit,
    IReadOnlySet<Guid>? rootSceneIds) =>
    Collect(library, folderScope, requiredSceneIds, folderScopeIsExplicit, rootSceneIds)
      .Select(row => new BetaFeedbackUnitRow(
        row.Scene.Id.Value,
        BetaFeedbackTargetKind.Scene,
        row.Scene.Title,
        row.FolderPath,
        [row.Scene]))
      .ToList();

  /// <summary>
  /// Accumulates one unit's scenes while the walk runs. Rows are built only after the walk, so
  /// later scenes still reach earlier-created folder units.
  /// </summary>
  private sealed class UnitRowBuilder(Guid targetId, BetaFeedbackTargetKind kind, string title,
    IReadOnlyList<string> folderPath)
  {
    public List<SceneData> Scenes { get; } = [];

    public BetaFeedbackUnitRow ToRow() =>
      new(targetId, kind, title, folderPath, Scenes);
  }

  /// <summary>
  /// One unit per folder at the given depth: its scenes, in traversal order,
  /// including the scenes of any deeper folders beneath it as one subtree unit.
  /// Keyed by the folder's id. Scenes outside such a folder are emitted as
  /// their own units.
  /// </summary>
  /// <param name="folderDepth">Depth of the folders the unit names.</param>
  private static IReadOnlyList<BetaFeedbackUnitRow> CollectFoldersAtDepth(
    LibraryManager library,
    IReadOnlySet<Guid>? folderScope,
    int folderDepth,
    IReadOnlySet<Guid>? requiredSceneIds,
    bool folderScopeIsExplicit,
    IReadOnlySet<Guid>? rootSceneIds)
  {
    int folderTreeDepth = folderDepth + TraversalDepthOffset;
    List<UnitRowBuilder> orderedRowBuilders = [];
    UnitRowBuilder? currentFolder = null;
    foreach (SceneTreeVisit visit in WalkVisits(library, folderScope, folderScopeIsExplicit, rootSceneIds))
    {
      if (visit.IsFolder)
      {
        // Reaching a folder at the named depth starts a new unit. Deeper folders leave the current
        // unit in place, so their scenes fold into this subtree unit. For example, FolderDepth 0
        // names the first-level folders at tree depth 1.
        if (visit.Depth == folderTreeDepth)
        {
          currentFolder = new UnitRowBuilder(visit.Folder!.Id.Value, BetaFeedbackTargetKind.Folder,
            visit.Folder.Name, AncestorPath(visit.Path));
          orderedRowBuilders.Add(currentFolder);
        }
        else if (visit.Depth < folderTreeDepth)
          currentFolder = null;
        continue;
      }
      if (visit.Scene is not { } scene)
        continue;
      if (requiredSceneIds is not null && !requiredSceneIds.Contains(scene.Id.Value))
        continue;
      // Root placements and scenes above the named depth own no folder — their own unit.
      if (visit.Parent is null || currentFolder is null)
        orderedRowBuilders.Add(NewSceneRowBuilder(scene, visit.Path));
      else
        currentFolder.Scenes.Add(scene);
    }
    return orderedRowBuilders
      .Where(builder => requiredSceneIds is null || builder.Scenes.Count > 0)
      .Select(builder => builder.ToRow())
      .ToList();
  }

  /// <summary>
  /// One unit per folder, outermost first, each owning its scenes and its
  /// subfolders' scenes (subfolder scenes also appear in those subfolders'
  /// own units).
  /// </summary>
  private static IReadOnlyList<BetaFeedbackUnitRow> CollectEveryFolder(
    LibraryManager library,
    IReadOnlySet<Guid>? folderScope,
    IReadOnlySet<Guid>? requiredSceneIds,
    bool folderScopeIsExplicit,
    IReadOnlySet<Guid>? rootSceneIds)
  {
    List<UnitRowBuilder> orderedRowBuilders = [];
    List<UnitRowBuilder> currentFolderAndAncestors = [];
    foreach (SceneTreeVisit visit in WalkVisits(
      library, folderScope, folderScopeIsExplicit, rootSceneIds))
    {
      if (visit.IsFolder)
      {
        // The root folder gets no unit. Tracked builders therefore sit at index depth minus 1, and
        // a folder at depth 2 trims the list to its one depth-1 ancestor.
        if (visit.Depth == RootDepth)
          continue;
        int depthOfParent = visit.Depth - TraversalDepthOffset;
        if (currentFolderAndAncestors.Count > depthOfParent)
          currentFolderAndAncestors.RemoveRange(depthOfParent, currentFolderAndAncestors.Count - depthOfParent);
        UnitRowBuilder subtreeBuilder = new(
          visit.Folder!.Id.Value,
          BetaFeedbackTargetKind.Folder,
          visit.Folder.Name,
          AncestorPath(visit.Path));
        orderedRowBuilders.Add(subtreeBuilder);
        currentFolderAndAncestors.Add(subtreeBuilder);
        continue;
      }
      if (visit.Scene is not { } scene)
        continue;
      if (requiredSceneIds is not null && !requiredSceneIds.Contains(scene.Id.Value))
        continue;
      if (visit.Parent is null)
      {
        orderedRowBuilders.Add(NewSceneRowBuilder(scene, visit.Path));
        continue;
      }
      // The scene is added to its folder and to every open ancestor. The same scene can therefore
      // appear in several folder rows.
      foreach (UnitRowBuilder tracked in currentFolderAndAncestors)
        tracked.Scenes.Add(scene);
    }
    return orderedRowBuilders
      .Where(builder => requiredSceneIds is null || builder.Scenes.Count > 0)
      .Select(builder => builder.ToRow())
      .ToList();
  }

  /// <summary>
  /// The story-tree visits the sheet covers. Without an explicit folder scope
  /// this is the plain traversal over the scope; with one, only the selected
  /// folders and their ancestors are visited, together with the selected
  /// folders' own scenes and the root scenes picked directly.
  /// </summary>
  private static IEnumerable<SceneTreeVisit> WalkVisits(
    LibraryManager library,
    IReadOnlySet<Guid>? folderScope,
    bool folderScopeIsExplicit,
    IReadOnlySet<Guid>? rootSceneIds)
  {
    if (!folderScopeIsExplicit)
    {
      foreach (SceneTreeVisit visit in SceneTreeTraversal.Traverse(library.StoryScenePosition, folderScope))
        yield return visit;
      yield break;
    }
    // A null scope under explicit selection means no folders are selected, not the whole document.
    IReadOnlySet<Guid> selectedFolderIds = folderScope ?? new HashSet<Guid>();
    HashSet<Guid> contextFolderIds = [];
    CollectContextFolderIds(library.StoryScenePosition, selectedFolderIds, contextFolderIds);
    IReadOnlySet<Guid> selectedRootSceneIds = rootSceneIds ?? new HashSet<Guid>();
    // With explicit selection and nothing picked, the walk is empty, so every collector returns no
    // rows.
    if (selectedFolderIds.Count == 0 && selectedRootSceneIds.Count == 0)
      yield break;
    // The full tree is traversed unscoped and filtered here, because ancestor folders of a
    // selection must still be visited to keep the depths and paths intact.
    foreach (SceneTreeVisit visit in SceneTreeTraversal.Traverse(library.StoryScenePosition, null))
    {
      if (visit.IsFolder)
      {
        if (contextFolderIds.Contains(visit.Folder!.Id.Value))
          yield return visit;
      }
      else if (visit.Parent is null
        ? selectedRootSceneIds.Contains(visit.Scene!.Id.Value)
        : selectedFolderIds.Contains(visit.Folder!.Id.Value))
        yield return visit;
    }
  }

  /// <summary>
  /// Adds to <paramref name="contextFolderIds"/> every folder beneath
  /// <paramref name="folder"/> that is selected or holds a selected folder;
  /// returns whether any such folder was found.
  /// </summary>
  private static bool CollectContextFolderIds(
    SceneFolder folder,
    IReadOnlySet<Guid> selectedFolderIds,
    ISet<Guid> contextFolderIds)
  {
    bool anyContextFolder = false;
    foreach (SceneFolder subfolder in folder.Items.Items.OfType<SceneFolder>())
    {
      // The check short-circuits, so a selected folder's own subfolders are never searched. A
      // selected folder nested inside another selected folder is not added as context through this
      // branch.
      bool isContextFolder = selectedFolderIds.Contains(subfolder.Id.Value)
        || CollectContextFolderIds(subfolder, selectedFolderIds, contextFolderIds);
      if (isContextFolder)
        contextFolderIds.Add(subfolder.Id.Value);
      anyContextFolder |= isContextFolder;
    }
    return anyContextFolder;
  }

  private static UnitRowBuilder NewSceneRowBuilder(SceneData scene, IReadOnlyList<string> folderPath) =>
    new(scene.Id.Value, BetaFeedbackTargetKind.Scene, scene.Title, folderPath) { Scenes = { scene } };

  /// <summary>
  /// Ancestors of a folder-visit <paramref name="selfInclusivePath"/> — the
  /// folder's containing path, which surfaces group header trees by. An empty
  /// path already names the root and is returned unchanged.
  /// </summary>
  private static IReadOnlyList<string> AncestorPath(IReadOnlyList<string> selfInclusivePath) =>
    selfInclusivePath.Count == 0
      ? selfInclusivePath
      : [.. selfInclusivePath.Take(selfInclusivePath.Count - 1)];
}
