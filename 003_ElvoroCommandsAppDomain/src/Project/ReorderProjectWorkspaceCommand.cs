using System;
using System.Linq;
using Elvoro.AppDomain.Project;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Project;

/// <summary>
/// Moves one project workspace to a new position in the ordered project workspace collection.
/// </summary>
public sealed class ReorderProjectWorkspaceCommand : Command
{
    private readonly Func<ProjectManager> _resolveProject;
    private readonly Guid _workspaceId;
    private readonly int _destinationIndex;
    /// <summary>
    /// Captured at admission, so undo returns the workspace to the slot it held before the move.
    /// </summary>
    private int _originalIndex;

    /// <summary>
    /// Creates the command from the current application project.
    /// </summary>
    /// <param name="resolveProject">The project that owns the workspace.</param>
    /// <param name="workspaceId">The workspace to move.</param>
    /// <param name="destinationIndex">The resulting zero-based index.</param>
    public ReorderProjectWorkspaceCommand(Func<ProjectManager> resolveProject, Guid workspaceId, int destinationIndex)
    {
        _resolveProject = resolveProject;
        _workspaceId = workspaceId;
        _destinationIndex = destinationIndex;
    }
    /// <summary>
    /// Creates a focused command from a project, kept for callers that already
    /// hold the project instance.
    /// </summary>
    /// <param name="project">The project that owns the workspace.</param>
    /// <param name="workspaceId">The workspace to move.</param>
    /// <param name="destinationIndex">The resulting zero-based index.</param>
    public ReorderProjectWorkspaceCommand(ProjectManager project, Guid workspaceId, int destinationIndex)
        : this(() => project, workspaceId, destinationIndex)
    {
    }

    public override string DisplayLabel => "Reorder workspace";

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
        // FindIndex returns -1 if the id is missing. Resolution is checked first, so the workspace
        // is expected to be present here.
        _originalIndex = project.Workspaces.ToList().FindIndex(item => item.Id == _workspaceId);

        // The destination is the final zero-based index, so with three workspaces only 0 through 2
        // are accepted, and Count itself is rejected.
        if (_destinationIndex < 0 || _destinationIndex >= project.Workspaces.Count)
        {
            throw new HighLevelValidateException("Workspace order destination is out of range.");
        }
    }

    protected override bool HasWork()
    {
        // Moving a workspace to the index it already holds reports no work.
        return _originalIndex != _destinationIndex;
    }

    protected override void DoExecute()
    {
        _resolveProject().MoveWorkspace(_workspaceId, _destinationIndex);
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        var project = _resolveProject();
        if (project.Workspaces.All(item => item.Id != _workspaceId))
        {
            throw new HighLevelValidateException("Workspace not found.");
        }

        // If other workspaces were removed after execution, the saved index may exceed the current
        // list. For example, a saved index of 2 fails once only two workspaces remain.
        if (_originalIndex < 0 || _originalIndex >= project.Workspaces.Count)
        {
            throw new HighLevelValidateException("Workspace order restore position is out of range.");
        }
    }

    protected override void DoUndo()
    {
        _resolveProject().MoveWorkspace(_workspaceId, _originalIndex);
    }

    public override ChangeSet DescribeChanges()
    {
        // Only ordering changes, so a navigation-order aspect is reported rather than a structural
        // one.
        return ChangeSet.Create(EntityKinds.Project, ChangeAspects.Ordering);
    }

    protected override Command CreateShadowCommand()
    {
        var source = _resolveProject();
        var shadow = new ProjectManager(source.MutationEvents);
        var workspaces = source.Workspaces.Select(entry => new ProjectWorkspace(
            entry.Id,
            entry.Name,
            entry.Workspace,
            entry.TimelineManager,
            entry.StoryScenePosition,
            entry.OffScreenScenePosition,
            entry.PotentialScenePosition)).ToList();
        shadow.LoadWorkspaces(workspaces, source.ActiveWorkspaceId, source.IsSeriesEnabled);
        ProjectManager Resolve() => shadow;
        return new ReorderProjectWorkspaceCommand(Resolve, _workspaceId, _destinationIndex);
    }
}
