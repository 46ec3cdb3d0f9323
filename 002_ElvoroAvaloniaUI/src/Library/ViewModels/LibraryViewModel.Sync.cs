using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AvaloniaUI.Library.ViewModels
{
    // SYNC: every Sync* method that rebuilds a library-navigator VM
    // collection from the Manager. The Reconcile* primitives are id-keyed
    // and reuse live VMs (preserving tree selection across a sync).
    public partial class LibraryViewModel : UndoableViewModelBase, IBackgroundNoteReferenceCatalog, IHistoryViewModel, IAmbientRendererSource, IEditorPanelReferenceCatalog, IReorderTarget, IFocusSceneSwitchHost
    {
        /// <summary>
        /// Reconciles an existing navigator child collection against a list of
        /// domain items. Reusing existing child VMs preserves expansion state
        /// and selection.
        ///
        /// <paramref name="reconcile"/> creates a fresh VM for null existing
        /// or updates the existing VM in place. Reconciliation is id-keyed, not
        /// positional, because timeline/filter shifts can re-order the
        /// domain collection; positional zip would pair the wrong VMs.
        /// </summary>
        private void SyncChildren<TItem>(
            ObservableCollection<LibraryNodeViewModel> children,
            IReadOnlyList<TItem> items,
            Func<TItem, LibraryNodeViewModel, LibraryNodeViewModel> reconcile)
            where TItem : IUnique
        {
            // ToDictionary throws on a repeated Id, so each child in the collection must have a
            // distinct Id before a sync runs.
            var existingById = children.ToDictionary(vm => vm.Id);
            var next = new List<LibraryNodeViewModel>(items.Count);
            foreach (var item in items)
            {
                // A miss leaves existing null, and the reconcile delegate then builds a fresh VM
                // for that item.
                existingById.TryGetValue(item.Id, out var existing);
                var vm = reconcile(item, existing);
                // A null result means the item is hidden or of an unknown kind. Its old VM is not
                // added to next, so RemoveStale drops it.
                if (vm != null) next.Add(vm);
            }
            // Stale VMs are removed before reordering, so ApplyOrder only deals with VMs that
            // stay.
            RemoveStale(children, next);
            ApplyOrder(children, next);
            // Both navigator properties are raised after every subtree sync, because the active
            // child list and the fallback target can change even when only a nested folder
            // changed.
            OnPropertyChanged(nameof(ActiveNavigatorChildren));
            OnPropertyChanged(nameof(NavigatorFallbackTargetId));
        }

        /// <summary>Seeds and tracks a VM that was just created during a
        /// subtree sync.</summary>
        private TVm SeedNew<TVm>(TVm vm) where TVm : LibraryNodeViewModel
        {
            SeedAndTrack(vm);
            return vm;
        }

        // INVARIANT: tag-folder children mirror the tag folder's domain Items
        // order, preserving user drag reordering — do not alphabetize here; sorting
        // for display is the navigator's concern.
        private void SyncTagFolderChildren(
            ObservableCollection<LibraryNodeViewModel> children,
            Elvoro.AppDomain.Library.Tags.TagManager.TagFolder folder)
        {
            SyncChildren(children, folder.Items.Items, ReconcileTagItem);
        }

        // INVARIANT: Reconcile* preserves the live VM instance for a kept id —
        // reusing the node with the same id is what keeps tree selection/expand
        // state alive across a data-driven sync.
        private LibraryNodeViewModel ReconcileTagItem(ITagExplore item, LibraryNodeViewModel existing)
        {
            switch (item)
            {
                case Elvoro.AppDomain.Library.Tags.TagManager.TagFolder folder:
                    if (existing is TagFolderNodeViewModel folderVm)
                    {
                        folderVm.Name = folder.Name;
                        // The recursion happens only when the folder VM is reused. A freshly
                        // seeded folder VM gets no child sync here.
                        SyncTagFolderChildren(folderVm.Children, folder);
                        return folderVm;
                    }
                    // If the existing VM has another type under the same id, a new VM replaces it
                    // and the old one is removed as stale.
                    return SeedNew(new TagFolderNodeViewModel(folder));
                case BaseTag tag:
                    if (existing is TagNodeViewModel tagVm)
                    {
                        tagVm.Name = tag.Name;
                        tagVm.ColorHex = tag.Color.BodyColor;
                        return tagVm;
                    }
                    return SeedNew(new TagNodeViewModel(tag));
            }
            return null;
        }

        /// <summary>Rebuilds the story-position section that the navigator
        /// renders under the library root. Keeps per-branch VMs in place across
        /// calls so expanded folders and selection survive a data-driven sync;
        /// only newly-added folders/items get fresh VMs.
        ///
        /// <para>On-screen and Off-screen scenes are filtered to the selected
        /// timeline; Potentials are shown unfiltered.</para></summary>
        internal void SyncStoryPositionSection()
        {
            // This must be set before any root is reconciled, because ReconcileSceneItem reads the
            // field during the recursive walk. A null value means no timeline is selected, and
            // filtering is then off everywhere.
            _activeTimelineSceneIds = SelectedTimeline != null
                ? _workspace.SceneDataIdsForTimeline(SelectedTimeline)
                : null;

            var children = _storyPositionGroup.Children;
            // The three roots are matched by the Guid of their domain SceneFolder id, so a root VM
            // keeps its expansion state for as long as that Manager root keeps its id.
            var existingByRootId = children.ToDictionary(vm => vm.Id);
            // The add order below sets the fixed display order: on-screen, off-screen, then
            // potentials.
            var next = new List<LibraryNodeViewModel>(3);
            // All three roots always show; each is backed by its canonical
            // LibraryManager root.
            next.Add(ReconcileSceneRoot(
                Manager.StoryScenePosition,
                OnScreenGroupName,
                isOnScreenRoot: true,
                isPotentialRoot: false,
                applyTimelineFilter: true,
                existing: existingByRootId.GetValueOrDefault(Manager.StoryScenePosition.Id.Value)));
            next.Add(ReconcileSceneRoot(
                Manager.OffScreenScenePosition,
                OffScreenGroupName,
                isOnScreenRoot: false,
                isPotentialRoot: false,
                applyTimelineFilter: true,
                existing: existingByRootId.GetValueOrDefault(Manager.OffScreenScenePosition.Id.Value)));
            // Potentials pass applyTimelineFilter false, so every scene under them shows whatever
            // timeline is selected.
            next.Add(ReconcileSceneRoot(
                Manager.PotentialScenePosition,
                PotentialsGroupName,
                isOnScreenRoot: false,
                isPotentialRoot: true,
                applyTimelineFilter: false,
                existing: existingByRootId.GetValueOrDefault(Manager.PotentialScenePosition.Id.Value)));

            RemoveStale(children, next);
            ApplyOrder(children, next);
        }

        private SceneFolderNodeViewModel ReconcileSceneRoot(
            SceneFolder root,
            string displayName,
            bool isOnScreenRoot,
            bool isPotentialRoot,
            bool applyTimelineFilter,
            LibraryNodeViewModel existing)
        {
            // A reused VM must be a scene root. An ordinary folder VM that shares the id is
            // replaced by a new root VM.
            if (existing is SceneFolderNodeViewModel existingRoot && existingRoot.IsSceneRoot)
            {
                existingRoot.Name = displayName;
                // The child sync runs only on the reuse path. A newly seeded root VM does not get
                // its children synced in this call.
                SyncSceneFolderChildren(existingRoot.Children, root, applyTimelineFilter);
                return existingRoot;
            }

            return SeedNew(new SceneFolderNodeViewModel(
                root,
                displayName,
                isOnScreenRoot,
                isPotentialRoot));
        }

        /// <summary>
        /// The roots are checked in order: on-screen, off-screen, then potentials. Null means the
        /// id is in none of the three trees.
        /// </summary>
        private SceneFolder FindOwningSceneRoot(Guid itemId)
        {
            if (SceneRootContains(Manager.StoryScenePosition, itemId)) return Manager.StoryScenePosition;
            if (SceneRootContains(Manager.OffScreenScenePosition, itemId)) return Manager.OffScreenScenePosition;
            if (SceneRootContains(Manager.PotentialScenePosition, itemId)) return Manager.PotentialScenePosition;
            return null;
        }

        private static bool SceneRootContains(SceneFolder root, Guid itemId)
        {
            // Each call walks the whole subtree twice, once for folders and once for scenes, so
            // the cost grows with the size of the tree.
            return root.Id.Value == itemId
                || root.GetAllOfType<SceneFolder>().Any(folder => folder.Id.Value == itemId)
                || root.GetAllOfType<SceneData>().Any(scene => scene.Id.Value == itemId);
        }

        private void SyncSceneFolderChildren(
            ObservableCollection<LibraryNodeViewModel> children,
            SceneFolder folder,
            bool applyTimelineFilter = true)
        {
            // The filter flag is captured in the lambda and passed down unchanged, so one root
            // keeps the same filtering through every nested level.
            SyncChildren(children, folder.Items.Items,
                (item, existing) => ReconcileSceneItem(item, existing, applyTimelineFilter));
        }

        private LibraryNodeViewModel ReconcileSceneItem(
            ISceneExplore item,
            LibraryNodeViewModel existing,
            bool applyTimelineFilter)
        {
            switch (item)
            {
                case SceneFolder folder:
                    if (existing is SceneFolderNodeViewModel folderVm)
                    {
                        folderVm.Name = folder.Name;
                    }
                    else
                    {
                        // A new folder VM gets no display-name override and is neither the
                        // on-screen root nor the potentials root.
                        folderVm = SeedNew(new SceneFolderNodeViewModel(folder, null, false, false));
                    }
                    // Children are synced before the emptiness check below, so the check sees the
                    // filtered result. For example, a folder whose three scenes are all outside
                    // the timeline ends up with 0 children and is hidden.
                    SyncSceneFolderChildren(folderVm.Children, folder, applyTimelineFilter);
                    // Timeline filter: drop a folder whose subtree leaves after
                    // filtering. Only when filtering is actually active, so a
                    // genuinely empty unfiltered folder still shows.
                    if (applyTimelineFilter && _activeTimelineSceneIds != null
                        && folderVm.Children.Count == 0) return null;
                    return folderVm;
                case SceneData scene:
                    // The membership check happens before reuse. A filtered-out scene returns null
                    // even when a VM exists, so its node is dropped while the timeline stays
                    // selected and comes back as a new VM later.
                    if (applyTimelineFilter && _activeTimelineSceneIds != null
                        && !_activeTimelineSceneIds.Contains(scene.Id)) return null;
                    if (existing is SceneNodeViewModel sceneVm)
                    {
                        sceneVm.Name = scene.Name;
                        return sceneVm;
                    }
                    return SeedNew(new SceneNodeViewModel(scene));
            }
            return null;
        }

        internal void SyncBackgroundNotesSection()
        {
            SyncBackgroundNoteFolderChildren(_backgroundNotesGroup.Children, Manager.BackgroundNoteRoot);
        }

        private void SyncBackgroundNoteFolderChildren(
            ObservableCollection<LibraryNodeViewModel> children,
            BackgroundNoteFolder folder)
        {
            SyncChildren(children, folder.Items.Items, ReconcileBackgroundNoteItem);
        }

        private LibraryNodeViewModel ReconcileBackgroundNoteItem(
            IBackgroundNoteExplore item,
            LibraryNodeViewModel existing)
        {
            switch (item)
            {
                case BackgroundNoteFolder folder:
                    if (existing is BackgroundNoteFolderNodeViewModel folderVm)
                    {
                        folderVm.Name = folder.Name;
                        SyncBackgroundNoteFolderChildren(folderVm.Children, folder);
                        return folderVm;
                    }
                    return SeedNew(new BackgroundNoteFolderNodeViewModel(folder));
                case BackgroundNote note:
                    if (existing is BackgroundNoteNodeViewModel noteVm)
                    {
                        // The node shows the note's Title, not a Name property.
                        noteVm.Name = note.Title;
                        return noteVm;
                    }
                    return SeedNew(new BackgroundNoteNodeViewModel(note));
            }
            return null;
        }

        /// <summary>Rebuilds the trait-tree section that the navigator renders
        /// under the library root. Mirrors SyncTagFolderChildren: the Traits
        /// section is backed directly by Manager.TraitRoot, and ordinary
        /// reconciliation creates only folders/trait-key rows that are
        /// missing.</summary>
        internal void SyncTraitKeysSection()
        {
            SyncTraitKeyFolderChildren(_traitKeysGroup.Children, Manager.TraitRoot);
        }

        private void SyncTraitKeyFolderChildren(
            ObservableCollection<LibraryNodeViewModel> children,
            TraitKeyFolder folder)
        {
            SyncChildren(children, folder.Items.Items, ReconcileTraitKeyItem);
        }

        private LibraryNodeViewModel ReconcileTraitKeyItem(
            ITraitKeyItem item,
            LibraryNodeViewModel existing)
        {
            switch (item)
            {
                case TraitKeyFolder folder:
                    if (existing is TraitKeyFolderNodeViewModel folderVm)
                    {
                        folderVm.Name = folder.Name;
                        SyncTraitKeyFolderChildren(folderVm.Children, folder);
                        return folderVm;
                    }
                    return SeedNew(new TraitKeyFolderNodeViewModel(folder));
                // The type is fully qualified, so this case matches the TraitKey from the
                // Tags.TagItems namespace.
                case Elvoro.AppDomain.Library.Tags.TagItems.TraitKey key:
                    if (existing is TraitKeyNodeViewModel keyVm)
                    {
                        keyVm.Name = key.Name;
                        return keyVm;
                    }
                    return SeedNew(new TraitKeyNodeViewModel(key));
            }
            return null;
        }
    }
}
