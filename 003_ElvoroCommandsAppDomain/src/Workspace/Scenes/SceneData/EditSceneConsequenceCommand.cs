/*
 * Edits a scene consequence by grouping a removal of the old entry with an add of the replacement
 * at the old entry's index, so the replacement keeps its position. Resolution requires the old id
 * on the scene, and undo requires the replacement's id there. The shadow command runs the same
 * group against a deep clone of the scene.
 */
using System;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;
using SceneData = Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData;

using Elvoro.AppDomain.Workspace.Items.Scenes.Data;

/// <summary>
/// allowInvalidArity reaches only the add step, where it waives the subject-count check.
/// </summary>
public class EditSceneConsequenceCommand(
    Func<SceneData> resolveScene,
    Func<OutcomeId, Outcome?> resolveOutcome,
    ConsequenceId replaceId,
    [CreationOwned] ConsequenceData replacement,
    bool allowInvalidArity = false
) : GroupCommand
{
    public EditSceneConsequenceCommand(
        Func<SceneData> resolveScene,
        Func<OutcomeRegistry> resolveOutcomes,
        ConsequenceId replaceId,
        ConsequenceData replacement
    ) : this(
        resolveScene,
        outcomeId => resolveOutcomes().FindById(outcomeId),
        replaceId,
        replacement
    )
    { }

    public EditSceneConsequenceCommand(
        SceneData scene,
        OutcomeRegistry outcomes,
        ConsequenceId replaceId,
        ConsequenceData replacement
    ) : this(
        () => scene,
        () => outcomes,
        replaceId,
        replacement
    )
    { }

    public override string DisplayLabel => "Edit consequence";

    /// <summary>
    /// The deep clone keeps the shadow's remove and add off the live scene; the outcome resolver is
    /// shared unchanged.
    /// </summary>
    protected override Command CreateShadowCommand()
    {
        var sceneClone = resolveScene().CloneDeep();

        return new EditSceneConsequenceCommand(
            () => sceneClone,
            resolveOutcome,
            replaceId,
            replacement,
            allowInvalidArity
        );
    }

    protected override void ValidateResolution()
    {
        base.ValidateResolution();
        if (!resolveScene().Consequences.Contains(replaceId.Value))
        {
            throw new HighLevelValidateException("The consequence entry being edited no longer exists on the scene.");
        }
    }

    /// <summary>
    /// After execution the scene holds replacement.Id rather than replaceId, so that is the id
    /// checked before undoing.
    /// </summary>
    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        if (!resolveScene().Consequences.Contains(replacement.Id.Value))
        {
            throw new HighLevelValidateException("The edited consequence entry no longer exists on the scene.");
        }
    }

    protected override void PopulateCommands()
    {
        var removeCommand = new RemoveSceneConsequenceCommand(resolveScene, replaceId);
        // The index is read while the old entry is still listed; for example, with the old entry
        // at index 2 of [a,b,c,d], the remove leaves [a,b,d] and adding at 2 gives [a,b,r,d].
        var index = resolveScene()
            .Consequences
            .IndexOfId(replaceId.Value);

        // The remove is added before the add.
        AddCommand(removeCommand);
        AddCommand(new AddSceneConsequenceCommand(resolveScene, resolveOutcome, replacement, index, allowInvalidArity));
    }
}
