/*
 * Removes every imported feedback receipt belonging to one published package version as a single
 * undoable step. ValidateResolution requires the version to have at least one receipt.
 * ValidateAdmission records the whole receipt order and each matching receipt's position, and
 * fails if any receipt lacks an order entry. DoExecute recycles each receipt with its recorded
 * position and the shared timestamp. PrepareUndo confirms all of them are still in the recycle
 * store, and DoUndo restores them by ascending position before writing back the saved order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.BetaReading;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.BetaReading;

public sealed class RemoveBetaFeedbackVersionCommand : Command
{
    private readonly Guid _versionId;
    private readonly Func<BetaFeedbackManager> _resolveManager;
    /// <summary>
    /// Receipt id and its index in ReceiptOrder at admission; for example, order [A,B,C] with B and
    /// C in the version gives [(B,1),(C,2)].
    /// </summary>
    private IReadOnlyList<(Guid ReceiptId, int Index)> _receiptsBeforeRemoval;
    /// <summary>
    /// Full receipt order at admission, reapplied after the restores in DoUndo.
    /// </summary>
    private IReadOnlyList<Guid> _originalReceiptOrder;
    private DateTimeOffset _recycledAtUtc;

    public RemoveBetaFeedbackVersionCommand(Func<BetaFeedbackManager> resolveManager, Guid versionId)
    {
        _resolveManager = resolveManager;
        _versionId = versionId;
        _receiptsBeforeRemoval = Array.Empty<(Guid, int)>();
        _originalReceiptOrder = Array.Empty<Guid>();
    }

    public override string DisplayLabel => "Remove package batch";

    protected override void ValidateResolution()
    {
        if (_resolveManager().FindReceiptsForVersion(_versionId).Count == 0)
            throw new HighLevelValidateException("Published package version not found.");
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        var manager = _resolveManager();
        _originalReceiptOrder = manager.ReceiptOrder.ToArray();
        var receiptOrder = manager.ReceiptOrder.ToList();
        // The version's receipts are read again at admission, so the set reflects the manager at
        // that point rather than at resolution.
        _receiptsBeforeRemoval = manager.FindReceiptsForVersion(_versionId)
                                        .Select(receipt =>
                                        {
                                            var index = receiptOrder.IndexOf(receipt.ReceiptId);
                                            // A receipt of the version that is not listed in
                                            // ReceiptOrder fails the command before anything is
                                            // recycled.
                                            if (index < 0)
                                                throw new HighLevelValidateException("Imported feedback file has no order entry.");
                                            return (receipt.ReceiptId, index);
                                        })
                                        .ToArray();
        // Shared by every receipt in this batch, so all of them carry one recycle time.
        _recycledAtUtc = DateTimeOffset.UtcNow;
    }
    /// <summary>
    /// Can be false even after resolution passed, if the version has no receipts left by admission.
    /// </summary>
    protected override bool HasWork() => _receiptsBeforeRemoval.Count > 0;

    protected override void DoExecute()
    {
        var manager = _resolveManager();
        foreach ((Guid receiptId, int receiptIndex) in _receiptsBeforeRemoval)
            manager.RecycleReceipt(receiptId, _recycledAtUtc, receiptIndex, null);
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        var manager = _resolveManager();
        // The manager is resolved once so the check does not call the resolver for each receipt.
        if (_receiptsBeforeRemoval.Any(receipt => manager.FindRecycledReceipt(receipt.ReceiptId) is null))
            throw new HighLevelValidateException("A removed feedback file is no longer in the restore bin.");
    }

    protected override void DoUndo()
    {
        var manager = _resolveManager();
        // Ascending original index restores lower positions first; the exact prior order is then
        // set by RestoreReceiptOrder.
        foreach ((Guid receiptId, int receiptIndex) in _receiptsBeforeRemoval.OrderBy(item => item.Index))
            manager.RestoreRecycledReceipt(receiptId);
        manager.RestoreReceiptOrder(_originalReceiptOrder);
    }

    protected override Command CreateShadowCommand()
    {
        var clone = _resolveManager().CloneShallow();
        // The shadow gets only the version id and fills its own snapshots from the clone when its
        // own admission runs.
        return new RemoveBetaFeedbackVersionCommand(() => clone, _versionId);
    }
    public override Elvoro.Core.CommandCore.Invalidation.ChangeSet DescribeChanges() =>
        Elvoro.Core.CommandCore.Invalidation.ChangeSet.Create(
            Elvoro.Core.CommandCore.Invalidation.EntityKinds.BetaFeedback,
            Elvoro.Core.CommandCore.Invalidation.ChangeAspects.Metadata |
            Elvoro.Core.CommandCore.Invalidation.ChangeAspects.Content);
}
