/*
 * Binds the definition unrecycle base to metric keys. Receipts are matched with the MetricKey
 * kind, an id counts as registered when its value exists in registry.Keys, and AddMetricCommand
 * and ReorderMetricCommand perform the re-add and reorder steps.
 */
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.Metrics;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Recycle.Library;

public class UnRecycleMetricKeyCommand : UnRecycleDefinitionCommandBase<MetricRegistry, MetricKeyId, MetricKey>
{
	public UnRecycleMetricKeyCommand(
		Func<MetricRegistry> resolveRegistry,
		Func<RecycleBin> resolveRecycle,
		int? dropIndex,
		IReadOnlyList<MetricKeyId> keyIds)
		: base(resolveRegistry, resolveRecycle, dropIndex, keyIds)
	{
	}

	/// <summary>
	/// Overload for live objects: each is wrapped in a resolver that always returns it, and only
	/// the metric key ids are kept.
	/// </summary>
	public UnRecycleMetricKeyCommand(
		MetricRegistry registry,
		RecycleBin recycle,
		int? dropIndex,
		IReadOnlyList<MetricKey> keys)
		: this(
			() => registry,
			() => recycle,
			dropIndex,
			keys.Select(k => k.Id).ToList())
	{
	}

	protected override RecycledItemKind Kind => RecycledItemKind.MetricKey;

	protected override string AlreadyRegisteredMessage => "Cannot unrecycle a metric that is already registered.";

	protected override bool IsAlreadyRegistered(MetricRegistry registry, MetricKeyId id)
	{
		return registry.Keys.Exists(id.Value);
	}

	protected override Command BuildAdd(Func<MetricRegistry> resolveRegistry, MetricKey key)
	{
		return new AddMetricCommand(resolveRegistry, key);
	}

	protected override Command BuildReorder(Func<MetricRegistry> resolveRegistry, MetricKeyId firstId, MetricKeyId lastId, int index)
	{
		return new ReorderMetricCommand(resolveRegistry, firstId, lastId, index);
	}

	/// <summary>
	/// Reuses the stored drop index and ids, so the shadow repeats the same restore against the
	/// resolvers it is given.
	/// </summary>
	protected override Command Rebuild(Func<MetricRegistry> resolveRegistry, Func<RecycleBin> resolveRecycle)
	{
		return new UnRecycleMetricKeyCommand(resolveRegistry, resolveRecycle, DropIndex, KeyIds);
	}
}
