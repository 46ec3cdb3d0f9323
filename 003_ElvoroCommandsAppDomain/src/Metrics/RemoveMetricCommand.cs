/*
 * Removes a metric key by id through the shared named-identity removal. It supplies the registry's
 * key set, the unregister call, a shallow registry clone and a recycle bin resolver.
 */
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;

namespace Elvoro.Commands.AppDomain.Metrics;

/// <summary>
/// Removes a metric key from a registry without workspace value cleanup.
/// </summary>
public class RemoveMetricCommand : RemoveNamedIdentitySetEntityCommand<MetricRegistry, MetricKey>
{
    public RemoveMetricCommand(Func<MetricRegistry> resolveRegistry, Func<RecycleBin> resolveRecycle, MetricKeyId keyId)
        : base(
            resolveRegistry,
            resolveRecycle,
            keyId.Value,
            registry => registry.Keys,
            (registry, key) => registry.UnregisterKey(key),
            registry => registry.CloneShallow())
    {
    }

    /// <summary>
    /// The registry and recycle bin are fixed instances, and the key is tracked only by its id.
    /// </summary>
    public RemoveMetricCommand(MetricRegistry registry, RecycleBin recycle, MetricKey key)
        : this(() => registry, () => recycle, key.Id)
    {
    }
}
