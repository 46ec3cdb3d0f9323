using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.Core.Ids;
using Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;

namespace Elvoro.AvaloniaUI.Library.Views.Shared;

/// <summary>
/// Ordered focus-scene choice list: the On-screen root's scenes, then the Off-screen root's,
/// then the Potentials root's, each in tree traversal order and tagged with its section and
/// its folder path.
/// </summary>
internal static class FocusSceneCatalog
{
    public const string OnScreenGroupName = "On-screen";
    public const string OffScreenGroupName = "Off-screen";
    public const string PotentialsGroupName = "Potentials";

    public static List<FocusSceneChoice> BuildOrdered(
        SceneFolder? onScreenRoot, SceneFolder? offScreenRoot, SceneFolder? potentialsRoot)
    {
        var choices = new List<FocusSceneChoice>();
        // The call order fixes the list order: On-screen, then Off-screen, then Potentials.
        AddRoot(choices, onScreenRoot, OnScreenGroupName, isPotential: false);
        AddRoot(choices, offScreenRoot, OffScreenGroupName, isPotential: false);
        AddRoot(choices, potentialsRoot, PotentialsGroupName, isPotential: true);
        return choices;
    }

    private static void AddRoot(
        ICollection<FocusSceneChoice> choices, SceneFolder? root, string groupName, bool isPotential)
    {
        // A missing root adds no group and does not fail.
        if (root is null) return;
        foreach (var visit in SceneTreeTraversal.Traverse(root, null))
        {
            var scene = visit.Scene;
            if (scene is null) continue; // folders do not participate.
            // A scene directly under the root has an empty path, so it is listed under the folder
            // name "Scenes".
            IReadOnlyList<string> folder = visit.Path.Count > 0 ? visit.Path : ["Scenes"];
            // For a path like ["Act 1", "Chase"], the display name is "Chase"; the full path is
            // still passed on.
            var display = folder[folder.Count - 1]; // leaf folder name.
            choices.Add(new FocusSceneChoice(scene.Id, scene.Title, groupName, display, isPotential, folder));
        }
    }
}
