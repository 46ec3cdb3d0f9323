/*
 * Moves every feedback entry aimed at one target to another target, and undoes this using what the
 * manager returned from the move. DoExecute stores the result of RetargetResponses, and DoUndo
 * hands it back together with the source target to RestoreResponseTargets. Undo therefore depends
 * on execute having run on this same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.BetaReading;

/// <summary>
/// Re-aims the feedback from one target at another, carrying every note along.
/// It is reversible: undo puts each note back on its own place.
/// </summary>
public sealed class MoveBetaFeedbackResponsesCommand : Command
{
    private readonly Func<Elvoro.AppDomain.BetaReading.BetaFeedbackManager> _resolveManager;
    private readonly Guid _fromTargetId;
    private readonly Guid _toTargetId;
    /// <summary>
    /// Holds the map returned by RetargetResponses. It stays empty until DoExecute runs, and DoUndo
    /// passes it back unchanged.
    /// </summary>
    private IReadOnlyDictionary<Guid, IReadOnlyList<int>> _moved =
        new Dictionary<Guid, IReadOnlyList<int>>();

    public MoveBetaFeedbackResponsesCommand(
        Func<Elvoro.AppDomain.BetaReading.BetaFeedbackManager> resolveManager,
        Guid fromTargetId,
        Guid toTargetId)
    {
        _resolveManager = resolveManager;
        _fromTargetId = fromTargetId;
        _toTargetId = toTargetId;
    }

    public override string DisplayLabel => "Move feedback to another place";

    protected override void ValidateResolution()
    {
        // These checks need no manager. An empty target on either side, or the same target on both
        // sides, is rejected outright.
        if (_fromTargetId == Guid.Empty)
            throw new HighLevelValidateException(
                "There is no place to move this feedback from.");

        if (_toTargetId == Guid.Empty)
            throw new HighLevelValidateException(
                "Choose a place to move this feedback to.");

        if (_fromTargetId == _toTargetId)
            throw new HighLevelValidateException(
                "That feedback is already aimed there.");
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();

        var manager = _resolveManager();
        // Admission fails when no entry points at the source target any more, even though the ids
        // passed resolution.
        if (manager.Entries.All(entry => entry.TargetId != _fromTargetId))
            throw new HighLevelValidateException(
                "No feedback names that place any more.");
    }

    /// <summary>
    /// Repeats the admission test against the current state, so a source with no entries left means
    /// there is no work.
    /// </summary>
    protected override bool HasWork() =>
        _resolveManager().Entries.Any(entry => entry.TargetId == _fromTargetId);

    protected override void DoExecute() =>
        _moved = _resolveManager().RetargetResponses(_fromTargetId, _toTargetId);

    protected override void DoUndo() =>
        _resolveManager().RestoreResponseTargets(_moved, _fromTargetId);

    public override ChangeSet DescribeChanges() =>
        ChangeSet.Create(
            EntityKinds.BetaFeedback,
            ChangeAspects.Content);

    protected override Command? CreateShadowCommand()
    {
        // The shadow runs the retarget against a shallow clone captured once.
        var snapshot = _resolveManager().CloneShallow();
        return new MoveBetaFeedbackResponsesCommand(
            () => snapshot,
            _fromTargetId,
            _toTargetId);
    }
}
