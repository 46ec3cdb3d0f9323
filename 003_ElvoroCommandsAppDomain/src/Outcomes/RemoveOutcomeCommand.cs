/*
 * Removes an outcome from an outcome registry through a generic remove command. It supplies
 * lambdas that read the key set, unregister a key and make a shallow registry copy, plus a
 * resolver for the recycle bin.
 */
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Outcomes;

public class RemoveOutcomeCommand : RemoveNamedIdentitySetEntityCommand<OutcomeRegistry, Outcome>
{
    public RemoveOutcomeCommand(Func<OutcomeRegistry> resolveRegistry, Func<RecycleBin> resolveRecycle, OutcomeId keyId)
        : base(resolveRegistry, resolveRecycle, keyId.Value, r => r.Keys, (r, k) => r.UnregisterKey(k), r => r.CloneShallow())
    { }

    public RemoveOutcomeCommand(OutcomeRegistry registry, RecycleBin recycle, Outcome key)
        : this(() => registry, () => recycle, key.Id)
    { }
}
