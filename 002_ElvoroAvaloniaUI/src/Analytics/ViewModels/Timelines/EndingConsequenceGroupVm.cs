/*
 * Holds one ending's scene groups and flattens their nodes, in scene order, into Nodes, which the
 * pane's navigation indexes into.
 */
using System.Collections.Generic;
using System.Linq;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Timelines;

public sealed class EndingConsequenceGroupVm
{
    public EndingConsequenceGroupVm(string title, IReadOnlyList<SceneConsequenceGroupVm> scenes)
    {
        Title = title;
        Scenes = scenes;
        // A snapshot taken at construction, so nodes added to a scene afterwards are not seen
        // here.
        Nodes = scenes.SelectMany(scene => scene.Nodes).ToArray();
    }
    public string Title { get; }
    public IReadOnlyList<SceneConsequenceGroupVm> Scenes { get; }
    public IReadOnlyList<ConsequenceChainNodeVm> Nodes { get; }
    public bool HasNodes => Nodes.Count > 0;
}
