/*
 * Places one Library definition, identified by kind and id, into a typed definition folder as an
 * undoable step. Every step resolves the folder and the definition again through the manager
 * resolver rather than holding them, so a shadow built on a cloned manager acts only on the clone.
 * Admission refuses a folder of another kind. Execution is skipped when the folder already lists
 * the id. Undo removes the same definition again.
 */
using System;
using System.Linq;

using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Commands.AppDomain.Shared;

namespace Elvoro.Commands.AppDomain.Library.Definitions;

/// <summary>Atomic verb: add one accepted definition to a typed Library folder.</summary>
public sealed class PlaceLibraryDefinitionCommand : Command
{
	/// <summary>
	/// Insert position passed straight to the folder's Add; null leaves the choice of position to
	/// Add.
	/// </summary>
	private readonly int? _addIndex;
	private readonly LibraryDefinitionKind _kind;
	private readonly Guid _itemId;

	/// <summary>
	/// Definition handed in directly by a caller. ResolveItem uses it only when no registry holds
	/// the id and its own id and kind both match.
	/// </summary>
	[CreationOwnedAttribute]
	private readonly ILibraryDefinitionExplore? _pendingItem;

	private readonly Func<LibraryManager> _resolveManager;
	private readonly LibraryDefinitionFolderId _targetFolderId;

	public PlaceLibraryDefinitionCommand(Func<LibraryManager> resolveManager, LibraryDefinitionFolderId targetFolderId, LibraryDefinitionKind kind, Guid itemId, int? addIndex = null
		) : this(resolveManager, targetFolderId, kind, itemId, pendingItem: null, addIndex)
	{ }

	/// <summary>
	/// Kind and id are taken from the pending item itself, so the fallback in ResolveItem always
	/// matches it.
	/// </summary>
	public PlaceLibraryDefinitionCommand(Func<LibraryManager> resolveManager, LibraryDefinitionFolderId targetFolderId, [CreationOwnedAttribute] ILibraryDefinitionExplore pendingItem, int? addIndex = null
		) : this(resolveManager, targetFolderId, LibraryDefinitionFolder.KindOf(pendingItem), pendingItem.Id, pendingItem, addIndex)
	{ }

	public PlaceLibraryDefinitionCommand(LibraryManager manager, LibraryDefinitionFolderId targetFolderId, ILibraryDefinitionExplore pendingItem, int? addIndex = null
		) : this(() => manager, targetFolderId, pendingItem, addIndex)
	{ }

	public PlaceLibraryDefinitionCommand(LibraryManager manager, LibraryDefinitionFolderId targetFolderId, LibraryDefinitionKind kind, Guid itemId, int? addIndex = null
		) : this(() => manager, targetFolderId, kind, itemId, addIndex)
	{ }

	private PlaceLibraryDefinitionCommand(Func<LibraryManager> resolveManager, LibraryDefinitionFolderId targetFolderId, LibraryDefinitionKind kind, Guid itemId, ILibraryDefinitionExplore? pendingItem, int? addIndex)
	{
		_resolveManager = resolveManager;
		_targetFolderId = targetFolderId;
		_kind = kind;
		_itemId = itemId;
		_pendingItem = pendingItem;
		_addIndex = addIndex;
	}

	public override ChangeSet DescribeChanges()
		=> CommandChangeScope.Describe<ILibraryDefinitionExplore>(ChangeAspects.Structure);
	protected override void ValidateResolution()
	{
		base.ValidateResolution();
		ResolveFolder();
		ResolveItem();        
	}

	protected override void ValidateAdmission()
	{
		base.ValidateAdmission();
		var folder = ResolveFolder();
		if (folder.Kind != _kind)
			throw new HighLevelValidateException("A definition must remain inside its own library section.");
	}

	/// <summary>
	/// There is no work when the folder already lists the id, so placing the same definition twice
	/// adds nothing.
	/// </summary>
	protected override bool HasWork()
		=> !ResolveFolder().Items.Contains(_itemId);

	/// <summary>
	/// The shadow keeps the same pending item and index, but resolves everything against a shallow
	/// clone of the manager.
	/// </summary>
	protected override Command CreateShadowCommand()
	{
		var managerClone = _resolveManager().CloneShallow();
		return new PlaceLibraryDefinitionCommand(() => managerClone, _targetFolderId, _kind, _itemId, _pendingItem, _addIndex);
	}

	protected override void DoExecute()
	{
		var manager = _resolveManager();
		// Besides the item and index, the folder's Add also receives the manager's root folder of
		// the same kind.
		ResolveFolder().Add(manager.RootFor(_kind), [ResolveItem()], _addIndex);
	}

	protected override void PrepareUndo()
	{
		base.PrepareUndo();
		ResolveFolder();
		ResolveItem();
	}
	/// <summary>
	/// Undo removes the definition found again by id and kind, not a reference captured during
	/// execution.
	/// </summary>
	protected override void DoUndo()
		=> ResolveFolder().Items.Remove(ResolveItem());

	private LibraryDefinitionFolder ResolveFolder()
		=> _resolveManager().FindDefinitionFolder(_targetFolderId)
			?? throw new HighLevelValidateException("The definition folder no longer exists.");

	private ILibraryDefinitionExplore ResolveItem()
	{
		var manager = _resolveManager();
		// Registries are searched by kind; for any other kind the lookup yields null, and only the
		// pending item can satisfy the call. For example, RestoreLibraryDefinitionCommand adds its
		// unrecycle step before this command, so the restored key is found here in its registry.
		ILibraryDefinitionExplore? item = _kind switch
		{
			LibraryDefinitionKind.Metric => manager.MetricRegistry.Keys.Items.FirstOrDefault(candidate => candidate.Id.Value == _itemId),
			LibraryDefinitionKind.Marker => manager.MarkerRegistry.Keys.Items.FirstOrDefault(candidate => candidate.Id.Value == _itemId),
			LibraryDefinitionKind.Outcome => manager.OutcomeRegistry.Keys.Items.FirstOrDefault(candidate => candidate.Id.Value == _itemId),
			_ => null,
		};
		if (item is not null)
			return item;
		if (_pendingItem?.Id == _itemId && LibraryDefinitionFolder.KindOf(_pendingItem) == _kind)
			return _pendingItem;
		throw new HighLevelValidateException("The definition is no longer registered.");
	}
}
