/*
 * Inserts a scene into a focus by first opening blank space and then adding the scene, both as
 * child steps of one group command. PopulateCommands queues the blank-space step before the scene
 * step, so the scene is dropped at its own Start once the gap exists. The shadow variant takes an
 * isolated clone of the blank-space step and builds a new instance that resolves to that clone.
 */
using System;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.Commands.AppDomain.Workspace.Lanes;
using Elvoro.AppDomain.Workspace.Managers;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.FocusLevel
{
    public class AddSceneInGapCommand : GroupCommand
    {
        private readonly Func<WorkspaceManager> resolveWorkspace;
        private readonly FocusId focusId;
        private readonly int insertIndex;
        private readonly int spaceCount;
        private readonly WorkspaceScene scene;
        private readonly Func<LibraryManager>? resolveLibrary;

        public AddSceneInGapCommand(
            Func<WorkspaceManager> resolveWorkspace,
            FocusId focusId,
            int insertIndex,
            int spaceCount,
            [CreationOwned] WorkspaceScene scene,
            Func<LibraryManager>? resolveLibrary = null)
        {
            this.resolveWorkspace = resolveWorkspace;
            this.focusId = focusId;
            this.insertIndex = insertIndex;
            this.spaceCount = spaceCount;
            this.scene = scene;
            this.resolveLibrary = resolveLibrary;
        }

        /// <summary>
        /// Wraps a fixed workspace in a lambda, so every resolution returns that same instance.
        /// </summary>
        public AddSceneInGapCommand(
            WorkspaceManager workspace,
            FocusId focusId,
            int insertIndex,
            int spaceCount,
            WorkspaceScene scene,
            Func<LibraryManager>? resolveLibrary = null)
            : this(() => workspace, focusId, insertIndex, spaceCount, scene, resolveLibrary)
        {
        }

        protected override Command CreateShadowCommand()
        {
            var cloned = new WorkspaceAddBlankSpaceCommand(
                resolveWorkspace,
                insertIndex,
                spaceCount,
                focusId).ComputeIsolatedShadowClone();
            // Both branches pass the same library resolver, since the null case falls back to the
            // parameter's default of null.
            return resolveLibrary == null
                ? new AddSceneInGapCommand(() => cloned, focusId, insertIndex, spaceCount, scene)
                : new AddSceneInGapCommand(() => cloned, focusId, insertIndex, spaceCount, scene, resolveLibrary);
        }

        protected override void PopulateCommands()
        {
            // Added first, so the gap is already open when the scene step places the scene.
            AddCommand(new WorkspaceAddBlankSpaceCommand(
                resolveWorkspace,
                insertIndex,
                spaceCount,
                focusId));

            AddCommand(new AddSceneCommand(
                ResolveFocus,
                () => new[] { scene },
                resolveWorkspace().Timestamps,
                dropIndex: scene.Start,
                resolveLibrary: resolveLibrary,
                resolveWorkspace: resolveWorkspace));
        }

        private Focus ResolveFocus()
        {
            // Throws when no focus has this id in the resolved workspace.
            return resolveWorkspace().FindFocus(focusId)
                ?? throw new HighLevelValidateException("The focus was not found for scene placement.");
        }
    }
}
