/*
 * Each helper works out which items were recycled along with a recycled folder of one kind. It
 * scans a flat list of recycled entries for placement receipts of that kind, matches each receipt
 * by id to a folder object of the matching type in the same list, and gathers the ids of chosen
 * item types from anywhere under that folder. The helpers are static and share no state, and an
 * empty list yields an empty set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

public partial class LibraryViewModel : UndoableViewModelBase, IBackgroundNoteReferenceCatalog, IHistoryViewModel, IAmbientRendererSource, IEditorPanelReferenceCatalog, IReorderTarget, IFocusSceneSwitchHost
{
    /// <summary>
    /// Gathers ids of metric keys, markers and outcomes under recycled definition folders. A folder
    /// in the list without a matching receipt adds nothing: given folders A and B but only a
    /// receipt for A, only A's subtree is collected.
    /// </summary>
    private static HashSet<Guid> RecycledDefinitionFolderSubtreeItemIds(
        IReadOnlyList<IUnique> items)
    {
        List<LibraryDefinitionFolder> folders =
            items.OfType<LibraryDefinitionFolder>().ToList();
        HashSet<Guid> itemIds = new();
        // Only receipts whose kind marks a definition folder drive the lookup.
        foreach (RecycledPlacementReceipt receipt
            in items.OfType<RecycledPlacementReceipt>()
                    .Where(receipt => receipt.Kind == RecycledItemKind.LibraryDefinitionFolder))
        {
            // The folder is found by comparing its id value with the receipt's item id.
            LibraryDefinitionFolder? folder = folders.FirstOrDefault(
                candidate => candidate.Id.Value == receipt.ItemId);
            // A receipt with no matching folder in the list is skipped, not treated as an error.
            if (folder is null)
                continue;
            // GetAllItems walks the folder's subtree and yields IExplore, so each hit is cast to
            // IUnique to read its id.
            foreach (IExplore child in folder.GetAllItems())
            {
                // Other item types in the subtree are ignored.
                if (child is MetricKey or Marker or Outcome)
                    itemIds.Add(((IUnique)child).Id);
            }
        }

        // Ids shared by several recycled folders appear once, since the result is a set.
        return itemIds;
    }

    /// <summary>
    /// Same pattern for background note folders, collecting the ids of nested background notes.
    /// </summary>
    private static HashSet<Guid> RecycledBackgroundNoteFolderSubtreeNoteIds(
        IReadOnlyList<IUnique> items)
    {
        List<BackgroundNoteFolder> folders =
            items.OfType<BackgroundNoteFolder>().ToList();
        HashSet<Guid> noteIds = new();
        foreach (RecycledPlacementReceipt receipt
            in items.OfType<RecycledPlacementReceipt>()
                    .Where(receipt => receipt.Kind == RecycledItemKind.BackgroundNoteFolder))
        {
            BackgroundNoteFolder? folder = folders.FirstOrDefault(
                candidate => candidate.Id.Value == receipt.ItemId);
            if (folder is null)
                continue;
            // UnionWith merges notes from several folders without duplicates.
            noteIds.UnionWith(folder.GetAllOfType<BackgroundNote>().Select(note => note.Id.Value));
        }

        return noteIds;
    }

    /// <summary>
    /// Same pattern for asset folders, collecting ids of nested image assets only.
    /// </summary>
    private static HashSet<Guid> RecycledAssetFolderSubtreeAssetIds(
        IReadOnlyList<IUnique> items)
    {
        List<AssetFolder> folders = items.OfType<AssetFolder>().ToList();
        HashSet<Guid> assetIds = new();
        foreach (RecycledPlacementReceipt receipt
            in items.OfType<RecycledPlacementReceipt>()
                    .Where(receipt => receipt.Kind == RecycledItemKind.AssetFolder))
        {
            AssetFolder? folder = folders.FirstOrDefault(
                candidate => candidate.Id.Value == receipt.ItemId);
            if (folder is null)
                continue;
            assetIds.UnionWith(folder.GetAllOfType<ImageAsset>().Select(asset => asset.Id.Value));
        }

        return assetIds;
    }

    /// <summary>
    /// Same pattern for scene folders, collecting ids of nested scene data.
    /// </summary>
    private static HashSet<Guid> RecycledSceneFolderSubtreeSceneIds(
        IReadOnlyList<IUnique> items)
    {
        List<SceneFolder> folders = items.OfType<SceneFolder>().ToList();
        HashSet<Guid> sceneIds = new();
        foreach (RecycledPlacementReceipt receipt
            in items.OfType<RecycledPlacementReceipt>()
                    .Where(receipt => receipt.Kind == RecycledItemKind.SceneFolder))
        {
            SceneFolder? folder = folders.FirstOrDefault(
                candidate => candidate.Id.Value == receipt.ItemId);
            if (folder is null)
                continue;
            sceneIds.UnionWith(folder.GetAllOfType<SceneData>().Select(scene => scene.Id.Value));
        }

        return sceneIds;
    }
}
