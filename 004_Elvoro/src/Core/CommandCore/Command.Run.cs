using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Core.CommandCore;

public abstract partial class Command
{
    /// <summary>
    /// Set while a shadow dry run is in progress on this thread, so the commands it executes do
    /// not start shadow runs of their own: a shadow is a single level deep.
    /// </summary>
    [ThreadStatic]
    private static int _shadowDepth;

    /// <summary>
    /// Executes a shadow as a dry run; neither it nor the children it runs make shadows of their
    /// own.
    /// </summary>
    private static CommandResult ExecuteAsShadow(Command shadow)
    {
        _shadowDepth++;
        try
        {
            return shadow.Execute();
        }
        finally
        {
            _shadowDepth--;
        }
    }

    /// <summary>
    /// The one path Execute and Undo share.
    /// <para>
    /// Execute: resolution and admission checks, then HasWork (false gives NoOp), then — for an
    /// undoable command — a dry run of a shadow on cloned state, so a failure shows before live
    /// state is touched; then DoExecute and AfterSuccessfulExecute.
    /// Undo: refused for a command that is not undoable; otherwise PrepareUndo, then DoUndo.
    /// </para>
    /// <para>
    /// A throw becomes a result: a benign no-op gives NoOp, a cross-boundary child result is
    /// passed on as it is, an expected refusal gives a SoftFail. Anything else is a fault and is
    /// rethrown.
    /// </para>
    /// </summary>
    private CommandResult RunCommand(Action work, bool undoing, string onAlreadyRun)
    {
        // Execute needs a command that has not run; Undo needs one that has.
        if (Executed != undoing)
            return CommandResult.SoftFail(new CommandPreconditionException(onAlreadyRun));

        if (undoing && !IsUndoable)
            return CommandResult.SoftFail(new CommandUndoBlockedException("Undo Failed: command is not undoable."));

        try
        {
            if (undoing)
            {
                PrepareUndo();
                work();
                Executed = false;
                IsAdmitted = false;
                return CommandResult.Ok();
            }

            IsAdmitted = false;
            ValidateResolution();
            ValidateAdmission();
            IsAdmitted = true;

            if (!HasWork())
                return CommandResult.NoOp();

            if (IsUndoable && _shadowDepth == 0)
            {
                CommandResult shadowResult = ExecuteAsShadow(CreateShadowCommand());

                // The live state is untouched, so a failed dry run needs no rollback.
                if (!shadowResult.Success)
                {
                    IsAdmitted = false;
                    return shadowResult;
                }
            }

            work();
            Executed = true;
            AfterSuccessfulExecute();
            return CommandResult.Ok();
        }
        catch (CommandBenignNoOpException)
        {
            IsAdmitted = false;
            return CommandResult.NoOp();
        }
        catch (Exception ex)
        {
            IsAdmitted = false;
            if (ClassifyThrow(ex, !undoing) is { } classified)
                return classified;
            if (IsExpectedRefusal(ex))
                return CommandResult.SoftFail(ex);
            throw;
        }
    }
}
