/*
 * Replaces the workspace's active scene theme with a new one and can restore the old one. The
 * current theme is captured during admission validation, before execution, and that captured value
 * is what undo writes back.
 */
using System;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.Workspace;
using Elvoro.Core.CommandCore;

namespace Elvoro.Commands.AppDomain.Workspace;

/// <summary>
/// Sets the workspace's active scene snippet theme with an undoable operation.
/// </summary>
public sealed class SetWorkspaceSceneThemeCommand : Command
{
    private readonly Func<WorkspaceManager> _resolveWorkspace;
    private readonly SnippetColorTheme _newTheme;
    /// <summary>
    /// Holds null! until ValidateAdmission runs, so DoUndo depends on admission having happened
    /// first.
    /// </summary>
    private SnippetColorTheme _previous = null!;

    public SetWorkspaceSceneThemeCommand(Func<WorkspaceManager> resolveWorkspace, SnippetColorTheme newTheme)
    {
        _resolveWorkspace = resolveWorkspace;
        _newTheme = newTheme;
    }

    public SetWorkspaceSceneThemeCommand(WorkspaceManager workspace, SnippetColorTheme newTheme)
        : this(() => workspace, newTheme) { }

    /// <inheritdoc />
    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        _previous = _resolveWorkspace().ActiveSceneTheme;
    }

    /// <inheritdoc />
    protected override Command CreateShadowCommand()
    {
        // The shadow command acts on a shallow clone of the workspace, so the live workspace is
        // left as it is.
        WorkspaceManager clone = _resolveWorkspace().CloneShallow();
        return new SetWorkspaceSceneThemeCommand(() => clone, _newTheme);
    }

    /// <inheritdoc />
    protected override bool HasWork() => !ReferenceEquals(_resolveWorkspace().ActiveSceneTheme, _newTheme);

    /// <inheritdoc />
    protected override void DoExecute() => _resolveWorkspace().ActiveSceneTheme = _newTheme;

    protected override void DoUndo() => _resolveWorkspace().ActiveSceneTheme = _previous;
}
