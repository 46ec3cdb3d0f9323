/*
 * Runs a fixed list of child commands as one group command, and reports itself undoable only when
 * every child is undoable. Its shadow probe checks admission by calling CanExecute on each child.
 * A child that fails with a NoOp error is skipped, and any other failure throws
 * HighLevelValidateException. The probe reports work only when at least one child succeeded.
 */
namespace Elvoro.Core.CommandCore;

using Elvoro.Core.Support.Enums;
using Elvoro.Core.Support.Exceptions;

public sealed class BatchCommand : GroupCommand
{
    private readonly IReadOnlyList<Command> _commands;

    public BatchCommand(IReadOnlyList<Command> commands)
    {
        ArgumentNullException.ThrowIfNull(commands);
        _commands = commands;
    }

    /// <summary>
    /// All returns true for an empty list, so an empty batch counts as undoable.
    /// </summary>
    public override bool IsUndoable => _commands.All(command => command.IsUndoable);

    protected override void PopulateCommands() => AddCommand(_commands);

    protected override Command CreateShadowCommand() => new BatchShadowProbe(_commands);

    private sealed class BatchShadowProbe : Command
    {
        private readonly IReadOnlyList<Command> _probeCommands;
        private int _runnable;

        public BatchShadowProbe(IReadOnlyList<Command> commands)
        {
            _probeCommands = commands;
        }

        protected override void ValidateAdmission()
        {
            foreach (var command in _probeCommands)
            {
                var result = command.CanExecute();
                if (result.Success)
                {
                    _runnable++;
                    continue;
                }

                // A failure with no Error also throws here, because a null Type compares unequal
                // to NoOp; the fallback message then names the child's type.
                if (result.Error?.Type != CommandErrorType.NoOp)
                {
                    throw new HighLevelValidateException(result.Error?.Message
                        ?? $"Batch child {command.GetType().Name} cannot execute.");
                }
            }
        }

        protected override bool HasWork() => _runnable > 0;

        protected override Command CreateShadowCommand()
            => new BatchShadowProbe(_probeCommands);

        protected override void DoExecute() { }
        protected override void DoUndo() { }
    }
}
