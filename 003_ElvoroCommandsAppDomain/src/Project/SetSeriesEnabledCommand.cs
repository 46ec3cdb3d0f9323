using System;
using System.Linq;
using Elvoro.AppDomain.Project;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.Commands.AppDomain.Project;

/// <summary>
/// Turns multiple-workspace mode on or off.
/// </summary>
public sealed class SetSeriesEnabledCommand : Command
{
    private readonly Func<ProjectManager> _resolveProject;
    private readonly bool _enabled;
    /// <summary>
    /// Captured at admission, not construction, so undo restores the flag as it stood when the
    /// command was admitted rather than when it was created.
    /// </summary>
    private bool _previous;

    /// <summary>
    /// Creates the command from the current application project.
    /// </summary>
    /// <param name="resolveProject">The project to update.</param>
    /// <param name="enabled">Whether multi-workspace mode should be enabled.</param>
    public SetSeriesEnabledCommand(Func<ProjectManager> resolveProject, bool enabled)
    {
        _resolveProject = resolveProject;
        _enabled = enabled;
    }
    /// <summary>
    /// Creates a focused command from a project, kept for callers that already
    /// hold the project instance.
    /// </summary>
    /// <param name="project">The project to update.</param>
    /// <param name="enabled">Whether multi-workspace mode should be enabled.</param>
    public SetSeriesEnabledCommand(ProjectManager project, bool enabled)
        : this(() => project, enabled)
    {
    }

    public override string DisplayLabel => _enabled ? "Enable multiple workspaces" : "Disable multiple workspaces";

    protected override void ValidateAdmission()
    {
        _previous = _resolveProject().IsSeriesEnabled;
    }

    protected override bool HasWork()
    {
        // Enabling an already-enabled project (or disabling a disabled one) reports no work, so
        // nothing is executed.
        return _previous != _enabled;
    }

    protected override void DoExecute()
    {
        _resolveProject().SetSeriesEnabled(_enabled);
    }

    protected override void DoUndo()
    {
        _resolveProject().SetSeriesEnabled(_previous);
    }

    public override ChangeSet DescribeChanges()
    {
        return ChangeSet.Create(EntityKinds.Project, ChangeAspects.Metadata);
    }

    protected override Command CreateShadowCommand()
    {
        var source = _resolveProject();
        // The sandbox shares the source's mutation event sink but copies only the series flag,
        // which is all this command reads or writes.
        var shadow = new ProjectManager(source.MutationEvents);
        shadow.SetSeriesEnabled(source.IsSeriesEnabled);
        ProjectManager Resolve() => shadow;
        return new SetSeriesEnabledCommand(Resolve, _enabled);
    }
}
