using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Project;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Commands.AppDomain.Recycle.Library;

/// <summary>
/// Shared unrecycle machinery for Library definition records (markers and metrics). A definition is a
/// keyed registry entry plus a RecycleBin recoverable placement receipt. The concrete subclass supplies
/// the item kind, what "already registered" means in its registry, and the add/reorder commands.
/// </summary>
public abstract class UnRecycleDefinitionCommandBase<TRegistry, TId, TItem>
	: GroupCommand
	where TRegistry : class, ICloneable<TRegistry>
	where TId : struct, IEntityId
	where TItem : Identity<TItem, TId>, IRecyclable
{
	private readonly Func<TRegistry> resolveRegistry;
	private readonly Func<RecycleBin> resolveRecycle;
	private readonly int? dropIndex;
	private readonly IReadOnlyList<TId> keyIds;

	/// <summary>The RecycledItemKind of the receptacle's placement receipts.</summary>
	protected abstract RecycledItemKind Kind { get; }

	/// <summary>The thrown message when any restored key is already registered.</summary>
	protected abstract string AlreadyRegisteredMessage { get; }

	/// <summary>True when the registry already holds a definition with the given id.</summary>
	protected abstract bool IsAlreadyRegistered(TRegistry registry, TId id);

	/// <summary>Builds the registry Add command for one restored definition.</summary>
	protected abstract Command BuildAdd(Func<TRegistry> resolveRegistry, TItem key);

	/// <summary>Builds the registry Reorder command moving a contiguous range to the given index.</summary>
	protected abstract Command BuildReorder(Func<TRegistry> resolveRegistry, TId firstId, TId lastId, int index);

	/// <summary>Reconstructs this concrete command over the supplied resolvers (used for the shadow).</summary>
	protected abstract Command Rebuild(Func<TRegistry> resolveRegistry, Func<RecycleBin> resolveRecycle);

	protected UnRecycleDefinitionCommandBase(
		Func<TRegistry> resolveRegistry,
		Func<RecycleBin> resolveRecycle,
		int? dropIndex,
		IReadOnlyList<TId> keyIds)
	{
		this.resolveRegistry = resolveRegistry;
		this.resolveRecycle = resolveRecycle;
		this.dropIndex = dropIndex;
		this.keyIds = keyIds;
	}

	protected int? DropIndex => dropIndex;
	protected IReadOnlyList<TId> KeyIds => keyIds;

	protected override Command CreateShadowCommand()
	{
		// The shadow runs against shallow clones so rehearsing the command never touches the live
		// registry or bin.
		var registryClone = resolveRegistry().CloneShallow();
		var recycleClone = resolveRecycle().CloneShallow();

		return Rebuild(() => registryClone, () => recycleClone);
	}

	protected override void ValidateResolution()
	{
		base.ValidateResolution();

		// Resolved only for its side effect: the lookup is expected to fail when a requested key
		// is no longer in the bin.
		resolveRecycle().Items.GetItems(keyIds.Select(id => id.Value).ToList());
	}

	protected override void ValidateAdmission()
	{
		base.ValidateAdmission();

		var registry = resolveRegistry();

		// One clash rejects the whole restore, so a partial re-registration never happens.
		if (keyIds.Any(id => IsAlreadyRegistered(registry, id)))
		{
			throw new HighLevelValidateException(AlreadyRegisteredMessage);
		}
	}

	protected override void PrepareUndo()
	{
		base.PrepareUndo();

		var registry = resolveRegistry();

		// Undo needs every restored key still registered; if any was removed since, undo is
		// refused instead of removing the rest.
		if (keyIds.Any(id => !IsAlreadyRegistered(registry, id)))
		{
			throw new HighLevelValidateException("A restored key is no longer registered.");
		}
	}

	protected override void PopulateCommands()
	{
		// Keys come in bin order, not keyIds order, so keys[0] and keys[^1] bound the range as the
		// bin stores it.
		var keys = resolveRecycle().Items.Items
			.OfType<TItem>()
			.Where(k => keyIds.Contains(k.Id))
			.ToList();

		// Re-register the definitions.
		foreach (var key in keys)
		{
			AddCommand(BuildAdd(resolveRegistry, key));
		}

		// Re-apply a directed drop position over the restored range.
		if (dropIndex is int target && keys.Count > 0)
		{
			AddCommand(BuildReorder(resolveRegistry, keys[0].Id, keys[^1].Id, target));
		}

		// Both the recycled items and their placement receipts are removed in one step, so the bin
		// keeps no receipt for a restored item.
		var removedIds = keyIds.Select(id => id.Value).ToList();

		var receiptIds = resolveRecycle().Items.Items
			.OfType<RecycledPlacementReceipt>()
			.Where(receipt => receipt.Kind == Kind && removedIds.Contains(receipt.ItemId))
			.Select(receipt => receipt.Id);

		AddCommand(new IdentityRemoveCommand<IRecyclable>(
			() => resolveRecycle().Items,
			removedIds.Concat(receiptIds).ToList()));
	}
}
