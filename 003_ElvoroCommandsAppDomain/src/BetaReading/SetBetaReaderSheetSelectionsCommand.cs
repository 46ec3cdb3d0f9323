/*
 * Replaces the beta-feedback manager's reader sheet selections through the generic property-set
 * command and reports a content change. The getter reads ReaderSheetSelections and the setter
 * calls SetReaderSheetSelections. A shallow manager clone backs the shadow copy, and null is
 * passed in the comparer argument.
 */
namespace Elvoro.Commands.AppDomain.BetaReading;

using System;
using Elvoro.AppDomain.BetaReading;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;

public sealed class SetBetaReaderSheetSelectionsCommand : PropertySetCommand<BetaFeedbackManager, BetaReaderSheetSelections>
{
    public override string DisplayLabel => "Update reader sheet selections";

    public SetBetaReaderSheetSelectionsCommand(
        Func<BetaFeedbackManager> resolveManager,
        BetaReaderSheetSelections selections)
        : base(
            resolveManager,
            selections,
            manager => manager.ReaderSheetSelections,
            static (manager, value) => manager.SetReaderSheetSelections(value),
            static manager => manager.CloneShallow(),
            null,
            ChangeAspects.Content)
    {
    }

    /// <summary>
    /// Convenience form that wraps a fixed manager in a resolver.
    /// </summary>
    public SetBetaReaderSheetSelectionsCommand(
        BetaFeedbackManager manager,
        BetaReaderSheetSelections selections)
        : this(() => manager, selections)
    {
    }
}
