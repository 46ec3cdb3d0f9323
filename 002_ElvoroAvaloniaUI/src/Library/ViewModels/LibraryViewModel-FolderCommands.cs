using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Commands.AppDomain.Library.Assets;
using Elvoro.Commands.AppDomain.Library.Background;
using Elvoro.Commands.AppDomain.Library.StoryPosition;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Definitions;
using LibraryDefinitionFolder = Elvoro.AppDomain.Library.Definitions.LibraryDefinitionFolder;
using LibraryDefinitionKind = Elvoro.AppDomain.Library.Definitions.LibraryDefinitionKind;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Lists;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Structures.Trees;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Definitions;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

/// <summary>
/// Explorer-facing "Add Folder" for every library kind. The target root plus parent is
/// derived from the current selection, checked in order: scene folders, background-note
/// folders, definition folders, asset folders and tag folders. When no section accepts
/// the selection nothing happens. The new folder is inserted at the resolved position,
/// its ancestors are expanded and an inline rename editor is opened, so the user can type
/// its title immediately.
/// </summary>
public partial class LibraryViewModel
{
    /// <summary>
    /// True when one of the sections Add Folder checks accepts the node.
    /// </summary>
    public bool CanAddFolder(LibraryNodeViewModel? node) =>
        node is not null &&
        (ResolveSceneFolderInsertTarget(node) is not null
         || ResolveBackgroundNoteFolderInsertTarget(node) is not null
         || ResolveDefinitionFolderInsertTarget(node) is not null
         || ResolveAssetFolderInsertTarget(node) is not null
         || ResolveTagFolderInsertTarget(node) is not null);

    [RelayCommand]
    private void AddFolder(LibraryNodeViewModel? node)
    {
        // Scene-folder precedence: in a scene-folder region it's always a scene folder.
        if (ResolveSceneFolderInsertTarget(node) is { } sceneTarget)
        {
            var (sceneRoot, sceneParent, insertIndex) = sceneTarget;
            // The unique-name check covers only siblings of the same folder type in the chosen
            // parent, so a matching name in another parent or of another type does not force a
            // suffix.
            var folderTitle = UniqueName("New Folder", candidate =>
                !sceneParent.IsNamePresent(candidate, typeof(SceneFolder)));
            var newSceneFolder = new SceneFolder(folderTitle);
            // The command takes factories rather than values; each returns the same root, parent
            // and folder instance, so the id read below matches what was inserted.
            Execute(new AddSceneFolderCommand(
                () => sceneRoot,
                () => sceneParent,
                () => newSceneFolder,
                insertIndex));
            // The id is read after Execute so the node lookup runs against the tree that now holds
            // the folder.
            var id = newSceneFolder.Id.Value;
            // Ancestors are expanded before the node lookup, so the new folder is visible when the
            // rename editor opens.
            ExpandAncestorsOf(id);
            BeginInlineRename(FindNode(id));
            return;
        }

        // Background-note precedence: the same insert-then-rename flow once we know the parent.
        if (ResolveBackgroundNoteFolderInsertTarget(node) is { } backgroundNoteTarget)
        {
            var (noteRoot, noteParent, insertIndex) = backgroundNoteTarget;
            var folderTitle = UniqueName("New Folder", candidate =>
                !noteParent.IsNamePresent(candidate, typeof(BackgroundNoteFolder)));
            var newNoteFolder = new BackgroundNoteFolder(folderTitle);
            // Background-note adds also pass the recycle bin and a reference check so the command
            // can consult persisted references to these note ids.
            Execute(new BackgroundNoteAddFolderCommand(
                noteRoot,
                noteParent,
                [newNoteFolder],
                RecycleBin,
                HasPersistedBackgroundNoteReferences,
                insertIndex));
            var id = newNoteFolder.Id.Value;
            ExpandAncestorsOf(id);
            BeginInlineRename(FindNode(id));
            return;
        }

        // Definitions precedence: inside a definition group / a leaf under one. One
        // command, many kinds — the resolver hands back the kind to use.
        if (ResolveDefinitionFolderInsertTarget(node) is { } definitionTarget)
        {
            // The kind comes from the resolver rather than the selected node, so one generic
            // command serves metrics, markers and outcomes.
            var (defRoot, defParent, defKind, defIndex) = definitionTarget;
            var folderTitle = UniqueName("New Folder", candidate =>
                !defParent.IsNamePresent(candidate, typeof(LibraryDefinitionFolder)));
            var newDefFolder = new LibraryDefinitionFolder(folderTitle, defKind);
            Execute(new AddFolderCommand<ILibraryDefinitionExplore>(
                defRoot,
                defParent,
                [newDefFolder],
                defIndex));
            var id = newDefFolder.Id.Value;
            ExpandAncestorsOf(id);
            BeginInlineRename(FindNode(id));
            return;
        }

        // Assets precedence: inside the Assets root, Images/Media group, or an asset
        // folder/asset.
        if (ResolveAssetFolderInsertTarget(node) is { } assetTarget)
        {
            // The asset kind from the resolver is given to the new folder so it matches the Images
            // or Media branch it lands in.
            var (assetRoot, assetParent, assetKind, insertIndex) = assetTarget;
            var folderTitle = UniqueName("New Folder", candidate =>
                !assetParent.IsNamePresent(candidate, typeof(AssetFolder)));
            var newAssetFolder = new AssetFolder(folderTitle, assetKind);
            Execute(new AssetAddFolderCommand(
                assetRoot,
                assetParent,
                [newAssetFolder],
                insertIndex));
            var id = newAssetFolder.Id.Value;
            ExpandAncestorsOf(id);
            BeginInlineRename(FindNode(id));
            return;
        }

        // Tags precedence: Add Folder adds a nested TagFolder within the current folder.
        if (ResolveTagFolderInsertTarget(node) is not { } tagTarget)
        {
            // Tags are checked last; when no section accepts the selection, the command does
            // nothing.
            return;
        }

        var (tagRoot, tagParent, tagKind, tagIndex) = tagTarget;
        var tagTitle = UniqueName("New Folder", candidate =>
            !tagParent.IsNamePresent(candidate, typeof(TagFolder)));
        // Tag folders get a fresh id and an empty identity track at creation, because the
        // constructor requires both.
        var newTagFolder = new TagFolder(
            Elvoro.Core.Ids.TagFolderId.New(),
            tagTitle,
            Elvoro.Core.Structures.Tracks.TrackFactory.NewIdentityStack<ITagExplore>(),
            tagKind);
        Execute(new AddFolderCommand<ITagExplore>(
            tagRoot,
            tagParent,
            [newTagFolder],
            tagIndex));
        ExpandAncestorsOf(newTagFolder.Id.Value);
        BeginInlineRename(FindNode(newTagFolder.Id.Value));
    }

    // ------------------------------------------------------------------
    // Definitions "Add Folder" — target resolution
    //
    //   • On a definition folder that the manager knows, add inside that folder, under
    //     the root of the folder's kind.
    //   • On a leaf (MetricKey / Marker / Outcome), add it as a SIBLING in the folder that
    //     contains that leaf, right after the leaf. If that folder can't be found, no
    //     target is returned.
    //   • On the Metrics/Markers/Outcomes group, target that group's root directly.
    // ------------------------------------------------------------------
    private (LibraryDefinitionFolder Root, LibraryDefinitionFolder Parent, LibraryDefinitionKind Kind, int? InsertIndex)?
        ResolveDefinitionFolderInsertTarget(LibraryNodeViewModel? node)
    {
        // Returning null (rather than a default target) lets AddFolder leave the selection
        // untouched when no definition case matches; a folder the manager no longer knows falls
        // through to that null.
        switch (node)
        {
            case LibraryDefinitionFolderNodeViewModel groupFolder:
                // Nest inside the selected folder itself, appended at its end.
                if (Manager.FindDefinitionFolder(groupFolder.Folder.Id) is not null)
                {
                    // The root comes from the folder's own kind, so a nested folder keeps the root
                    // and kind of the branch it sits in.
                    return (Manager.RootFor(groupFolder.Folder.Kind), groupFolder.Folder, groupFolder.Folder.Kind, null);
                }
                break;
            case MetricKeyNodeViewModel metricLeaf
                when Manager.FindContainingDefinitionFolder(metricLeaf.Id) is { } metricParent:
                // Sibling of this leaf, placed right after the selected item.
                return (Manager.MetricRoot, metricParent, LibraryDefinitionKind.Metric,
                    metricParent.Items.Items.IndexOfById(metricLeaf.Id, 0) + 1);
            case MarkerNodeViewModel markerLeaf
                when Manager.FindContainingDefinitionFolder(markerLeaf.Id) is { } markerParent:
                return (Manager.MarkerRoot, markerParent, LibraryDefinitionKind.Marker,
                    markerParent.Items.Items.IndexOfById(markerLeaf.Id, 0) + 1);
            case OutcomeNodeViewModel outcomeLeaf
                when Manager.FindContainingDefinitionFolder(outcomeLeaf.Id) is { } outcomeParent:
                return (Manager.OutcomeRoot, outcomeParent, LibraryDefinitionKind.Outcome,
                    outcomeParent.Items.Items.IndexOfById(outcomeLeaf.Id, 0) + 1);
            // Group selections use the kind's root as both root and parent, with a null index so
            // the folder is appended at the end of the root.
            case GroupNodeViewModel group when group.Id == MetricsGroupId:
                return (Manager.MetricRoot, Manager.MetricRoot, LibraryDefinitionKind.Metric, null);
            case GroupNodeViewModel group when group.Id == MarkersGroupId:
                return (Manager.MarkerRoot, Manager.MarkerRoot, LibraryDefinitionKind.Marker, null);
            case GroupNodeViewModel group when group.Id == OutcomesGroupId:
                return (Manager.OutcomeRoot, Manager.OutcomeRoot, LibraryDefinitionKind.Outcome, null);
        }

        return null;
    }

    private bool HasPersistedBackgroundNoteReferences(IReadOnlyCollection<BackgroundNoteId> noteIds)
    {
        // A note counts as referenced when either scrub finds at least one reference across all
        // workspaces, the recycle bin or undo history; the annotation scrub gets an empty first id
        // list, so only note ids are checked.
        return BackgroundNoteReferenceScrub.CountReferences(
                   _resolveAllWorkspaces(), Manager, noteIds, RecycleBin, _undoHistory) > 0
               || AnnotationReferenceScrub.CountReferences(
                   _resolveAllWorkspaces(), Manager, [], noteIds, RecycleBin, _undoHistory) > 0;
    }

    /// <summary>
    /// Resolves where an asset import lands for the given selection: the parent folder and
    /// insert index of the asset folder target, or <see langword="null"/> when the
    /// selection is not an asset folder, an asset or a group, or has no asset target.
    /// </summary>
    internal (AssetFolder Folder, int? InsertIndex)? ResolveAssetImportTarget(LibraryNodeViewModel? node)
    {
        // Only asset folders, assets and groups can take an import; any other selection yields no
        // target before asset resolution is tried.
        if (node is not AssetFolderNodeViewModel and not AssetNodeViewModel and not GroupNodeViewModel)
        {
            return null;
        }

        // A group that is not an asset group still fails here, because the asset folder resolver
        // returns no target for it.
        if (ResolveAssetFolderInsertTarget(node) is not { } assetTarget)
        {
            return null;
        }

        // The asset root and kind are dropped; an import only needs the parent folder and
        // position.
        var (_, assetParent, _, insertIndex) = assetTarget;
        return (assetParent, insertIndex);
    }
}
