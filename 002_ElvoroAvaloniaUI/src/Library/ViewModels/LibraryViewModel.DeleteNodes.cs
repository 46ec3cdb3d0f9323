/*
 * Recycles selected library nodes as one undoable delete and then queues some of them for
 * permanent destruction. DeleteNodes first drops background notes and folders already covered by a
 * selected folder. It then sums the recycle impact and retires scene placements. Next it builds
 * recycle commands, batching same-kind ids into one command per kind, and runs them with a
 * composed toast message. DestructionMarkIdsFor picks the ids to mark, and only these reach the
 * deferred-destruction prompt.
 */
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Elvoro.AppDomain.FileExplorer;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Project;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Definitions;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.Commands.AppDomain.Library;
using Elvoro.Commands.AppDomain.Library.Tags;
using Elvoro.Commands.AppDomain.Project;
using Elvoro.Commands.AppDomain.Recycle;
using Elvoro.Commands.AppDomain.Recycle.Library;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;

namespace Elvoro.AvaloniaUI.Library.ViewModels
{
    public partial class LibraryViewModel : UndoableViewModelBase, IBackgroundNoteReferenceCatalog, IHistoryViewModel, IAmbientRendererSource, IEditorPanelReferenceCatalog, IReorderTarget, IFocusSceneSwitchHost
    {
        /// <summary>
        /// Picks the label of the node's underlying domain item (tag, scene, key, folder or asset),
        /// so the name comes from the model rather than the tree row. Any node type not listed
        /// falls back to node.Name.
        /// </summary>
        private static String DeletedNodeDisplayName(LibraryNodeViewModel node)
        {
            return node switch
            {
                TagNodeViewModel t => t.Tag.Name,
                TagTypeNodeViewModel tt => tt.TagType.Name,
                TraitKeyNodeViewModel tn => tn.Key.Name,
                TraitKeyFolderNodeViewModel tf => tf.Folder.Name,
                SceneNodeViewModel sn => sn.Scene.Name,
                SceneFolderNodeViewModel sf => sf.Folder.Name,
                MetricKeyNodeViewModel mt => mt.Key.Name,
                MarkerNodeViewModel mk => mk.Key.Name,
                OutcomeNodeViewModel ou => ou.Key.Name,
                RecycledTagNodeViewModel rt => rt.Tag.Name,
                RecycledTagTypeNodeViewModel rtt => rtt.TagType.Name,
                RecycledTagFolderNodeViewModel rf => rf.Folder.Name,
                RecycledTraitKeyNodeViewModel rtn => rtn.Key.Name,
                RecycledTraitKeyFolderNodeViewModel rtf => rtf.Folder.Name,
                RecycledSceneNodeViewModel rsn => rsn.Scene.Name,
                RecycledSceneFolderNodeViewModel rsf => rsf.Folder.Name,
                RecycledLibraryDefinitionFolderNodeViewModel rdf => rdf.Folder.Name,
                RecycledMetricKeyNodeViewModel rmt => rmt.Key.Name,
                RecycledMarkerNodeViewModel rmk => rmk.Key.Name,
                RecycledOutcomeNodeViewModel rou => rou.Key.Name,
                RecycledAssetNodeViewModel ra => ra.Asset.DisplayLabel,
                RecycledBackgroundNoteFolderNodeViewModel rbnf => rbnf.Folder.Name,
                RecycledAssetFolderNodeViewModel raf => raf.Folder.Name,
                _ => node.Name,
            };
        }

        /// <summary>
        /// Deletes one or more library nodes. A single delete keeps its own
        /// description; a multi-select batch is described as such.
        /// </summary>
        [RelayCommand]
        private async Task DeleteNodes(IReadOnlyList<LibraryNodeViewModel> nodes)
        {
            // Collapsing first keeps a selected folder's contents from also being recycled as
            // separate targets alongside the folder.
            var targets = CollapseBackgroundNoteDeleteTargets(nodes);

            // The impact is summed before anything is recycled, so it describes the state the user
            // saw. Only deletable targets count, and with none it stays
            // RecycleImpactSummary.Empty.
            var impact = targets
                .Where(CanDelete)
                .Select(BuildRecycleImpactSummary)
                .Aggregate(RecycleImpactSummary.Empty, (running, next) => running.MergeWith(next));

            // Scene placements are retired before the recycle commands run; if that
            // fails, nothing is recycled.
            var affectedSceneIds = targets.SelectMany(RecycleAffectedSceneIds).Distinct().ToList();
            if (affectedSceneIds.Count > 0 && !RetireScenePlacements(affectedSceneIds))
            {
                // An early return here also skips building the commands and marking anything for
                // destruction.
                return;
            }

            // The command count can be smaller than the target count, because tags, tag types,
            // trait keys, notes and assets each collapse into one command per kind.
            var commands = CollectDeleteCommands(targets);
            if (commands.Count > 0)
            {
                // A lone command runs as it is; two or more are wrapped so that ExecuteDelete
                // receives a single command.
                Command command = commands.Count == 1
                    ? commands[0]
                    : new BatchCommand(commands);
                // The description counts targets, not commands. For example, three selected tags
                // yield one RecycleTagCommand but still read "Move 3 items to the Recycle Bin".
                string actionDescription = targets.Count == 1
                    ? DescribeSingleNodeDelete(targets[0])
                    : $"Move {targets.Count} items to the Recycle Bin";
                ExecuteDelete(command, ComposeRecycleToastMessage(actionDescription, impact));
            }

            // This runs after the recycle step, and it runs even when no recycle command was
            // built. Distinct stops an id reached through two targets from being marked twice.
            var markIds = targets.SelectMany(DestructionMarkIdsFor).Distinct().ToList();
            if (markIds.Count > 0)
            {
                await MarkForDeferredDestruction(markIds,
                    "Permanently delete?",
                    "Permanently delete");
            }
        }

        /// <summary>
        /// Selecting a background note folder together with notes/folders it holds
        /// deletes once, on the folder: the covered ids are dropped from the targets.
        /// </summary>
        private static IReadOnlyList<LibraryNodeViewModel> CollapseBackgroundNoteDeleteTargets(
            IReadOnlyList<LibraryNodeViewModel> nodes)
        {
            // Ids are stored as raw Guid values so they can be compared directly with
            // LibraryNodeViewModel.Id.
            var coveredIds = new HashSet<Guid>();
            // Covered ids are gathered from every selected background note folder, so a nested
            // folder and its notes are dropped as well.
            foreach (var folderNode in nodes.OfType<BackgroundNoteFolderNodeViewModel>())
            {
                coveredIds.UnionWith(folderNode.Folder.GetAllOfType<BackgroundNoteFolder>()
                    .Select(folder => folder.Id.Value));
                coveredIds.UnionWith(folderNode.Folder.GetAllOfType<BackgroundNote>()
                    .Select(note => note.Id.Value));
            }

            // With no folder selected, the input list is returned unchanged rather than copied.
            return coveredIds.Count == 0
                ? nodes
                : nodes.Where(node => !coveredIds.Contains(node.Id)).ToList();
        }

        /// <summary>
        /// Nodes of the five batched kinds are collected by id. Any other node gets its own command
        /// from BuildDeleteCommand. For example, two tags and one scene give the scene's command
        /// first, then one RecycleTagCommand holding both tag ids.
        /// </summary>
        private List<Command> CollectDeleteCommands(IReadOnlyList<LibraryNodeViewModel> nodes)
        {
            var commands = new List<Command>();
            var batchedTagIds = new List<TagId>();
            var batchedTagTypeIds = new List<TagTypeId>();
            var batchedTraitKeyIds = new List<TraitKeyId>();
            var batchedBackgroundNoteIds = new List<BackgroundNoteId>();
            var batchedAssetIds = new List<AssetId>();

            foreach (LibraryNodeViewModel node in nodes)
            {
                if (node is TagNodeViewModel tag)
                {
                    batchedTagIds.Add(tag.Tag.Id);
                    // Each continue stops a batched node from also reaching BuildDeleteCommand,
                    // which would recycle it twice.
                    continue;
                }

                if (node is TagTypeNodeViewModel tagType)
                {
                    batchedTagTypeIds.Add(tagType.TagType.Id);
                    continue;
                }

                if (node is TraitKeyNodeViewModel traitKey)
                {
                    batchedTraitKeyIds.Add(traitKey.Key.Id);
                    continue;
                }

                if (node is BackgroundNoteNodeViewModel backgroundNote)
                {
                    batchedBackgroundNoteIds.Add(backgroundNote.Note.Id);
                    continue;
                }

                if (node is AssetNodeViewModel asset)
                {
                    batchedAssetIds.Add(asset.Asset.Id);
                    continue;
                }

                // A node for which BuildDeleteCommand returns null adds no command, so it is left
                // out without any message.
                Command? command = BuildDeleteCommand(node);
                if (command is not null)
                {
                    commands.Add(command);
                }
            }

            if (batchedTagIds.Count > 0)
            {
                // The command gets accessors rather than values, so it reads Manager and
                // RecycleBin each time it calls them instead of keeping them from construction.
                commands.Add(new RecycleTagCommand(() => Manager, () => RecycleBin, batchedTagIds));
            }

            if (batchedTagTypeIds.Count > 0)
            {
                commands.Add(new RecycleTagTypeCommand(() => Manager, () => RecycleBin, batchedTagTypeIds));
            }

            if (batchedTraitKeyIds.Count > 0)
            {
                commands.Add(new RecycleTraitKeyCommand(() => Manager, () => RecycleBin, batchedTraitKeyIds));
            }

            if (batchedBackgroundNoteIds.Count > 0)
            {
                commands.Add(new RecycleBackgroundNoteCommand(() => Manager, () => RecycleBin, batchedBackgroundNoteIds));
            }

            if (batchedAssetIds.Count > 0)
            {
                commands.Add(new RecycleImageAssetCommand(() => Manager, () => RecycleBin, batchedAssetIds));
            }

            // Order in the list: the per-node commands in selection order, then the batches for
            // tags, tag types, trait keys, background notes and assets.
            return commands;
        }
    }
}
