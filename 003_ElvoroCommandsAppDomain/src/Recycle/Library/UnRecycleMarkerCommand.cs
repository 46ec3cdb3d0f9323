/*
 * Binds the definition unrecycle base to markers. Restored receipts use the Marker kind, an id
 * counts as registered when its value exists in registry.Keys, and re-adding and reordering are
 * done by AddMarkerCommand and ReorderMarkerCommand.
 */
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.Beats;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Recycle.Library;

public class UnRecycleMarkerCommand : UnRecycleDefinitionCommandBase<MarkerRegistry, MarkerId, Marker>
{
	public UnRecycleMarkerCommand(
		Func<MarkerRegistry> resolveRegistry,
		Func<RecycleBin> resolveRecycle,
		int? dropIndex,
		IReadOnlyList<MarkerId> keyIds)
		: base(resolveRegistry, resolveRecycle, dropIndex, keyIds)
	{
	}

	public UnRecycleMarkerCommand(
		MarkerRegistry registry,
		RecycleBin recycle,
		int? dropIndex,
		IReadOnlyList<Marker> keys)
		: this(
			() => registry,
			() => recycle,
			dropIndex,
			keys.Select(k => k.Id).ToList())
	{
	}

	protected override RecycledItemKind Kind => RecycledItemKind.Marker;

	protected override string AlreadyRegisteredMessage => "Cannot unrecycle a marker that is already registered.";

	/// <summary>
	/// The base uses this check both ways: admission rejects the command if any id is already
	/// present, and undo preparation rejects it if any id is missing.
	/// </summary>
	protected override bool IsAlreadyRegistered(MarkerRegistry registry, MarkerId id)
	{
		return registry.Keys.Exists(id.Value);
	}

	protected override Command BuildAdd(Func<MarkerRegistry> resolveRegistry, Marker key)
	{
		return new AddMarkerCommand(resolveRegistry, key);
	}

	protected override Command BuildReorder(Func<MarkerRegistry> resolveRegistry, MarkerId firstId, MarkerId lastId, int index)
	{
		return new ReorderMarkerCommand(resolveRegistry, firstId, lastId, index);
	}

	/// <summary>
	/// The stored DropIndex and KeyIds are reused, so the shadow restores the same markers to the
	/// same position over the resolvers it is given.
	/// </summary>
	protected override Command Rebuild(Func<MarkerRegistry> resolveRegistry, Func<RecycleBin> resolveRecycle)
	{
		return new UnRecycleMarkerCommand(resolveRegistry, resolveRecycle, DropIndex, KeyIds);
	}
}
