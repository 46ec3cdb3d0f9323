
/*
 * The states a project transition can report, including saving, awaiting a failure decision,
 * committing and failure.
 */
namespace Elvoro.AvaloniaUI.Shell.Files;

public enum ProjectTransitionState
{
    Idle,
    Preparing,
    Saving,
    AwaitingFailureDecision,
    Saved,
    DiscardApproved,
    Committing,
    Committed,
    Failed
}
