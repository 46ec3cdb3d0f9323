/*
 * Renames a metric key found by id. The registry's own rename call goes to the shared rename base
 * together with a deep registry clone.
 */
using Elvoro.AppDomain.Metrics;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;

namespace Elvoro.Commands.AppDomain.Metrics;

/// <summary>
/// Renames a metric key in a registry.
/// </summary>
public class RenameMetricCommand : RenameNamedIdentityCommand<MetricRegistry, MetricKey>
{
    public RenameMetricCommand(Func<MetricRegistry> resolveRegistry, MetricKeyId keyId, string newName)
        : base(
            resolveRegistry,
            keyId.Value,
            newName,
            (registry, id) => registry.Keys.Get(id),
            key => key.Name,
            (registry, key, name) => registry.RenameKey(key, name),
            registry => registry.CloneDeep(),
            StringComparison.Ordinal,
            registry => registry.Keys)
    {
    }

    public RenameMetricCommand(MetricRegistry registry, MetricKey key, string newName)
        : this(() => registry, key.Id, newName)
    {
    }
}
