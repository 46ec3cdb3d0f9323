using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.FocusLevel;

/// <summary>
/// Group command that removes the specified scenes from the current focus.
/// </summary>
public class RemoveSceneCommand : GroupCommand
{
    public RemoveSceneCommand(
        Func<Focus> resolveFocus,
        IReadOnlyList<Core.Ids.WorkspaceSceneId> sceneIds
    ) : this(resolveFocus, sceneIds.Select(id => id.Value).ToList())
    { }

    /// <summary>
    /// Takes raw Guids so the shadow command can be rebuilt from the stored list without converting
    /// the ids again.
    /// </summary>
    internal RemoveSceneCommand(
        Func<Focus> resolveFocus,
        IReadOnlyList<Guid> sceneIds
    )
    {
        _resolveFocus = resolveFocus;
        _sceneIds = sceneIds;
    }

    public override string DisplayLabel => "Remove from Workspace";

    /// <summary>
    /// The scenes actually removed by <see cref="WorkspaceSceneRemoveCommand"/> when
    /// executed. Empty until the command has run. Callers use this to drive post-removal
    /// UI updates without pre-computing which scenes have entities in focus at the time
    /// the command was created.
    /// </summary>
    public IReadOnlyList<WorkspaceScene> RemovedItems =>
        _removeCommand?.RemovedItems ?? Array.Empty<WorkspaceScene>();

    protected override Command CreateShadowCommand()
    {
        // The shadow works on a shallow clone of the focus so a rehearsal never touches the live
        // scene track.
        var focusClone = _resolveFocus().CloneShallow();

        return new RemoveSceneCommand(
            () => focusClone,
            _sceneIds
        );
    }

    protected override void PopulateCommands()
    {
        // The track is resolved lazily through the focus, so the shadow's clone is used whenever
        // this runs inside a rehearsal.
        _removeCommand = new WorkspaceSceneRemoveCommand(
            () => _resolveFocus().Scenes,
            _sceneIds
        );
        // Kept in a field so RemovedItems can report what the inner command actually removed.
        AddCommand(_removeCommand);
    }

    private readonly Func<Focus> _resolveFocus;
    private readonly IReadOnlyList<Guid> _sceneIds;
    private WorkspaceSceneRemoveCommand? _removeCommand;
}
