/*
 * Moves a definition folder out of its parent and into the recycle bin, together with a receipt
 * recording where it was. Validation resolves the folder and its parent, stores the parent id and
 * builds the receipt once. PopulateCommands requires all three, then adds a placement removal
 * followed by an identity add of both the folder and the receipt into the bin. A root folder has
 * no parent and is rejected.
 */
using System;
using System.Linq;

using Elvoro.AppDomain.Project;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Support.Exceptions;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Library.Definitions;

/// <summary>Non-atomic verb: move a definition folder and its complete subtree to the recycle bin.</summary>
public sealed class RecycleLibraryDefinitionFolderCommand : GroupCommand {
        Func<LibraryManager> _resolveManager;
        Func<RecycleBin> _resolveRecycle;
        LibraryDefinitionFolderId _folderId;
        /// <summary>
        /// Built once in ValidateAdmission and then kept, so a repeated admission keeps the first
        /// recorded position and count.
        /// </summary>
        RecycledPlacementReceipt? _receipt;
        LibraryDefinitionFolderId? _parentId;

public RecycleLibraryDefinitionFolderCommand(Func<LibraryManager> resolveManager, Func<RecycleBin> resolveRecycle, LibraryDefinitionFolderId folderId) {
        _resolveManager = resolveManager;
        _resolveRecycle = resolveRecycle;
        _folderId = folderId;
	}

	public RecycleLibraryDefinitionFolderCommand(LibraryManager manager, RecycleBin recycle, LibraryDefinitionFolderId folderId)
		: this(() => manager, () => recycle, folderId) { }

	protected override void ValidateResolution()	{
		base.ValidateResolution();
		_ = _resolveRecycle();
		ResolveFolder();
		// The parent id is captured at resolution so PopulateCommands can use it without looking
		// the parent up again.
		_parentId = ResolveParent().Id;
	}

protected override void ValidateAdmission()	{
		base.ValidateAdmission();
		var folder = ResolveFolder();
		var parent = ResolveParent();
		if (folder.Kind != parent.Kind)
			throw new HighLevelValidateException("A definition folder must remain inside its own Library section.");
		if (_receipt is null)
			_receipt = new RecycledPlacementReceipt(
				folder.Id.Value,
				RecycledItemKind.LibraryDefinitionFolder,
				parent.Id.Value,
				parent.Items.IndexOfId(folder.Id.Value),
				DescendantDefinitionCount(folder),
				0);
	}

    private LibraryDefinitionFolder ResolveFolder() => _resolveManager().FindDefinitionFolder(_folderId)
            ?? throw new HighLevelValidateException("The definition folder no longer exists.");

    private LibraryDefinitionFolder ResolveParent() => _resolveManager().FindContainingDefinitionFolder(_folderId.Value)
            ?? throw new HighLevelValidateException("A definition root cannot be recycled.");

	protected override Command CreateShadowCommand()	{
		var managerClone = _resolveManager().CloneShallow();
		var recycleClone = _resolveRecycle().CloneShallow();
		// The shadow starts with no receipt or parent id and derives its own from the clones when
		// it is validated.
		return new RecycleLibraryDefinitionFolderCommand(() => managerClone, () => recycleClone, _folderId);
	}

	protected override void PopulateCommands()	{
		var folder = _resolveManager().FindDefinitionFolder(_folderId)
            ?? throw new CommandPreconditionException("Definition folder was not resolved.");
		var receipt = _receipt
			?? throw new CommandPreconditionException("Definition receipt was not created.");
		var parentId = _parentId
			?? throw new CommandPreconditionException("Definition parent was not resolved.");

		AddCommand(new RemoveLibraryDefinitionPlacementCommand(
			_resolveManager,
			parentId,
			folder.Id.Value));
		AddCommand(new IdentityAddCommand<IRecyclable>(
			() => _resolveRecycle().Items,
			new IRecyclable[] { folder, receipt }));
	}

	/// <summary>
	/// Counts only the items from GetAllItems that are not folders. For example, one subfolder plus
	/// two metrics and one marker gives 3.
	/// </summary>
	private static int DescendantDefinitionCount(LibraryDefinitionFolder folder)
		=> folder.GetAllItems().Count(item => item is not LibraryDefinitionFolder);
}
