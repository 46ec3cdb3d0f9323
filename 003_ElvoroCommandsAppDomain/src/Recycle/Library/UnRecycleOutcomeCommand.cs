/*
 * Adapts the generic unrecycle command to outcomes by supplying the item kind, an error message, a
 * registration check, and factories for add and reorder commands. The registry and recycle bin are
 * reached through resolver functions rather than held directly. This lets Rebuild create an equal
 * command against other resolvers while keeping the same drop index and key ids.
 */
namespace Elvoro.Commands.AppDomain.Recycle.Library;

using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Project;
using Elvoro.Commands.AppDomain.Outcomes;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

public class UnRecycleOutcomeCommand : UnRecycleDefinitionCommandBase<OutcomeRegistry, OutcomeId, Outcome>
{
    public UnRecycleOutcomeCommand(
        Func<OutcomeRegistry> resolveRegistry,
        Func<RecycleBin> resolveRecycle,
        int? dropIndex,
        IReadOnlyList<OutcomeId> keyIds)
        : base(resolveRegistry, resolveRecycle, dropIndex, keyIds)
    {
    }

    /// <summary>
    /// Wraps the given instances in resolvers that always return them, and passes on only the
    /// outcomes' ids.
    /// </summary>
    public UnRecycleOutcomeCommand(
        OutcomeRegistry registry,
        RecycleBin recycle,
        int? dropIndex,
        IReadOnlyList<Outcome> keys)
        : this(
            () => registry,
            () => recycle,
            dropIndex,
            keys.Select(k => k.Id).ToList())
    {
    }

    protected override RecycledItemKind Kind => RecycledItemKind.Outcome;

    protected override string AlreadyRegisteredMessage =>
        "Cannot unrecycle an outcome that is already registered.";

    /// <summary>
    /// Matches on the id's underlying Value, so an outcome counts as registered when any key with
    /// that value exists.
    /// </summary>
    protected override bool IsAlreadyRegistered(OutcomeRegistry registry, OutcomeId id) =>
        registry.Keys.Exists(id.Value);

    protected override Command BuildAdd(Func<OutcomeRegistry> resolveRegistry, Outcome key) =>
        new AddOutcomeCommand(resolveRegistry, key);

    protected override Command BuildReorder(
        Func<OutcomeRegistry> resolveRegistry, OutcomeId firstId, OutcomeId lastId, int index) =>
        new ReorderOutcomeCommand(resolveRegistry, firstId, lastId, index);

    protected override Command Rebuild(
        Func<OutcomeRegistry> resolveRegistry, Func<RecycleBin> resolveRecycle) =>
        new UnRecycleOutcomeCommand(resolveRegistry, resolveRecycle, DropIndex, KeyIds);
}
