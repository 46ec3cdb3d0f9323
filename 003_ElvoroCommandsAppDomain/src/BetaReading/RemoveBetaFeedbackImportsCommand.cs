/*
 * Removes a chosen set of imported feedback receipts in one undoable step by recycling each, and
 * on undo restores them and the earlier receipt order. The constructor removes duplicate ids.
 * ValidateResolution rejects an empty set or any id with no group. ValidateAdmission snapshots the
 * full receipt order and each receipt's position in it. DoExecute and DoUndo then work only from
 * those snapshots, and PrepareUndo checks that every recycled receipt can still be found before
 * undo starts.
 */
using System;
using System.Linq;
using Elvoro.AppDomain.BetaReading;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.BetaReading;

public sealed class RemoveBetaFeedbackImportsCommand : Command
{
    private readonly Func<BetaFeedbackManager> _resolveManager;
    private readonly System.Collections.Generic.IReadOnlyList<Guid> _receiptIds;
    /// <summary>
    /// Receipt id paired with its index in ReceiptOrder at admission; for example, order [A,B,C]
    /// and ids [C,A] give [(C,2),(A,0)].
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<(Guid ReceiptId, int Index)> _receiptsBeforeRemoval;
    /// <summary>
    /// Copy of the whole receipt order at admission, written back as the last step of DoUndo.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<Guid> _originalReceiptOrder;
    private DateTimeOffset _recycledAtUtc;

    public RemoveBetaFeedbackImportsCommand(
        Func<BetaFeedbackManager> resolveManager,
        System.Collections.Generic.IReadOnlyList<Guid> receiptIds)
    {
        _resolveManager = resolveManager;
        // Distinct means a repeated id is recycled only once; a null list throws here instead of
        // failing later.
        _receiptIds = receiptIds?.Distinct().ToArray() ?? throw new ArgumentNullException(nameof(receiptIds));
        _receiptsBeforeRemoval = Array.Empty<(Guid, int)>();
        _originalReceiptOrder = Array.Empty<Guid>();
    }

    public override string DisplayLabel => "Remove selected imported feedback";

    protected override void ValidateResolution()
    {
        if (_receiptIds.Count == 0 || _receiptIds.Any(id => !_resolveManager().FindGroupForReceipt(id).HasValue))
            throw new HighLevelValidateException("Imported feedback file not found.");
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        var manager = _resolveManager();
        // The array copy is kept for undo, while the separate list below is used only for IndexOf
        // lookups.
        _originalReceiptOrder = manager.ReceiptOrder.ToArray();
        var receiptOrder = manager.ReceiptOrder.ToList();
        _receiptsBeforeRemoval = _receiptIds
            .Select(receiptId =>
            {
                var index = receiptOrder.IndexOf(receiptId);
                // Rechecked at admission because the manager may have changed since
                // ValidateResolution; one missing id fails the whole command before any receipt is
                // recycled.
                if (index < 0 || !manager.FindGroupForReceipt(receiptId).HasValue)
                    throw new HighLevelValidateException("Imported feedback file not found.");
                return (receiptId, index);
            })
            .ToArray();
        _recycledAtUtc = DateTimeOffset.UtcNow;
    }

    protected override bool HasWork() => _receiptsBeforeRemoval.Count > 0;

    protected override void DoExecute()
    {
        var manager = _resolveManager();
        foreach (var receipt in _receiptsBeforeRemoval)
            manager.RecycleReceipt(receipt.ReceiptId, _recycledAtUtc, receipt.Index, null);
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();
        // Throws before any receipt is restored if even one is gone from the recycle store, so
        // undo does not restore only part of the set.
        if (_receiptsBeforeRemoval.Any(receipt => _resolveManager().FindRecycledReceipt(receipt.ReceiptId) is null))
            throw new HighLevelValidateException("A removed feedback file is no longer in the restore bin.");
    }

    protected override void DoUndo()
    {
        var manager = _resolveManager();
        // Restores receipts in ascending original index, so lower positions come back before
        // higher ones; RestoreReceiptOrder then writes back the full order saved at admission.
        foreach (var receipt in _receiptsBeforeRemoval.OrderBy(item => item.Index))
            manager.RestoreRecycledReceipt(receipt.ReceiptId);
        manager.RestoreReceiptOrder(_originalReceiptOrder);
    }

    public override Elvoro.Core.CommandCore.Invalidation.ChangeSet DescribeChanges() =>
        Elvoro.Core.CommandCore.Invalidation.ChangeSet.Create(
            Elvoro.Core.CommandCore.Invalidation.EntityKinds.BetaFeedback,
            Elvoro.Core.CommandCore.Invalidation.ChangeAspects.Metadata |
            Elvoro.Core.CommandCore.Invalidation.ChangeAspects.Content);

    protected override Command CreateShadowCommand()
    {
        var clone = _resolveManager().CloneShallow();
        var ids = _receiptIds.ToArray();
        return new RemoveBetaFeedbackImportsCommand(() => clone, ids);
    }
}
