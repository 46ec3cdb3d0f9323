/*
 * Moves one feedback group to a given position in the group list and moves it back on undo.
 * ValidateResolution confirms the group exists. ValidateAdmission records its current index and
 * checks the destination against the group count. Both MoveGroup calls use these stored indices.
 * PrepareUndo checks again that the group exists and that the saved index still fits the current
 * count before DoUndo runs.
 */
using System;
using System.Linq;
using Elvoro.AppDomain.BetaReading;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.BetaReading;

public sealed class ReorderBetaFeedbackGroupCommand : Command
{
    private readonly Func<BetaFeedbackManager> _resolveManager;
    private readonly Guid _groupId;
    private readonly int _destinationIndex;
    /// <summary>
    /// Group's index at admission, used as the undo target; -1 if the group was not found then.
    /// </summary>
    private int _originalIndex;

    public ReorderBetaFeedbackGroupCommand(
        Func<BetaFeedbackManager> resolveManager,
        Guid groupId,
        int destinationIndex)
    {
        _resolveManager = resolveManager;
        _groupId = groupId;
        _destinationIndex = destinationIndex;
    }

    public override string DisplayLabel => "Reorder feedback group";

    protected override void ValidateResolution()
    {
        if (_resolveManager().Groups.FirstOrDefault(group => group.Id == _groupId) is null)
            throw new HighLevelValidateException("Feedback group not found.");
    }

    protected override void ValidateAdmission()
    {
        var manager = _resolveManager();
        // FindIndex returns -1 when no group has this id.
        _originalIndex = manager.Groups.ToList().FindIndex(group => group.Id == _groupId);
        // Valid destinations are 0 through Count-1; with 4 groups, destination 4 is rejected.
        if (_destinationIndex < 0 || _destinationIndex >= manager.Groups.Count)
            throw new HighLevelValidateException("Feedback group order destination is out of range.");
    }

    /// <summary>
    /// For example, a group already at index 2 with destination 2 needs no move.
    /// </summary>
    protected override bool HasWork() => _originalIndex != _destinationIndex;

    protected override void DoExecute() => _resolveManager().MoveGroup(_groupId, _destinationIndex);

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        var manager = _resolveManager();
        if (manager.Groups.All(group => group.Id != _groupId))
            throw new HighLevelValidateException("Feedback group not found.");
        // Covers a list that has shrunk since execute, e.g. a saved index of 3 when only 3 groups
        // remain.
        if (_originalIndex < 0 || _originalIndex >= manager.Groups.Count)
            throw new HighLevelValidateException("Feedback group order restore position is out of range.");
    }

    protected override void DoUndo() => _resolveManager().MoveGroup(_groupId, _originalIndex);

    /// <summary>
    /// Reports Structure, since only the order of groups changes, not their names or contents.
    /// </summary>
    public override Elvoro.Core.CommandCore.Invalidation.ChangeSet DescribeChanges() =>
        Elvoro.Core.CommandCore.Invalidation.ChangeSet.Create(
            Elvoro.Core.CommandCore.Invalidation.EntityKinds.BetaFeedback,
            Elvoro.Core.CommandCore.Invalidation.ChangeAspects.Structure);

    protected override Command CreateShadowCommand()
    {
        var clone = _resolveManager().CloneShallow();
        return new ReorderBetaFeedbackGroupCommand(() => clone, _groupId, _destinationIndex);
    }
}
