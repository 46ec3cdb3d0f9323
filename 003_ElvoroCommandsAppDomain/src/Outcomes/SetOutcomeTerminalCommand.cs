/*
 * Sets an outcome's terminal flag through the shared property-set command. The outcome is looked
 * up by id in the registry each time it is resolved, and old and new flag values are compared by
 * plain equality.
 */
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using OutcomeAppDomain = Elvoro.AppDomain.Outcomes;

namespace Elvoro.Commands.AppDomain.Outcomes;

/// <summary>
/// Sets an outcome's terminal flag.
/// </summary>
public class SetOutcomeTerminalCommand : Shared.PropertySetCommand<OutcomeAppDomain.Outcome, bool>
{
    public SetOutcomeTerminalCommand(Func<OutcomeAppDomain.OutcomeRegistry> resolveRegistry, OutcomeId outcomeId, bool newIsTerminal)
        : base(
            () => resolveRegistry().Keys.Get(outcomeId.Value),
            newIsTerminal,
            outcome => outcome.IsTerminal,
            (outcome, value) => outcome.IsTerminal = value,
            outcome => outcome.CloneShallow(),
            (left, right) => left == right,
            changeAspects: ChangeAspects.Metadata)
    {
    }

    /// <summary>
    /// Only the outcome's id is kept, so the command follows whatever outcome holds that id in the
    /// fixed registry.
    /// </summary>
    public SetOutcomeTerminalCommand(OutcomeAppDomain.OutcomeRegistry registry, OutcomeAppDomain.Outcome outcome, bool newIsTerminal)
        : this(() => registry, outcome.Id, newIsTerminal)
    {
    }

    /// <inheritdoc />
    public override string DisplayLabel => "Set outcome terminal flag";
}
