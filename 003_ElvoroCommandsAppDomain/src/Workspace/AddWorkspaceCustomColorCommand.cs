/*
 * Adds a color to the end of the workspace's custom color list and treats that list as a bounded
 * queue. When the list already holds maxColors or more entries, the first entry is removed before
 * the append and kept in _evicted. Undo removes the last entry and puts the evicted color back at
 * the front.
 */
using System;
using System.Collections.Immutable;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Core.CommandCore;

namespace Elvoro.Commands.AppDomain.Workspace;

/// <summary>
/// Appends a color to the workspace custom palette with an undoable operation.
/// </summary>
public sealed class AddWorkspaceCustomColorCommand : Command
{
    private readonly Func<WorkspaceManager> _resolveWorkspace;
    private readonly ItemColor _color;
    private readonly int _maxColors;
    /// <summary>
    /// Rewritten on every execute; null means nothing was removed, so undo only has to drop the
    /// appended color.
    /// </summary>
    private ItemColor? _evicted;

    public AddWorkspaceCustomColorCommand(Func<WorkspaceManager> resolveWorkspace, ItemColor color, int maxColors)
    {
        _resolveWorkspace = resolveWorkspace;
        _color = color;
        _maxColors = maxColors;
    }

    public AddWorkspaceCustomColorCommand(WorkspaceManager workspace, ItemColor color, int maxColors)
        : this(() => workspace, color, maxColors) { }

    /// <inheritdoc />
    protected override Command CreateShadowCommand()
    {
        WorkspaceManager workspaceClone = _resolveWorkspace().CloneShallow();
        return new AddWorkspaceCustomColorCommand(() => workspaceClone, _color, _maxColors);
    }

    /// <inheritdoc />
    protected override bool HasWork() => true;

    /// <inheritdoc />
    protected override void DoExecute()
    {
        WorkspaceManager workspace = _resolveWorkspace();
        // Example: with maxColors 3 and [A, B, C], adding D removes A and gives [B, C, D], and
        // undo gives [A, B, C] again. Only one entry is removed per execute, so a list already
        // longer than maxColors keeps its length.
        _evicted = workspace.CustomColors.Count < _maxColors ? null : workspace.CustomColors[0];
        if (_evicted.HasValue)
        {
            workspace.CustomColors.RemoveAt(0);
        }

        workspace.CustomColors.Add(_color);
    }

    /// <inheritdoc />
    protected override void PrepareUndo() { }

    /// <inheritdoc />
    protected override void DoUndo()
    {
        WorkspaceManager workspace = _resolveWorkspace();
        // The guard stops undo from throwing on an empty list; in normal order the last entry is
        // the color this command appended.
        if (workspace.CustomColors.Count > 0)
        {
            workspace.CustomColors.RemoveAt(workspace.CustomColors.Count - 1);
        }

        if (_evicted.HasValue)
        {
            workspace.CustomColors.Insert(0, _evicted.Value);
        }
    }
}
