using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses.Utils;

/// <summary>
/// Sets the workspace root to the workspace's <b>first and only</b> focus. Once set, the root is
/// not reassigned: admission rejects the command if any root is already assigned.
/// </summary>
/// <remarks>
/// Admission fails fast when <see cref="Elvoro.AppDomain.Workspace.WorkspaceManager.RootFocusId"/>
/// is already set, before it ever looks at the focus count. It can therefore never silently
/// overwrite an existing root.
///
/// <para><see cref="Command.HasWork"/> is unconditionally <c>true</c>.</para>
/// </remarks>
internal sealed class AssignInitialRootFocusCommand : Command
{
    private readonly Func<WorkspaceManager> _resolveWorkspace;
    private readonly FocusId _focusId;

    public AssignInitialRootFocusCommand(Func<WorkspaceManager> resolveWorkspace, FocusId focusId)
    {
        _resolveWorkspace = resolveWorkspace;
        _focusId = focusId;
    }

    public override ChangeSet DescribeChanges()
    {
        return ChangeSet.Create(EntityKinds.Workspace, ChangeAspects.Structure | ChangeAspects.Structure);
    }

    protected override void ValidateAdmission()
    {
        var workspace = _resolveWorkspace();
        // Root immutability is checked first so the reject can never be masked by (or confused with)
        // the single-focus guard.
        if (workspace.RootFocusId != null)
            throw new HighLevelValidateException("The workspace already has a root focus; the root can only be assigned once, at creation.");
        var focuses = workspace.GetAllFocuses();
        if (focuses.Count != 1 || !focuses[0].Id.Equals(_focusId))
            throw new HighLevelValidateException("The root focus must be the workspace's first and only focus.");
    }

    protected override bool HasWork() => true;

    protected override Command CreateShadowCommand()
    {
        // A shallow clone is enough for the shadow, since only the root id is assigned and
        // cleared.
        var workspaceClone = _resolveWorkspace().CloneShallow();
        return new AssignInitialRootFocusCommand(() => workspaceClone, _focusId);
    }

    protected override void DoExecute() => _resolveWorkspace().AssignRootFocus(_focusId);

    /// <summary>
    /// Undo clears the root unconditionally, which matches execute because admission required no
    /// root beforehand.
    /// </summary>
    protected override void DoUndo() => _resolveWorkspace().ClearRootFocus();
}
