/*
 * Tracks one project transition of a given kind through a small state machine. TryBegin moves Idle
 * to Preparing. BeginSave moves Preparing or AwaitingFailureDecision to Saving, which then ends in
 * Saved, or in AwaitingFailureDecision and possibly DiscardApproved. Cancel or
 * ResetAfterProceeding returns to Idle. Steps guarded by RequireState throw
 * InvalidOperationException when called in the wrong phase, so callers must keep this order.
 */
using System;

namespace Elvoro.AvaloniaUI.Shell.Files;

public sealed class ProjectTransitionTransaction
{
    public ProjectTransitionKind? Kind { get; private set; }
    public ProjectTransitionState State { get; private set; } = ProjectTransitionState.Idle;

    /// <summary>
    /// Returns false instead of throwing while a transition is active, so a second request is
    /// refused without disturbing the first.
    /// </summary>
    public bool TryBegin(ProjectTransitionKind kind)
    {
        if (State != ProjectTransitionState.Idle)
        {
            return false;
        }

        Kind = kind;
        State = ProjectTransitionState.Preparing;
        return true;
    }

    public void BeginSave()
    {
        // Accepting AwaitingFailureDecision lets a failed save be retried: Saving,
        // AwaitingFailureDecision, Saving again.
        RequireState(ProjectTransitionState.Preparing, ProjectTransitionState.AwaitingFailureDecision);
        State = ProjectTransitionState.Saving;
    }

    public void AwaitFailureDecision()
    {
        RequireState(ProjectTransitionState.Saving);
        State = ProjectTransitionState.AwaitingFailureDecision;
    }

    public ProjectTransitionResult CompleteSaved()
    {
        RequireState(ProjectTransitionState.Saving);
        State = ProjectTransitionState.Saved;
        return ProjectTransitionResult.ProceedAfterSave;
    }

    public ProjectTransitionResult CompleteDiscard()
    {
        // Discard is reachable only after a failed save; calling it from Preparing or Saving
        // throws.
        RequireState(ProjectTransitionState.AwaitingFailureDecision);
        State = ProjectTransitionState.DiscardApproved;
        return ProjectTransitionResult.ProceedAfterExplicitDiscard;
    }

    public ProjectTransitionResult Cancel()
    {
        // Works from Idle, Preparing, Saving and AwaitingFailureDecision, but not after a proceed
        // result has been handed out.
        if (State is ProjectTransitionState.Saved or ProjectTransitionState.DiscardApproved)
        {
            throw new InvalidOperationException("A completed project transition cannot be cancelled.");
        }

        Kind = null;
        State = ProjectTransitionState.Idle;
        return ProjectTransitionResult.KeepOpen;
    }

    public void ResetAfterProceeding()
    {
        // Until this runs after a proceed, TryBegin keeps returning false.
        RequireState(ProjectTransitionState.Saved, ProjectTransitionState.DiscardApproved);
        Kind = null;
        State = ProjectTransitionState.Idle;
    }

    private void RequireState(params ProjectTransitionState[] expectedStates)
    {
        foreach (ProjectTransitionState expected in expectedStates)
        {
            if (State == expected)
            {
                return;
            }
        }

        throw new InvalidOperationException(
            $"Project transition is in {State}, not an expected phase.");
    }
}
