using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Core.CommandCore;

public abstract partial class Command
{
    /// <summary>Command signals false if there's nothing to do</summary>
    protected abstract bool HasWork();

    /// <summary>
    /// Fresh cloned copy of this command, seated on deep-cloned state, with no execution history.
    /// Used by CanExecute to simulate execution without mutating live state.
    /// </summary>
    protected abstract Command CreateShadowCommand();

    /// <summary>
    /// Runs the command's mutation; reached only through Execute, which guards against a second
    /// run.
    /// </summary>
    protected abstract void DoExecute();
    /// <summary>
    /// Reverses what DoExecute did; reached only through Undo, so it is never run on a command that
    /// has not executed.
    /// </summary>
    protected abstract void DoUndo();

    /// <summary>
    /// Declares the change-set (touched scopes) this command's work produces.
    /// </summary>
    public virtual ChangeSet DescribeChanges() => ChangeSet.Everything;

    /// <summary>
    /// UI-facing verb for the work Execute does — console keys, dialog buttons, history panel
    /// text. Domain-safe (no dependency on Framework.Models).
    /// </summary>
    public virtual string? DisplayLabel => null;

    // State

    /// <summary>
    /// Indicates whether the command has been executed and not undone.
    /// </summary>
    public bool Executed { get; private set; }

    /// <summary>
    /// Admission passed: scope, arena, and state are resolved, so the work's inputs are
    /// fetched. Cleared on admission failure and on every rollback.
    /// </summary>
    protected bool IsAdmitted { get; private set; }

    /// <summary>
    /// Whether this command participates in undo. When <c>false</c>, <see cref="Execute"/>
    /// skips the shadow-clone pass (the shadow result is only load-bearing for rollback) and
    /// <see cref="Undo"/> refuses. Sessions override this to return <c>false</c>: stepping
    /// a session back is stream truncation, not a compensating command.
    /// </summary>
    public virtual bool IsUndoable => true;

    // Command body overridable

    /// <summary>
    /// Admission check #1: the constant invariants of the target, independent of arguments.
    /// </summary>
    protected virtual void ValidateAdmission() { }

    /// <summary>
    /// Admission check #2: the invariants of the targeted element — resolvable, unlocked,
    /// unlinked — independent of where a move/resize would take it.
    /// </summary>
    protected virtual void ValidateResolution() { }

    /// <summary>
    /// Hook for capturing whatever DoUndo needs before the mutation happens; the default captures
    /// nothing.
    /// </summary>
    protected virtual void PrepareUndo() { }

    // Command Execution

    /// <summary>
    /// Dry-runs execution on a shadow track and returns its result without mutating live state.
    /// Returns a failed result if already executed.
    /// Used to probe feasibility before committing to Execute.
    /// Note that the shadow track is for internal command use only and cannot be dispatched to.
    /// </summary>
    public CommandResult CanExecute()
    {
        // A command that has executed and not been undone cannot be probed again, because its
        // shadow would start from the already-mutated state.
        if (Executed)
            return CommandResult.SoftFail(new CommandPreconditionException("Command already executed."));

        // Both building the shadow and running it may throw, so the whole pass is guarded.
        try
        {
            // The shadow works on cloned state, so its Execute marks only the shadow as executed
            // and leaves this command's live state untouched.
            var shadowCmd = CreateShadowCommand();
            return ExecuteAsShadow(shadowCmd);
        }
        catch (Exception ex)
        {
            // Any throw during the dry run is reported as a soft failure rather than escaping to
            // the caller.
            return CommandResult.SoftFail(ex);
        }
    }

    /// <summary>
    /// Is this exception an expected refusal rather than a crash? Commands side with throwing
    /// — NoOp is an exception, not a separate return path — but exception *class* becomes the
    /// classifications: these four are refusal, NullReference and friends are something
    /// broken.
    /// </summary>
    protected static bool IsExpectedRefusal(Exception ex) =>
        ex is CommandPreconditionException or DomainValidationException
           or NullPolicyException or HighLevelValidateException;

    /// <summary>
    /// Classifies a throw that escapes DoExecute/DoUndo into a result — or declines to, and the
    /// host rethrows. Two sources:
    /// the authored causes (the sub-command carried its own result across the boundary); and
    /// GroupCommandAllNoOp, the typed condition for "valid input, already in the requested
    /// state" — NoOp with no cause.
    /// </summary>
    private static CommandResult? ClassifyThrow(Exception ex, bool executing) => ex switch
    {
        // Cross-boundary: the sub-command's own classification, carried across unchanged.
        ChildCommandSoftFailException child => child.Result,
        ChildCommandInvariantFailException child => child.Result,
        GroupCommandAllNoOp => CommandResult.NoOp(),
        _ => null   // not a command-result classification: the host rethrows
    };

    /// <summary>
    /// Marks the command as executed if the work was done, or signals a NoOp if nothing needed doing.
    /// Returns a failed result if already executed, or if execution throws.
    /// </summary>
    public CommandResult Execute() => RunCommand(
        DoExecute,
        false,
        onAlreadyRun: "Execution Failed: Command already executed. Must be undone first");

    /// <summary>
    /// Marks the command as undone if it was executed, or signals a no-operation if not.
    /// Returns a failed result if not executed yet, or if undo throws.
    /// </summary>
    public CommandResult Undo() => RunCommand(
        DoUndo,
        true,
        onAlreadyRun: "Undo Failed: command is not executed.");

    /// <summary>
    /// Hook which runs (within the command's history), after the Command has successfully Executed
    /// </summary>
    protected virtual void AfterSuccessfulExecute() { }
}
