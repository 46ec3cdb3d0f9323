/*
 * Moves a trait-key folder out of the library and into the recycle bin as one grouped command.
 * ValidateAdmission records which folder holds it and where, and PopulateCommands uses those
 * values after it has run. The steps detach the folder from its parent, remove every trait key
 * under it from the registry, and add the folders, keys and a placement receipt to the bin. Undo
 * needs the folder and its receipt to still be in the bin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Commands.AppDomain.Library.Tags.Registry;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Lists;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Recycle.Library
{
	public class RecycleTraitKeyFolderCommand : GroupCommand
	{
		/// <summary>
		/// Resolvers are called on each use rather than once, so the shadow command can point the
		/// same logic at cloned library and bin instances.
		/// </summary>
		private readonly Func<LibraryManager> _resolveLibrary;
		private readonly Func<RecycleBin> _resolveRecycle;
		private readonly TraitKeyFolderId _folderId;

		/// <summary>
		/// Both are set only in ValidateAdmission; ResolveParent and the receipt rely on that
		/// having run first.
		/// </summary>
		private int _originalIndex;
		private TraitKeyFolderId? _parentId;

		public RecycleTraitKeyFolderCommand(
			Func<LibraryManager> resolveLibrary,
			Func<RecycleBin> resolveRecycle,
			TraitKeyFolderId folderId)
		{
			_resolveLibrary = resolveLibrary;
			_resolveRecycle = resolveRecycle;
			_folderId = folderId;
		}

		public RecycleTraitKeyFolderCommand(
			LibraryManager library,
			RecycleBin recycle,
			TraitKeyFolder folder)
			: this(() => library, () => recycle, folder.Id)
		{
		}

		private TraitKeyFolder ResolveFolder()
		{
			return _resolveLibrary().FindTraitKeyFolder(_folderId)
				?? throw new HighLevelValidateException("The trait-key folder no longer exists.");
		}

		/// <summary>
		/// Uses _parentId with a null-forgiving read, so calling this before ValidateAdmission
		/// fails on the empty nullable.
		/// </summary>
		private TraitKeyFolder ResolveParent()
		{
			return _resolveLibrary().FindTraitKeyFolder(_parentId!.Value)
				?? throw new HighLevelValidateException("The parent trait-key folder no longer exists.");
		}

		protected override void ValidateResolution()
		{
			base.ValidateResolution();

			// The bin is resolved only so that a resolver failure surfaces here; the result is
			// discarded.
			_resolveRecycle();
			ResolveFolder();
		}

		protected override void ValidateAdmission()
		{
			base.ValidateAdmission();

			var library = _resolveLibrary();
			var folder = ResolveFolder();

			if (library.TraitRoot.Id == _folderId)
				throw new HighLevelValidateException("Cannot delete the root trait-key folder.");

			// Returns the folder that contains this one, not the folder itself.
			var parent = library.FindContainingTraitKeyFolder(_folderId)
				?? throw new HighLevelValidateException(
					$"Trait-key folder '{folder.Name}' is not placed in another folder.");
			_parentId = parent.Id;
			// The folder's position among its parent's items goes into the receipt so a restore
			// can put it back in the same slot.
			_originalIndex = parent.Items.Items.IndexOfById(_folderId.Value);
		}

		protected override void PrepareUndo()
		{
			base.PrepareUndo();

			var recycle = _resolveRecycle();
			if (!recycle.Items.Contains(_folderId.Value))
				throw new HighLevelValidateException("The recycled trait-key folder is no longer in the recycle bin.");

			// Undo is refused unless a receipt with this folder's id is still present, not just
			// the folder itself.
			if (recycle.Items.Items.OfType<RecycledPlacementReceipt>()
				.All(receipt => receipt.ItemId != _folderId.Value))
				throw new HighLevelValidateException("The trait-key-folder placement receipt no longer exists.");
		}

		protected override Command CreateShadowCommand()
		{
			var clonedLibrary = _resolveLibrary().CloneShallow();
			var clonedRecycle = _resolveRecycle().CloneShallow();
			// Despite its name, this is the containing parent, which is the folder isolated in the
			// cloned library.
			var folder = clonedLibrary.FindContainingTraitKeyFolder(_folderId);
			if (folder != null)
				RecycleShadowFolderIsolation.IsolateTraitKeyFolder(clonedLibrary, folder.Id);
			return new RecycleTraitKeyFolderCommand(
				() => clonedLibrary,
				() => clonedRecycle,
				_folderId);
		}

		protected override void PopulateCommands()
		{
			// ResolveParent is passed as a delegate, so the parent is looked up when the child
			// command runs.
			AddCommand(new RemoveFolderCommand<ITraitKeyItem>(
				ResolveParent,
				new[] { _folderId.Value }));

			var folder = ResolveFolder();
			var folders = new List<TraitKeyFolder> { folder };
			// The list holds the folder itself followed by all nested folders.
			folders.AddRange(folder.GetAllFolders());
			var traitKeys = folder.GetAllTraitKeys();

			foreach (var traitKey in traitKeys)
			{
				AddCommand(new RemoveTraitKeyFromRegistryCommand(
					() => _resolveLibrary().Registry,
					traitKey.Id,
					preserveReferences: true));
			}

			var receipt = new RecycledPlacementReceipt(
				_folderId.Value,
				RecycledItemKind.TraitKeyFolder,
				ResolveParent().Id.Value,
				_originalIndex,
				traitKeys.Count);
			// Capacity covers every folder, every key and the one receipt. For example, a folder
			// with 2 subfolders and 5 keys gives 3 + 5 + 1 = 9.
			var recyclableItems = new List<IRecyclable>(folders.Count + traitKeys.Count + 1);
			recyclableItems.AddRange(folders);
			recyclableItems.AddRange(traitKeys);
			recyclableItems.Add(receipt);
			AddCommand(new IdentityAddCommand<IRecyclable>(
				() => _resolveRecycle().Items,
				recyclableItems));
		}
	}
}
