/*
 * Decides whether a drag-and-drop reorder in the library tree is allowed, then builds and runs the
 * matching command. CanReorder and Reorder first check whether the drop is a restore, which is
 * accepted only with Into placement. Otherwise BuildReorder picks a placement resolver and a
 * command builder by the kind of the first dragged node. It pairs the command with the section
 * sync that fits that kind. CanReorder only asks the command's CanExecute, while Reorder hands the
 * command and its sync to ExecuteTargeted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Elvoro.AppDomain;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Definitions;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Elvoro.Commands.AppDomain.Library.Background;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Commands.AppDomain.Library.Tags.Reorder;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.Core.CommandCore;
using Elvoro.Core.DomainLogic.OrchestratorMutation.ContiguousOrchestrators;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Lists;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

public partial class LibraryViewModel : Shared.ViewModels.UndoableViewModelBase, IBackgroundNoteReferenceCatalog,
	Workspace.ViewModels.IHistoryViewModel, Effects.IAmbientRendererSource, IEditorPanelReferenceCatalog, IReorderTarget,
	IFocusSceneSwitchHost
{
	// Resolves a drop onto a tag type root, a tag folder or a tag to the
	// folder and index where the dragged node would land.
	private (TagFolder folder, int gap)? ResolveDrop(Guid targetNodeId)
	{
		// Tag type roots and tag folders take the drop at index 0, their front. A tag takes it at
		// its own index in whichever folder holds it.
		var node = FindNode(targetNodeId);
		if (node is TagTypeNodeViewModel typeNode)
		{
			return (typeNode.RootFolder, 0);
		}

		if (node is TagFolderNodeViewModel folderNode)
		{
			return (folderNode.Folder, 0);
		}

		if (node is TagNodeViewModel tagNode)
		{
			// A tag that no folder holds yields no drop target rather than a guessed position.
			var folder = Manager.FindContainingFolder(tagNode.Tag.Id.Value);
			return folder != null
				? (folder, IndexInFolder(folder, tagNode.Tag.Id.Value))
				: null;
		}

		return null;
	}

	private static int IndexInFolder(TagFolder folder, Guid itemId) =>
		folder.Items.Items.IndexOfById(itemId);

	// Dispatches to the move operation of the first dragged node's kind.
	public bool CanReorder(IReadOnlyList<Guid> sourceIds, Guid targetId, ReorderPlacement placement)
	{
		// An empty selection has nothing to move, and this check also guards the sourceIds[0]
		// access below.
		if (sourceIds.Count == 0)
			return false;

		// Only the first dragged id is tested for restore. A restore target rejects Before or
		// After here instead of falling through to a normal reorder.
		if (CanRestore(sourceIds[0], targetId))
			return placement == ReorderPlacement.Into;

		return BuildReorder(sourceIds, targetId, placement) is { } r && r.Command.CanExecute().Success;
	}

	public bool Reorder(IReadOnlyList<Guid> sourceIds, Guid targetId, ReorderPlacement placement)
	{
		if (sourceIds.Count == 0)
			return false;

		if (CanRestore(sourceIds[0], targetId))
			return placement == ReorderPlacement.Into && Restore(sourceIds[0], targetId, dropIndex: null);

		// A null plan means the node kind or the target placement was not accepted, so nothing
		// runs.
		if (BuildReorder(sourceIds, targetId, placement) is not { } plan)
			return false;

		return ExecuteTargeted(plan.Command, plan.OnSuccess).Success;
	}

	private (Command Command, Action OnSuccess)? BuildReorder(IReadOnlyList<Guid> sourceIds, Guid targetId, ReorderPlacement placement)
	{
		// The first dragged node alone picks the branch, so the builder for that kind must cope
		// with the rest of the selection.
		if (sourceIds.Count == 0 || FindNode(sourceIds[0]) is not { } sourceNode)
			return null;

		switch (sourceNode)
		{
			case TagTypeNodeViewModel:
			{
				// Dragged tag types resolve to a gap among the root folders in Manager.Tags.Items,
				// not to a folder and gap.
				if (ResolveTagTypePlacement(targetId, placement) is not { } target1)
					return null;

				var command = BuildTagFolderReorder(sourceIds, target1);
				return command is null ? null : (command, SyncTagsSection);
			}

			// Tags and tag folders share one resolver and builder, since both live inside tag
			// folders.
			case TagNodeViewModel:
			case TagFolderNodeViewModel:
			{
				if (ResolveTagPlacement(targetId, placement) is not { } target2)
					return null;

				var command = BuildTagReorder(sourceIds, target2.folder, target2.gap);
				return command is null ? null : (command, SyncTagsSection);
			}

			case SceneNodeViewModel or SceneFolderNodeViewModel:
			{
				if (ResolveScenePlacement(targetId, placement) is not { } target3)
					return null;

				var command = BuildSceneReorder(sourceIds, target3.Folder, target3.RawIndex);
				return command is null ? null : (command, SyncStoryPositionSection);
			}

			case BackgroundNoteNodeViewModel or BackgroundNoteFolderNodeViewModel:
			{
				if (ResolveBackgroundNotePlacement(targetId, placement) is not { } target4)
					return null;

				var command = BuildBackgroundNoteReorder(sourceIds, target4.Folder, target4.RawIndex);
				return command is null ? null : (command, SyncBackgroundNotesSection);
			}

			case AssetNodeViewModel or AssetFolderNodeViewModel:
			{
				// The asset kind steers the placement, the command and the sync. Icons refresh the
				// icons section and every other kind refreshes the assets section.
				var kind = AssetKindOf(sourceNode);
				if (ResolveAssetPlacement(targetId, placement, kind) is not { } target8)
					return null;

				var command = BuildAssetReorder(sourceIds, target8.Folder, target8.RawIndex, kind);
				return command is null
					? null
					: (command, kind == AssetKind.Icon ? SyncIconsSection : SyncAssetsSection);
			}

			case TraitKeyNodeViewModel or TraitKeyFolderNodeViewModel:
			{
				if (ResolveTraitKeyPlacement(targetId, placement) is not { } target5)
					return null;

				var command = BuildTraitKeyReorder(sourceIds, target5.Destination, target5.AnchorIndex);
				return command is null ? null : (command, SyncTraitKeysSection);
			}

			case LibraryDefinitionFolderNodeViewModel or MetricKeyNodeViewModel or MarkerNodeViewModel or OutcomeNodeViewModel:
			{
				// Folders drag within their own definition tree, mirroring trait keys.
				if (DefinitionKindFor(sourceNode) is not { } kind
					|| ResolveDefinitionPlacement(targetId, placement, kind) is not { } target6)
					return null;

				var command = BuildDefinitionReorder(sourceIds, target6.Parent, target6.DestinationIndex, kind);
				// Any definition kind other than Metric, Marker or Outcome throws instead of
				// picking a sync.
				return command is null
					? null
					: (command, kind switch
					{
						LibraryDefinitionKind.Metric => SyncMetricsSection,
						LibraryDefinitionKind.Marker => SyncMarkersSection,
						LibraryDefinitionKind.Outcome => SyncOutcomesSection,
						_ => throw new ArgumentOutOfRangeException()
					});
			}

			// Node kinds not listed above cannot be reordered.
			default:
				return null;
		}
	}

	private int? ResolveTagTypePlacement(Guid targetId, ReorderPlacement placement)
	{
		// A drop on the tags group appends the tag type: with 3 types the gap is 3, after the last
		// one.
		if (targetId == TagsGroupId)
		{
			return Manager.Tags.Items.Count;
		}

		if (FindNode(targetId) is not TagTypeNodeViewModel target)
		{
			return null;
		}

		// Tag types do not nest, so Into is refused. Before and After become a gap among the
		// roots, located by the target's root folder id.
		return placement == ReorderPlacement.Into
			? null
			: SiblingGap(Manager.Tags.Items, target.RootFolder.Id.Value, placement);
	}

	private ReorderTagFolderCommand BuildTagFolderReorder(IReadOnlyList<Guid> sourceIds, int gap)
	{
		// Callers treat a null command as a refused reorder.
		if (sourceIds.Count == 0)
			return null;
		// The dragged roots are reduced to one sibling block, and the command moves the span from
		// its top root to its bottom root.
		var block = ContiguousSiblingBlock(Manager.Tags.Items, sourceIds);
		var (topRoot, bottomRoot) = block;
		// The gap is turned into a destination slot using the block's current top index in the
		// root list.
		var slot = DropIndexMath.GapToSlot(gap, Manager.Tags.Items.IndexOfById(topRoot.Id.Value));
		return new ReorderTagFolderCommand(Manager, topRoot.Id, bottomRoot.Id, slot);
	}

	private (TagFolder folder, int gap)? ResolveTagPlacement(Guid targetId, ReorderPlacement placement)
	{
		if (FindNode(targetId) is TagTypeNodeViewModel typeNode)
		{
			// Into a tag type appends to the end of its root folder, unlike ResolveDrop, which
			// uses index 0. Before or After a type root is refused for tags.
			return placement == ReorderPlacement.Into
				? (typeNode.RootFolder, typeNode.RootFolder.Items.Items.Count)
				: null;
		}

		if (FindNode(targetId) is TagFolderNodeViewModel folderNode)
		{
			// Into a folder also appends: a folder holding 4 items gives gap 4.
			if (placement == ReorderPlacement.Into)
				return (folderNode.Folder, folderNode.Folder.Items.Items.Count);

			// Before or after a folder: the gap lies among the folder's siblings.
			if (Manager.FindContainingFolder(folderNode.Folder.Id.Value) is not { } ownerFolder)
				return null;

			return (ownerFolder, SiblingGap(ownerFolder.Items.Items, folderNode.Folder.Id.Value, placement));
		}

		if (FindNode(targetId) is TagNodeViewModel tagNode)
		{
			// A tag's placement is always resolved among its siblings in the folder that holds it.
			if (Manager.FindContainingFolder(tagNode.Tag.Id.Value) is not { } tagFolder)
				return null;

			return (tagFolder, SiblingGap(tagFolder.Items.Items, tagNode.Tag.Id.Value, placement));
		}

		// Any other target refuses tag and tag folder drops.
		return null;
	}
}
