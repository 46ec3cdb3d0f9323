/*
 * Turns a drag-and-drop target in the library tree into a destination folder and insertion gap,
 * for scenes, background notes and assets, and builds the asset move or add command for that drop.
 * Each resolver looks the target up with FindNode. Dropping Into a folder appends after its last
 * item. Any other placement finds the target's containing folder and asks SiblingGap for the gap
 * beside the target. A null result rejects the drop. BuildAssetReorder then takes the resolved
 * folder and gap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Core.Structures.Trees;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.Commands.AppDomain.Library.Assets;
using Elvoro.Core.CommandCore;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Effects;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

public partial class LibraryViewModel : UndoableViewModelBase, IBackgroundNoteReferenceCatalog, IHistoryViewModel, IAmbientRendererSource, IEditorPanelReferenceCatalog, IReorderTarget, IFocusSceneSwitchHost
{
    /// <summary>
    /// Into on a scene folder holding 3 items yields (folder, 3). Into on a plain scene is not
    /// special-cased and goes to SiblingGap with the placement. Null is returned when the target is
    /// not a scene node or has no containing scene folder, such as a folder at the top.
    /// </summary>
    private (SceneFolder? Folder, int RawIndex)? ResolveScenePlacement(Guid targetId, ReorderPlacement placement)
    {
        var target = FindNode(targetId, null);
        if (target is SceneFolderNodeViewModel folder)
        {
            if (placement == ReorderPlacement.Into)
                return (folder.Folder, folder.Folder.Items.Items.Count);
            if (Manager.FindContainingSceneFolder(folder.Folder.Id.Value) is not { } parent)
                return null;
            return (parent, SiblingGap(parent.Items.Items, folder.Folder.Id.Value, placement));
        }

        if (target is SceneNodeViewModel scene)
        {
            if (Manager.FindContainingSceneFolder(scene.Scene.Id.Value) is not { } parent)
                return null;
            return (parent, SiblingGap(parent.Items.Items, scene.Scene.Id.Value, placement));
        }

        return null;
    }

    private (BackgroundNoteFolder Folder, int RawIndex)? ResolveBackgroundNotePlacement(Guid targetId, ReorderPlacement placement)
    {
        // Dropping on the background notes group header appends to the end of the root note
        // folder.
        if (targetId == BackgroundNotesGroupId)
            return (Manager.BackgroundNoteRoot, Manager.BackgroundNoteRoot.Items.Items.Count);

        var target = FindNode(targetId, null);
        if (target is BackgroundNoteFolderNodeViewModel folder)
        {
            if (placement == ReorderPlacement.Into)
                return (folder.Folder, folder.Folder.Items.Items.Count);
            if (Manager.FindContainingBackgroundNoteFolder(folder.Folder.Id.Value) is not { } parent)
                return null;
            return (parent, SiblingGap(parent.Items.Items, folder.Folder.Id.Value, placement));
        }

        if (target is BackgroundNoteNodeViewModel note)
        {
            if (Manager.FindContainingBackgroundNoteFolder(note.Note.Id.Value) is not { } parent)
                return null;
            return (parent, SiblingGap(parent.Items.Items, note.Note.Id.Value, placement));
        }

        return null;
    }

    /// <summary>
    /// Nodes that are neither assets nor asset folders yield default, so callers cannot tell them
    /// apart from the kind whose value is default.
    /// </summary>
    private static AssetKind AssetKindOf(LibraryNodeViewModel node)
        => node switch
        {
            AssetNodeViewModel asset => asset.Asset.Kind,
            AssetFolderNodeViewModel folder => folder.Folder.Kind,
            _ => default
        };

    private (AssetFolder Folder, int RawIndex)? ResolveAssetPlacement(
        Guid targetId,
        ReorderPlacement placement,
        AssetKind kind)
    {
        var root = Manager.RootFor(kind);
        // The group header that means "append to root" depends on kind: icons use IconsGroupId,
        // every other kind uses AssetsGroupId.
        if (targetId == (kind == AssetKind.Icon ? IconsGroupId : AssetsGroupId))
            return (root, root.Items.Items.Count);

        var target = FindNode(targetId, null);
        if (target is AssetFolderNodeViewModel folder)
        {
            // A folder of a different kind rejects the drop, so assets of one kind never land in
            // another kind's tree.
            if (folder.Folder.Kind != kind) return null;
            if (placement == ReorderPlacement.Into)
                return (folder.Folder, folder.Folder.Items.Items.Count);
            if (Manager.FindContainingAssetFolder(folder.Folder.Id.Value) is not { } parent)
                return null;
            return (parent, SiblingGap(parent.Items.Items, folder.Folder.Id.Value, placement));
        }

        if (target is AssetNodeViewModel asset)
        {
            if (asset.Asset.Kind != kind) return null;
            // Unlike scenes and notes, an asset with no containing folder does not reject the
            // drop; it falls back to the end of the kind's root.
            if (Manager.FindContainingAssetFolder(asset.Asset.Id.Value) is not { } parent)
                return (root, root.Items.Items.Count);
            return (parent, SiblingGap(parent.Items.Items, asset.Asset.Id.Value, placement));
        }

        return null;
    }

    private Command? BuildAssetReorder(
        IReadOnlyList<Guid> sourceIds,
        AssetFolder destination,
        int gap,
        AssetKind kind)
    {
        if (destination.Kind != kind)
            return null;

        // The first id's containing folder decides the path. sourceIds must be non-empty, since
        // indexing [0] on an empty list throws.
        var source = Manager.FindContainingAssetFolder(sourceIds[0]);
        if (source is null)
        {
            // Assets outside every folder can only be dragged one at a time; a multi-item drag
            // rejects the drop.
            if (sourceIds.Count != 1)
                return null;
            var asset = Manager.GetAllAssets().SingleOrDefault(asset =>
                asset.Id.Value == sourceIds[0] && asset.Kind == kind);
            if (asset is null)
                return null;
            // Root and destination are looked up again through lambdas. A destination that has
            // since been removed throws at that point. The gap is clamped to the destination's
            // item count: gap 7 into 4 items becomes 4, and -1 becomes 0.
            return new AssetAddFolderCommand(
                () => Manager.RootFor(kind),
                () => Manager.FindAssetFolder(destination.Id)
                    ?? throw new InvalidOperationException("The asset destination folder no longer exists."),
                [asset],
                Math.Clamp(gap, 0, destination.Items.Count));
        }

        if (source.Kind != kind)
            return null;

        // The dragged ids are reduced to the bounding pair a and b of a sibling block within the
        // source folder.
        var (a, b) = ContiguousSiblingBlock(source.Items.Items, sourceIds);
        // The drop is rejected when BlockCreatesCycle reports that moving the block into the
        // destination would create a cycle.
        if (ExplorerUtils.BlockCreatesCycle<AssetFolder, IAssetExplore>(
                source.Items.Items,
                a.Id, b.Id,
                destination.Id.Value))
            return null;

        // With convertSameFolderSlot set, the resolver maps the gap to an index for moves within
        // the same folder as well. A null index rejects the drop.
        var newIndex = FolderReorderResolver.ResolveDropIndex(
            source.Items.Items,
            source.Id.Value,
            destination.Id.Value,
            a, b, gap, convertSameFolderSlot: true);
        if (newIndex == null)
            return null;

        return new AssetMoveFolderCommand(
            Manager.RootFor(kind), source, destination, a, b, newIndex);
    }
}
