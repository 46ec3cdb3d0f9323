/*
 * Attaches the Library view model to a workspace and handles several jobs on top of its command
 * history: undo and redo, resolving scene, note and tag references for editor panels, authoring
 * folder icons, back/forward navigation, and renaming tree nodes. Navigation history is a list of
 * (Id, node type) pairs with a cursor index. RecordNavHistory appends to it, while ReplayHistory
 * moves the cursor and reselects a node under the _navigatingHistory flag, so that reselection is
 * not recorded again. Renames and icon changes become Command objects run either through Execute
 * or through a node's own history. Folder icon changes are followed by a rebuild of every node's
 * icon image from all known image assets.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Commands.AppDomain.Library.Assets;
using Elvoro.Commands.AppDomain.Library.Background;
using Elvoro.Commands.AppDomain.Library.Tags.Rename;
using Elvoro.Commands.AppDomain.Metrics;
using Elvoro.Commands.AppDomain.Beats;
using Elvoro.Commands.AppDomain.Outcomes;
using Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;
using Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Definitions;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.VisualCore.Color;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.AvaloniaUI.Library.ViewModels.ViewState;
using Elvoro.AvaloniaUI.Library.Views.Shared;

namespace Elvoro.AvaloniaUI.Library.ViewModels
{
    /// <summary>
    /// The hub of Library mode: a browser over the domain side's <see cref="LibraryManager"/>
    /// plus the open editors.
    /// </summary>
    public partial class LibraryViewModel : UndoableViewModelBase,
        Writer.IBackgroundNoteReferenceCatalog,
        Workspace.ViewModels.IHistoryViewModel,
        Effects.IAmbientRendererSource,
        IEditorPanelReferenceCatalog,
        Shared.Reordering.IReorderTarget,
        Editing.IFocusSceneSwitchHost
    {
        /// <summary>
        /// Attach this window to a workspace/timeline pair.
        /// </summary>
        public void SwitchWorkspace(WorkspaceManager workspace, TimelineManager timelineManager)
        {
            // The outgoing editor's view state is captured first, while it is still the active
            // editor; once ActiveEditor is cleared below there would be nothing left to capture.
            CaptureActiveEditorViewState();
            this._editedNodeId = null;
            // Only the workspace is checked for null, and the check comes after the view state
            // capture and the clearing of _editedNodeId; the timeline manager is stored as given.
            this._workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
            this._timelineManager = timelineManager;
            this.ActiveEditor = null;
            // Refresh runs only after the new workspace and timeline manager are stored, and the
            // timeline chooser is reconciled after that refresh.
            Refresh();
            ReconcileTimelineChooser();
        }

        internal void ConfigureWorkspaceCommandRoute(Func<Command, CommandResult> executeWorkspaceCommand)
        {
            // A null route throws, and the previously configured route stays in place.
            this._executeWorkspaceCommand = executeWorkspaceCommand
                ?? throw new ArgumentNullException(nameof(executeWorkspaceCommand));
        }

        public void RefreshActiveSceneEditor()
        {
            // Only a scene editor is refreshed; any other editor kind, or no active editor, leaves
            // this as a no-op.
            if (this.ActiveEditor is SceneEditorViewModel scene)
                scene.RefreshFromDomain();
        }

        // --- Undo/redo -------------------------------------------------------
        [RelayCommand(CanExecute = nameof(CanUndo))]
        private void Undo()
        {
            // The Library tree is refreshed after undoing so it shows the restored domain state,
            // and only then are history listeners notified.
            CommandManager.Undo();
            Refresh();
            NotifyHistoryChanged();
        }

        [RelayCommand(CanExecute = nameof(CanRedo))]
        private void Redo()
        {
            CommandManager.Redo();
            Refresh();
            NotifyHistoryChanged();
        }

        /// <summary>
        /// CanExecute is re-queried for both the main and the contextual undo/redo commands; the
        /// contextual ones may not exist, hence the null-conditional calls.
        /// </summary>
        protected override void OnHistoryChanged()
        {
            UndoCommand.NotifyCanExecuteChanged();
            RedoCommand.NotifyCanExecuteChanged();
            _contextualUndoCmd?.NotifyCanExecuteChanged();
            _contextualRedoCmd?.NotifyCanExecuteChanged();
        }

        // --- Reference catalog ------------------------------------------------
        IReadOnlyList<IIdentifiedPickerEntity> IEditorPanelReferenceCatalog.Choices(EditorPanelKind kind)
        {
            // Scenes are listed in the order of story, off-screen and then potential positions.
            // Notes come from this class's background note catalog, and tags from all definitions.
            // Any other kind yields an empty array, never null.
            switch (kind)
            {
                case EditorPanelKind.Scene:
                    return FocusSceneCatalog.BuildOrdered(
                        Manager.StoryScenePosition,
                        Manager.OffScreenScenePosition,
                        Manager.PotentialScenePosition);
                case EditorPanelKind.Note:
                    return ((Writer.IBackgroundNoteReferenceCatalog)this).Choices();
                case EditorPanelKind.Tag:
                    return TagPeekChoice.BuildOrdered(Definitions.AllTags());
                default:
                    return Array.Empty<IIdentifiedPickerEntity>();
            }
        }

        SceneReading.ISceneReadPresentation IEditorPanelReferenceCatalog.OpenScene(Guid sceneId)
        {
            // The raw Guid is wrapped as a SceneId; an unknown id returns null instead of creating
            // an editor.
            var sceneData = Manager.FindSceneData(new SceneId(sceneId));
            if (sceneData == null) return null;

            // The scene editor itself serves as the read presentation, created on demand; whether
            // it was newly created is discarded.
            return this.GetOrCreateSceneEditor(sceneData, out _);
        }

        BackgroundNoteReferencePresentation IEditorPanelReferenceCatalog.OpenNote(Guid noteId)
        {
            return ((Writer.IBackgroundNoteReferenceCatalog)this).Open(noteId);
        }

        TagReading.ITagReadPresentation IEditorPanelReferenceCatalog.OpenTag(Guid tagId)
        {
            var baseTag = Definitions.FindTag(new TagId(tagId));
            if (baseTag == null) return null;
            // For tags, the editor's Preview is returned rather than the tag editor.
            return this.GetOrCreateTagEditor(baseTag, out _).Preview;
        }

        EditorHistoryViewModelBase IEditorPanelReferenceCatalog.OpenReferenceEditor(EditorPanelKind kind, Guid entityId)
        {
            // Only scene and tag kinds produce an editor; notes and every other kind return null.
            switch (kind)
            {
                case EditorPanelKind.Scene:
                    {
                        var scene = Manager.FindSceneData(new SceneId(entityId));
                        return scene == null ? null : GetOrCreateSceneEditor(scene, out _);
                    }
                case EditorPanelKind.Tag:
                    {
                        var tag = Definitions.FindTag(new TagId(entityId));
                        return tag == null ? null : GetOrCreateTagEditor(tag, out _);
                    }
                default:
                    return null;
            }
        }

        // --- Folder icons -----------------------------------------------------

        /// <summary>
        /// Whether <paramref name="node"/> is a folder whose icon the author may set or clear: it is
        /// not a read-only inspection, not the scene root, and has an icon source.
        /// </summary>
        public static bool CanAuthorFolderIcon(LibraryNodeViewModel node)
        {
            // The checks run in order: a null node throws, a read-only inspection is refused, the
            // scene root is refused even when it has an icon source, and any other node qualifies
            // only if it has an icon source.
            ArgumentNullException.ThrowIfNull(node);
            if (node.IsReadOnlyInspection) return false;
            if (node is SceneFolderNodeViewModel sceneFolder && sceneFolder.IsSceneRoot) return false;
            return node.IconSource != null;
        }

        /// <summary>
        /// Choose an asset or a glyph for a Library folder's icon; choosing one replaces the other.
        /// No-op when <paramref name="node"/> is not curatable, when no picker is installed, when the
        /// picker returns nothing, or when this view model is no longer live after the pick.
        /// </summary>
        [RelayCommand]
        private async Task SetFolderIcon(LibraryNodeViewModel node)
        {
            // These guards run before the picker is awaited, so an ineligible node never opens the
            // picker.
            if (node == null || !CanAuthorFolderIcon(node) || IconPicker == null) return;
            var source = node.IconSource;
            if (source == null) return;
            // The picker is preselected with the source's own hex color when it has one, otherwise
            // with ColorComplement.HexOf applied to the node's authored color.
            string preselect = source.IconColorHex ?? ColorComplement.HexOf(node.AuthoredIconColorHex);
            var pick = await IconPicker(preselect, source.IconWeight);
            if (pick == null) return;
            // The picker is awaited, so this view model may have stopped being live meanwhile; in
            // that case the pick is dropped and no command runs.
            if (!IsLive) return;
            // An asset pick takes precedence over a glyph pick; a result with neither leaves the
            // icon unchanged.
            if (pick.Asset is { } chosen)
                ExecuteFolderIconCommand(FolderIconCommands.SetAsset(Manager, node, chosen.Id.Value, Definitions.FindImageAsset));
            else if (pick.GlyphKey is { } glyphKey)
                ExecuteFolderIconCommand(FolderIconCommands.SetGlyph(Manager, node, glyphKey, pick.GlyphWeight, pick.GlyphColorHex));
        }

        /// <summary>Clear a Library folder's authored icon.</summary>
        [RelayCommand]
        private void ClearFolderIcon(LibraryNodeViewModel node)
        {
            if (node == null || !CanAuthorFolderIcon(node)) return;
            var source = node.IconSource;
            // With no authored icon there is nothing to clear, so no command is executed.
            if (source == null || !source.HasAuthoredIcon) return;
            ExecuteFolderIconCommand(FolderIconCommands.Clear(Manager, node));
        }

        private void ExecuteFolderIconCommand(Command command)
        {
            // A null command is ignored. Icon images are rebuilt only after a command has actually
            // executed, so they reflect the new authored asset id.
            if (command == null) return;
            Execute(command);
            RefreshFolderIconImages();
        }

        internal void RefreshFolderIconImages()
        {
            // Assets from the manager and the recycle bin are indexed by Guid; if an id appears
            // twice, the later asset overwrites the earlier one.
            var byId = new Dictionary<Guid, ImageAsset>();
            foreach (var asset in ImageAssetHomes.All(Manager, RecycleBin))
                byId[asset.Id.Value] = asset;
            foreach (var root in Roots)
                RefreshFolderIconImages(root, byId);
        }

        /// <summary>
        /// Recursive pass over the subtree: a node whose authored asset id resolves in the map gets
        /// that asset as its image, any other node gets null, and every node is notified whether or
        /// not its image changed.
        /// </summary>
        private static void RefreshFolderIconImages(LibraryNodeViewModel node, IReadOnlyDictionary<Guid, ImageAsset> byId)
        {
            node.IconImage = node.AuthoredIconAssetId is { } assetId && byId.TryGetValue(assetId, out var asset)
                ? asset
                : null;
            node.NotifyAuthoredIconChanged();
            foreach (var child in node.Children)
                RefreshFolderIconImages(child, byId);
        }

        /// <summary>
        /// Back is enabled only if some earlier entry still resolves to a node; entries whose nodes
        /// no longer exist do not count.
        /// </summary>
        private bool CanGoBack => FindHistoryTarget(-1).Node != null;

        private bool CanGoForward => FindHistoryTarget(1).Node != null;

        /// <summary>
        /// Record one navigation target: truncate any forward branch, append, move the cursor. A call
        /// made while replaying history, or a re-select of the node already at the cursor, is not recorded.
        /// </summary>
        internal void RecordNavHistory(LibraryNodeViewModel node)
        {
            // While ReplayHistory is changing the selection, this call is ignored so that replay
            // does not rewrite the history it is walking.
            if (_navigatingHistory) return;
            // The entry holds the node's runtime type as well as its id, so two node kinds with
            // the same id are separate entries.
            var entry = (node.Id, node.GetType());
            if (_navHistoryIndex >= 0)
            {
                var current = _navHistory[_navHistoryIndex];
                // Reselecting the node at the cursor only refreshes the Back/Forward state and
                // adds no duplicate entry.
                if (current.Id == entry.Id && current.Type == entry.Item2)
                {
                    NotifyHistoryState();
                    return;
                }
            }
            // Example: history [A,B,C,D] with the cursor at 1 (B); selecting E removes 2 entries
            // from index 2, appends E, and leaves [A,B,E] with the cursor at 2.
            if (_navHistoryIndex < _navHistory.Count - 1)
                _navHistory.RemoveRange(_navHistoryIndex + 1, _navHistory.Count - _navHistoryIndex - 1);
            _navHistory.Add(entry);
            _navHistoryIndex = _navHistory.Count - 1;
            NotifyHistoryState();
        }

        [RelayCommand(CanExecute = nameof(CanGoBack))]
        private void GoBack()
        {
            // CanExecute may be stale when the command fires, so it is checked again before
            // replaying.
            if (!CanGoBack)
                return;
            ReplayHistory(-1);
        }

        [RelayCommand(CanExecute = nameof(CanGoForward))]
        private void GoForward()
        {
            if (!CanGoForward)
                return;
            ReplayHistory(1);
        }

        private void ReplayHistory(int direction)
        {
            var target = FindHistoryTarget(direction);
            if (target.Node == null)
            {
                NotifyHistoryState();
                return;
            }
            // The cursor moves before the selection changes. The flag wraps both the selection and
            // the reveal so that any recording they trigger is skipped, and the finally block
            // resets the flag even if either one throws.
            _navHistoryIndex = target.Index;
            _navigatingHistory = true;
            try
            {
                Selected = target.Node;
                RevealInNavigator(target.Node);
            }
            finally { _navigatingHistory = false; }
            NotifyHistoryState();
        }

        private (int Index, LibraryNodeViewModel Node) FindHistoryTarget(int direction)
        {
            // The walk starts one step from the cursor and skips entries whose node can no longer
            // be found, without removing them. Example: [A,B,C] with the cursor at 2 and B
            // deleted; going back checks index 1 (missing), then 0, and returns (0, A). If nothing
            // resolves, it returns (-1, null).
            for (int i = _navHistoryIndex + direction; i >= 0 && i < _navHistory.Count; i += direction)
            {
                var rec = _navHistory[i];
                var id = rec.Id;
                var type = rec.Type;
                var node = FindNode(id, type);
                if (node != null)
                    return (i, node);
            }
            return (-1, null);
        }

        private void NotifyHistoryState()
        {
            GoBackCommand.NotifyCanExecuteChanged();
            GoForwardCommand.NotifyCanExecuteChanged();
        }

        // --- File structure curation -----------------------------------------

        /// <summary>
        /// Rename a Library-tree node, dispatched by node type. Tags, background notes and scenes
        /// are renamed through the node's own history.
        /// </summary>
        public void RenameNode(Guid id, string newName)
        {
            // A blank or whitespace-only name is ignored for every node kind.
            if (string.IsNullOrWhiteSpace(newName)) return;
            var node = FindNode(id, null);
            // A node that is not found, or that is of a kind not listed here, matches no case and
            // nothing is renamed.
            switch (node)
            {
                case TagNodeViewModel tag:
                    // Tags are renamed on the tag's own history, keyed by its Guid; the registry
                    // is passed as a lambda rather than as a value.
                    ExecuteOnNodeHistory(tag.Tag.Id.Value, new RenameTagCommand(() => Registry, Definitions.FindTag, tag.Tag.Id, newName));
                    return;
                case TagTypeNodeViewModel type:
                    Execute(new RenameTagTypeCommand(Registry, type.TagType, newName));
                    return;
                case TagFolderNodeViewModel folder:
                    {
                        // Folder renames need the parent folder that holds the renamed folder;
                        // when none is found, the rename is dropped silently.
                        var containing = Manager.FindContainingFolder(id);
                        if (containing == null) return;
                        Execute(new RenameFolderCommand<ITagExplore>(containing, folder.Folder, newName));
                        return;
                    }
                case TraitKeyNodeViewModel key:
                    Execute(new RenameTraitKeyCommand(Registry, key.Key, newName));
                    return;
                case TraitKeyFolderNodeViewModel folder:
                    {
                        var containingFolder = Manager.FindContainingTraitKeyFolder(folder.Folder.Id);
                        if (containingFolder == null) return;
                        Execute(new RenameFolderCommand<ITraitKeyItem>(containingFolder, folder.Folder, newName));
                        return;
                    }
                case SceneFolderNodeViewModel folder:
                    {
                        var containing = Manager.FindContainingSceneFolder(folder.Folder.Id.Value);
                        if (containing == null) return;
                        Execute(new RenameFolderCommand<ISceneExplore>(containing, folder.Folder, newName));
                        return;
                    }
                case BackgroundNoteNodeViewModel note:
                    // A background note is renamed by editing its title on the note's own history,
                    // as tags are.
                    ExecuteOnNodeHistory(note.Note.Id.Value, new EditBackgroundNoteTitleCommand(note.Note, newName));
                    return;
                case BackgroundNoteFolderNodeViewModel folder:
                    {
                        var containing = Manager.FindContainingBackgroundNoteFolder(folder.Folder.Id.Value);
                        if (containing == null) return;
                        Execute(new RenameFolderCommand<IBackgroundNoteExplore>(containing, folder.Folder, newName));
                        return;
                    }
                case LibraryDefinitionFolderNodeViewModel folder:
                    {
                        var containing = Manager.FindContainingDefinitionFolder(folder.Folder.Id.Value);
                        if (containing == null) return;
                        Execute(new RenameFolderCommand<ILibraryDefinitionExplore>(containing, folder.Folder, newName));
                        return;
                    }
                case MetricKeyNodeViewModel key:
                    // Metrics, markers and outcomes are renamed through their registries on the
                    // manager, using the shared history via Execute.
                    Execute(new RenameMetricCommand(Manager.MetricRegistry, key.Key, newName));
                    return;
                case MarkerNodeViewModel marker:
                    Execute(new RenameMarkerCommand(Manager.MarkerRegistry, marker.Key, newName));
                    return;
                case OutcomeNodeViewModel outcome:
                    Execute(new RenameOutcomeCommand(Manager.OutcomeRegistry, outcome.Key, newName));
                    return;
                case SceneNodeViewModel scene:
                    // Scene renames go through RenameScene so that an open editor's title follows
                    // the rename.
                    RenameScene(scene.Scene, newName);
                    return;
                case AssetNodeViewModel asset:
                    // Assets are renamed by id through the manager rather than through a folder.
                    Execute(new RenameAssetCommand(Manager, asset.Asset.Id, newName));
                    return;
                case AssetFolderNodeViewModel folder:
                    {
                        var containing = Manager.FindContainingAssetFolder(folder.Folder.Id.Value);
                        if (containing == null) return;
                        Execute(new RenameFolderCommand<IAssetExplore>(containing, folder.Folder, newName));
                        return;
                    }
            }
        }

        /// <summary>
        /// Rename a scene by entity, updating the title of its live editor when one is open.
        /// </summary>
        internal void RenameScene(SceneData scene, string newName)
        {
            ArgumentNullException.ThrowIfNull(scene);
            if (string.IsNullOrWhiteSpace(newName)) return;
            // The bundle is created if it does not exist yet. A live scene editor gets the new
            // title before the command runs, so an open editor shows the same name as the tree.
            if (ViewStateStore.GetOrCreateBundle(scene.Id.Value).TryGetLiveEditor<SceneEditorViewModel>(out var editor)) editor.Title = newName;
            // The title command runs on the scene's own history, not the Library-wide one.
            ExecuteOnNodeHistory(scene.Id.Value, new EditSceneTitleCommand(scene, newName));
        }

        /// <summary>
        /// Replace a scene's summary through its scene editor, creating the editor if needed.
        /// </summary>
        internal void ReplaceSceneSummary(SceneData scene, string summary)
        {
            ArgumentNullException.ThrowIfNull(scene);
            ArgumentNullException.ThrowIfNull(summary);

            bool createdSceneEditor;
            // An editor is opened for the scene if none exists, so the summary always passes
            // through the scene editor's own setter.
            var editor = GetOrCreateSceneEditor(scene, out createdSceneEditor);
            editor.SetSummaryFromExternalEditor(summary);
        }

        /// <summary>
        /// The first and last items of the contiguous block of tags that <paramref name="sourceIds"/>
        /// form within <paramref name="folder"/>.
        /// </summary>
        private static (ITagExplore First, ITagExplore Last) SiblingBlock(TagFolder folder, IReadOnlyList<Guid> sourceIds)
            => ContiguousSiblingBlock(folder.Items.Items, sourceIds);

        /// <summary>
        /// The first and last items of the contiguous block that <paramref name="ids"/> form within
        /// <paramref name="items"/>.
        /// </summary>
        private static (T First, T Last) ContiguousSiblingBlock<T>(IReadOnlyList<T> items, IReadOnlyList<Guid> ids)
            where T : Elvoro.Core.Support.Interfaces.BaseProperties.IUnique
        {
            // ContiguousBlockRange yields the start and end indexes of the block, and the items at
            // those two indexes are returned as the first and last members.
            var (start, end) = Elvoro.Core.Structures.Lists.UniqueListSearch.ContiguousBlockRange(items, ids);
            return (items[start], items[end]);
        }
    }
}
