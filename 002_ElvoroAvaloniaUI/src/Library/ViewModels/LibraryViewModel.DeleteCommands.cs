/*
 * Turns a Library tree row into the command or marking that removes it. For a live row,
 * BuildDeleteCommand picks a recycle command by row type, or returns null for built-in roots and
 * rows with no containing folder. Metric, Marker and Outcome rows go through
 * BuildDefinitionDelete, which batches a placement strip with the registry removal. For recycled
 * rows, DestructionMarkIdsFor gathers the ids to stamp. MarkForDeferredDestruction builds a
 * cascade-purge command only to preview counts, asks for confirmation, then marks those ids in the
 * recycle bin. None of these methods runs a command; the built ones are returned to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using FluentAvalonia.UI.Controls;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Project.Undo;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Definitions;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.Commands.AppDomain.Beats;
using Elvoro.Commands.AppDomain.Library.Background;
using Elvoro.Commands.AppDomain.Library.Definitions;
using Elvoro.Commands.AppDomain.Metrics;
using Elvoro.Commands.AppDomain.Outcomes;
using Elvoro.Commands.AppDomain.Recycle.Library;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

// Library ViewModel
public partial class LibraryViewModel : UndoableViewModelBase, IBackgroundNoteReferenceCatalog, IHistoryViewModel, IAmbientRendererSource, IEditorPanelReferenceCatalog, IReorderTarget, IFocusSceneSwitchHost
{
    // Per-node Delete: the matching recycle command for an active-tree node. Recycled
    // items stay recoverable; the destructive purge is separate.
    private Command? BuildDeleteCommand(LibraryNodeViewModel node)
    {
        // Cases are tried in order and the first match wins, so any RecycledNodeViewModel returns
        // null before a later case is tried. A null result means the row offers no Delete.
        switch (node)
        {
            case RecycledNodeViewModel:
                return null;
            case TagNodeViewModel tag:
                // Some recycle commands take lambdas that read Manager and RecycleBin when they
                // are called. Others, like the tag type one below, take the instances held when
                // the command is built.
                return new RecycleTagCommand(() => Manager, () => RecycleBin, [tag.Tag.Id]);
            case TagFolderNodeViewModel tagFolder:
                // Root tag folders are structural built-ins and can't be recycled.
                if (Manager.FindOwningRoot(tagFolder.Folder.Id.Value) is null)
                {
                    return null;
                }
                // A tag folder needs both an owning root and a containing folder. If either lookup
                // fails, the row gets no command.
                if (Manager.FindContainingFolder(tagFolder.Folder.Id.Value) is null)
                {
                    return null;
                }
                return new RecycleTagFolderCommand(() => Manager, () => RecycleBin, tagFolder.Folder.Id);
            case TagTypeNodeViewModel tagType:
                // The single tag type is wrapped in a one-element collection, as tag, trait key,
                // note and asset ids are.
                return new RecycleTagTypeCommand(Manager, RecycleBin, [tagType.TagType]);
            case TraitKeyNodeViewModel traitKey:
                return new RecycleTraitKeyCommand(Manager, RecycleBin, [traitKey.Key]);
            case TraitKeyFolderNodeViewModel traitFolder:
                // The canonical Trait Keys Root is a structural built-in and can't be recycled.
                return Manager.FindContainingTraitKeyFolder(traitFolder.Folder.Id) is null
                    ? null
                    : new RecycleTraitKeyFolderCommand(Manager, RecycleBin, traitFolder.Folder);
            case SceneNodeViewModel scene:
                return new RecycleSceneCommand(Manager, RecycleBin, scene.Scene);
            case SceneFolderNodeViewModel sceneFolder:
                // A scene root is refused outright before the containing-folder lookup. Either
                // check alone is enough to yield null.
                if (sceneFolder.IsSceneRoot)
                {
                    return null;
                }
                return Manager.FindContainingSceneFolder(sceneFolder.Folder.Id.Value) is null
                    ? null
                    : new RecycleSceneFolderCommand(Manager, RecycleBin, sceneFolder.Folder);
            case BackgroundNoteNodeViewModel note:
                return new RecycleBackgroundNoteCommand(() => Manager, () => RecycleBin, [note.Note.Id]);
            case BackgroundNoteFolderNodeViewModel noteFolder:
                // As with asset and trait key folders, a folder with no containing folder is
                // treated as top-level and gets no command.
                return Manager.FindContainingBackgroundNoteFolder(noteFolder.Folder.Id.Value) is null
                    ? null
                    : new RecycleBackgroundNoteFolderCommand(() => Manager, () => RecycleBin, noteFolder.Folder.Id);
            case AssetFolderNodeViewModel assetFolder:
                return Manager.FindContainingAssetFolder(assetFolder.Folder.Id.Value) is null
                    ? null
                    : new RecycleAssetFolderCommand(Manager, RecycleBin, assetFolder.Folder);
            case AssetNodeViewModel asset:
                return new RecycleImageAssetCommand(() => Manager, () => RecycleBin, [asset.Asset.Id]);
            // Unlike the other folder cases, no containing-folder lookup is made here, so every
            // definition folder row gets a recycle command.
            case LibraryDefinitionFolderNodeViewModel definitionFolder:
                // A direct Delete on a definition folder row recycles the folder outright.
                return new RecycleLibraryDefinitionFolderCommand(Manager, RecycleBin, definitionFolder.Folder.Id);
            case MetricKeyNodeViewModel:
            case MarkerNodeViewModel:
            case OutcomeNodeViewModel:
                // Definition rows are retired: strip the placement, then remove the definition.
                return BuildDefinitionDelete(node);
            // Any row type not listed gets no command.
            default:
                return null;
        }
    }

    // Direct-delete retire for one Metric / Marker / Outcome row — placement-strip then
    // definition-remove as a single atomic batch.
    private Command? BuildDefinitionDelete(LibraryNodeViewModel node)
    {
        // If DefinitionKindFor yields null, the row gets no command and no folder lookup is made.
        var kind = DefinitionKindFor(node);
        if (kind is null)
        {
            return null;
        }
        // The placement strip needs the folder holding this row. A row found in no folder gets no
        // command at all, rather than a removal that leaves its placement behind.
        var folder = Manager.FindContainingDefinitionFolder(node.Id);
        if (folder is null)
        {
            return null;
        }
        Command remove;
        switch (node)
        {
            case MetricKeyNodeViewModel metric:
                // Each remove command reads its registry and the bin through lambdas, so it works
                // on whatever Manager holds when it runs.
                remove = new RemoveMetricCommand(() => Manager.MetricRegistry, () => RecycleBin, metric.Key.Id);
                break;
            case MarkerNodeViewModel marker:
                remove = new RemoveMarkerCommand(() => Manager.MarkerRegistry, () => RecycleBin, marker.Key.Id);
                break;
            case OutcomeNodeViewModel outcome:
                remove = new RemoveOutcomeCommand(() => Manager.OutcomeRegistry, () => RecycleBin, outcome.Key.Id);
                break;
            default:
                // Metric, Marker and Outcome rows from BuildDeleteCommand never reach this branch.
                // Another row type that passes the kind check throws here.
                throw new ArgumentOutOfRangeException(nameof(node), node.GetType().Name, null);
        }
        // The placement is stripped first and the definition removed second. Both go in one
        // BatchCommand so they act as a single step.
        return new BatchCommand(
        [
            new RemoveLibraryDefinitionPlacementCommand(Manager, folder.Id, node.Id),
            remove,
        ]);
    }

    // Builds the shared cascade-purge command.
    private CascadePurgeRecyclablesCommand BuildPurgeCommand(IReadOnlyList<Guid> ids)
    {
        // Manager, the metric registry and the bin are passed as getters. The map and the
        // corkboard come from resolvers whose names allow null, and the undo history is passed in
        // as is.
        return new CascadePurgeRecyclablesCommand(
            _resolveAllWorkspaces,
            () => Manager, () => Manager.MetricRegistry, () => RecycleBin,
            ids, ResolveMapOrNull(), _undoHistory, ResolveCorkboardOrNull());
    }

    // The destructive-confirm bridge for the logic-only sweeps. Counts the live images, scene
    // placements, and potential links the purge would remove, prompts, and on confirm stamps
    // every item for final erase. Returns whether the act proceeded.
    private async Task<bool> MarkForDeferredDestruction(IReadOnlyList<Guid> ids, string title, string confirmLabel)
    {
        // An empty id list returns false at once, with no prompt, no marking and no refresh.
        if (ids.Count == 0)
        {
            return false;
        }
        // A command used only to preview the counts.
        CascadePurgeRecyclablesCommand peek = BuildPurgeCommand(ids);
        // Each preview count becomes a sentence only when it is nonzero. For example, 1 gives " It
        // will also remove 1 image use.", 3 gives "3 image uses", and 0 adds nothing to the body.
        int imageUses = peek.PreviewImageAssetUseCount();
        string imageClause = imageUses == 0
            ? string.Empty
            : $" It will also remove {imageUses} image {(imageUses == 1 ? "use" : "uses")}.";
        int placementCards = peek.PreviewWorkspacePlacementCount();
        string placementClause = placementCards == 0
            ? string.Empty
            : $" It will also remove {placementCards} Workspace {(placementCards == 1 ? "card" : "cards")}.";
        int potentialLinkCount = peek.PreviewPotentialLinkCount();
        string potentialLinkClause = potentialLinkCount == 0
            ? string.Empty
            : $" It will also remove {potentialLinkCount} potential {(potentialLinkCount == 1 ? "link" : "links")}.";
        // Only visible rows are counted; placement receipts in the bin are left out.
        int rowCount = CountVisibleRows(ids);
        // When no DestructiveConfirm delegate is set, there is no prompt and the marking goes
        // ahead as if confirmed.
        if (DestructiveConfirm is { } confirm)
        {
            // The clauses are joined in a fixed order: images, then Workspace cards, then
            // potential links.
            bool ok = await confirm(title,
                PurgeCompletionReceipt.BuildConfirmBody(rowCount,
                    imageClause + placementClause + potentialLinkClause), confirmLabel);
            if (!ok)
            {
                return false;
            }
        }
        // Marking happens only after the prompt is accepted or skipped. Refresh then rebuilds the
        // tree so marked rows show their new state, before the warning is posted.
        RecycleBin.MarkForDestruction(ids);
        Refresh();
        // The null-conditional call means a missing StatusNotifications skips the receipt, but the
        // method still returns true.
        StatusNotifications?.Warn(PurgeCompletionReceipt.BuildMarkedReceipt(rowCount));
        return true;
    }

    // The visible-row count for a set of mark ids — bin items matching the ids, placement
    // receipts excluded.
    private int CountVisibleRows(IReadOnlyList<Guid> ids)
    {
        // A HashSet gives a constant-time lookup for each bin item, and duplicate ids in the input
        // are counted once.
        var idSet = ids.ToHashSet();
        // For example, if the ids are a scene and its placement receipt, and both are in the bin,
        // the count is 1.
        return RecycleBin.Items.Items.Count(item => idSet.Contains(item.Id) && item is not RecycledPlacementReceipt);
    }

    // Maps a recycled row to the ids its destruction has to stamp — the row's own id plus any
    // placement receipt, or the whole subtree for folders. Any other row yields no ids.
    private static IReadOnlyList<Guid> DestructionMarkIdsFor(LibraryNodeViewModel node)
    {
        // A node type that is not listed falls to the default and yields an empty list.
        switch (node)
        {
            case RecycledTagNodeViewModel tag: // The tag + its receipt, if any
            {
                // Tag, note, metric, marker and outcome rows may have no receipt, so the receipt
                // id is added only when one exists.
                var masks = new List<Guid> { tag.Tag.Id.Value };
                var receipt = tag.Receipt;
                if (receipt is not null)
                {
                    masks.Add(receipt.Id);
                }
                return masks;
            }
            case RecycledTagFolderNodeViewModel tagFolder:
                // Folder rows delegate to their own helper, which collects the subtree ids
                // together with receipt ids.
                return tagFolder.SubtreeAndReceiptIds();
            case RecycledTagTypeNodeViewModel tagType:// The whole file group
                // A recycled tag type contributes every bin id in its group rather than a single
                // id.
                return tagType.GroupedBinIds();
            case RecycledTraitKeyNodeViewModel traitKey:
                // A recycled trait key contributes only its own id, with no receipt id.
                return [traitKey.Key.Id.Value];
            case RecycledTraitKeyFolderNodeViewModel traitFolder:
                return traitFolder.SubtreeAndReceiptIds();
            case RecycledSceneNodeViewModel scene:// The Scene id + its placement receipt
                // Scene, asset, note folder, asset folder and definition folder rows read
                // Receipt.Id with no null check.
                return [scene.Scene.Id.Value, scene.Receipt.Id];
            case RecycledSceneFolderNodeViewModel sceneFolder:
                return sceneFolder.SubtreeAndReceiptIds();
            case RecycledBackgroundNoteNodeViewModel note: // The note + its placement receipt, if any
            {
                var masks = new List<Guid> { note.Note.Id.Value };
                var placementReceipt = note.Receipt;
                if (placementReceipt is not null)
                {
                    masks.Add(placementReceipt.Id);
                }
                return masks;
            }
            case RecycledAssetNodeViewModel asset:
                return [asset.Asset.Id.Value, asset.Receipt.Id];
            case RecycledBackgroundNoteFolderNodeViewModel noteFolder:
                return [noteFolder.Folder.Id.Value, noteFolder.Receipt.Id];
            case RecycledAssetFolderNodeViewModel assetFolder:
                return [assetFolder.Folder.Id.Value, assetFolder.Receipt.Id];
            case RecycledLibraryDefinitionFolderNodeViewModel defFolder:
                return [defFolder.Folder.Id.Value, defFolder.Receipt.Id];
            case RecycledMetricKeyNodeViewModel metric:
            {
                var metricMarks = new List<Guid> { metric.Key.Id.Value };
                var metricReceipt = metric.Receipt;
                if (metricReceipt is not null)
                {
                    metricMarks.Add(metricReceipt.Id);
                }
                return metricMarks;
            }
            case RecycledMarkerNodeViewModel marker:
            {
                var markerMarks = new List<Guid> { marker.Key.Id.Value };
                var markerReceipt = marker.Receipt;
                if (markerReceipt is not null)
                {
                    markerMarks.Add(markerReceipt.Id);
                }
                return markerMarks;
            }
            case RecycledOutcomeNodeViewModel outcome:
            {
                // An outcome contributes its own id plus its receipt id, if any, like metric and
                // marker rows.
                var outcomeMarks = new List<Guid> { outcome.Key.Id.Value };
                var outcomeReceipt = outcome.Receipt;
                if (outcomeReceipt is not null)
                {
                    outcomeMarks.Add(outcomeReceipt.Id);
                }
                return outcomeMarks;
            }
            default:
                // If this empty list were passed to MarkForDeferredDestruction, it would return
                // false without prompting.
                return [];
        }
    }
}
