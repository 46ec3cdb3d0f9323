/*
 * Declares command exceptions: a rollback failure that keeps its cause as the inner exception, a
 * precondition failure with an optional cause, two types that take no message and no data, and an
 * undo failure that carries only a message.
 */
namespace Elvoro.Core.Support.Exceptions;

/// <summary>
/// This class is not sealed, unlike the rest in this file, so it can be subclassed.
/// </summary>
public class CommandRollbackFailedException : Exception
{
    public CommandRollbackFailedException(string message, Exception ex) : base(message, ex)
    {
    }
}

public sealed class CommandPreconditionException : Exception
{
    public CommandPreconditionException(string message, Exception? innerException = null) : base(message, innerException)
    {
    }
}

public sealed class GroupCommandAllNoOp : Exception
{
    public GroupCommandAllNoOp()
    {
    }
}

public sealed class CommandBenignNoOpException : Exception
{
    public CommandBenignNoOpException()
    {
    }
}

public sealed class CommandUndoBlockedException : Exception
{
    public CommandUndoBlockedException(string message) : base(message)
    {
    }
}
