/*
 * Restores chosen background notes from the recycle bin into one library folder.
 * ValidateResolution rejects the whole restore if the folder is gone or if any requested note id
 * is no longer in the bin. PopulateCommands then queues an add of the binned notes into the folder
 * at the drop index. It also queues one removal from the bin covering those note ids and every
 * BackgroundNote placement receipt that points at them. The shadow copy runs the same restore
 * against shallow clones, with the destination folder isolated in the library clone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.Library.Background;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Recycle.Library;

public class UnRecycleBackgroundNoteCommand : GroupCommand
{
	private readonly Func<LibraryManager> _resolveLibrary;
	private readonly Func<RecycleBin> _resolveRecycle;
	private readonly BackgroundNoteFolderId _folderId;
	private readonly int? _dropIndex;
	private readonly IReadOnlyList<BackgroundNoteId> _noteIds;

	public UnRecycleBackgroundNoteCommand(Func<LibraryManager> resolveLibrary,Func<RecycleBin> resolveRecycle,BackgroundNoteFolderId folderId,int? dropIndex,IReadOnlyList<BackgroundNoteId> noteIds)
	{
		_resolveLibrary = resolveLibrary;
		_resolveRecycle = resolveRecycle;
		_folderId = folderId;
		_dropIndex = dropIndex;
		_noteIds = noteIds;
	}

	/// <summary>
	/// Wraps the given instances in lambdas and keeps only ids, so every later step looks the
	/// folder and notes up again in the current library and bin.
	/// </summary>
	public UnRecycleBackgroundNoteCommand(LibraryManager library,RecycleBin recycle,BackgroundNoteFolder folder,int? dropIndex,IReadOnlyList<BackgroundNote> notes):this(() => library,() => recycle,folder.Id,dropIndex,notes.Select(note => note.Id).ToList())
	{
	}

	protected override Command CreateShadowCommand()
	{
		var libraryClone = _resolveLibrary().CloneShallow();
		// Only the destination folder is isolated in the cloned library; the recycle clone is used
		// as it comes.
		RecycleShadowFolderIsolation.IsolateBackgroundNoteFolder(libraryClone,_folderId);
		var recycleClone = _resolveRecycle().CloneShallow();
		return new UnRecycleBackgroundNoteCommand(
			() => libraryClone,
			() => recycleClone,
			_folderId,
			_dropIndex,
			_noteIds
		);
	}

	protected override void ValidateResolution()
	{
		base.ValidateResolution();
		if(_resolveLibrary().FindBackgroundNoteFolder(_folderId) is null)
			throw new HighLevelValidateException("The destination note folder no longer exists.");

		// Compares against a set of the note ids now binned, so one missing id rejects the whole
		// batch rather than restoring part of it.
		var binnedNoteIds = _resolveRecycle().Items.Items.OfType<BackgroundNote>().Select(note => note.Id).ToHashSet();
		if(_noteIds.Any(noteId => !binnedNoteIds.Contains(noteId)))
			throw new HighLevelValidateException("A background note selected for restore is no longer in the recycle bin.");
	}

	protected override void PrepareUndo()
	{
		base.PrepareUndo();
		var library = _resolveLibrary();
		foreach(var noteId in _noteIds)
		{
			// Undo needs every restored note to still be present in the library; one missing note
			// aborts the preparation.
			if(library.FindBackgroundNote(noteId) is null)
				throw new HighLevelValidateException("A restored background note no longer exists.");
		}
	}

	protected override void PopulateCommands()
	{
		var library = _resolveLibrary();
		// The notes are the objects taken from the bin, not from the library, and ids without a
		// matching binned note are simply skipped here.
		var notes = _resolveRecycle().Items.Items.OfType<BackgroundNote>().Where(note => _noteIds.Contains(note.Id)).ToList();
		var folder = library.FindBackgroundNoteFolder(_folderId);
		// When the folder is missing or no notes match, no add step is queued, but the removal
		// below is still queued.
		if(folder is not null && notes.Count > 0)
		{
			AddCommand(new BackgroundNoteAddFolderCommand(library.BackgroundNoteRoot,folder,notes.Cast<IBackgroundNoteExplore>().ToList(),_dropIndex));
		}

		// Receipts are matched on their raw Guid ItemId. For example, two notes with one receipt
		// each give four ids to remove.
		var removedIds = _noteIds.Select(id => id.Value).ToList();
		var receiptIds = _resolveRecycle().Items.Items
			.OfType<RecycledPlacementReceipt>()
			.Where(receipt => receipt.Kind == RecycledItemKind.BackgroundNote && removedIds.Contains(receipt.ItemId))
			.Select(receipt => receipt.Id);
		AddCommand(new IdentityRemoveCommand<IRecyclable>(() => _resolveRecycle().Items,removedIds.Concat(receiptIds).ToList()));
	}
}
