/*
 * Builds a checkable tree of folder nodes from either a scene folder hierarchy or a background
 * note folder hierarchy, optionally with a flat list of scenes sitting directly in the root, and
 * turns the check state into a filter. Nodes and root scene rows are matched to the model by id
 * through CollectionSync, so the reconcile methods can run repeatedly as the model changes. A node
 * toggle cascades to its descendants, refreshes the summary text and calls the onChanged callback,
 * while a reconcile calls it only when the effective selection differs. In the default mode an all
 * or nothing folder selection is reported as null, meaning no filter, and explicit mode reports
 * the raw set.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Mvvm;

namespace Elvoro.AvaloniaUI.Shell.Ribbon.Scope;

public sealed partial class FolderScopePickerVm : ObservableObject
{
    /// <summary>
    /// Invoked after each selection change and after a reconcile that changes the effective sets;
    /// neither constructor invokes it.
    /// </summary>
    private readonly Action _onChanged;
    /// <summary>
    /// When true, selections are reported as they are, so an empty set means nothing is in scope
    /// instead of no filter.
    /// </summary>
    private readonly bool _explicitSelection;
    /// <summary>
    /// Root scene rows are only filled and reported when this is true; the background note
    /// constructor leaves it false.
    /// </summary>
    private readonly bool _includeRootScenes;

    public ObservableCollection<FolderPickerNodeVm> Roots { get; } = new();
    public ObservableCollection<RootScenePickerVm> RootScenes { get; } = new();
    [ObservableProperty] private bool _hasSelection;
    /// <summary>
    /// The initial text matches the no-filter case that the constructors end up in after checking
    /// everything.
    /// </summary>
    [ObservableProperty] private string _summaryText = "All folders";
    [ObservableProperty] private bool _hasRootScenes;
    [ObservableProperty] private bool _hasFolders;

    /// <summary>
    /// Builds the tree and root scene rows, then checks everything before the summary is computed,
    /// so a new picker starts with the whole story in scope.
    /// </summary>
    public FolderScopePickerVm(SceneFolder storyScenePosition, Action onChanged, bool explicitSelection = false, bool includeRootScenes = false)
    {
        ArgumentNullException.ThrowIfNull(storyScenePosition);
        ArgumentNullException.ThrowIfNull(onChanged);
        _onChanged = onChanged;
        _explicitSelection = explicitSelection;
        _includeRootScenes = includeRootScenes;
        ReconcileNodes(Roots, TopLevelFolders(storyScenePosition), CascadeSelection);
        ReconcileRootScenes(storyScenePosition);
        CheckAllWithoutRecompute();
        HasFolders = Roots.Count > 0;
        HasRootScenes = RootScenes.Count > 0;
        UpdateSummary();
    }

    /// <summary>
    /// Background note variant: no root scenes and default selection mode, so SelectedFolderIds
    /// returns null whenever all or none are checked.
    /// </summary>
    public FolderScopePickerVm(BackgroundNoteFolder backgroundNoteRoot, Action onChanged)
    {
        _onChanged = onChanged;
        ReconcileBackgroundNodes(Roots, TopLevelFolders(backgroundNoteRoot), CascadeSelection);
        CheckAllWithoutRecompute();
        HasFolders = Roots.Count > 0;
        UpdateSummary();
    }

    public int FolderCount => CountNodes(Roots);
    public int CheckedFolderCount => CollectSelectedIds(Roots).Count;

    /// <summary>
    /// Example in default mode with five folders: five or zero checked gives null, three checked
    /// gives those three ids. Ids are gathered at every depth, so a checked child under an
    /// unchecked parent is included.
    /// </summary>
    public IReadOnlySet<Guid>? SelectedFolderIds
    {
        get
        {
            var selectedIds = CollectSelectedIds(Roots);
            if (_explicitSelection) return selectedIds;
            return selectedIds.Count == 0 || selectedIds.Count == CountNodes(Roots) ? null : selectedIds;
        }
    }

    public IReadOnlySet<Guid>? SelectedRootSceneIds
    {
        get
        {
            if (!_includeRootScenes) return null;
            var selectedIds = RootScenes.Where(scene => scene.IsSelected).Select(scene => scene.SceneId).ToHashSet();
            // In default mode an empty root scene selection comes back as an empty set, not null;
            // with no root scene rows at all the counts match and the result is null.
            return _explicitSelection ? selectedIds : selectedIds.Count == RootScenes.Count ? null : selectedIds;
        }
    }

    /// <summary>
    /// Checks the folder and its whole subtree and unchecks everything else, including its
    /// ancestors, then notifies once. An unknown id returns false without touching state or calling
    /// the callback, and root scene checks are left as they are.
    /// </summary>
    public bool SelectOnly(Guid folderId)
    {
        var node = Find(Roots, folderId);
        if (node is null) return false;
        SetAllSelected(Roots, false);
        node.SyncSelected(true);
        SetAllSelected(node.Children, true);
        OnSelectionChanged();
        return true;
    }

    public IReadOnlySet<Guid> CaptureCheckedFolderIds() => CollectSelectedIds(Roots);

    /// <summary>
    /// Ids absent from the current tree are ignored and any node not in the set is unchecked; no
    /// cascade is applied, so each node gets exactly the state the set gives it.
    /// </summary>
    public void RestoreCheckedFolderIds(IReadOnlySet<Guid> checkedFolderIds)
    {
        ArgumentNullException.ThrowIfNull(checkedFolderIds);
        ApplyChecked(Roots, checkedFolderIds);
        OnSelectionChanged();
    }

    private static void ApplyChecked(IEnumerable<FolderPickerNodeVm> nodes, IReadOnlySet<Guid> checkedFolderIds)
    {
        foreach (var node in nodes)
        {
            node.SyncSelected(checkedFolderIds.Contains(node.FolderId));
            ApplyChecked(node.Children, checkedFolderIds);
        }
    }

    /// <summary>
    /// Depth-first search, parent before children; the first match wins.
    /// </summary>
    private static FolderPickerNodeVm? Find(IEnumerable<FolderPickerNodeVm> nodes, Guid folderId)
    {
        foreach (var node in nodes)
        {
            if (node.FolderId == folderId) return node;
            var descendant = Find(node.Children, folderId);
            if (descendant is not null) return descendant;
        }
        return null;
    }

    /// <summary>
    /// Rechecks every folder and root scene, then refreshes the summary and notifies once rather
    /// than per node.
    /// </summary>
    [RelayCommand]
    private void Reset()
    {
        CheckAllWithoutRecompute();
        OnSelectionChanged();
    }

    private void CheckAllWithoutRecompute()
    {
        SetAllSelected(Roots, true);
        CheckAllRootScenesWithoutRecompute();
    }

    public void Reconcile(SceneFolder storyScenePosition)
    {
        ArgumentNullException.ThrowIfNull(storyScenePosition);
        // The before sets are read before the tree changes. A null means everything was in scope,
        // so folders and root scenes added by this reconcile are checked too and the scope stays
        // all.
        var beforeSelection = SelectedFolderIds;
        var beforeRootSceneSelection = SelectedRootSceneIds;
        ReconcileNodes(Roots, TopLevelFolders(storyScenePosition), CascadeSelection);
        ReconcileRootScenes(storyScenePosition);
        if (beforeSelection is null) SetAllSelected(Roots, true);
        if (beforeRootSceneSelection is null) CheckAllRootScenesWithoutRecompute();
        HasFolders = Roots.Count > 0;
        HasRootScenes = RootScenes.Count > 0;
        UpdateSummary();
        // Listeners hear about a sync only when the effective folder or root scene set changed.
        // Renames and availability changes alone stay silent.
        if (!SelectionSetsEqual(beforeSelection, SelectedFolderIds)
            || !SelectionSetsEqual(beforeRootSceneSelection, SelectedRootSceneIds)) _onChanged();
    }

    public void ReconcileBackgroundNotes(BackgroundNoteFolder backgroundNoteRoot)
    {
        ArgumentNullException.ThrowIfNull(backgroundNoteRoot);
        var beforeSelection = SelectedFolderIds;
        ReconcileBackgroundNodes(Roots, TopLevelFolders(backgroundNoteRoot), CascadeSelection);
        // Same approach as Reconcile; with no root scene rows here, checking all only affects
        // folders.
        if (beforeSelection is null) CheckAllWithoutRecompute();
        HasFolders = Roots.Count > 0;
        UpdateSummary();
        if (!SelectionSetsEqual(beforeSelection, SelectedFolderIds)) _onChanged();
    }

    /// <summary>
    /// Handed to every node as its toggle callback: a check or uncheck spreads to the entire
    /// subtree before the summary and listener run.
    /// </summary>
    private void CascadeSelection(FolderPickerNodeVm node, bool value)
    {
        SetAllSelected(node.Children, value);
        OnSelectionChanged();
    }

    private void OnSelectionChanged()
    {
        UpdateSummary();
        _onChanged();
    }

    /// <summary>
    /// Example in default mode with folders A to E and A, B, C checked gives "A, B +1"; with two
    /// root scenes also checked it becomes "A, B +1 · 2 root scenes". When only root scenes are
    /// checked the leading separator is trimmed to "2 root scenes". In default mode no checked
    /// folder reads as "All folders" whatever the root scene checks are.
    /// </summary>
    private void UpdateSummary()
    {
        var names = CollectSelectedNames(Roots);
        var selectedRootSceneCount = RootScenes.Count(scene => scene.IsSelected);
        // Root scene checks only count toward allSelected when root scenes are included.
        var allSelected = names.Count == CountNodes(Roots) && (!_includeRootScenes || selectedRootSceneCount == RootScenes.Count);
        var noneSelected = !_explicitSelection && (names.Count == 0 || allSelected);
        // In explicit mode anything short of all checked counts as a selection; otherwise it takes
        // at least one checked folder and something left unchecked.
        HasSelection = _explicitSelection ? !allSelected : !noneSelected;
        if (noneSelected)
        {
            SummaryText = "All folders";
            return;
        }
        if (_explicitSelection && names.Count == 0 && selectedRootSceneCount == 0)
        {
            SummaryText = "Nothing selected";
            return;
        }
        // N0 formats the count with the current culture's group separators.
        var rootText = selectedRootSceneCount == 0 ? string.Empty : $" · {selectedRootSceneCount:N0} root scenes";
        SummaryText = names.Count == 0
            ? rootText.TrimStart(' ', '·')
            : names.Count <= 2 ? string.Join(", ", names) + rootText : $"{names[0]}, {names[1]} +{names.Count - 2}{rootText}";
    }

    private static int CountNodes(IEnumerable<FolderPickerNodeVm> nodes)
    {
        var count = 0;
        // Each node counts itself plus its whole subtree, giving the total number of folders at
        // every depth.
        foreach (var node in nodes) count += 1 + CountNodes(node.Children);
        return count;
    }

    private static HashSet<Guid> CollectSelectedIds(IEnumerable<FolderPickerNodeVm> nodes)
    {
        var ids = new HashSet<Guid>();
        foreach (var node in nodes)
        {
            if (node.IsSelected) ids.Add(node.FolderId);
            ids.UnionWith(CollectSelectedIds(node.Children));
        }
        return ids;
    }

    /// <summary>
    /// Names come out parent first in tree order, which decides the two names the summary shows.
    /// </summary>
    private static List<string> CollectSelectedNames(IEnumerable<FolderPickerNodeVm> nodes)
    {
        var names = new List<string>();
        foreach (var node in nodes)
        {
            if (node.IsSelected) names.Add(node.Name);
            names.AddRange(CollectSelectedNames(node.Children));
        }
        return names;
    }

    /// <summary>
    /// Sets the state through SyncSelected across the subtree without notifying; callers refresh
    /// and notify afterwards.
    /// </summary>
    private static void SetAllSelected(IEnumerable<FolderPickerNodeVm> nodes, bool value)
    {
        foreach (var node in nodes)
        {
            node.SyncSelected(value);
            SetAllSelected(node.Children, value);
        }
    }

    private void CheckAllRootScenesWithoutRecompute()
    {
        foreach (var scene in RootScenes) scene.SyncSelected(true);
    }

    private void ReconcileRootScenes(SceneFolder root)
    {
        if (!_includeRootScenes) return;
        // Only scenes placed directly in the root become rows.
        var scenes = root.Items.Items.OfType<SceneData>().ToList();
        // Rows are matched by scene id, existing ones are refreshed through Sync, and new rows
        // report toggles through OnSelectionChanged.
        CollectionSync.ReconcileById<SceneData, RootScenePickerVm, Guid>(
            RootScenes,
            scenes,
            scene => scene.Id.Value,
            picker => picker.SceneId,
            scene => new RootScenePickerVm(scene, OnSelectionChanged),
            (scene, picker) => { picker.Sync(scene); return picker; });
    }

    /// <summary>
    /// Only direct child folders; deeper levels are reached by the recursive reconcile.
    /// </summary>
    private static List<SceneFolder> TopLevelFolders(SceneFolder parent) => parent.Items.Items.OfType<SceneFolder>().ToList();
    private static List<BackgroundNoteFolder> TopLevelFolders(BackgroundNoteFolder parent) => parent.Items.Items.OfType<BackgroundNoteFolder>().ToList();

    private static void ReconcileNodes(ObservableCollection<FolderPickerNodeVm> nodes, IReadOnlyList<SceneFolder> folders, Action<FolderPickerNodeVm, bool> onToggled)
    {
        CollectionSync.ReconcileById<SceneFolder, FolderPickerNodeVm, Guid>(
            nodes,
            folders,
            folder => folder.Id.Value,
            node => node.FolderId,
            folder => new FolderPickerNodeVm(folder, onToggled),
            (folder, node) =>
            {
                node.Name = folder.Name;
                // Children are reconciled before availability is set, because ContainsScene reads
                // each child's IsAvailable from this pass.
                ReconcileNodes(node.Children, TopLevelFolders(folder), onToggled);
                node.SyncAvailable(ContainsScene(folder, node.Children));
                return node;
            });
    }

    private static void ReconcileBackgroundNodes(ObservableCollection<FolderPickerNodeVm> nodes, IReadOnlyList<BackgroundNoteFolder> folders, Action<FolderPickerNodeVm, bool> onToggled)
    {
        CollectionSync.ReconcileById<BackgroundNoteFolder, FolderPickerNodeVm, Guid>(
            nodes, folders, folder => folder.Id.Value, node => node.FolderId,
            folder => new FolderPickerNodeVm(folder, onToggled),
            (folder, node) =>
            {
                node.Name = folder.Name;
                ReconcileBackgroundNodes(node.Children, TopLevelFolders(folder), onToggled);
                return node;
            });
    }

    // A folder is available when it holds a scene directly or through a child.
    private static bool ContainsScene(SceneFolder folder, IEnumerable<FolderPickerNodeVm> children)
    {
        // Any item that is not a folder counts, so a folder holding only folders that are
        // themselves unavailable reports false.
        if (folder.Items.Items.Any(item => item is not SceneFolder)) return true;
        return children.Any(child => child.IsAvailable);
    }

    /// <summary>
    /// Two nulls are equal since both mean full scope; null against a set counts as a change even
    /// if the set names every folder.
    /// </summary>
    private static bool SelectionSetsEqual(IReadOnlySet<Guid>? before, IReadOnlySet<Guid>? after)
        => before is not null && after is not null ? before.SetEquals(after) : before is null && after is null;
}
