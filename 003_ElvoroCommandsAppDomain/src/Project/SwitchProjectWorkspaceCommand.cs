/*
 * Two undoable commands that change a project's workspaces, each reaching its ProjectManager
 * through a resolver delegate so the same command can run against the live manager or a copy.
 * ValidateAdmission records the state that undo needs, and DoExecute then applies the change.
 * PrepareUndo checks that the recorded workspaces still exist before DoUndo puts the recorded
 * state back. CreateShadowCommand loads a fresh ProjectManager with the current workspaces, active
 * id and series flag, then returns a command of the same kind bound to that copy.
 */
using Elvoro.AppDomain.Project;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Project
{
    // Administrative command that switches the project's active workspace; undo restores the previously active one.
    public sealed class SwitchProjectWorkspaceCommand : Command
    {
        /// <summary>
        /// Called again in every step rather than held as a manager, so a shadow command built on a
        /// copy never touches the live project.
        /// </summary>
        private readonly Func<ProjectManager> resolveProject;
        private readonly Guid workspaceId;
        /// <summary>
        /// Set in ValidateAdmission; HasWork compares against it and DoUndo restores it.
        /// </summary>
        private Guid _previousId;

        public SwitchProjectWorkspaceCommand(Func<ProjectManager> resolveProject, Guid workspaceId)
        {
            this.resolveProject = resolveProject;
            this.workspaceId = workspaceId;
        }

        /// <summary>
        /// Wraps a fixed manager in a lambda so both constructors share the resolver path.
        /// </summary>
        public SwitchProjectWorkspaceCommand(ProjectManager project, Guid workspaceId)
            : this(() => project, workspaceId)
        {
        }

        public override string DisplayLabel => "Switch workspace";

        protected override void ValidateAdmission()
        {
            // Captures the active id before execution, because HasWork and DoUndo both read it
            // afterwards.
            _previousId = resolveProject().ActiveWorkspaceId;
        }

        protected override bool HasWork()
        {
            // Example: active workspace A, target A gives false, so there is nothing to execute or
            // undo.
            return workspaceId != _previousId;
        }

        protected override void DoExecute()
        {
            resolveProject().SetActiveWorkspace(workspaceId);
        }

        protected override void PrepareUndo()
        {
            base.PrepareUndo();
            // Undo is refused if the workspace that was active before has since been removed.
            if (resolveProject().Workspaces.All(item => item.Id != _previousId))
                throw new HighLevelValidateException("The previously active workspace no longer exists.");
        }

        protected override void DoUndo()
        {
            resolveProject().SetActiveWorkspace(_previousId);
        }

        public override ChangeSet DescribeChanges()
        {
            return ChangeSet.Create(EntityKinds.Workspace, ChangeAspects.Structure);
        }

        protected override Command CreateShadowCommand()
        {
            var project = resolveProject();
            // The copy shares the live project's MutationEvents but holds its own workspace list.
            var shadow = new ProjectManager(project.MutationEvents);
            shadow.LoadWorkspaces(project.Workspaces, project.ActiveWorkspaceId, project.IsSeriesEnabled);
            // Keeps the same target id, so the shadow switches the copy exactly as the real
            // command would switch the live project.
            return new SwitchProjectWorkspaceCommand(() => shadow, workspaceId);
        }
    }

    // Adds a workspace with the template's starter content and makes it active; undo removes it and restores the
    // previously active workspace and series setting.
    public sealed class AddProjectWorkspaceCommand : Command
    {
        private readonly Func<ProjectManager> resolveProject;
        private readonly string name;
        private readonly ProjectTemplate template;
        /// <summary>
        /// Stays null until the first DoExecute; it is not readonly because DoExecute assigns it.
        /// </summary>
        private ProjectWorkspace _created = null!;
        private Guid _previousActiveId;
        /// <summary>
        /// Captured so undo can restore the series setting seen before the workspace was added.
        /// </summary>
        private bool _previousSeriesEnabled;

        public AddProjectWorkspaceCommand(Func<ProjectManager> resolveProject, string name, ProjectTemplate template = ProjectTemplate.Blank)
        {
            this.resolveProject = resolveProject;
            this.name = name;
            this.template = template;
        }

        public AddProjectWorkspaceCommand(ProjectManager project, string name, ProjectTemplate template = ProjectTemplate.Blank)
            : this(() => project, name, template)
        {
        }

        public override string DisplayLabel => "Add workspace";

        protected override void ValidateAdmission()
        {
            var project = resolveProject();
            _previousActiveId = project.ActiveWorkspaceId;
            _previousSeriesEnabled = project.IsSeriesEnabled;
        }

        protected override bool HasWork()
        {
            // Adding always changes the project, so there is no no-op case to skip.
            return true;
        }

        protected override void DoExecute()
        {
            var project = resolveProject();
            // The first execution builds the workspace; on redo, ??= reuses the same instance, so
            // its Id stays the one that PrepareUndo and DoUndo look for.
            _created ??= project.CreateWorkspaceWithStarterContent(name, template);
            project.AddWorkspace(_created);
            project.SetActiveWorkspace(_created.Id);
        }

        protected override void PrepareUndo()
        {
            base.PrepareUndo();
            var project = resolveProject();
            // With one workspace left, removing it would leave the project empty, so that check
            // comes first.
            if (project.Workspaces.Count == 1)
                throw new HighLevelValidateException("A project must keep at least one workspace.");
            if (project.Workspaces.All(item => item.Id != _created.Id))
                throw new HighLevelValidateException("The added workspace no longer exists.");
            if (project.Workspaces.All(item => item.Id != _previousActiveId))
                throw new HighLevelValidateException("The previously active workspace no longer exists.");
        }

        protected override void DoUndo()
        {
            var project = resolveProject();
            // Removal runs first and the previous active id is set afterwards; PrepareUndo has
            // already confirmed that workspace still exists.
            project.RemoveWorkspace(_created.Id);
            project.SetActiveWorkspace(_previousActiveId);
            // Puts back the series flag read in ValidateAdmission, whatever the add did to it.
            project.SetSeriesEnabled(_previousSeriesEnabled);
        }

        public override ChangeSet DescribeChanges()
        {
            return ChangeSet.Create(EntityKinds.Workspace, ChangeAspects.Structure);
        }

        protected override Command CreateShadowCommand()
        {
            var project = resolveProject();
            // The shadow gets its own manager loaded with the current workspaces, so the dry run
            // adds to a copy and not the live project.
            var shadow = new ProjectManager(project.MutationEvents);
            shadow.LoadWorkspaces(project.Workspaces, project.ActiveWorkspaceId, project.IsSeriesEnabled);
            return new AddProjectWorkspaceCommand(() => shadow, name, template);
        }
    }
}
