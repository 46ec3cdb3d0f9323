/*
 * Recycle-view node for a scene folder. It keeps the folder and its placement receipt, reuses the
 * live scene folder's child mapping, and builds a summary of scene and nested folder counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Project;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;

public sealed class RecycledSceneFolderNodeViewModel : RecycledFolderNodeViewModel
{
    public RecycledSceneFolderNodeViewModel(SceneFolder folder, RecycledPlacementReceipt receipt)
        : base(folder.Id.Value, folder.Name, SummaryFor(folder), "#9a8a70")
    {
        Folder = folder;
        Receipt = receipt;
        SceneFolderNodeViewModel.PopulateChildren(Children, folder);
    }

    public SceneFolder Folder { get; }
    public RecycledPlacementReceipt Receipt { get; }
    public override Elvoro.Core.Structures.Trees.IFolderIconSource? IconSource => Folder;

    public static string DisplayNameFor(SceneFolder folder) => folder.Name;

    public static string SummaryFor(SceneFolder folder)
    {
        var scenes = folder.GetAllOfType<Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData>().Count;
        // A count of 1 gives "1 scene"; 0 or 4 give "0 scenes" or "4 scenes".
        var sceneWord = scenes == 1 ? "scene" : "scenes";
        return WithNestedFolderCount(
            $"{scenes} {sceneWord}",
            folder.GetAllOfType<SceneFolder>().Count);
    }

    /// <summary>
    /// Returns the folder's id, then the receipt's id, then the ids GetAllOfType yields for scene
    /// folders and then for scenes, in that order and with no repeats removed. For example, one
    /// subfolder and two scenes give five ids.
    /// </summary>
    public IReadOnlyList<Guid> SubtreeAndReceiptIds()
    {
        var ids = new List<Guid> { Folder.Id.Value, Receipt.Id };
        ids.AddRange(Folder.GetAllOfType<SceneFolder>().Select(nested => nested.Id.Value));
        ids.AddRange(Folder.GetAllOfType<Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData>().Select(scene => scene.Id.Value));
        return ids;
    }
}
