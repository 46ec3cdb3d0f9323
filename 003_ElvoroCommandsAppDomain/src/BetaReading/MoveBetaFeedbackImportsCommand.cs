/*
 * Moves a set of imported feedback receipts into one feedback group as a batch, optionally as a
 * contiguous run before or after a sibling receipt, and can undo the move. Receipt ids are
 * deduplicated at construction. ValidateAdmission then snapshots the whole receipt order and each
 * receipt's group, and HasWork, DoExecute, PrepareUndo and DoUndo all read those snapshots, so
 * admission must come first. Selected receipts keep their relative order from the snapshot when
 * they are placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.BetaReading;

public sealed class MoveBetaFeedbackImportsCommand : Command
{
    private readonly Func<Elvoro.AppDomain.BetaReading.BetaFeedbackManager> _resolveManager;
    private readonly IReadOnlyList<Guid> _receiptIds;
    private readonly Guid _destinationGroupId;
    private readonly Guid? _relativeReceiptId;
    private readonly bool _placeAfter;
    private IReadOnlyList<(Guid ReceiptId, Guid GroupId)> _originalGroups =
        Array.Empty<(Guid ReceiptId, Guid GroupId)>();
    private IReadOnlyList<Guid> _originalReceiptOrder = Array.Empty<Guid>();

    public MoveBetaFeedbackImportsCommand(
        Func<Elvoro.AppDomain.BetaReading.BetaFeedbackManager> resolveManager,
        IReadOnlyList<Guid> receiptIds,
        Guid destinationGroupId,
        Guid? relativeReceiptId = null,
        bool placeAfter = false)
    {
        _resolveManager = resolveManager;
        // Duplicates are dropped so each receipt is moved and recorded only once.
        _receiptIds = receiptIds?.Distinct().ToArray()
                      ?? throw new ArgumentNullException(nameof(receiptIds));
        _destinationGroupId = destinationGroupId;
        _relativeReceiptId = relativeReceiptId;
        _placeAfter = placeAfter;
    }

    public override string DisplayLabel => "Move selected imported feedback";

    protected override void ValidateResolution()
    {
        // An empty selection is rejected with the same message as a missing receipt.
        if (_receiptIds.Count == 0
            || _receiptIds.Any(id => _resolveManager().FindGroupForReceipt(id) is null))
            throw new HighLevelValidateException("Imported feedback file not found.");
    }

    protected override void ValidateAdmission()
    {
        var manager = _resolveManager();
        _originalReceiptOrder = manager.ReceiptOrder.ToArray();
        // Any receipt without a group aborts admission. Otherwise each id is paired with the group
        // it must return to on undo.
        _originalGroups = _receiptIds
            .Select(receiptId =>
            {
                if (manager.FindGroupForReceipt(receiptId) is not { } groupId)
                    throw new HighLevelValidateException(
                        "Imported feedback file not found.");
                return (receiptId, groupId);
            })
            .ToArray();

        if (_destinationGroupId != Guid.Empty
            && manager.Groups.All(group => group.Id != _destinationGroupId))
            throw new HighLevelValidateException("Feedback group not found.");

        if (_relativeReceiptId is not { } sibling)
            return;

        // The sibling cannot be one of the moving receipts, since it has to stay put as the
        // anchor.
        if (_receiptIds.Contains(sibling))
            throw new HighLevelValidateException(
                "A selected file cannot be placed beside itself.");

        if (manager.FindGroupForReceipt(sibling) is not { } siblingGroup)
            throw new HighLevelValidateException("Sibling feedback file not found.");

        if (siblingGroup != _destinationGroupId)
            throw new HighLevelValidateException(
                "Sibling feedback file is not in the destination group.");
    }

    protected override bool HasWork()
    {
        // If any receipt changes group there is work. Otherwise only a reorder around the sibling
        // can count, and without a sibling there is none.
        if (_originalGroups.Any(item => item.GroupId != _destinationGroupId))
            return true;

        if (_relativeReceiptId is not { } siblingId)
            return false;

        var currentOrder = _resolveManager().ReceiptOrder.ToArray();
        var selected = _receiptIds.ToHashSet();
        // Simulates the move. Selected receipts are pulled out in their current order and
        // reinserted at the sibling's position in what remains. With order [A, B, C, D], selecting
        // B and D after C leaves [A, C]. Inserting at index 2 gives [A, C, B, D], which differs
        // from the current order, so there is work.
        var selectedOrder = currentOrder.Where(selected.Contains).ToArray();
        var remaining = currentOrder.Where(receiptId => !selected.Contains(receiptId))
            .ToList();
        var index = remaining.IndexOf(siblingId);
        if (selectedOrder.Length == 0 || index < 0)
            return false;

        remaining.InsertRange(index + (_placeAfter ? 1 : 0), selectedOrder);
        return !remaining.SequenceEqual(currentOrder);
    }

    protected override void DoExecute()
    {
        var manager = _resolveManager();
        // Ranks come from the admission snapshot, so the selection is placed in its original order
        // however the ids were listed.
        var orderRanks = _originalReceiptOrder.Select(
            (receiptId, index) => new { receiptId, index })
            .ToDictionary(item => item.receiptId, item => item.index);
        var selectedOriginalOrder = _receiptIds
            .OrderBy(id => orderRanks[id])
            .ToArray();

        if (_relativeReceiptId is { } relativeId)
        {
            // Chains the placement: the first receipt goes before or after the sibling as asked,
            // and each next one goes after the receipt moved just before it. For sibling S with
            // placement before, the selection [X, Y] ends as X, Y, S.
            var currentBefore = relativeId;
            var first = true;
            foreach (var receiptId in selectedOriginalOrder)
            {
                manager.MoveReceiptToGroup(
                    receiptId,
                    _destinationGroupId,
                    currentBefore,
                    first ? _placeAfter : true);
                currentBefore = receiptId;
                first = false;
            }
            return;
        }

        // With no sibling, receipts are moved one by one in original order, with no anchor passed
        // to the manager.
        foreach (var receiptId in selectedOriginalOrder)
            manager.MoveReceiptToGroup(receiptId, _destinationGroupId);
    }

    protected override void PrepareUndo()
    {
        base.PrepareUndo();

        var manager = _resolveManager();
        if (_receiptIds.Any(id => manager.FindGroupForReceipt(id) is null))
            throw new HighLevelValidateException("Imported feedback file not found.");

        // Every recorded group other than the empty Guid must still exist, or undo could not
        // return its receipts there.
        if (_originalGroups.Any(item => item.GroupId != Guid.Empty
                                        && manager.Groups.All(group => group.Id != item.GroupId)))
            throw new HighLevelValidateException("Feedback group not found.");
    }

    protected override void DoUndo()
    {
        var manager = _resolveManager();
        // Each receipt goes back to its own recorded group before the full order snapshot is
        // reimposed.
        foreach (var item in _originalGroups)
            manager.MoveReceiptToGroup(item.ReceiptId, item.GroupId);
        manager.RestoreReceiptOrder(_originalReceiptOrder);
    }

    public override ChangeSet DescribeChanges() =>
        ChangeSet.Create(
            EntityKinds.BetaFeedback,
            ChangeAspects.Content | ChangeAspects.Ordering);

    protected override Command? CreateShadowCommand()
    {
        var snapshot = _resolveManager().CloneShallow();
        var receiptIds = _receiptIds.ToArray();
        return new MoveBetaFeedbackImportsCommand(
            () => snapshot,
            receiptIds,
            _destinationGroupId,
            _relativeReceiptId,
            _placeAfter);
    }
}
