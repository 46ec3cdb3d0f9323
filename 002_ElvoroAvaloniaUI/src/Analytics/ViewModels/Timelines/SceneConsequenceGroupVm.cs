/*
 * Collects the consequence nodes under one scene of an ending and exposes a command that opens a
 * peek for that scene.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Timelines;

public sealed class SceneConsequenceGroupVm
{
    private readonly List<ConsequenceChainNodeVm> _nodes = new();
    /// <summary>
    /// GraphId is new on every construction, so it differs across rebuilds even for the same scene.
    /// The command passes the wrapped SceneId to the callback.
    /// </summary>
    public SceneConsequenceGroupVm(Guid sceneId, string title, Action<SceneId> openScenePeek) { GraphId = Guid.NewGuid(); SceneId = new SceneId(sceneId); Title = title; OpenPeekCommand = new RelayCommand(() => openScenePeek(SceneId)); }

    public Guid GraphId { get; }
    public SceneId SceneId { get; }
    public string Title { get; }
    public IReadOnlyList<ConsequenceChainNodeVm> Nodes => _nodes;
    public RelayCommand OpenPeekCommand { get; }
    /// <summary>
    /// Nodes must all be added before the ending group is built, because that group copies them
    /// once at construction.
    /// </summary>
    internal void Add(ConsequenceChainNodeVm node) => _nodes.Add(node);
}
