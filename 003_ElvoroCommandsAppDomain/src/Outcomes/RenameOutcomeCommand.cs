/*
 * Renames an outcome through a generic rename command. It supplies lambdas to look up the outcome
 * by id, read and change its name, and deep-copy the registry, and it asks for ordinal,
 * case-sensitive name comparison.
 */
using Elvoro.AppDomain.Outcomes;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Outcomes;

public class RenameOutcomeCommand : RenameNamedIdentityCommand<OutcomeRegistry, Outcome>
{
    public RenameOutcomeCommand(Func<OutcomeRegistry> resolveRegistry, OutcomeId keyId, string newName)
        : base(resolveRegistry, keyId.Value, newName, (r, id) => r.Keys.Get(id),
                  k => k.Name, (r, k, n) => r.RenameKey(k, n), r => r.CloneDeep(),
                  StringComparison.Ordinal, r => r.Keys)
    { }

    public RenameOutcomeCommand(OutcomeRegistry registry, Outcome key, string newName)
        : this(() => registry, key.Id, newName)
    { }

    public override string DisplayLabel => "Rename outcome";
}
