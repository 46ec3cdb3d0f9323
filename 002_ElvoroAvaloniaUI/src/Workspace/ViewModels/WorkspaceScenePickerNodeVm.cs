using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Workspace.ViewModels;

/// <summary>
/// One node in the pick-list tree behind the scene/diagram pickers. Scene nodes carry
/// the <see cref="SceneId"/> a pick resolves by; folder nodes carry none. <c>Id</c>
/// is the pick-list's stable node id, not the scene's id — a scene can appear in the
/// tree more than once (recursion), and a row is a different node each time.
/// </summary>
public sealed partial class WorkspaceScenePickerNodeVm : ObservableObject
{
    [ObservableProperty] private string _name;
    /// <summary>
    /// Nodes start expanded, so a freshly built tree shows every level without a click.
    /// </summary>
    [ObservableProperty] private bool _isExpanded = true;

    /// <summary>
    /// Folder constructor: SceneDataId stays null, which is what makes IsFolder true.
    /// </summary>
    internal WorkspaceScenePickerNodeVm(Guid id, string name)
    {
        Id = id;
        _name = name;
    }

    internal WorkspaceScenePickerNodeVm(Guid id, string name, SceneId sceneDataId)
        : this(id, name)
    {
        SceneDataId = sceneDataId;
    }

    public ObservableCollection<WorkspaceScenePickerNodeVm> Children { get; } = new();

    /// <summary>
    /// Stable pick-list node id. Distinct from the scene's own id: a scene can
    /// legitimately appear more than once in the tree (recursion), so the id used to
    /// pick needs its own identity to match back to the row that was clicked.
    /// </summary>
    public Guid Id { get; }

    /// <summary>
    /// The authoring scene a Scene row resolves to — what the session needs,
    /// regardless of whether <c>Children</c> is itself a scene containment or a
    /// diagram mapping onto one. Null for a folder.
    /// </summary>
    public SceneId? SceneDataId { get; }

    /// <summary>
    /// Folder-ness is derived from the missing scene id, never from Children, so an empty scene row
    /// still counts as a scene.
    /// </summary>
    public bool IsFolder => SceneDataId is null;
}
