/*
 * Removes one imported feedback receipt by moving it to the manager's recycle store, and undoes
 * that by restoring it. ValidateAdmission records whether the receipt is present and fixes the
 * recycle time, so HasWork and DoExecute depend on it having run first. A receipt that is absent
 * at admission turns the command into a no-op.
 */
using System;
using System.Linq;
using Elvoro.AppDomain.BetaReading;
using Elvoro.Core.CommandCore;

namespace Elvoro.Commands.AppDomain.BetaReading;

public sealed class RemoveBetaFeedbackImportCommand : Command
{
    private readonly Func<BetaFeedbackManager> _resolveManager;
    private readonly Guid _receiptId;
    /// <summary>
    /// Set in ValidateAdmission; false means no receipt with this id was among the manager's
    /// receipts then, so HasWork reports nothing to do.
    /// </summary>
    private bool _wasLive;
    private DateTimeOffset _recycledAtUtc;

    public RemoveBetaFeedbackImportCommand(Func<BetaFeedbackManager> resolveManager, Guid receiptId)
    {
        _resolveManager = resolveManager;
        _receiptId = receiptId;
    }

    protected override Command CreateShadowCommand()
    {
        var clone = _resolveManager().CloneShallow();
        return new RemoveBetaFeedbackImportCommand(() => clone, _receiptId);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        _wasLive = _resolveManager().Receipts.Any(receipt => receipt.ReceiptId == _receiptId);
        // Taken once at admission rather than in DoExecute, so every DoExecute call on this
        // instance passes the same time.
        _recycledAtUtc = DateTimeOffset.UtcNow;
    }

    protected override bool HasWork() => _wasLive;

    /// <summary>
    /// Passes null for the position argument, so where the receipt comes back on restore is left to
    /// the manager.
    /// </summary>
    protected override void DoExecute() => _resolveManager().RecycleReceipt(_receiptId, _recycledAtUtc, null, null);

    protected override void DoUndo() => _resolveManager().RestoreRecycledReceipt(_receiptId);

    public override Elvoro.Core.CommandCore.Invalidation.ChangeSet DescribeChanges() =>
        Elvoro.Core.CommandCore.Invalidation.ChangeSet.Create(
            Elvoro.Core.CommandCore.Invalidation.EntityKinds.BetaFeedback,
            Elvoro.Core.CommandCore.Invalidation.ChangeAspects.Metadata |
            Elvoro.Core.CommandCore.Invalidation.ChangeAspects.Content);
}
