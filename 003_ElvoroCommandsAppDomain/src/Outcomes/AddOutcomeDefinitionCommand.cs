/*
 * Adds an Outcome as a library definition by handing the shared add-definition base everything
 * outcome-specific: a factory that builds an AddOutcomeCommand over the resolved library's outcome
 * registry, a restorable-references predicate adapted to raw Guids, and the outcome receipt kind.
 * The second constructor wraps fixed manager and recycle bin instances in resolvers and forwards
 * to the first.
 */
using System;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Outcomes;
using Elvoro.Commands.AppDomain.Library.Definitions;
using Elvoro.Commands.AppDomain.Recycle;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.AppDomain.Project;

namespace Elvoro.Commands.AppDomain.Outcomes;

/// <summary>
/// Generates an outcome library definition using the restricted add command.
/// </summary>
public sealed class AddOutcomeDefinitionCommand
    : AddLibraryDefinitionCommand<Outcome>
{
    /// <summary>
    /// Passed to the base constructor as this definition type's receipt kind.
    /// </summary>
    private const string OutcomeReceiptKind = "outcome";

    /// <summary>
    /// The registry factory calls resolveLibrary() each time the registry is needed rather than
    /// capturing a registry.
    /// </summary>
    public AddOutcomeDefinitionCommand(
        Func<LibraryManager> resolveManager, Func<RecycleBin> resolveRecycle,
        LibraryDefinitionFolderId targetFolderId, [CreationOwned] Outcome outcome, Func<OutcomeId, bool> hasRestorableReferences, int? addIndex = null,
        Action<RecycleCustodyReceipt>? onDivertedToRecycleBin = null)
        : base(
            resolveManager,
            resolveRecycle,
            targetFolderId,
            outcome,
            resolveLibrary => new AddOutcomeCommand(() => resolveLibrary().OutcomeRegistry, outcome),
            RequirePredicate(hasRestorableReferences),
            OutcomeReceiptKind,
            addIndex,
            onDivertedToRecycleBin)
    {
    }
    /// <summary>
    /// Creates a focused command from a library, kept for callers that already
    /// hold the library instance.
    /// </summary>
    public AddOutcomeDefinitionCommand(
        LibraryManager manager, RecycleBin recycle, LibraryDefinitionFolderId targetFolderId, [CreationOwned] Outcome outcome, Func<OutcomeId, bool> hasRestorableReferences, int? addIndex = null,
        Action<RecycleCustodyReceipt>? onDivertedToRecycleBin = null)
        : this(() => manager, () => recycle, targetFolderId, outcome, hasRestorableReferences, addIndex, onDivertedToRecycleBin)
    {
    }

    public override string DisplayLabel => "Add outcome";

    /// <summary>
    /// Checks for null eagerly, so a missing predicate throws during construction instead of at
    /// first use. The base receives a Guid predicate; for a Guid g, it calls
    /// hasRestorableReferences(new OutcomeId(g)).
    /// </summary>
    private static Func<Guid, bool> RequirePredicate(Func<OutcomeId, bool> hasRestorableReferences)
        => hasRestorableReferences is null
            ? throw new ArgumentNullException(nameof(hasRestorableReferences))
            : id => hasRestorableReferences(new OutcomeId(id));
}
