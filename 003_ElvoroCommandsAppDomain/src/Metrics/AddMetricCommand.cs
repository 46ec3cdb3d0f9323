/*
 * Adds a metric key to a metric registry as an undoable command. The shared add-to-registry base
 * does the bookkeeping, and this class supplies only how to register, unregister and clone.
 */
using Elvoro.AppDomain.Metrics;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Support.BaseClasses;

namespace Elvoro.Commands.AppDomain.Metrics;

/// <summary>
/// Adds a metric key to a registry.
/// </summary>
public class AddMetricCommand : AddToRegistryCoreCommand<MetricRegistry, MetricKey>
{
    /// <summary>
    /// The base receives a shallow-clone delegate and the registry's key collection. The registry
    /// is reached through the resolver rather than held directly.
    /// </summary>
    public AddMetricCommand(Func<MetricRegistry> resolveRegistry, MetricKey key)
        : base(
            resolveRegistry,
            key,
            registry => registry.CloneShallow(),
            registry => registry.Keys)
    {
    }

    /// <inheritdoc />
    protected override void Register(MetricRegistry registry, MetricKey entity)
    {
        registry.RegisterKey(entity);
    }

    /// <inheritdoc />
    protected override void Unregister(MetricRegistry registry, MetricKey entity)
    {
        registry.UnregisterKey(entity);
    }

    /// <inheritdoc />
    protected override Command CreateShadowOver(Func<MetricRegistry> resolveClone)
    {
        return new AddMetricCommand(resolveClone, Entity);
    }

    /// <summary>
    /// Wraps a fixed registry in a resolver that always returns that same instance.
    /// </summary>
    public AddMetricCommand(MetricRegistry registry, MetricKey key)
        : this(() => registry, key)
    {
    }
}
