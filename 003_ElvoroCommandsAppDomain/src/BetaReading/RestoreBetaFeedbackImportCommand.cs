/*
 * Restores one recycled beta-feedback import by receipt id and can optionally move it into a
 * feedback group. Admission looks up the recycled record and keeps it in _recycledImport. HasWork
 * and undo both depend on that record, so admission must run before either of them. The shadow
 * works on a shallow clone of the manager.
 */
namespace Elvoro.Commands.AppDomain.BetaReading;

using System;
using System.Linq;
using Elvoro.AppDomain.BetaReading;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Support.Exceptions;

public sealed class RestoreBetaFeedbackImportCommand : Command
{
    private readonly Func<BetaFeedbackManager> _resolveManager;
    private readonly Guid _receiptId;
    private readonly Guid? _destinationGroupId;
    /// <summary>
    /// Record of the recycled import captured at admission. It is null when the receipt is not in
    /// the recycle bin.
    /// </summary>
    private BetaFeedbackRecycledImport? _recycledImport;

    public RestoreBetaFeedbackImportCommand(
        Func<BetaFeedbackManager> resolveManager,
        Guid receiptId,
        Guid? destinationGroupId = null)
    {
        _resolveManager = resolveManager;
        _receiptId = receiptId;
        _destinationGroupId = destinationGroupId;
    }

    public RestoreBetaFeedbackImportCommand(
        BetaFeedbackManager manager,
        Guid receiptId,
        Guid? destinationGroupId = null)
        : this(() => manager, receiptId, destinationGroupId)
    {
    }

    protected override Command CreateShadowCommand()
    {
        var clone = _resolveManager().CloneShallow();
        return new RestoreBetaFeedbackImportCommand(() => clone, _receiptId, _destinationGroupId);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        var manager = _resolveManager();
        _recycledImport = manager.FindRecycledReceipt(_receiptId);
        // A group check only happens for a non-empty id. Guid.Empty skips the check here, yet
        // execute still passes it to MoveReceiptToGroup.
        if (_destinationGroupId is { } groupId &&
            groupId != Guid.Empty &&
            manager.Groups.All(group => group.Id != groupId))
        {
            throw new HighLevelValidateException("Feedback group not found.");
        }
    }

    /// <summary>
    /// No recycled record means nothing to restore.
    /// </summary>
    protected override bool HasWork() => _recycledImport is not null;

    protected override void DoExecute()
    {
        var manager = _resolveManager();
        manager.RestoreRecycledReceipt(_receiptId);
        if (_destinationGroupId is { } groupId)
        {
            // The move runs only after the restore, and it acts on the receipt that was just
            // brought back.
            manager.MoveReceiptToGroup(_receiptId, groupId, null, false, false);
        }
    }

    protected override void DoUndo()
    {
        // Undo recycles the receipt again with the timestamp, original order index and receipt
        // content taken at admission. This recreates the recycled entry with its earlier values.
        var recycledImport = _recycledImport;
        if (recycledImport is null)
        {
            return;
        }
        _resolveManager().RecycleReceipt(
            _receiptId,
            recycledImport.RecycledAtUtc,
            recycledImport.OriginalReceiptOrderIndex,
            recycledImport.Receipt);
    }

    public override ChangeSet DescribeChanges() =>
        ChangeSet.Create(EntityKinds.BetaFeedback, ChangeAspects.Content | ChangeAspects.Lifecycle);
}
