using System;
using System.Linq;
using Elvoro.AppDomain.Outcomes;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.Commands.AppDomain.Outcomes;

/// <summary>
/// Registers an outcome in the outcome registry.
/// </summary>
public class AddOutcomeCommand
    : AddToRegistryCoreCommand<OutcomeRegistry, Outcome>
{
    public AddOutcomeCommand(Func<OutcomeRegistry> resolveRegistry, Outcome key)
        : base(resolveRegistry, key, r => r.CloneShallow(), r => r.Keys)
    {
    }

    /// <summary>
    /// Creates a focused command from a registry, kept for callers that already
    /// hold the registry instance.
    /// </summary>
    public AddOutcomeCommand(OutcomeRegistry registry, Outcome key)
        : this(() => registry, key)
    {
    }

    protected override void Register(OutcomeRegistry registry, Outcome entity)
        => registry.RegisterKey(entity);

    protected override void Unregister(OutcomeRegistry registry, Outcome entity)
        => registry.UnregisterKey(entity);

    /// <summary>
    /// The sandbox copy re-adds the same outcome instance to the cloned registry.
    /// </summary>
    protected override Command CreateShadowOver(Func<OutcomeRegistry> resolveClone)
        => new AddOutcomeCommand(resolveClone, Entity);
}
