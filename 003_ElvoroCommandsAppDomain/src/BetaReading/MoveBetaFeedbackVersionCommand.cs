/*
 * Moves every receipt of one published package version into a feedback group, optionally before or
 * after another version, and undoes the move receipt by receipt. ValidateAdmission records each
 * receipt's current group and the full version order. HasWork, PrepareUndo and DoUndo read those
 * records, so admission must come first. Execution moves the version as a whole in one manager
 * call. Undo moves each receipt back on its own and then restores the saved version order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.BetaReading;

public sealed class MoveBetaFeedbackVersionCommand : Command
{
    private readonly Func<Elvoro.AppDomain.BetaReading.BetaFeedbackManager> _resolveManager;
    private readonly Guid _versionId;
    private readonly Guid _destinationGroupId;
    private readonly Guid? _relativeVersionId;
    private readonly bool _placeAfter;
    private IReadOnlyList<(Guid ReceiptId, Guid GroupId)> _originalGroups =
        Array.Empty<(Guid ReceiptId, Guid GroupId)>();
    private IReadOnlyList<Guid> _originalVersionOrder = Array.Empty<Guid>();

    public MoveBetaFeedbackVersionCommand(
        Func<Elvoro.AppDomain.BetaReading.BetaFeedbackManager> resolveManager,
        Guid versionId,
        Guid destinationGroupId,
        Guid? relativeVersionId = null,
        bool placeAfter = false)
    {
        _resolveManager = resolveManager;
        _versionId = versionId;
        _destinationGroupId = destinationGroupId;
        _relativeVersionId = relativeVersionId;
        _placeAfter = placeAfter;
    }

    public override string DisplayLabel => "Move package batch";

    protected override void ValidateResolution()
    {
        // A version counts as found only when at least one receipt belongs to it.
        if (_resolveManager().FindReceiptsForVersion(_versionId).Count == 0)
            throw new HighLevelValidateException("Published package version not found.");
    }

    protected override void ValidateAdmission()
    {
        var manager = _resolveManager();
        // Each receipt's group is recorded separately, so receipts of one version that start in
        // different groups each return to their own group on undo.
        _originalGroups = manager.FindReceiptsForVersion(_versionId)
            .Select(receipt => (receipt.ReceiptId, receipt.FeedbackGroupId))
            .ToArray();
        _originalVersionOrder = manager.VersionOrder.ToArray();

        if (_originalGroups.Count == 0)
            throw new HighLevelValidateException("Published package version not found.");

        if (_destinationGroupId != Guid.Empty
            && manager.Groups.All(group => group.Id != _destinationGroupId))
            throw new HighLevelValidateException("Feedback group not found.");
    }

    protected override bool HasWork()
    {
        // There is work while any receipt is outside the destination. Otherwise only reordering
        // within the destination can count.
        if (_originalGroups.Any(item => item.GroupId != _destinationGroupId))
            return true;

        if (_relativeVersionId is not { } relativeId)
            return false;

        var manager = _resolveManager();
        // Positions come from the destination group's own version list, not from the global order.
        // With [V1, V2, V3], moving V1 after V2 gives anchor 1 and target 2, then 1 after the
        // decrement. That differs from 0, so there is work.
        var order = manager.VersionIdsForGroup(_destinationGroupId).ToList();
        var from = order.IndexOf(_versionId);
        var anchor = order.IndexOf(relativeId);
        if (from < 0 || anchor < 0)
            return false;

        var target = anchor + (_placeAfter ? 1 : 0);
        if (from < target)
            target--;

        return from != target;
    }

    protected override void DoExecute() =>
        _resolveManager().MoveVersionToGroup(
            _versionId,
            _destinationGroupId,
            _relativeVersionId,
            _placeAfter);

    protected override void PrepareUndo()
    {
        base.PrepareUndo();

        var manager = _resolveManager();
        // Every recorded receipt must still exist, and its original group, unless it is the empty
        // Guid, must still be present before undo may proceed.
        foreach (var item in _originalGroups)
        {
            if (manager.FindGroupForReceipt(item.ReceiptId) is null)
                throw new HighLevelValidateException("Imported feedback file not found.");

            if (item.GroupId != Guid.Empty
                && manager.Groups.All(group => group.Id != item.GroupId))
                throw new HighLevelValidateException("Feedback group not found.");
        }
    }

    protected override void DoUndo()
    {
        var manager = _resolveManager();
        foreach (var item in _originalGroups)
            manager.MoveReceiptToGroup(item.ReceiptId, item.GroupId);
        // Restored after the per-receipt moves, so the saved version order replaces whatever order
        // those moves produced.
        manager.RestoreVersionOrder(_originalVersionOrder);
    }

    public override ChangeSet DescribeChanges() =>
        ChangeSet.Create(EntityKinds.BetaFeedback, ChangeAspects.Content);

    protected override Command? CreateShadowCommand()
    {
        var snapshot = _resolveManager().CloneShallow();
        return new MoveBetaFeedbackVersionCommand(
            () => snapshot,
            _versionId,
            _destinationGroupId,
            _relativeVersionId,
            _placeAfter);
    }
}
