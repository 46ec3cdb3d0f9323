using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Support.Enums;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Core.CommandCore;

/// <summary>
/// Groups commands together and treats them as a single unit.
/// Execute runs them in order, undo reverses the order.
/// </summary>
public abstract class GroupCommand : Command
{
    // child command list

    /// <summary>
    /// Prepares the command's child commands, used to populate
    /// the required list of commands which the command executes.
    /// </summary>
    protected abstract void PopulateCommands();

    /// <summary>
    /// Current child commands.
    /// </summary>
    public IReadOnlyList<Command> ChildCommands => _commands.AsReadOnly();

    /// <summary>
    /// The group's child command list.
    /// If uninitialized it's built from the group's intent and stored for later execution/undo.
    /// </summary>
    private readonly List<Command> _commands = [];
    /// <summary>
    /// Set only after PopulateCommands returns; if populating throws, the next call tries again.
    /// </summary>
    private bool _commandsInitialized;

    /// <summary>Union of the child commands' change-sets</summary>
    public override ChangeSet DescribeChanges()
    {
        // The change-set cannot be known until the child list exists, so asking for it
        // materializes the children.
        InitializeChildCommands();
        // Starts from ChangeSet.None, so a group with no children reports no changes.
        return _commands.Aggregate(ChangeSet.None, (changes, command) => changes.Union(command.DescribeChanges()));
    }

    /// <summary>
    /// Intent-level check made before any children are built; the default assumes work, so children
    /// are always populated.
    /// </summary>
    protected virtual bool HasGroupWork() => true;

    /// <summary>
    /// Sealed so the group's answer always comes from its children: an empty list means NoOp.
    /// </summary>
    protected sealed override bool HasWork()
    {
        // If the group has no intent-level work, and no command list was explicitly populated,
        // skip child-command materialization. Populating now is wasted (the command is about
        // to NoOp), and if the track is locked it will throw mid-addition for a command that
        // produces no work.
        if (!_commandsInitialized && !HasGroupWork())
            return false;

        // After this call the child list is fixed, and Execute and Undo reuse the same instances.
        InitializeChildCommands();
        return _commands.Count > 0;
    }

    /// <summary>
    /// Adds commands built by an operation to the group
    /// </summary>
    /// <param name="commands"></param>
    protected void AddCommand(IEnumerable<Command> commands)
    {
        // Children keep the order they are added in; DoExecute runs them in this order.
        foreach (var command in commands)
            AddCommand(command);
    }

    /// <summary>
    /// Adds a command created by an operation to the group
    /// </summary>
    /// <param name="command"></param>
    protected void AddCommand(Command command)
    {
        // Duplicates are not checked: a command added twice would execute twice.
        _commands.Add(command);
    }

    /// <summary>
    /// Populates the child command list once, and re-uses it for execution/undo after that.
    /// Refusals while materializing child commands are wrapped as command precondition failures,
    /// so CanExecute can report them as SoftFails instead of leaking raw domain exceptions.
    /// </summary>
    private void InitializeChildCommands()
    {
        // Populate runs only once; any later call leaves the list, including the trimmed one from
        // a successful execute, as it is.
        if (_commandsInitialized)
            return;

        // Only expected refusals are rewrapped; any other exception passes through unchanged.
        try
        {
            PopulateCommands();
        }
        catch (Exception ex) when (IsExpectedRefusal(ex))
        {
            // The message carries the original refusal text and the inner exception keeps the
            // cause.
            throw new CommandPreconditionException(
                "Group command failed to initialize child commands. " + ex.Message, ex);
        }

        // Not reached when populate throws, so a failed population is retried on the next call.
        _commandsInitialized = true;
    }

    //
    // Command Overrides
    //
    protected sealed override void DoExecute() =>
        RunChildCommands(_commands, doExecute: true);

    /// <summary>
    /// Undo runs on a reversed copy, so _commands keeps execution order for the next Execute.
    /// </summary>
    protected sealed override void DoUndo()
    {
        // Copied so that reversing it leaves the stored order untouched.
        var reversed = new List<Command>(_commands);
        reversed.Reverse();
        RunChildCommands(reversed, doExecute: false);
    }

    /// <summary>
    /// On execute, a child failure rolls back the children that succeeded, newest first. On undo, a
    /// failure stops at once and cannot be rolled back.
    /// </summary>
    private void RunChildCommands(List<Command> commands, bool doExecute)
    {
        // Only children that returned Success are recorded here; NoOp children are left out, so
        // they are neither rolled back nor kept.
        var processedCommands = new List<Command>();

        foreach (var command in commands)
        {
            // Each child runs through its own Execute/Undo, so its state flags stay correct on its
            // own.
            var result = doExecute ? command.Execute() : command.Undo();

            // All command results are valid in a child command execution:
            if (result.Success)
            {
                // Track this command as having completed in success,
                processedCommands.Add(command);
                // The next child is tried only after this one has succeeded.
                continue;
            }

            // Or we have a result type which we need to handle specially:
            switch (result.Error?.Type)
            {
                // A child with nothing to do is skipped; it neither fails the group nor enters
                // processedCommands.
                case CommandErrorType.NoOp:
                    continue;

                // Structural corruption is rethrown without a rollback attempt; the child's result
                // goes across the boundary unchanged.
                case CommandErrorType.InvariantError:
                    // The wrapped result lets ClassifyThrow return the child's own classification.
                    throw new ChildCommandInvariantFailException(result);

                // There are soft errors (due to preconditions, etc),
                // or an unexpected error took place
                // either way we fail gracefully via a rollback
                default:

                    // Cannot roll back an undo, so just soft-fail with this error:
                    if (!doExecute)
                        throw new ChildCommandSoftFailException(result);

                    // Rolling back an execution
                    // Undo commands that have already completed, as
                    // the full command was not successful:
                    var rollbackCommands = processedCommands.Reverse<Command>();
                    // Reverse order mirrors execution, so each undo sees the state its own execute
                    // left behind.
                    foreach (var rollbackCommand in rollbackCommands)
                    {
                        // A failed rollback leaves live state partly changed, so it is raised as
                        // its own exception type instead of as a soft fail.
                        var rollbackResult = rollbackCommand.Undo();
                        if (!rollbackResult.Success)
                        {
                            // The message names the failing child's type to make the rollback
                            // failure traceable.
                            var rollbackFailureMessage = $"Rollback failed for {rollbackCommand.GetType().Name}:";
                            // A failure with no error or no exception cannot be reported as a
                            // normal rollback failure, so it is raised as an unknown one.
                            var rollbackError = rollbackResult.Error
                                ?? throw new UnknownRollbackFailure($"{rollbackFailureMessage} but no error was provided.");
                            // An error with no exception attached also cannot be reported as a
                            // normal rollback failure, so it is raised as an unknown one.
                            var rollbackFailureException = rollbackError.Exception
                                ?? throw new UnknownRollbackFailure($"{rollbackFailureMessage} but no exception was provided.");
                            // The rollback child's own exception becomes the inner exception of
                            // the failure.
                            throw new CommandRollbackFailedException(
                                $"{rollbackFailureMessage} {rollbackResult.Error?.Message}",
                                rollbackFailureException);
                        }
                    }

                    // rollback completed, we just need to indicate to the host that
                    // the command still failed, but should not be persisted due to the
                    // child command failure
                    throw new ChildCommandSoftFailException(result);
            }
        }

        // Undo keeps the full list, so a later re-execute gets every child back.
        if (!doExecute)
            return;

        // success! we keep what executed fully:
        _commands.Clear();
        // Only children that did real work are kept, so a later Undo skips the ones that were
        // NoOp.
        _commands.AddRange(processedCommands);
        // If every child was a NoOp, the group reports NoOp through the typed exception that
        // ClassifyThrow maps.
        if (processedCommands.Count == 0)
            throw new GroupCommandAllNoOp();
    }
}
