/*
 * Drives the library's trait filter and the upkeep of its root groups. Criterion rows are created,
 * watched and removed here, and each relevant change calls UpdateTraitFilterResults. That method
 * rebuilds the scope and target choices, indexes trait links, keeps only tags that match every
 * complete criterion, orders them and syncs the matching tag nodes into FilteredTagResults.
 * Presets are mirrored from the manager into rows, applied by rebuilding criterion rows from saved
 * ids, and saved or removed through commands run by Execute. The rest counts surviving references
 * to entities, restores recycled trait keys and folders, and builds or resyncs the ten top-level
 * groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Graph;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Map;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Project.Undo;
using Elvoro.AppDomain.Workspace;
using Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.AvaloniaUI.Library.ViewModels.Rows;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Commands.AppDomain.Beats;
using Elvoro.Commands.AppDomain.Library.Assets;
using Elvoro.Commands.AppDomain.Library.Graph;
using Elvoro.Commands.AppDomain.Library.Tags;
using Elvoro.Commands.AppDomain.Metrics;
using Elvoro.Commands.AppDomain.Outcomes;
using Elvoro.Commands.AppDomain.Recycle;
using Elvoro.Commands.AppDomain.Recycle.Library;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.VisualCore.Library.Graph;
using System.Text.Json;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures;

namespace Elvoro.AvaloniaUI.Library.ViewModels
{
    public partial class LibraryViewModel : UndoableViewModelBase, IBackgroundNoteReferenceCatalog, IHistoryViewModel, IAmbientRendererSource, IEditorPanelReferenceCatalog, IReorderTarget, IFocusSceneSwitchHost
    {
        private TraitFilterCriterionRowVm CreateTraitFilterCriterionRow()
        {
            // The variable is declared before construction so the remove callback can capture it.
            // The lambda reads row only when it is invoked, and by then the assignment below has
            // run.
            TraitFilterCriterionRowVm? row = null;
            row = new TraitFilterCriterionRowVm(() => RemoveTraitFilterCriterionRow(row!))
            {
                ScopeChoices = TraitFilterScopeChoices,
                TargetChoices = TraitFilterTargetChoices
            };
            // The handler attached here is detached again in RemoveTraitFilterCriterionRow,
            // ClearTraitFilter and ApplyTraitFilterPreset. The row is not added to FilterCriteria
            // here; callers add it.
            row.PropertyChanged += OnTraitFilterCriterionRowChanged;
            return row;
        }

        private void RemoveTraitFilterCriterionRow(TraitFilterCriterionRowVm row)
        {
            // Detaching first means the removed row can no longer start refreshes once it leaves
            // FilterCriteria.
            row.PropertyChanged -= OnTraitFilterCriterionRowChanged;
            FilterCriteria.Remove(row);
            UpdateTraitFilterResults();
        }

        private void OnTraitFilterCriterionRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only Scope and Target edits recompute results. Any other property the row raises is
            // ignored by this handler.
            if (e.PropertyName is nameof(TraitFilterCriterionRowVm.Scope) or nameof(TraitFilterCriterionRowVm.Target))
            {
                UpdateTraitFilterResults();
            }
        }

        [RelayCommand]
        private void ClearTraitFilter()
        {
            // Handlers are detached row by row before Clear, so cleared rows stop driving
            // refreshes.
            foreach (var criteriaRow in FilterCriteria)
            {
                criteriaRow.PropertyChanged -= OnTraitFilterCriterionRowChanged;
            }
            FilterCriteria.Clear();
            // The connectedness sort is reset too, so a cleared filter goes back to name ordering.
            SortTagsByConnectedness = false;
            UpdateTraitFilterResults();
        }

        internal void UpdateTraitFilterResults()
        {
            // These notifications and the CanExecute refresh run before the Roots guard, so bound
            // flags stay current even when the tree has not been built.
            OnPropertyChanged(nameof(IsTraitFilterActive));
            OnPropertyChanged(nameof(ActiveTraitFilterCriterionCount));
            OnPropertyChanged(nameof(ShowTraitFilterResults));
            OnPropertyChanged(nameof(IsShowingLibraryTree));
            SaveCurrentTraitFilterAsPresetCommand.NotifyCanExecuteChanged();
            // With no root groups yet, choices and results are left as they were. BuildRoots fills
            // Roots later.
            if (Roots.Count == 0)
            {
                return;
            }
            // Choices are rebuilt on every refresh and pushed to every row, so all rows share the
            // current lists of trait keys, folders and tags.
            TraitFilterScopeChoices = BuildTraitFilterScopeChoices();
            OnPropertyChanged(nameof(TraitFilterScopeChoices));
            TraitFilterTargetChoices = TagPeekChoice.BuildOrdered(Registry.Tags.Items);
            OnPropertyChanged(nameof(TraitFilterTargetChoices));
            foreach (var criteriaRow in FilterCriteria)
            {
                criteriaRow.ScopeChoices = TraitFilterScopeChoices;
                criteriaRow.TargetChoices = TraitFilterTargetChoices;
            }
            // OfType drops any row whose ToCriterion result is null or not a TraitFilterCriterion,
            // so incomplete rows do not take part in matching.
            var criteria = FilterCriteria.Select((TraitFilterCriterionRowVm row) =>
                row.ToCriterion()).OfType<TraitFilterCriterion>().ToList();
            // When no complete criterion remains, the result list is emptied rather than showing
            // every tag.
            if (criteria.Count == 0)
            {
                CollectionSync.SyncInPlace<LibraryNodeViewModel>(FilteredTagResults, Array.Empty<LibraryNodeViewModel>());
                return;
            }
            // A fresh link index is built from the manager and recycle bin on each refresh and
            // shared by matching and sorting.
            var links = new TraitLinkIndexService(Manager, RecycleBin).Index();
            // A tag is kept only when MatchesAll accepts it against the whole criteria list.
            var orderedTags = (from tag in Registry.Tags.Items
                               where TraitLinkFilterCalculator.MatchesAll(links, tag.Id.Value, criteria)
                               select tag);
            // Example: "gamma" with count 5, "Alpha" with count 3 and "beta" with count 3 come out
            // as gamma, Alpha, beta. With the flag off they come out as Alpha, beta, gamma. Both
            // orderings compare names case-insensitively in the current culture.
            orderedTags = SortTagsByConnectedness
                ? ((IEnumerable<BaseTag>)(from tag in orderedTags
                                          orderby links.ConnectednessCount(tag.Id.Value) descending
                                          select tag).ThenBy((BaseTag tag) => tag.Name, StringComparer.CurrentCultureIgnoreCase))
                : ((IEnumerable<BaseTag>)orderedTags.OrderBy((BaseTag tag) => tag.Name, StringComparer.CurrentCultureIgnoreCase));
            var matchingNodes = new List<LibraryNodeViewModel>();
            foreach (BaseTag match in orderedTags)
            {
                // Tags with no TagNodeViewModel in the tree are skipped, so results only ever hold
                // nodes that exist.
                LibraryNodeViewModel? tagNode = this.FindNode(match.Id.Value, typeof(TagNodeViewModel));
                if (tagNode != null)
                {
                    matchingNodes.Add(tagNode);
                }
            }
            // The existing FilteredTagResults instance is synced rather than replaced, so anything
            // bound to it keeps the same collection.
            CollectionSync.SyncInPlace<LibraryNodeViewModel>(FilteredTagResults, matchingNodes);
        }

        internal void RefreshFilterPresets()
        {
            // Presets and rows are matched by preset Guid. New presets get a row whose apply and
            // delete callbacks capture that preset.
            CollectionSync.ReconcileById<TraitFilterPreset, TraitFilterPresetRowVm, Guid>(FilterPresets, Manager.TraitFilterPresets.Presets, (TraitFilterPreset preset) => preset.Id, (TraitFilterPresetRowVm row) => row.Preset.Id, (TraitFilterPreset preset) => new TraitFilterPresetRowVm(preset, delegate
            {
                ApplyTraitFilterPreset(preset);
            }, delegate
            {
                DeleteTraitFilterPreset(preset);
            }));
            OnPropertyChanged(nameof(HasFilterPresets));
        }

        /// <summary>
        /// The command needs both a non-blank preset name and an active filter.
        /// UpdateTraitFilterResults re-queries it after every criteria change.
        /// </summary>
        private bool CanSaveCurrentTraitFilterAsPreset()
        {
            if (!string.IsNullOrWhiteSpace(TraitFilterPresetName))
            {
                return IsTraitFilterActive;
            }
            return false;
        }

        [RelayCommand(CanExecute = nameof(CanSaveCurrentTraitFilterAsPreset))]
        private void SaveCurrentTraitFilterAsPreset()
        {
            var criteria = FilterCriteria.Select((TraitFilterCriterionRowVm row) =>
                row.ToCriterion()).OfType<TraitFilterCriterion>().ToList();
            // Nothing is saved, and the typed name is kept, when no row yields a complete
            // criterion. Manager is passed as a lambda, so the command reads it when it runs.
            if (criteria.Count != 0)
            {
                Execute(new SaveTraitFilterPresetCommand(() => Manager, Guid.NewGuid(), TraitFilterPresetName, criteria, SortTagsByConnectedness));
                TraitFilterPresetName = string.Empty;
            }
        }

        private void ApplyTraitFilterPreset(TraitFilterPreset preset)
        {
            ArgumentNullException.ThrowIfNull(preset, "preset");
            // Existing rows are detached and dropped before the preset's rows are rebuilt.
            foreach (TraitFilterCriterionRowVm criteriaRow in FilterCriteria)
            {
                criteriaRow.PropertyChanged -= OnTraitFilterCriterionRowChanged;
            }
            FilterCriteria.Clear();
            // Saved ids are mapped back to the current choice objects. The choices are the ones
            // from the last refresh. ToDictionary throws if two choices share an id.
            var scopeById = TraitFilterScopeChoices.ToDictionary((TraitFilterScopeChoice choice) => choice.ScopeId);
            var targetById = TraitFilterTargetChoices.ToDictionary((TagPeekChoice choice) => choice.Id.Value);
            foreach (TraitFilterCriterion criterion in preset.Criteria)
            {
                TraitFilterCriterionRowVm row = CreateTraitFilterCriterionRow();
                // A scope id that is not among the current choices leaves the row's Scope null.
                row.Scope = scopeById.GetValueOrDefault(criterion.ScopeId);
                TraitFilterCriterionRowVm traitFilterCriterionRowVm = row;
                Guid value;
                TagPeekChoice? target;
                // A criterion without a target tag id gets a null Target. An id with no current
                // tag choice also ends up null through GetValueOrDefault.
                if (!criterion.TargetTagId.HasValue)
                {
                    target = null;
                }
                else
                {
                    value = criterion.TargetTagId.GetValueOrDefault();
                    target = targetById.GetValueOrDefault(value);
                }
                traitFilterCriterionRowVm.Target = target;
                FilterCriteria.Add(row);
            }
            // Setting the sort flag and then running one final refresh means the results reflect
            // the complete preset once every row is in place.
            SortTagsByConnectedness = preset.SortByConnectedness;
            UpdateTraitFilterResults();
        }

        private void DeleteTraitFilterPreset(TraitFilterPreset preset)
        {
            ArgumentNullException.ThrowIfNull(preset, "preset");
            // Deletion goes through a command run by Execute, like saving does.
            Execute(new RemoveTraitFilterPresetCommand(() => Manager, preset.Id));
        }

        private IReadOnlyList<TraitFilterScopeChoice> BuildTraitFilterScopeChoices()
        {
            List<TraitFilterScopeChoice> result = new List<TraitFilterScopeChoice>();
            // Collection starts at the trait root with an empty ancestor path, so top-level
            // entries have no ancestors.
            CollectTraitFilterScopeChoices(Manager.TraitRoot, Array.Empty<string>(), result);
            return result;
        }

        /// <summary>
        /// Walks the tree depth-first, adding each folder before its contents. Example: a root
        /// holding folder "Body" that contains key "Height" yields (Body, folder, []) and then
        /// (Height, key, ["Body"]). Items that are neither a TraitKey nor a TraitKeyFolder are
        /// skipped. Each child level gets a new path array, so sibling folders do not share a
        /// mutated list.
        /// </summary>
        private static void CollectTraitFilterScopeChoices(TraitKeyFolder folder, IReadOnlyList<string> ancestorFolderNames, List<TraitFilterScopeChoice> choices)
        {
            foreach (ITraitKeyItem item in folder.Items.Items)
            {
                if (item is TraitKey key)
                {
                    choices.Add(new TraitFilterScopeChoice(key.Id.Value, IsFolder: false, key.Name, ancestorFolderNames));
                    continue;
                }
                if (!(item is TraitKeyFolder child))
                {
                    continue;
                }
                choices.Add(new TraitFilterScopeChoice(child.Id.Value, IsFolder: true, child.Name, ancestorFolderNames));
                CollectTraitFilterScopeChoices(child, ancestorFolderNames.Concat(new string[1] { child.Name }).ToArray(), choices);
            }
        }

        internal bool HasRestorableTraitKeyReferences(TraitKeyId keyId)
        {
            // Any reference counted across the manager, recycle bin or undo history makes the key
            // restorable.
            return LibraryTraitKeyReferenceScrub.CountReferences(Manager, [keyId], RecycleBin, _undoHistory) > 0;
        }

        internal bool HasPersistedTagReferences(TagId tagId)
        {
            // A tag counts as referenced if either scrub finds one. The annotation count runs only
            // when the workspace tag count is zero, and each count resolves the workspaces again.
            return WorkspaceTagReferenceScrub.CountReferences(_resolveAllWorkspaces(), Manager, _map, [tagId], RecycleBin, _undoHistory) > 0 ||
                AnnotationReferenceScrub.CountReferences(_resolveAllWorkspaces(), Manager, [tagId], Array.Empty<BackgroundNoteId>(), RecycleBin, _undoHistory) > 0;
        }

        internal bool HasRestorableMarkerReferences(MarkerId markerId)
        {
            return WorkspaceMarkerReferenceScrub.CountReferences(_resolveAllWorkspaces(), markerId, RecycleBin, _undoHistory) > 0;
        }

        internal bool HasRestorableMetricReferences(MetricKeyId metricKeyId)
        {
            return WorkspaceMetricValueScrub.CountReferences(Manager.MetricRegistry, _resolveAllWorkspaces(), metricKeyId, RecycleBin, _undoHistory) > 0;
        }

        internal bool HasRestorableOutcomeReferences(OutcomeId outcomeId)
        {
            return WorkspaceOutcomeReferenceScrub.CountReferences(_resolveAllWorkspaces(), [outcomeId], RecycleBin, _undoHistory) > 0;
        }

        internal void NotifyDivertedToRecycleBin(RecycleCustodyReceipt receipt)
        {
            // If StatusNotifications is null, no message is shown. The text names the entity kind
            // carried by the receipt.
            StatusNotifications?.Notify("That " + receipt.EntityKind + " is still in use. Moved to the recycle bin instead of deleting it.");
        }

        [RelayCommand]
        private void RestoreTraitKeyToRoot(Guid keyId)
        {
            // Only a trait key currently held in the recycle bin is restored. Any other id does
            // nothing.
            TraitKey? traitKey = RecycledTraitKey(keyId);
            if (traitKey != null)
            {
                // The key is restored under the trait root. Both the trait key and recycle bin
                // sections are resynced afterwards, since the key leaves one and enters the other.
                ExecuteTargeted(new UnRecycleTraitKeyCommand(Manager, RecycleBin, Manager.TraitRoot, null, new[] { traitKey }), delegate
                {
                    SyncTraitKeysSection();
                    SyncRecycleBinSection();
                });
            }
        }

        /// <summary>
        /// Maps a drop target to a folder: the trait keys group gives the root, a folder node gives
        /// its folder, and a key node gives the folder that contains the key. Anything else gives
        /// null.
        /// </summary>
        private TraitKeyFolder? ResolveTraitKeyRestoreFolder(Guid targetNodeId)
        {
            if (targetNodeId == TraitKeysGroupId)
            {
                return Manager.TraitRoot;
            }
            if (this.FindNode(targetNodeId) is TraitKeyFolderNodeViewModel folderTarget)
            {
                return folderTarget.Folder;
            }
            if (!(this.FindNode(targetNodeId) is TraitKeyNodeViewModel leafTarget))
            {
                return null;
            }
            return Manager.FindContainingTraitKeyFolder(leafTarget.Key.Id);
        }

        private TraitKey? RecycledTraitKey(Guid keyId)
        {
            return this.RecycledItem<TraitKey>(keyId);
        }

        [RelayCommand]
        private void RestoreTraitKeyFolderToOriginal(Guid folderId)
        {
            // The same check the UI can query is repeated here, so the command is never run when
            // the original parent is gone.
            if (!CanRestoreTraitKeyFolderToOriginal(folderId))
            {
                return;
            }
            Elvoro.Commands.AppDomain.Recycle.Library.UnRecycleTraitKeyFolderCommand cmd = new Elvoro.Commands.AppDomain.Recycle.Library.UnRecycleTraitKeyFolderCommand(
                Manager,
                RecycleBin,
                new TraitKeyFolderId(folderId),
                null,
                null);
            ExecuteTargeted(cmd, delegate
            {
                SyncTraitKeysSection();
                SyncRecycleBinSection();
            });
        }

        public bool CanRestoreTraitKeyFolderToOriginal(Guid folderId)
        {
            // Restoring needs a placement receipt of kind TraitKeyFolder. It is allowed only while
            // the folder's original parent still exists in the manager.
            RecycledPlacementReceipt? receipt = RecycledPlacementReceiptFor(folderId, RecycledItemKind.TraitKeyFolder);
            if (receipt == null)
            {
                return false;
            }
            return Manager.FindTraitKeyFolder(new TraitKeyFolderId(receipt.OriginalParentId)) != null;
        }

        private void BuildRoots()
        {
            // A full rebuild discards all root nodes. The group fields and BinGroup are replaced
            // with new nodes.
            Roots.Clear();
            _tagsGroup = BuildTagsGroup();
            _storyPositionGroup = BuildStoryPositionGroup();
            _backgroundNotesGroup = BuildBackgroundNotesGroup();
            _traitKeysGroup = BuildTraitKeysGroup();
            _assetsGroup = BuildAssetsGroup();
            _iconsGroup = BuildIconsGroup();
            BinGroup = BuildRecycleBinGroup();
            _metricsGroup = BuildMetricsGroup();
            _markersGroup = BuildMarkersGroup();
            _outcomesGroup = BuildOutcomesGroup();
            // The array order is the order the groups appear in Roots. Each group is seeded and
            // tracked before it is added.
            GroupNodeViewModel[] featuredGroups = new GroupNodeViewModel[10] { _tagsGroup, _storyPositionGroup, _backgroundNotesGroup, _traitKeysGroup, _assetsGroup, _iconsGroup, BinGroup, _metricsGroup, _markersGroup, _outcomesGroup };
            GroupNodeViewModel[] array = featuredGroups;
            foreach (GroupNodeViewModel group in array)
            {
                SeedAndTrack(group);
                Roots.Add(group);
            }
            // The story position section is synced only after every group has been added to Roots.
            SyncStoryPositionSection();
            this.RefreshFolderIconImages();
            BuildCategories();
        }

        /// <summary>
        /// Unlike BuildRoots, this resyncs each existing group's children, so the group node
        /// instances themselves stay the same.
        /// </summary>
        internal void RebuildAllGroupsInPlace()
        {
            SyncTagsSection();
            SyncStoryPositionSection();
            SyncBackgroundNotesSection();
            SyncTraitKeysSection();
            SyncAssetsSection();
            SyncIconsSection();
            SyncRecycleBinSection();
            SyncMetricsSection();
            SyncMarkersSection();
            SyncOutcomesSection();
        }

        /// <summary>
        /// Reuses an existing TagTypeNodeViewModel by refreshing its name, color and folder
        /// children. Otherwise it seeds a new node for the tag type.
        /// </summary>
        internal void SyncTagsSection() => this.SyncChildren(_tagsGroup.Children, Manager.Tags.Items, (tagType, existing) =>
        {
            if (existing is TagTypeNodeViewModel tagTypeNodeViewModel)
            {
                tagTypeNodeViewModel.Name = tagType.Type.Name;
                tagTypeNodeViewModel.ColorHex = tagType.Type.Color.BodyColor;
                SyncTagFolderChildren(tagTypeNodeViewModel.Children, tagType);
                return tagTypeNodeViewModel;
            }
            return this.SeedNew(new TagTypeNodeViewModel(tagType.Type, tagType));
        });
    }
}
