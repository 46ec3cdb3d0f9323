using System;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.FocusLevel;

/// <summary>
/// Adds a shallow copy of one scene.
/// This is a simple subclass of AddSceneCommand with one scene.
/// </summary>
public class AddShallowCopy : AddSceneCommand
{
    /// <summary>
    /// The scene gets a new id before it is added, so the copy never shares an id with its source.
    /// </summary>
    public AddShallowCopy(
        Func<Focus> resolveFocus,
        WorkspaceScene scene,
        ISpaceHolder timestamps,
        int? dropIndex = null,
        Func<LibraryManager>? resolveLibrary = null,
        Func<WorkspaceManager>? resolveWorkspace = null)
        : base(resolveFocus, new[] { scene.WithNewId() }, timestamps, dropIndex, resolveLibrary, resolveWorkspace)
    {
    }
}
