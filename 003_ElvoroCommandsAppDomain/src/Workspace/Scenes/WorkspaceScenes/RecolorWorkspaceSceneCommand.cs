/*
 * Sets the palette color of a workspace scene card found by id, handing the capture, set and
 * restore steps to `PropertySetCommand`. The scene is looked up again each time the resolver runs,
 * so the command holds an id rather than a card instance. `CloneScene` supplies the copy the base
 * class asks for, and the change is reported as metadata only.
 */
using System;
using System.Linq;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes
{
    // Recolors a workspace scene card's own palette selection. Undoable: capture old, set new, swap back.
    public class RecolorWorkspaceSceneCommand : PropertySetCommand<WorkspaceScene, ItemColor>
    {
        public RecolorWorkspaceSceneCommand(
            Func<WorkspaceManager> resolveWorkspace,
            WorkspaceSceneId sceneId,
            ItemColor newColor)
            : base(
                () => FindScene(resolveWorkspace(), sceneId),
                newColor,
                scene => scene.Scene.Color,
                (scene, value) => scene.Scene.Color = value,
                scene => CloneScene(scene),
                changeAspects: ChangeAspects.Metadata)
        {
        }

        /// <summary>
        /// Only the card's id is kept, so later lookups go through the workspace and find whatever
        /// card currently has that id.
        /// </summary>
        public RecolorWorkspaceSceneCommand(
            WorkspaceManager workspace,
            WorkspaceScene scene,
            ItemColor newColor)
            : this(() => workspace, scene.Id, newColor)
        {
        }

        private static WorkspaceScene FindScene(WorkspaceManager workspace, WorkspaceSceneId sceneId)
        {
            // The first card with a matching id is used; a missing id throws a high-level
            // validation error instead of returning null.
            return workspace.GetAllScenes().FirstOrDefault(scene => scene.Id == sceneId)
                ?? throw new HighLevelValidateException("The scene was not found in the workspace.");
        }

        private static WorkspaceScene CloneScene(WorkspaceScene scene)
        {
            // The inner scene is deep-cloned, so setting `Color` on the clone leaves the original
            // card's scene untouched. The remaining members are passed over as they are.
            WorkspaceScene clone = new(
                scene.Id,
                scene.Scene.CloneDeep(),
                scene.Length,
                scene.Start)
            {
                Bounds = scene.Bounds,
                NextBounds = scene.NextBounds,
                SpaceInset = scene.SpaceInset
            };

            return clone;
        }
    }
}
