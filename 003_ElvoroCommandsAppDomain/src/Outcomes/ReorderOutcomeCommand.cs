/*
 * Moves an outcome within the registry's key set through a generic reorder command, passing the
 * source and target ids and a drop index.
 */
using Elvoro.AppDomain.Outcomes;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Outcomes;

public class ReorderOutcomeCommand : ReorderNamedIdentitySetCommand<OutcomeRegistry, Outcome>
{
    public ReorderOutcomeCommand(Func<OutcomeRegistry> resolveRegistry, OutcomeId fromKeyId, OutcomeId toKeyId, int dropIndex)
        : base(resolveRegistry, r => r.Keys, fromKeyId.Value, toKeyId.Value, dropIndex, r => r.CloneShallow()) { }

    /// <summary>
    /// Builds the same move against a cloned registry, wrapping the base's raw ids back into
    /// OutcomeId values.
    /// </summary>
    protected override Command CreateShadowOver(Func<OutcomeRegistry> resolveClone)
        => new ReorderOutcomeCommand(resolveClone, new OutcomeId(FromId), new OutcomeId(ToId), DropIndex);

    public ReorderOutcomeCommand(OutcomeRegistry registry, OutcomeId fromKeyId, OutcomeId toKeyId, int dropIndex)
        : this(() => registry, fromKeyId, toKeyId, dropIndex) { }
}
