/*
 * Adds workspace scene cards to a focus's scene list by wrapping a single `SegmentAddCommand`
 * inside a group command. The focus and the scene list are resolved through delegates each time
 * they are needed. This is why the shadow copy can swap in a shallow clone of the focus while
 * keeping the same scenes, timestamps and drop index. When both a library resolver and a workspace
 * resolver are supplied, admission also checks each distinct scene data against the Library. The
 * internal constructors pass nulls, which skips that check entirely.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.Commands.AppDomain.Workspace.Scenes.Potentials;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Segment;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.Collections.Contiguous;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.FocusLevel
{
    public class
        AddSceneCommand : GroupCommand
    {
        private readonly Func<Managers.Focus> _resolveFocus;
        private readonly Func<IReadOnlyList<WorkspaceScene>> _resolveScenes;
        private readonly ISpaceHolder _timestamps;
        /// <summary>
        /// Null means no explicit drop position; the value is handed unchanged to
        /// `SegmentAddCommand`, which decides where the cards go.
        /// </summary>
        private readonly int? _dropIndex;

        /// <summary>
        /// Optional; the library admission check runs only when this and `_resolveWorkspace` are
        /// both non-null.
        /// </summary>
        private readonly Func<LibraryManager>? _resolveLibrary;
        private readonly Func<WorkspaceManager>? _resolveWorkspace;

        /// <summary>
        /// Stays null until `PopulateCommands` runs, so `RemovedOnUndo` returns an empty list
        /// before that point.
        /// </summary>
        private SegmentAddCommand<WorkspaceScene>? _segmentAddCommand;

        public AddSceneCommand(
            Func<Managers.Focus> resolveFocus,
            Func<IReadOnlyList<WorkspaceScene>> resolveScenes,
            ISpaceHolder timestamps,
            int? dropIndex,
            Func<LibraryManager>? resolveLibrary,
            Func<WorkspaceManager>? resolveWorkspace)
        {
            _resolveFocus = resolveFocus;
            _resolveScenes = resolveScenes;
            _timestamps = timestamps;
            _dropIndex = dropIndex;
            _resolveLibrary = resolveLibrary;
            _resolveWorkspace = resolveWorkspace;
        }

        /// <summary>
        /// The list is captured in a lambda, so every resolution returns this same list instance
        /// rather than a snapshot.
        /// </summary>
        public AddSceneCommand(
            Func<Managers.Focus> resolveFocus,
            IReadOnlyList<WorkspaceScene> scenes,
            ISpaceHolder timestamps,
            int? dropIndex,
            Func<LibraryManager> resolveLibrary,
            Func<WorkspaceManager> resolveWorkspace)
            : this(resolveFocus, () => scenes, timestamps, dropIndex, resolveLibrary, resolveWorkspace)
        {
        }

        /// <summary>
        /// `default` for `int?` is null, so this overload always leaves the drop position unset.
        /// </summary>
        public AddSceneCommand(
            Func<Managers.Focus> resolveFocus,
            IReadOnlyList<WorkspaceScene> scenes,
            ISpaceHolder timestamps,
            Func<LibraryManager> resolveLibrary,
            Func<WorkspaceManager> resolveWorkspace)
            : this(resolveFocus, scenes, timestamps, default, resolveLibrary, resolveWorkspace)
        {
        }

        internal AddSceneCommand(
            Func<Managers.Focus> resolveFocus,
            Func<IReadOnlyList<WorkspaceScene>> resolveScenes,
            ISpaceHolder timestamps,
            int? dropIndex = null)
            : this(resolveFocus, resolveScenes, timestamps, dropIndex, null, null)
        {
        }

        internal AddSceneCommand(
            Func<Managers.Focus> resolveFocus,
            IReadOnlyList<WorkspaceScene> scenes,
            ISpaceHolder timestamps,
            int? dropIndex = null)
            : this(resolveFocus, () => scenes, timestamps, dropIndex, null, null)
        {
        }

        /// <summary>
        /// Forwards to the inner segment command; the fallback `[]` covers the case where
        /// `PopulateCommands` has not run yet.
        /// </summary>
        public IReadOnlyList<WorkspaceScene> RemovedOnUndo => _segmentAddCommand?.RemovedOnUndo ?? [];

        public override string? DisplayLabel => "Add scene";

        protected override void ValidateResolution()
        {
            base.ValidateResolution();
            // The focus resolver is called and its result discarded, so any exception it throws
            // surfaces during resolution validation rather than later.
            _ = _resolveFocus();
        }

        protected override void ValidateAdmission()
        {
            base.ValidateAdmission();

            if (_resolveLibrary is null || _resolveWorkspace is null)
                return;

            LibraryManager library = _resolveLibrary();
            // `DistinctBy` on the data id means a scene data placed by several cards is checked
            // only once.
            foreach (Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData data in
                     _resolveScenes().Select(scene => scene.Scene.Data).DistinctBy(data => data.Id))
            {
                // Scene data that no Library folder contains is rejected outright.
                SceneFolder containingFolder = library.FindContainingSceneFolder(data.Id.Value)
                    ?? throw new DomainValidationException("A workspace card can only place scene data already owned by the Library.");

                // Data living in a folder under the potential-scene root is also refused, even
                // though the Library owns it.
                if (PotentialSceneResolver.IsFolderInRoot(library.PotentialScenePosition, containingFolder.Id.Value))
                    throw new DomainValidationException("An alternate scene must be placed or swapped into the Workspace from its Potential action.");
            }
        }

        protected override Command CreateShadowCommand()
        {
            // Only the focus is cloned; the scene resolver and timestamps are reused, so the
            // shadow adds the same cards into a copy of the focus.
            Managers.Focus focusClone = _resolveFocus().CloneShallow();
            if (_resolveLibrary is null || _resolveWorkspace is null)
                return new AddSceneCommand(() => focusClone, _resolveScenes, _timestamps, _dropIndex);

            return new AddSceneCommand(() => focusClone, _resolveScenes, _timestamps, _dropIndex, _resolveLibrary, _resolveWorkspace);
        }

        protected override void PopulateCommands()
        {
            // The target list is read through a lambda, so the segment command works on whichever
            // focus `_resolveFocus` returns at that moment.
            _segmentAddCommand = new SegmentAddCommand<WorkspaceScene>(
                () => _resolveFocus().Scenes,
                _resolveScenes,
                _timestamps,
                _dropIndex);
            AddCommand(_segmentAddCommand);
        }
    }
}
