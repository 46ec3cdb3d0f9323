/*
 * Clears beta feedback as an undoable command, either everything or only what matches a workspace,
 * a feedback group or both. Admission takes a snapshot of the manager's receipts. Execution picks
 * a clear method based on which filters are set. Undo clears the manager and re-adds the snapshot
 * receipts. HasWork applies the same filters to the manager's entries, so a clear that would match
 * nothing reports no work.
 */
using Elvoro.AppDomain.BetaReading;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.Commands.AppDomain.BetaReading;

/// <summary>Removes all feedback, or the feedback for one workspace. Keeping this
/// undoable makes a mistaken clear safe during a feedback review session.</summary>
public sealed class ClearBetaFeedbackCommand(
    Func<BetaFeedbackManager> resolveManager,
    Guid? workspaceId = null,
    Guid? feedbackGroupId = null) : Command
{
    private readonly Func<BetaFeedbackManager> _resolveManager = resolveManager;
    private readonly Guid? _workspaceId = workspaceId;
    private readonly Guid? _feedbackGroupId = feedbackGroupId;
    /// <summary>
    /// Captured in ValidateAdmission. Undo rebuilds the manager from this snapshot instead of
    /// reversing the specific clear, so it depends on admission having run.
    /// </summary>
    private IReadOnlyList<BetaFeedbackImportReceipt> _receiptsBeforeClear = [];

    public ClearBetaFeedbackCommand(BetaFeedbackManager manager)
        : this(() => manager)
    {
    }

    public ClearBetaFeedbackCommand(BetaFeedbackManager manager, Guid workspaceId)
        : this(() => manager, workspaceId)
    {
    }

    public ClearBetaFeedbackCommand(BetaFeedbackManager manager, Guid workspaceId, Guid? feedbackGroupId)
        : this(() => manager, workspaceId, feedbackGroupId)
    {
    }

    protected override Command CreateShadowCommand()
    {
        // The clone is resolved once and captured, so every later resolve in the shadow command
        // returns that same clone.
        var clone = _resolveManager().CloneShallow();
        return new ClearBetaFeedbackCommand(
            () => clone,
            _workspaceId,
            _feedbackGroupId);
    }

    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();
        _receiptsBeforeClear = _resolveManager().Receipts.ToArray();
    }

    /// <summary>
    /// Uses the same filters as DoExecute, where an unset filter matches every entry. With both
    /// unset, any entry counts as work. With workspace W and group G, only entries carrying both W
    /// and G count.
    /// </summary>
    protected override bool HasWork()
        => _resolveManager().Entries.Any(entry =>
            (!_workspaceId.HasValue || entry.WorkspaceId == _workspaceId.Value) &&
            (!_feedbackGroupId.HasValue || entry.FeedbackGroupId == _feedbackGroupId.Value));

    /// <summary>
    /// The combined case is checked first because it must win over either single filter. In that
    /// case ClearGroup also receives the workspace id.
    /// </summary>
    protected override void DoExecute()
    {
        // A null filter is the deliberately destructive clear-all behavior.
        if (_workspaceId.HasValue && _feedbackGroupId.HasValue)
            _resolveManager().ClearGroup(_feedbackGroupId.Value, _workspaceId.Value);
        else if (_workspaceId.HasValue)
            _resolveManager().ClearWorkspace(_workspaceId.Value);
        else if (_feedbackGroupId.HasValue)
            _resolveManager().ClearGroup(_feedbackGroupId.Value);
        else
            _resolveManager().Clear();
    }

    protected override void DoUndo()
    {
        var manager = _resolveManager();
        // Clearing before re-adding the snapshot receipts means undo also drops anything added
        // after admission, not only what this clear removed.
        manager.Clear();
        foreach (var receipt in _receiptsBeforeClear)
            manager.AddReceipt(receipt);
    }

    public override ChangeSet DescribeChanges()
        => ChangeSet.Create(EntityKinds.BetaFeedback,
            ChangeAspects.Structure);
}
