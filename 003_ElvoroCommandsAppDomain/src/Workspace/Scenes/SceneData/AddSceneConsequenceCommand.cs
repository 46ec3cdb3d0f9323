/*
 * Adds one consequence to a scene's consequence track through the generic track-add base, then, at
 * admission, checks every added consequence against its outcome. The outcome must still resolve,
 * its subject count must satisfy the outcome's arity unless that check is waived, and its scale
 * must satisfy the outcome's scale policy. The overloads only adapt a fixed scene or an outcome
 * registry into the resolver delegates the primary constructor takes.
 */
using System;
using System.Collections.Generic;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;
using SceneData = Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData;

using Elvoro.AppDomain.Workspace.Items.Scenes.Data;

/// <summary>
/// The single consequence is passed to the base as a one-element list, with a selector that reads
/// the scene's consequence track.
/// </summary>
public class AddSceneConsequenceCommand(
    Func<SceneData> resolveScene,
    Func<OutcomeId, Outcome?> resolveOutcome,
    [CreationOwned] ConsequenceData consequence,
    int? addIndex = null,
    bool allowInvalidArity = false
) : TrackItemAddCommand<SceneData, ConsequenceData>(
    resolveScene,
    scene => scene.Consequences,
    [consequence],
    addIndex
)
{
    /// <summary>
    /// The registry is resolved again for every outcome lookup, not once at construction; this
    /// overload leaves allowInvalidArity false.
    /// </summary>
    public AddSceneConsequenceCommand(
        Func<SceneData> resolveScene,
        Func<OutcomeRegistry> resolveOutcomes,
        ConsequenceData consequence,
        int? addIndex = null
    ) : this(
        resolveScene,
        outcomeId => resolveOutcomes().FindById(outcomeId),
        consequence,
        addIndex
    )
    { }

    /// <summary>
    /// Wraps a fixed scene and registry in delegates that always return those instances.
    /// </summary>
    public AddSceneConsequenceCommand(
        SceneData scene,
        OutcomeRegistry outcomes,
        ConsequenceData consequence,
        int? addIndex = null
    ) : this(
        () => scene,
        () => outcomes,
        consequence,
        addIndex
    )
    { }

    public override string DisplayLabel => "Add consequence";

    /// <summary>
    /// Base admission runs first; the outcome checks then run over AddedItems.
    /// </summary>
    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        ValidateOutcomeRequirements(resolveOutcome, AddedItems, allowInvalidArity);
    }

    internal static void ValidateOutcomeRequirements(
        OutcomeRegistry outcomes,
        IReadOnlyList<ConsequenceData> items,
        bool allowInvalidArity = false
    ) => ValidateOutcomeRequirements(outcomeId => outcomes.FindById(outcomeId), items, allowInvalidArity);

    /// <summary>
    /// Stops at the first failing item, so later items go unchecked; an empty list passes.
    /// </summary>
    internal static void ValidateOutcomeRequirements(
        Func<OutcomeId, Outcome?> resolveOutcome,
        IReadOnlyList<ConsequenceData> items,
        bool allowInvalidArity = false
    )
    {
        foreach (var item in items)
        {
            var outcome = resolveOutcome(item.OutcomeId)
                ?? throw new HighLevelValidateException("This consequence names an outcome that no longer exists.");

            // The arity waiver skips only this check; for example, an outcome with
            // RequiredSubjectCount 2 and an item with one subject tag throws "requires at least 2
            // subject(s); 1 provided".
            if (!allowInvalidArity && !outcome.SatisfiesSubjectArity(item.SubjectTagIds.Count))
            {
                throw new HighLevelValidateException(
                    $"The \"{outcome.Name}\" outcome requires at least {outcome.RequiredSubjectCount} subject(s); {item.SubjectTagIds.Count} provided.");
            }

            // Runs whether or not the arity check was waived.
            if (!outcome.SatisfiesScalePolicy(item.Scale))
            {
                // Only OutcomeScalePolicy.Required gives the "requires" wording; every other
                // failing policy reads as not allowing a value.
                var phrase = outcome.ScalePolicy == OutcomeScalePolicy.Required
                    ? "requires a numeric value"
                    : "does not allow a numeric value";
                throw new HighLevelValidateException(
                    $"The \"{outcome.Name}\" outcome {phrase}.");
            }
        }
    }
}
