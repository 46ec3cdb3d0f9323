/*
 * Turns a drop of one recycled item onto a node of the library tree into a restore command paired
 * with a refresh action. BuildRestore tests the id against each recycled kind in a fixed order:
 * tags, tag types, tag folders, trait keys, trait key folders, scene folders, definition folders,
 * background notes, metrics, markers, outcomes, background note folders, scenes, image assets and
 * asset folders. The first kind that matches decides the result. If that kind's target check
 * fails, null is returned and later kinds are not tried. On success the command is built against
 * Manager and RecycleBin, and the action resyncs the item's own section and the recycle bin
 * section; running either is left to the caller.
 */
using System.Linq;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.Input;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Commands.AppDomain.Library.Assets;
using Elvoro.Commands.AppDomain.Recycle.Library;
using Elvoro.Commands.AppDomain.Library.Background;
using Elvoro.Commands.AppDomain.Library.Definitions;
using Elvoro.Commands.AppDomain.Library.Folders;
using Elvoro.Commands.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Beats;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

public partial class LibraryViewModel
{
    #region Recycled-tree drag & drop (restore)

    // Resolve a single restore for one recycled item, or null when the drop is an invalid recovery
    // (kind/target mismatch).
    private (Command command, Action onSuccess)? BuildRestore(Guid id, Guid targetNodeId, int? dropIndex)
    {
        // Tags are tried first, and a match ends the search; if the tag branch rejects the target,
        // the id is not tried against any later kind.
        BaseTag? recycledTag = RecycledTag(id);
        if (recycledTag is not null)
        {
            (TagFolder Folder, int Index)? tagDrop = ResolveDrop(targetNodeId);
            // The target must resolve to a tag folder whose tag type equals the recycled tag's
            // type; ResolveDrop also supplies a fallback insert index.
            if (tagDrop is null || tagDrop.Value.Folder.Type.Equals(recycledTag.Type) is false)
            {
                return null;
            }
            // An explicit dropIndex wins over the resolved one: with dropIndex null and
            // ResolveDrop returning (folder, 3), the tag is inserted at 3. The tag is passed as a
            // one-element collection.
            return (new UnRecycleTagCommand(Manager, RecycleBin, tagDrop.Value.Folder, dropIndex ?? tagDrop.Value.Index, [recycledTag]), () =>
            {
                // Both sections are refreshed because the item leaves the recycle bin and
                // reappears under tags.
                SyncTagsSection();
                SyncRecycleBinSection();
            });
        }

        TagType? recycledTagType = RecycledTagType(id);
        if (recycledTagType is not null)
        {
            // The target node is only checked here and is never passed on, because the command
            // takes no destination or index.
            LibraryNodeViewModel? tagTarget = FindNode(targetNodeId);
            if (tagTarget is not TagTypeNodeViewModel && (tagTarget is not GroupNodeViewModel tagGroup || tagGroup.Id != TagsGroupId))
            {
                return null; // a recycled tag type restores only onto a tag type or the TAGS group
            }
            return (new UnRecycleTagTypeCommand(Manager, RecycleBin, [recycledTagType]), () =>
            {
                SyncTagsSection();
                SyncRecycleBinSection();
            });
        }

        // Folders are found through a placement receipt of the matching kind. The folder object is
        // then looked up in RecycleBin.Items by comparing Id.Value with the receipt's ItemId.
        RecycledPlacementReceipt? folderReceipt = RecycledPlacementReceiptFor(id, RecycledItemKind.TagFolder);
        if (folderReceipt is not null)
        {
            TagFolder? recycledFolder = RecycleBin.Items.Items.OfType<TagFolder>()
                                                  .FirstOrDefault(candidate => candidate.Id.Value == folderReceipt.ItemId);
            // A receipt with no matching recycled folder gives null rather than a restore.
            if (recycledFolder is null)
            {
                return null;
            }
            LibraryNodeViewModel? folderTarget = FindNode(targetNodeId);
            // A tag folder can be dropped onto another tag folder or onto a tag type node, which
            // maps to its RootFolder. In both cases the tag type must equal the recycled folder's
            // type; any other node gives null.
            TagFolder? parentFolder = folderTarget switch
            {
                TagFolderNodeViewModel t when t.Folder.Type.Equals(recycledFolder.Type) => t.Folder,
                TagTypeNodeViewModel t when t.TagType.Equals(recycledFolder.Type) => t.RootFolder,
                _ => null
            };
            if (parentFolder is null)
            {
                return null;
            }
            // dropIndex goes through unchanged and may be null; unlike tags, there is no resolved
            // fallback index here.
            return (new UnRecycleTagFolderCommand(Manager, RecycleBin, recycledFolder.Id, parentFolder, dropIndex), () =>
            {
                SyncTagsSection();
                SyncRecycleBinSection();
            });
        }

        TraitKey? recycledKey = RecycledTraitKey(id);
        if (recycledKey is not null)
        {
            // Trait keys and trait key folders both use ResolveTraitKeyRestoreFolder, so they
            // accept the same drop targets.
            TraitKeyFolder? keyTarget = ResolveTraitKeyRestoreFolder(targetNodeId);
            if (keyTarget is null)
            {
                return null;
            }
            // The key is wrapped in a one-element collection, the same as recycled tags and
            // background notes.
            return (new UnRecycleTraitKeyCommand(Manager, RecycleBin, keyTarget, dropIndex, [recycledKey]), () =>
            {
                SyncTraitKeysSection();
                SyncRecycleBinSection();
            });
        }

        RecycledPlacementReceipt? traitKeyFolderReceipt = RecycledPlacementReceiptFor(id, RecycledItemKind.TraitKeyFolder);
        if (traitKeyFolderReceipt is not null)
        {
            TraitKeyFolder? recycledFolder = RecycleBin.Items.Items.OfType<TraitKeyFolder>()
                                                       .FirstOrDefault(candidate => candidate.Id.Value == traitKeyFolderReceipt.ItemId);
            if (recycledFolder is null)
            {
                return null;
            }
            TraitKeyFolder? parent = ResolveTraitKeyRestoreFolder(targetNodeId);
            if (parent is null)
            {
                return null;
            }
            return (new UnRecycleTraitKeyFolderCommand(Manager, RecycleBin, recycledFolder.Id, parent, dropIndex), () =>
            {
                SyncTraitKeysSection();
                SyncRecycleBinSection();
            });
        }

        // Scene folders need a valid target folder and must also stay within the scene root they
        // were recycled from.
        RecycledPlacementReceipt? sceneFolderReceipt = RecycledPlacementReceiptFor(id, RecycledItemKind.SceneFolder);
        if (sceneFolderReceipt is not null)
        {
            SceneFolder? recycledFolder = RecycleBin.Items.Items.OfType<SceneFolder>()
                                                    .FirstOrDefault(candidate => candidate.Id.Value == sceneFolderReceipt.ItemId);
            if (recycledFolder is null)
            {
                return null;
            }

            SceneFolder? targetFolder = ResolveSceneRestoreFolder(targetNodeId);
            if (targetFolder is null)
            {
                return null;
            }

            SceneFolderId targetFolderId = targetFolder.Id;
            // The target folder is mapped to its owning scene root; a folder with no owning root
            // rejects the drop.
            SceneFolder? targetRoot = FindOwningSceneRoot(targetFolderId.Value);
            if (targetRoot is null)
            {
                return null;
            }

            // The receipt's OriginalParentId is mapped to a root in the same way. The restore is
            // allowed only when the two roots match. For example, a folder recycled from under
            // root A and dropped into a folder under root B gives null.
            SceneFolder? originalRoot = FindOwningSceneRoot(sceneFolderReceipt.OriginalParentId);
            if (originalRoot is null || targetRoot.Id != originalRoot.Id)
            {
                return null;
            }

            return (new UnRecycleSceneFolderCommand(Manager, RecycleBin, recycledFolder.Id, targetFolder, dropIndex), () =>
            {
                SyncStoryPositionSection();
                SyncRecycleBinSection();
            });
        }

        RecycledPlacementReceipt? definitionFolderReceipt = RecycledPlacementReceiptFor(id, RecycledItemKind.LibraryDefinitionFolder);
        if (definitionFolderReceipt is not null)
        {
            // The recycled folder's Kind, not the target, picks which definition family it may
            // return to.
            LibraryDefinitionFolder? recycledFolder = RecycleBin.Items.Items.OfType<LibraryDefinitionFolder>()
                                                               .FirstOrDefault(candidate => candidate.Id.Value == definitionFolderReceipt.ItemId);
            if (recycledFolder is null)
            {
                return null;
            }
            (LibraryDefinitionFolder Parent, int? Index)? definitionDrop = ResolveDefinitionRestoreTarget(targetNodeId, recycledFolder.Kind);
            if (definitionDrop is null)
            {
                return null;
            }
            // As with tags, an explicit dropIndex wins over the index that
            // ResolveDefinitionRestoreTarget returns.
            return (new UnRecycleLibraryDefinitionFolderCommand(Manager, RecycleBin, recycledFolder.Id, definitionDrop.Value.Parent.Id, dropIndex ?? definitionDrop.Value.Index), () =>
            {
                // The lambda captures recycledFolder, so the family refreshed is the kind of the
                // folder just restored.
                SyncDefinitionFamily(recycledFolder.Kind);
                SyncRecycleBinSection();
            });
        }

        BackgroundNote? recycledNote = RecycledBackgroundNote(id);
        if (recycledNote is not null)
        {
            BackgroundNoteFolder? noteTarget = ResolveBackgroundNoteRestoreFolder(targetNodeId);
            if (noteTarget is null)
            {
                return null;
            }
            // Notes accept any folder that ResolveBackgroundNoteRestoreFolder returns; background
            // note folders below use the same resolver.
            return (new UnRecycleBackgroundNoteCommand(Manager, RecycleBin, noteTarget, dropIndex, [recycledNote]), () =>
            {
                SyncBackgroundNotesSection();
                SyncRecycleBinSection();
            });
        }

        // Metrics, markers and outcomes all use RestoreLibraryDefinitionCommand. They differ only
        // in the LibraryDefinitionKind passed and the section refreshed afterwards.
        MetricKey? recycledMetric = RecycledMetricKey(id);
        if (recycledMetric is not null)
        {
            (LibraryDefinitionFolder Parent, int? Index)? drop = ResolveDefinitionRestoreTarget(targetNodeId, LibraryDefinitionKind.Metric);
            if (drop is null)
            {
                return null;
            }
            return (new RestoreLibraryDefinitionCommand(Manager, RecycleBin, drop.Value.Parent.Id, LibraryDefinitionKind.Metric, recycledMetric.Id.Value, dropIndex ?? drop.Value.Index), () =>
            {
                SyncMetricsSection();
                SyncRecycleBinSection();
            });
        }

        // Markers follow the same path as metrics, with LibraryDefinitionKind.Marker.
        Marker? recycledMarker = RecycledMarker(id);
        if (recycledMarker is not null)
        {
            (LibraryDefinitionFolder Parent, int? Index)? drop = ResolveDefinitionRestoreTarget(targetNodeId, LibraryDefinitionKind.Marker);
            if (drop is null)
            {
                return null;
            }
            return (new RestoreLibraryDefinitionCommand(Manager, RecycleBin, drop.Value.Parent.Id, LibraryDefinitionKind.Marker, recycledMarker.Id.Value, dropIndex ?? drop.Value.Index), () =>
            {
                SyncMarkersSection();
                SyncRecycleBinSection();
            });
        }

        // Outcomes follow the same path as metrics, with LibraryDefinitionKind.Outcome.
        Outcome? recycledOutcome = RecycledOutcome(id);
        if (recycledOutcome is not null)
        {
            (LibraryDefinitionFolder Parent, int? Index)? drop = ResolveDefinitionRestoreTarget(targetNodeId, LibraryDefinitionKind.Outcome);
            if (drop is null)
            {
                return null;
            }
            return (new RestoreLibraryDefinitionCommand(Manager, RecycleBin, drop.Value.Parent.Id, LibraryDefinitionKind.Outcome, recycledOutcome.Id.Value, dropIndex ?? drop.Value.Index), () =>
            {
                SyncOutcomesSection();
                SyncRecycleBinSection();
            });
        }

        RecycledPlacementReceipt? backgroundFolderReceipt = RecycledPlacementReceiptFor(id, RecycledItemKind.BackgroundNoteFolder);
        if (backgroundFolderReceipt is not null)
        {
            BackgroundNoteFolder? recycledFolder = RecycleBin.Items.Items.OfType<BackgroundNoteFolder>()
                                                             .FirstOrDefault(candidate => candidate.Id.Value == backgroundFolderReceipt.ItemId);
            if (recycledFolder is null)
            {
                return null;
            }
            BackgroundNoteFolder? parentFolder = ResolveBackgroundNoteRestoreFolder(targetNodeId);
            if (parentFolder is null)
            {
                return null;
            }
            // This command receives the parent folder's Id, while the tag, trait key and asset
            // folder commands receive the folder object itself.
            return (new UnRecycleBackgroundNoteFolderCommand(Manager, RecycleBin, recycledFolder.Id, parentFolder.Id, dropIndex), () =>
            {
                SyncBackgroundNotesSection();
                SyncRecycleBinSection();
            });
        }

        // A recycled scene is found directly, but it still needs its own SceneData receipt to
        // recover the original parent.
        SceneData? recycledScene = RecycledScene(id);
        if (recycledScene is not null)
        {
            RecycledPlacementReceipt? sceneReceipt = RecycledPlacementReceiptFor(id, RecycledItemKind.SceneData);
            // Without a receipt the original root cannot be checked, so the drop is refused even
            // though the scene exists.
            if (sceneReceipt is null)
            {
                return null;
            }

            SceneFolder? targetFolder = ResolveSceneRestoreFolder(targetNodeId);
            if (targetFolder is null)
            {
                return null;
            }

            SceneFolderId targetFolderId = targetFolder.Id;
            SceneFolder? targetRoot = FindOwningSceneRoot(targetFolderId.Value);
            if (targetRoot is null)
            {
                return null;
            }

            // The same-root rule as for scene folders applies: a scene returns only into the scene
            // root tree it was recycled from.
            SceneFolder? originalRoot = FindOwningSceneRoot(sceneReceipt.OriginalParentId);
            if (originalRoot is null || targetRoot.Id != originalRoot.Id)
            {
                return null;
            }

            return (new UnRecycleSceneCommand(Manager, RecycleBin, recycledScene, targetFolder, dropIndex), () =>
            {
                SyncStoryPositionSection();
                SyncRecycleBinSection();
            });
        }

        ImageAsset? recycledAsset = RecycledAsset(id);
        if (recycledAsset is not null)
        {
            // The asset's Kind is passed so the resolver can match the target folder against it.
            AssetFolder? assetTarget = ResolveAssetRestoreFolder(targetNodeId, recycledAsset.Kind);
            if (assetTarget is null)
            {
                return null;
            }
            // This command receives delegates that return Manager and RecycleBin rather than the
            // instances, and it receives the asset's Id instead of the asset.
            return (new UnRecycleImageAssetCommand(() => Manager, () => RecycleBin, assetTarget.Id, dropIndex, [recycledAsset.Id]), () =>
            {
                SyncAssetFamily(recycledAsset.Kind);
                SyncRecycleBinSection();
            });
        }

        RecycledPlacementReceipt? assetFolderReceipt = RecycledPlacementReceiptFor(id, RecycledItemKind.AssetFolder);
        if (assetFolderReceipt is not null)
        {
            AssetFolder? recycledFolder = RecycleBin.Items.Items.OfType<AssetFolder>()
                                                    .FirstOrDefault(candidate => candidate.Id.Value == assetFolderReceipt.ItemId);
            if (recycledFolder is null)
            {
                return null;
            }
            // Asset folders resolve their target with their own Kind, so they use the same rule as
            // single assets.
            AssetFolder? target = ResolveAssetRestoreFolder(targetNodeId, recycledFolder.Kind);
            if (target is null)
            {
                return null;
            }
            return (new UnRecycleAssetFolderCommand(Manager, RecycleBin, recycledFolder.Id, target, dropIndex), () =>
            {
                SyncAssetFamily(recycledFolder.Kind);
                SyncRecycleBinSection();
            });
        }

        // Reached when the id matches no recycled kind; the caller gets the same null as for an
        // invalid target and cannot tell the two cases apart.
        return null;
    }
    #endregion
}
