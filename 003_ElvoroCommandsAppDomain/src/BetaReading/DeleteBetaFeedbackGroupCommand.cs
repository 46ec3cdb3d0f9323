/*
 * Deletes one feedback group by id as an undoable command. Admission snapshots the manager's
 * groups and receipts. HasWork reports work only if the snapshot contained the group. Undo empties
 * both collections and re-adds every snapshot group and receipt in captured order.
 */
using Elvoro.AppDomain.BetaReading;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.Commands.AppDomain.BetaReading;

/// <summary>Deletes a directory entry only. Reader responses are deliberately left
/// untouched, so deleting a mistaken group never silently erases feedback or causes a
/// forecast/story workspace to be rewritten.</summary>
public sealed class DeleteBetaFeedbackGroupCommand : Command
{
    private readonly Func<BetaFeedbackManager> _resolveManager;
    private readonly Guid _groupId;
    /// <summary>
    /// Both snapshots are taken in ValidateAdmission and are the only source undo uses to rebuild
    /// the manager.
    /// </summary>
    private IReadOnlyList<BetaFeedbackGroup> _groupsBeforeDelete = [];
    private IReadOnlyList<BetaFeedbackImportReceipt> _receiptsBeforeDelete = [];

    public DeleteBetaFeedbackGroupCommand(Func<BetaFeedbackManager> resolveManager, Guid groupId)
    {
        _resolveManager = resolveManager;
        _groupId = groupId;
    }

    protected override Command CreateShadowCommand()
    {
        var clone = _resolveManager().CloneShallow();
        return new DeleteBetaFeedbackGroupCommand(() => clone, _groupId);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        var manager = _resolveManager();
        _groupsBeforeDelete = manager.Groups.ToArray();
        _receiptsBeforeDelete = manager.Receipts.ToArray();
    }

    /// <summary>
    /// Reads the admission snapshot instead of the live manager, so it relies on ValidateAdmission
    /// having run first.
    /// </summary>
    protected override bool HasWork() => _groupsBeforeDelete.Any(group => group.Id == _groupId);

    protected override void DoExecute()
        => _resolveManager().DeleteGroup(_groupId);

    protected override void DoUndo()
    {
        var manager = _resolveManager();
        // Receipts are cleared and restored along with groups, so undo returns both collections to
        // their admitted state, whatever DeleteGroup changed.
        manager.Clear();
        manager.ClearGroups();
        foreach (var group in _groupsBeforeDelete)
            manager.AddGroup(group);
        foreach (var receipt in _receiptsBeforeDelete)
            manager.AddReceipt(receipt);
    }

    public override ChangeSet DescribeChanges()
        => ChangeSet.Create(EntityKinds.BetaFeedback,
            ChangeAspects.Structure);
}
