/*
 * Deletes one workspace by id from the resolved project and undoes by putting the same workspace
 * instance back. ValidateAdmission refuses to delete the last workspace and records the removed
 * instance, its index, the active workspace id and the series flag. DoUndo depends on those
 * captured fields. PrepareUndo checks that reinsertion is still possible before undo runs. The
 * shadow command repeats the delete against a separate ProjectManager seeded with the source's
 * workspaces and state.
 */
using System;
using System.Linq;
using Elvoro.AppDomain.Project;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Project;

/// <summary>
/// Deletes one project workspace and keeps a valid active workspace.
/// </summary>
public sealed class DeleteProjectWorkspaceCommand : Command
{
    private readonly Func<ProjectManager> _resolveProject;
    private readonly Guid _workspaceId;
    /// <summary>
    /// Holds the deleted instance itself so undo restores the same object.
    /// </summary>
    private ProjectWorkspace _removed;
    /// <summary>
    /// Position before removal; deleting B from [A, B, C] stores 1.
    /// </summary>
    private int _originalIndex;
    /// <summary>
    /// Both values are reapplied on undo, whatever the removal did to them.
    /// </summary>
    private Guid _previousActiveId;
    private bool _previousSeriesEnabled;

    /// <summary>
    /// Creates the command from the current application project.
    /// </summary>
    /// <param name="resolveProject">The project that owns the workspace.</param>
    /// <param name="workspaceId">The workspace to delete.</param>
    public DeleteProjectWorkspaceCommand(Func<ProjectManager> resolveProject, Guid workspaceId)
    {
        _resolveProject = resolveProject;
        _workspaceId = workspaceId;
    }
    /// <summary>
    /// Creates a focused command from a project, kept for callers that already
    /// hold the project instance.
    /// </summary>
    /// <param name="project">The project that owns the workspace.</param>
    /// <param name="workspaceId">The workspace to delete.</param>
    public DeleteProjectWorkspaceCommand(ProjectManager project, Guid workspaceId)
        : this(() => project, workspaceId)
    {
    }

    public override string DisplayLabel => "Delete workspace";

    protected override void ValidateResolution()
    {
        if (_resolveProject().Workspaces.FirstOrDefault(item => item.Id == _workspaceId) == null)
        {
            throw new HighLevelValidateException("Workspace not found.");
        }
    }

    protected override void ValidateAdmission()
    {
        var project = _resolveProject();
        // A project with one workspace can never lose it.
        if (project.Workspaces.Count == 1)
        {
            throw new HighLevelValidateException("A project must keep at least one workspace.");
        }

        _removed = project.Workspaces.FirstOrDefault(item => item.Id == _workspaceId)
            ?? throw new HighLevelValidateException("Workspace not found.");
        // Converts to a list only to use FindIndex over the current order.
        _originalIndex = project.Workspaces.ToList().FindIndex(item => item.Id == _workspaceId);
        _previousActiveId = project.ActiveWorkspaceId;
        _previousSeriesEnabled = project.IsSeriesEnabled;
    }

    protected override bool HasWork()
    {
        // Admission has already proven the workspace exists and is not the only one, so every
        // admitted delete changes state.
        return true;
    }

    protected override void DoExecute()
    {
        _resolveProject().RemoveWorkspace(_workspaceId);
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        var project = _resolveProject();
        // If a workspace with this id is present again, reinserting would duplicate it.
        if (project.Workspaces.Any(item => item.Id == _workspaceId))
        {
            throw new HighLevelValidateException("The workspace already exists.");
        }

        // An index equal to Count is allowed and appends. Deleting the last of three stores 2,
        // leaving a count of 2, so undo appends. If another workspace was removed since, the count
        // becomes 1 and undo is refused.
        if (_originalIndex > project.Workspaces.Count)
        {
            throw new HighLevelValidateException("The workspace restore position is no longer valid.");
        }

        // The previously active id may be the deleted workspace itself, because reinsertion brings
        // it back. Otherwise it must still exist.
        if (_previousActiveId != _workspaceId && project.Workspaces.All(item => item.Id != _previousActiveId))
        {
            throw new HighLevelValidateException("The previously active workspace no longer exists.");
        }
    }

    protected override void DoUndo()
    {
        var project = _resolveProject();
        // Reinsert before reactivating, since the previous active id may be the removed workspace.
        project.InsertWorkspace(_originalIndex, _removed);
        project.SetActiveWorkspace(_previousActiveId);
        project.SetSeriesEnabled(_previousSeriesEnabled);
    }

    public override ChangeSet DescribeChanges()
    {
        return ChangeSet.Create(
            [
                new MutationClause(EntityKinds.Project, ChangeAspects.Structure | ChangeAspects.Association),
                new MutationClause(EntityKinds.Timeline, ChangeAspects.Association),
                new MutationClause(EntityKinds.Tag, ChangeAspects.Association),
            ]);
    }

    protected override Command CreateShadowCommand()
    {
        var source = _resolveProject();
        var shadow = new ProjectManager(source.MutationEvents);
        // Shares the source's mutation events and copies its workspaces, active id and series
        // flag.
        shadow.LoadWorkspaces(source.Workspaces, source.ActiveWorkspaceId, source.IsSeriesEnabled);
        ProjectManager Resolve() => shadow;
        return new DeleteProjectWorkspaceCommand(Resolve, _workspaceId);
    }
}
