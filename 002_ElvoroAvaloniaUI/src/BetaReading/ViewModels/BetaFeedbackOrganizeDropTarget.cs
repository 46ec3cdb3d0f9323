/*
 * Turns a drag in the reader's-groups tree into one feedback command, or into nothing when the
 * drop is refused. CanReorder and Reorder each build the command afresh through BuildCommand, so
 * both read the manager's current state. CanReorder only asks the command whether it could run,
 * while Reorder hands it to the dispatcher. BuildCommand sorts the drag by a fixed order of
 * checks: recycled receipt, then grouped receipts, then version, then group. Each builder finds
 * the destination group and anchor row and returns null when either cannot be found.
 */
using Elvoro.AppDomain.BetaReading;
using Elvoro.Commands.AppDomain.BetaReading;
using Elvoro.Core.CommandCore;
using Elvoro.Core.DomainLogic.OrchestratorMutation.ContiguousOrchestrators;
using Elvoro.AvaloniaUI.Shared.Reordering;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// Routes a reader's-groups tree drag to a feedback command. A group row reorders among groups;
/// a receipt or version row moves into another group or beside another row; a recycled receipt
/// is restored into a group.
/// </summary>
internal sealed class BetaFeedbackOrganizeDropTarget : IReorderTarget
{
    /// <summary>
    /// Called on every build rather than cached, so each drop sees the manager the owner resolves
    /// now; it is also passed into every command built here.
    /// </summary>
    private readonly Func<BetaFeedbackManager> _resolveManager;
    /// <summary>
    /// Reports whether dispatching succeeded, and Reorder returns that result unchanged.
    /// </summary>
    private readonly Func<Command, bool> _executeCommand;

    /// <summary>Wires the manager lookup and the command dispatcher the drops run through.</summary>
    public BetaFeedbackOrganizeDropTarget(Func<BetaFeedbackManager> resolveManager, Func<Command, bool> executeCommand)
    {
        _resolveManager = resolveManager ?? throw new ArgumentNullException(nameof(resolveManager));
        _executeCommand = executeCommand ?? throw new ArgumentNullException(nameof(executeCommand));
    }

    /// <inheritdoc />
    public bool CanReorder(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement)
    {
        var command = BuildCommand(draggedIds, targetId, placement);
        // The answer comes from the command's own CanExecute check, so a hover answer and the
        // later drop agree as long as the manager has not changed in between.
        return command is not null && command.CanExecute().Success;
    }

    /// <inheritdoc />
    public bool Reorder(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement)
    {
        var command = BuildCommand(draggedIds, targetId, placement);
        return command is not null && _executeCommand(command);
    }

    private Command? BuildCommand(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement)
    {
        if (draggedIds.Count == 0)
            return null;
        // The aggregate summary row carries a reorder id but takes no drops, so nothing may land
        // on or beside it.
        if (targetId == BetaFeedbackGroupSummaryVm.AggregateRowReorderId)
            return null;

        var manager = _resolveManager();

        // A recycled receipt can only be restored, one at a time, by dropping it into a group.
        if (manager.FindRecycledReceipt(draggedIds[0]) is not null)
        {
            // Restore takes a single id, so a multi-selection that starts with a recycled receipt
            // is refused whole.
            if (draggedIds.Count != 1)
                return null;
            var recycledGroupId = ResolveIntoGroup(manager, targetId, placement);
            return recycledGroupId is not null && placement == ReorderPlacement.Into
                ? new RestoreBetaFeedbackImportCommand(_resolveManager, draggedIds[0], recycledGroupId)
                : null;
        }

        // Every dragged id must sit in a group; if any does not, this branch is skipped and the
        // later checks look only at the first id.
        if (draggedIds.All(id => manager.FindGroupForReceipt(id) is not null))
        {
            return draggedIds.Count == 1
                ? BuildMoveCommand(manager, draggedIds[0], targetId, placement)
                : BuildMoveManyCommand(manager, draggedIds, targetId, placement);
        }

        // A version row moves into another group or beside another version or receipt.
        if (manager.FindReceiptsForVersion(draggedIds[0]).Count > 0)
            return BuildMoveVersionCommand(manager, draggedIds[0], targetId, placement);

        // Group rows only reorder beside each other, so an Into drop means nothing here. If the
        // dragged id is not a group, IndexOf fails and the result is still null.
        return placement == ReorderPlacement.Into ? null : BuildReorderCommand(manager, draggedIds[0], targetId, placement);
    }

    private MoveBetaFeedbackVersionCommand? BuildMoveVersionCommand(BetaFeedbackManager manager, Guid versionId, Guid targetId, ReorderPlacement placement)
    {
        // A beside drop takes the target's group, whether the target is a receipt row or a version
        // row.
        var toGroupId = placement == ReorderPlacement.Into
            ? ResolveIntoGroup(manager, targetId, placement)
            : manager.FindGroupForReceipt(targetId) ?? manager.FindGroupForVersion(targetId);
        // The anchor version: a receipt target stands for its own version and a version target for
        // itself. Into drops have no anchor and place the version by group alone.
        var toPassageId = placement == ReorderPlacement.Into
            ? null
            : (manager.FindVersionForReceipt(targetId) ?? (manager.FindReceiptsForVersion(targetId).Count > 0 ? (Guid?)targetId : null));
        // Dropping a version beside itself, or beside one of its own receipts, would change
        // nothing.
        if (toPassageId == versionId)
            return null;
        if (toGroupId is not Guid placementGroupId)
            return null;
        return new MoveBetaFeedbackVersionCommand(_resolveManager, versionId, placementGroupId, toPassageId, placement == ReorderPlacement.After);
    }

    private MoveBetaFeedbackImportCommand? BuildMoveCommand(BetaFeedbackManager manager, Guid receiptId, Guid targetId, ReorderPlacement placement)
    {
        if (placement == ReorderPlacement.Into)
        {
            // ResolveIntoGroup treats Guid.Empty as a group target and passes it through
            // unchanged.
            var toGroupId = ResolveIntoGroup(manager, targetId, placement);
            // Into drops pass no anchor and a final flag of true; beside drops anchor on the
            // target receipt with the flag false.
            return toGroupId is null
                ? null
                : new MoveBetaFeedbackImportCommand(_resolveManager, receiptId, toGroupId.Value, null, false, true);
        }

        // A beside drop needs the target to be a grouped receipt, so dropping beside a version or
        // group row yields null.
        var placementGroupId = manager.FindGroupForReceipt(targetId);
        return placementGroupId is null
            ? null
            : new MoveBetaFeedbackImportCommand(_resolveManager, receiptId, placementGroupId.Value, targetId, placement == ReorderPlacement.After, false);
    }

    private MoveBetaFeedbackImportsCommand? BuildMoveManyCommand(BetaFeedbackManager manager, IReadOnlyList<Guid> receiptIds, Guid targetId, ReorderPlacement placement)
    {
        if (placement == ReorderPlacement.Into)
        {
            var toGroupId = ResolveIntoGroup(manager, targetId, placement);
            return toGroupId is null
                ? null
                : new MoveBetaFeedbackImportsCommand(_resolveManager, receiptIds, toGroupId.Value, null, false);
        }

        var placementGroupId = manager.FindGroupForReceipt(targetId);
        return placementGroupId is null
            ? null
            : new MoveBetaFeedbackImportsCommand(_resolveManager, receiptIds, placementGroupId.Value, targetId, placement == ReorderPlacement.After);
    }

    // Dropping into a group row (or onto the empty id) resolves to that id; dropping into a
    // version row resolves to the version's own group. Other placements resolve to nothing.
    private static Guid? ResolveIntoGroup(BetaFeedbackManager manager, Guid targetId, ReorderPlacement placement)
        => placement == ReorderPlacement.Into
            ? targetId == Guid.Empty || manager.Groups.Any(group => group.Id == targetId) ? targetId : manager.FindGroupForVersion(targetId)
            : null;

    private ReorderBetaFeedbackGroupCommand? BuildReorderCommand(BetaFeedbackManager manager, Guid draggedId, Guid targetId, ReorderPlacement placement)
    {
        var groups = manager.Groups;
        var fromIndex = IndexOf(groups, draggedId);
        var targetIndex = IndexOf(groups, targetId);
        if (fromIndex < 0 || targetIndex < 0)
            return null;

        // The gap is the boundary between rows. Beside the row at index 2, Before gives gap 2 and
        // After gives gap 3.
        var desiredGap = targetIndex + (placement == ReorderPlacement.After ? 1 : 0);
        // GapToSlot turns that gap into a final index based on where the dragged group starts. A
        // result equal to fromIndex leaves the order unchanged, so no command is made.
        var toPosition = DropIndexMath.GapToSlot(desiredGap, fromIndex);
        return toPosition == fromIndex ? null : new ReorderBetaFeedbackGroupCommand(_resolveManager, draggedId, toPosition);
    }

    private static int IndexOf(IReadOnlyList<BetaFeedbackGroup> groups, Guid id)
    {
        for (var i = 0; i < groups.Count; i++)
            if (groups[i].Id == id)
                return i;
        // -1 marks an id not found, which BuildReorderCommand treats as a refusal.
        return -1;
    }
}
