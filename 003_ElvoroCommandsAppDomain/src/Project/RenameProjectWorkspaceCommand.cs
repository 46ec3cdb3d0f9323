using System;
using System.Linq;
using Elvoro.AppDomain.Project;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Project;

/// <summary>
/// Renames one project workspace while preserving its role and contents.
/// </summary>
public sealed class RenameProjectWorkspaceCommand : Command
{
    private readonly Func<ProjectManager> _resolveProject;
    private readonly Guid _workspaceId;
    private readonly string _name;
    /// <summary>
    /// Starts empty and is filled at admission; undo writes back whatever name the workspace had at
    /// that moment.
    /// </summary>
    private string _previous;

    /// <summary>
    /// Creates the command from the current application project.
    /// </summary>
    /// <param name="resolveProject">The project that owns the workspace.</param>
    /// <param name="workspaceId">The workspace to rename.</param>
    /// <param name="name">The new name.</param>
    public RenameProjectWorkspaceCommand(Func<ProjectManager> resolveProject, Guid workspaceId, string name)
    {
        _resolveProject = resolveProject;
        _workspaceId = workspaceId;
        _name = name;
        _previous = string.Empty;
    }
    /// <summary>
    /// Creates a focused command from a project, kept for callers that already
    /// hold the project instance.
    /// </summary>
    /// <param name="project">The project that owns the workspace.</param>
    /// <param name="workspaceId">The workspace to rename.</param>
    /// <param name="name">The new name.</param>
    public RenameProjectWorkspaceCommand(ProjectManager project, Guid workspaceId, string name)
        : this(() => project, workspaceId, name)
    {
    }

    public override string DisplayLabel => "Rename workspace";

    protected override void ValidateResolution()
    {
        if (_resolveProject().Workspaces.FirstOrDefault(item => item.Id == _workspaceId) == null)
        {
            throw new HighLevelValidateException("Workspace not found.");
        }
    }

    protected override void ValidateAdmission()
    {
        _previous = (_resolveProject().Workspaces.FirstOrDefault(item => item.Id == _workspaceId)
            ?? throw new HighLevelValidateException("Workspace not found.")).Name;
    }

    protected override bool HasWork()
    {
        // Compares against the trimmed new name, so "Act One " over "Act One" counts as no change.
        // The untrimmed name is still what gets passed to RenameWorkspace.
        return !string.Equals(_previous, _name.Trim(), StringComparison.Ordinal);
    }

    protected override void DoExecute()
    {
        _resolveProject().RenameWorkspace(_workspaceId, _name);
    }

    /// <summary>
    /// Undo refuses to run if the workspace has been removed since execution, instead of renaming
    /// an id the project no longer holds.
    /// </summary>
    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        var project = _resolveProject();
        if (project.Workspaces.All(item => item.Id != _workspaceId))
        {
            throw new HighLevelValidateException("Workspace not found.");
        }
    }

    protected override void DoUndo()
    {
        _resolveProject().RenameWorkspace(_workspaceId, _previous);
    }

    public override ChangeSet DescribeChanges()
    {
        return ChangeSet.Create(EntityKinds.Project, ChangeAspects.Metadata);
    }

    protected override Command CreateShadowCommand()
    {
        var source = _resolveProject();
        var shadow = new ProjectManager(source.MutationEvents);
        // Each workspace entry is rebuilt so the sandbox gets its own entries, while the
        // workspace, timeline and scene positions are passed through as they are.
        var workspaces = source.Workspaces.Select(entry => new ProjectWorkspace(
            entry.Id,
            entry.Name,
            entry.Workspace,
            entry.TimelineManager,
            entry.StoryScenePosition,
            entry.OffScreenScenePosition,
            entry.PotentialScenePosition)).ToList();
        // The active workspace id and series flag are copied too, so the sandbox loads in the same
        // state as the source.
        shadow.LoadWorkspaces(workspaces, source.ActiveWorkspaceId, source.IsSeriesEnabled);
        ProjectManager Resolve() => shadow;
        return new RenameProjectWorkspaceCommand(Resolve, _workspaceId, _name);
    }
}
