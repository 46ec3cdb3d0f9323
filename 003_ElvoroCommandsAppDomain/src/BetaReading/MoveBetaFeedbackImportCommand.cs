/*
 * Moves one imported feedback receipt into a feedback group, either before or after a sibling
 * receipt, at the end of the group, or with no placement, and can move it back. ValidateAdmission
 * records the receipt's current group and the full receipt order. HasWork, PrepareUndo and DoUndo
 * read those records, so admission must run before any of them. Each step asks the resolver
 * delegate for the manager again rather than keeping one. The shadow copy runs the same move
 * against a shallow clone of that manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.BetaReading;

public sealed class MoveBetaFeedbackImportCommand : Command
{
    private readonly Func<Elvoro.AppDomain.BetaReading.BetaFeedbackManager> _resolveManager;
    private readonly Guid _receiptId;
    private readonly Guid _destinationGroupId;
    private readonly Guid? _relativeReceiptId;
    private readonly bool _placeAfter;
    private readonly bool _appendToDestination;
    /// <summary>
    /// Filled by ValidateAdmission. DoUndo moves the receipt back here, and PrepareUndo first
    /// checks that the group still exists.
    /// </summary>
    private Guid _originalGroupId;
    private IReadOnlyList<Guid> _originalReceiptOrder = Array.Empty<Guid>();

    public MoveBetaFeedbackImportCommand(
        Func<Elvoro.AppDomain.BetaReading.BetaFeedbackManager> resolveManager,
        Guid receiptId,
        Guid destinationGroupId,
        Guid? relativeReceiptId = null,
        bool placeAfter = false,
        bool appendToDestination = false)
    {
        _resolveManager = resolveManager;
        _receiptId = receiptId;
        _destinationGroupId = destinationGroupId;
        _relativeReceiptId = relativeReceiptId;
        _placeAfter = placeAfter;
        _appendToDestination = appendToDestination;
    }

    public override string DisplayLabel => "Move imported feedback to another group";

    protected override void ValidateResolution()
    {
        if (_resolveManager().FindGroupForReceipt(_receiptId) is null)
            throw new HighLevelValidateException("Imported feedback file not found.");
    }

    protected override void ValidateAdmission()
    {
        var manager = _resolveManager();
        // The receipt is looked up again here, so the recorded group reflects the state at
        // admission rather than at resolution.
        if (manager.FindGroupForReceipt(_receiptId) is not { } originalGroup)
            throw new HighLevelValidateException("Imported feedback file not found.");

        _originalGroupId = originalGroup;
        _originalReceiptOrder = manager.ReceiptOrder.ToArray();

        // The empty Guid is accepted as a destination without a group lookup. Any other id must
        // name an existing group.
        if (_destinationGroupId != Guid.Empty
            && manager.Groups.All(group => group.Id != _destinationGroupId))
            throw new HighLevelValidateException("Feedback group not found.");

        if (_relativeReceiptId is { } sibling)
        {
            if (sibling == _receiptId)
                throw new HighLevelValidateException(
                    "An imported feedback file cannot be placed beside itself.");

            if (manager.FindGroupForReceipt(sibling) is not { } siblingGroup)
                throw new HighLevelValidateException("Sibling feedback file not found.");

            // A sibling is only a valid anchor when it already sits in the destination group.
            if (siblingGroup != _destinationGroupId)
                throw new HighLevelValidateException(
                    "Sibling feedback file is not in the destination group.");
        }
    }

    protected override bool HasWork()
    {
        // Changing group is always work. Inside the same group, only a reorder can be.
        if (_originalGroupId != _destinationGroupId)
            return true;

        // Appending counts as work only when some later receipt in the global order is in the
        // destination group. If none is, this receipt is already last among them.
        if (_relativeReceiptId is null && _appendToDestination)
        {
            var ordered = _resolveManager().ReceiptOrder.ToList();
            var fromIndex = ordered.IndexOf(_receiptId);
            if (fromIndex < 0)
                return false;

            return ordered.Skip(fromIndex + 1)
                .Any(candidate => _resolveManager().FindGroupForReceipt(candidate)
                                  == _destinationGroupId);
        }

        if (_relativeReceiptId is not { } relativeId)
            return false;

        var order = _resolveManager().ReceiptOrder.ToList();
        var from = order.IndexOf(_receiptId);
        var anchor = order.IndexOf(relativeId);
        if (from < 0 || anchor < 0)
            return false;

        // The target index is computed as if the receipt were first removed. With order [A, B, C,
        // D], moving B before C gives anchor 2 and target 2, then 1 after the decrement, which
        // equals from, so there is no work. Moving A after C gives target 3, then 2, which differs
        // from 0.
        var target = anchor + (_placeAfter ? 1 : 0);
        if (from < target)
            target--;

        return from != target;
    }

    protected override void DoExecute() =>
        _resolveManager().MoveReceiptToGroup(
            _receiptId,
            _destinationGroupId,
            _relativeReceiptId,
            _placeAfter,
            _appendToDestination);

    protected override void PrepareUndo()
    {
        base.PrepareUndo();

        var manager = _resolveManager();
        if (manager.FindGroupForReceipt(_receiptId) is null)
            throw new HighLevelValidateException("Imported feedback file not found.");

        if (_originalGroupId != Guid.Empty
            && manager.Groups.All(group => group.Id != _originalGroupId))
            throw new HighLevelValidateException("Feedback group not found.");
    }

    protected override void DoUndo()
    {
        var manager = _resolveManager();
        // Moving back first and then restoring the saved order lets the snapshot override wherever
        // the move placed the receipt.
        manager.MoveReceiptToGroup(_receiptId, _originalGroupId);
        manager.RestoreReceiptOrder(_originalReceiptOrder);
    }

    public override ChangeSet DescribeChanges() =>
        ChangeSet.Create(
            EntityKinds.BetaFeedback,
            _relativeReceiptId is null && !_appendToDestination
                ? ChangeAspects.Content
                : ChangeAspects.Content | ChangeAspects.Ordering);

    protected override Command? CreateShadowCommand()
    {
        // The snapshot is captured once, so every call of the shadow's resolver returns the same
        // clone.
        var snapshot = _resolveManager().CloneShallow();
        return new MoveBetaFeedbackImportCommand(
            () => snapshot,
            _receiptId,
            _destinationGroupId,
            _relativeReceiptId,
            _placeAfter,
            _appendToDestination);
    }
}
