using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Core.DomainLogic.OrchestratorMutation.Utility;

/// <summary>
/// Runs a multi-step domain edit as one unit: each step is done at once and its undo is kept, and
/// when any later step throws, the steps already done are undone newest first before the original
/// exception is rethrown.
/// </summary>
public static class DomainRollback
{
    /// <summary>
    /// The undo steps of the steps done so far in one batch.
    /// </summary>
    public sealed class RollbackStack
    {
        private readonly Stack<Action> _undos = new();

        /// <summary>
        /// Runs <paramref name="do"/> now; its <paramref name="undo"/> is kept only when it
        /// succeeds, so a step that throws is never undone.
        /// </summary>
        public void Do(Action @do, Action undo)
        {
            @do();
            _undos.Push(undo);
        }

        internal void Rollback(Exception cause)
        {
            while (_undos.Count > 0)
            {
                var undo = _undos.Pop();
                try
                {
                    undo();
                }
                catch (Exception ex)
                {
                    // The state is now part-way between before and after, so this is raised as
                    // its own failure, with the undo's error inside.
                    throw new DomainRollbackFailedException(
                        $"Rollback failed after: {cause.Message}", ex);
                }
            }
        }
    }

    /// <summary>
    /// Runs the steps; on failure rolls back and rethrows the step's exception.
    /// </summary>
    public static void Batch(Action<RollbackStack> steps)
    {
        var stack = new RollbackStack();
        try
        {
            steps(stack);
        }
        catch (Exception ex)
        {
            stack.Rollback(ex);
            throw;
        }
    }
}
