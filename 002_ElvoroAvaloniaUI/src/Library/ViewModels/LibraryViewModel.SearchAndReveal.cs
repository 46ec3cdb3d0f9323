using Avalonia.Controls.Primitives;
using Avalonia.Threading;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Definitions;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.AvaloniaUI.Library.ViewModels.ViewState;
using Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AppDomain.Library;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

public partial class LibraryViewModel : UndoableViewModelBase
    , IBackgroundNoteReferenceCatalog, IHistoryViewModel, IAmbientRendererSource, IEditorPanelReferenceCatalog, IReorderTarget, Editing.IFocusSceneSwitchHost
{
    /// <summary>Resolve an intra-kind reorder/reparent target to a folder + insertion index
    /// within the kind's definition tree. Returns null for a target of another kind or one
    /// outside the definition tree.</summary>
    private (LibraryDefinitionFolder Parent, int DestinationIndex)? ResolveDefinitionPlacement(
        Guid targetId, ReorderPlacement placement, LibraryDefinitionKind kind)
    {
        LibraryDefinitionFolder root = Manager.RootFor(kind);

        Guid groupId = kind switch
        {
            LibraryDefinitionKind.Metric => MetricsGroupId,
            LibraryDefinitionKind.Marker => MarkersGroupId,
            LibraryDefinitionKind.Outcome => OutcomesGroupId,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
        };

        // The kind's root (the group node's source) is the only group-node target,
        // and it is always a drop INTO.
        if (targetId == groupId)
        {
            // The group node maps to the kind's root folder, so any placement on it means "append
            // at the end of the root", whatever Before/After the drop reported.
            return (root, root.Items.Items.Count);
        }

        // Node types are matched against the requested kind so a drag of one kind can never land
        // in another kind's tree; any other node type yields null and the drop is refused.
        switch (FindNode(targetId))
        {
            case LibraryDefinitionFolderNodeViewModel folderNode:
                if (folderNode.Folder.Kind != kind)
                {
                    return null;
                }

                if (placement == ReorderPlacement.Into)
                {
                    // Dropping into a folder always appends; an empty folder gives index 0.
                    return (folderNode.Folder, folderNode.Folder.Items.Items.Count);
                }

                // Before/After a folder places it among the folder's own siblings, so the gap is
                // computed in the containing folder, not inside the folder itself.
                LibraryDefinitionFolder? containing = Manager.FindContainingDefinitionFolder(folderNode.Id);
                return containing is null
                    ? null
                    : (containing, SiblingGap(containing.Items.Items, folderNode.Id, placement));

            // The kind guard keeps, say, a metric leaf from accepting a marker drop even though
            // both resolve through the same leaf helper.
            case MetricKeyNodeViewModel metricNode when kind == LibraryDefinitionKind.Metric:
                return ResolveDefinitionLeafPlacement(metricNode.Id, placement);

            case MarkerNodeViewModel markerNode when kind == LibraryDefinitionKind.Marker:
                return ResolveDefinitionLeafPlacement(markerNode.Id, placement);

            case OutcomeNodeViewModel outcomeNode when kind == LibraryDefinitionKind.Outcome:
                return ResolveDefinitionLeafPlacement(outcomeNode.Id, placement);

            default:
                return null;
        }
    }

    /// <summary>
    /// Leaves are never drop-into targets here: the placement is always a gap among the leaf's
    /// siblings, and a leaf with no containing folder yields null.
    /// </summary>
    private (LibraryDefinitionFolder Parent, int DestinationIndex)? ResolveDefinitionLeafPlacement(Guid leafId, ReorderPlacement placement)
    {
        LibraryDefinitionFolder? containing = Manager.FindContainingDefinitionFolder(leafId);
        return containing is null
            ? null
            : (containing, SiblingGap(containing.Items.Items, leafId, placement));
    }

    /// <summary>Build a MoveFolderCommand for definition-folder sources within the tree of the
    /// destination's kind — all sources in one move (cycle-guarded).</summary>
    private MoveFolderCommand<Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances.ILibraryDefinitionExplore>? BuildDefinitionReorder(
        IReadOnlyList<Guid> sourceIds, LibraryDefinitionFolder destination, int gap, LibraryDefinitionKind kind)
    {
        // The containing folder of the first source stands for all sources; the move treats them
        // as one contiguous sibling block under that folder.
        LibraryDefinitionFolder? source = Manager.FindContainingDefinitionFolder(sourceIds[0]);

        // Both ends must belong to the requested kind, so definitions never migrate between the
        // metric, marker and outcome trees.
        if (source is null || source.Kind != kind || destination.Kind != kind)
        {
            return null;
        }

        (Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances.ILibraryDefinitionExplore first,
            Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances.ILibraryDefinitionExplore last) =
            ContiguousSiblingBlock(source.Items.Items, sourceIds);
        IReadOnlyList<Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances.ILibraryDefinitionExplore> sourceChildren = source.Items.Items;
        Guid firstId = first.Id;
        Guid lastId = last.Id;

        // Moving a folder block into itself or into one of its descendants would detach it from
        // the tree, so such a drop produces no command.
        if (ExplorerUtils.BlockCreatesCycle<LibraryDefinitionFolder, Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances.ILibraryDefinitionExplore>(
            sourceChildren, firstId, lastId, destination.Id.Value))
        {
            return null;
        }

        Guid leftId = source.Id.Value;
        Guid rightId = destination.Id.Value;
        int? destinationIndex = FolderReorderResolver.ResolveDropIndex(
            sourceChildren,
            leftId,
            rightId,
            first,
            last,
            gap,
            convertSameFolderSlot: true);

        // A null index means the drop resolves to no move, so no command is built rather than a
        // no-op entering history.
        if (destinationIndex is null)
        {
            return null;
        }

        // The kind's root is passed so the command can locate both folders within the same tree
        // when it runs or is undone.
        return new MoveFolderCommand<Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances.ILibraryDefinitionExplore>(
            Manager.RootFor(kind), source, destination, first, last, destinationIndex);
    }

    /// <summary>
    /// Recompute the search results list from the active filter options, diffing in place
    /// so any reordering is a true move (the row keeps its identity and its
    /// liveness-held subscriptions).
    /// </summary>
    internal void UpdateSearchResults()
    {
        // A blank or whitespace-only query leaves this empty, so the sync below clears the results
        // list.
        List<LibraryNodeViewModel> matches = [];

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            string query = SearchText.Trim();

            if (SearchInTags)
            {
                // Only hits that have a presented tag node are listed; a registry hit with no node
                // is skipped silently.
                foreach (BaseTag tag in SearchTagsScoped(query))
                {
                    LibraryNodeViewModel? node = FindNode(tag.Id.Value, typeof(TagNodeViewModel));

                    if (node is not null)
                    {
                        matches.Add(node);
                    }
                }
            }

            if (SearchInTagTypes)
            {
                foreach (TagType type in Registry.Types.Search(query))
                {
                    TagTypeNodeViewModel? node = FindTagTypeNode(type);

                    if (node is not null)
                    {
                        matches.Add(node);
                    }
                }
            }

            if (SearchInScenes)
            {
                // Story, off-screen and potential scenes are listed in that order, and the three
                // catalogs are searched independently.
                foreach (SceneData scene in SearchScenes(Manager.StoryScenePosition, query)
                    .Concat(SearchScenes(Manager.OffScreenScenePosition, query))
                    .Concat(SearchScenes(Manager.PotentialScenePosition, query)))
                {
                    LibraryNodeViewModel? node = FindNode(scene.Id.Value, typeof(SceneNodeViewModel));

                    if (node is not null)
                    {
                        matches.Add(node);
                    }
                }
            }
        }

        // Diff the results in place rather than reassigning wholesale, so the
        // surface's selection survives a recompute.
        CollectionSync.SyncInPlace(SearchResults, matches);
    }

    /// <summary>
    /// Finds a tag type's node among the direct children of the root groups.
    /// </summary>
    private TagTypeNodeViewModel? FindTagTypeNode(TagType type)
    {
        // Only direct children of each root are scanned: a tag type nested deeper would not be
        // found and is left out of the results.
        foreach (LibraryNodeViewModel group in this.Roots)
        {
            foreach (LibraryNodeViewModel child in group.Children)
            {
                if (child is TagTypeNodeViewModel typeNode && typeNode.TagType.Id == type.Id)
                {
                    return typeNode;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Search depth: name search only, or, when verbose, the registry search
    /// plus every tag whose full text contains the query.
    /// </summary>
    private IEnumerable<BaseTag> SearchTagsScoped(string query)
    {
        if (!SearchVerbose)
        {
            return Registry.Tags.Search(query);
        }

        // Distinct removes tags that match both by name and by full text, so a tag appears once;
        // registry name hits keep their order ahead of text-only hits.
        return Registry.Tags.Search(query)
            .Concat(Registry.Tags.Items.Where(tag => tag.ContainsText(query)))
            .Distinct();
    }

    private IEnumerable<SceneData> SearchScenes(SceneFolder folder, string query)
    {
        return SceneTreeTraversal.Scenes(folder)
            .Where(scene => SceneMatches(scene, query));
    }

    private bool SceneMatches(SceneData scene, string query)
    {
        return SearchVerbose ? scene.ContainsText(query) : NameMatches(scene, query);
    }

    private static bool NameMatches(SceneData scene, string query)
    {
        // Name matching ignores case, so "Ash" matches a scene named "ashfall".
        return scene.Name.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The node that takes over focus after the given presented nodes are
    /// deleted or moved to the bin, resolved from the current structure around the first
    /// removed node.
    ///
    /// The nearest following sibling that is not being removed, else the nearest preceding
    /// one; failing both, the parent container itself. Null when the node cannot be located.
    /// </summary>
    public LibraryNodeViewModel? ResolveFocusSurvivor(IReadOnlyList<LibraryNodeViewModel> removed)
    {
        ArgumentNullException.ThrowIfNull(removed);

        if (removed.Count == 0)
        {
            return null;
        }

        // Only the first removed node anchors the search; the others only matter as siblings to
        // skip.
        LibraryNodeViewModel anchor = removed[0];
        // Look in the navigator's tree first, then in the bin.
        (LibraryNodeViewModel? Parent, IReadOnlyList<LibraryNodeViewModel> Siblings, int Index)? located =
            LocateRow(ActiveNavigatorChildren?.ToList() ?? [], null, anchor)
            ?? LocateRow(BinGroup!.Children, null, anchor);

        if (located is not { } row)
        {
            // Anchor not found in either tree — nothing to resolve against.
            return null;
        }

        (LibraryNodeViewModel? parent, IReadOnlyList<LibraryNodeViewModel> siblings, int index) = row;

        // Removed siblings are skipped, so with siblings [A, B, C, D], removing B and C from index
        // 1 yields D; removing C and D yields A.
        HashSet<Guid> removedIds = removed.Select(node => node.Id).ToHashSet();

        // Following siblings are preferred, so focus moves down the list the way the deletion
        // reads.
        for (int offset = index + 1; offset < siblings.Count; offset++)
        {
            if (!removedIds.Contains(siblings[offset].Id))
            {
                return siblings[offset];
            }
        }

        for (int offset = index - 1; offset >= 0; offset--)
        {
            if (!removedIds.Contains(siblings[offset].Id))
            {
                return siblings[offset];
            }
        }

        // No sibling survives: fall back to the parent container (null at the top level).
        return parent;
    }

    /// <summary>
    /// Locates a node's sibling list (null parent = the ROW top levels, i.e. the
    /// navigator's ItemsSource or the bin group's children), depth-first.
    /// </summary>
    private static (LibraryNodeViewModel? Parent, IReadOnlyList<LibraryNodeViewModel> Siblings, int Index)? LocateRow(
        IReadOnlyList<LibraryNodeViewModel> rows, LibraryNodeViewModel? parent, LibraryNodeViewModel target)
    {
        // The search is depth-first and compares by reference, so a different view-model instance
        // with the same Id is not a match.
        for (int index = 0; index < rows.Count; index++)
        {
            if (ReferenceEquals(rows[index], target))
            {
                return (parent, rows, index);
            }

            (LibraryNodeViewModel? Parent, IReadOnlyList<LibraryNodeViewModel> Siblings, int Index)? found =
                LocateRow(rows[index].Children, rows[index], target);

            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Opens the editor for a node, capturing the current editor's view state first.
    /// </summary>
    public void OpenEditorFor(LibraryNodeViewModel? node)
    {
        // The outgoing editor's state must be captured before the edited id changes, or its scroll
        // would be stored against the newly opened node.
        CaptureActiveEditorViewState();
        _editedNodeId = node?.Id;
        ActiveEditor = BuildEditorFor(node);

        // The last-opened library becomes the active host for scene switching.
        SceneSwitch?.SetActiveHost(this);
    }

    internal bool PrepareForGuideCategory(string categoryShortName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(categoryShortName);

        // Categories must be populated before the lookup, or a valid name would return false.
        EnsureInitialized();

        // Either the short name or the full name is accepted, both case-insensitively.
        LibraryCategory? category = Categories.FirstOrDefault(candidate =>
            string.Equals(candidate.ShortName, categoryShortName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(candidate.Name, categoryShortName, StringComparison.OrdinalIgnoreCase));

        if (category is null)
        {
            return false;
        }

        // Leave the current editor (capturing its view state) and clear the selection
        // before switching to the category.
        CaptureActiveEditorViewState();
        _editedNodeId = null;
        ActiveEditor = null;
        Selected = null;
        IsBinOpen = false;
        ActiveCategory = category;
        return true;
    }

    /// <summary>
    /// Snapshots the current editor's scroll and area-specific local state before it is
    /// discarded.
    /// </summary>
    private void CaptureActiveEditorViewState()
    {
        ViewStateStore.Capture(ActiveEditor);
    }

    /// <summary>
    /// Called by the View as the active editor scrolls; records the offset for the
    /// edited node.
    /// </summary>
    internal void RecordEditorScroll(double offset)
    {
        // With no edited node, scroll events are dropped rather than recorded under a stale id.
        if (_editedNodeId is not { } id)
        {
            return;
        }

        ViewStateStore.GetOrCreate(id).ScrollOffset = offset;
    }

    /// <summary>The active editor's last-known scroll offset, 0 if there is no
    /// active editor — for the settings flush capture.</summary>
    internal double CurrentEditorScrollOffset()
    {
        // An edited node with no stored state also reports 0.
        return _editedNodeId is { } id && ViewStateStore.TryGet(id) is { } state
            ? state.ScrollOffset
            : 0;
    }

    /// <summary>
    /// Selects a tag, expands the navigator to it, and opens its editor — whether it is an
    /// ordinary tag or a recycled one waiting in the bin.
    /// </summary>
    public void NavigateToTag(Guid tagId) => NavigateToTag(tagId, showPreview: false);

    /// <summary>
    /// Like <see cref="NavigateToTag(Guid)"/> but switches the tag editor's left panel to the
    /// article preview once it has opened and selected.
    /// </summary>
    public void NavigateToTagPreview(Guid tagId) => NavigateToTag(tagId, showPreview: true);

    private void NavigateToTag(Guid tagId, bool showPreview)
    {
        LibraryNodeViewModel? tagNode = FindNode(tagId, typeof(TagNodeViewModel));

        if (tagNode is null)
        {
            // A recycled tag (sitting in the bin) is reachable by deep-link rather than
            // warned about.
            LibraryNodeViewModel? recycledTag = FindRecycledTagContainer(tagId);
            // A bin hit selects and reveals the recycled entry but opens no editor and ignores
            // showPreview.
            if (recycledTag is not null)
            {
                IsBinOpen = true;
                Selected = recycledTag;
                RevealInNavigator(recycledTag);
                return;
            }

            // The pointed-at tag is gone — name the failure rather than
            // silently doing nothing.
            WarnNavigationTargetGone("tag");
            return;
        }

        // Selected drives the navigator highlight.
        Selected = tagNode;
        // Selected is set before the editor opens so the highlight and the editor agree on the
        // target.
        OpenEditorFor(tagNode);
        RevealInNavigator(tagNode);

        // The preview switch applies only after the editor is built, and only when it is a tag
        // editor.
        if (showPreview && ActiveEditor is TagEditorViewModel tagEditor)
        {
            tagEditor.ShowArticleView = true;
        }
    }

    /// <summary>
    /// A stale navigation names the failure via the composition's status
    /// surface.
    /// </summary>
    private void WarnNavigationTargetGone(string kindNoun)
    {
        // With no status surface attached, the warning is dropped.
        _statusNotifications?.Warn($"That {kindNoun} no longer exists.");
    }

    /// <summary>
    /// Raised after a navigation reveal has selected the target and expanded its ancestors —
    /// the scroll-and-center, performed by the view (which owns the tree panel), not
    /// by the view model.
    /// </summary>
    public event Action<LibraryNodeViewModel>? SelectionRevealRequested;

    /// <summary>
    /// Brings a node into view in the navigator: switches to its category (so the node is
    /// in the ROW tree), expands its ancestors, and asks the view to scroll it into view.
    /// </summary>
    private void RevealInNavigator(LibraryNodeViewModel node)
    {
        // The category is the first one whose group subtree contains a node with this id and type;
        // with none, the category stays unchanged.
        LibraryCategory? category = Categories.FirstOrDefault(
            c => FindNode(c.Group, node.Id, node.GetType()) is not null);

        if (category?.Name == StoryPositionGroupName)
        {
            // The navigator shows the catalog that owns the revealed scene.
            SceneFolder? owningRoot = FindOwningSceneRoot(node.Id);
            if (owningRoot is not null)
            {
                // The scene catalog root is switched before the category, so the tree is already
                // showing the owning catalog when the category activates.
                SetActiveSceneCatalogRoot(owningRoot.Id);
            }
        }

        if (category is not null && ActiveCategory != category)
        {
            ActiveCategory = category;
        }

        // Ancestors are expanded before the reveal event so the view can scroll to a realized row.
        ExpandAncestorsOf(node.Id);
        SelectionRevealRequested?.Invoke(node);
    }
}
