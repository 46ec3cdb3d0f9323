/*
 * Wraps a CommandError and exposes its message and type, plus a flag that says whether its
 * exception, or any exception nested inside it, is one of three rollback-failure types.
 */
using Elvoro.Core.CommandCore;
using Elvoro.Core.Support.Enums;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

/// <summary>
/// Represents a command failure.
/// </summary>
public sealed class CommandFailure
{
    public CommandFailure(CommandError error)
    {
        Error = error;
    }

    /// <summary>
    /// A bare message is wrapped as a soft error.
    /// </summary>
    public CommandFailure(string message)
        : this(new CommandError(message, CommandErrorType.SoftError))
    {
    }

    public CommandError Error { get; }

    public string Message => Error.Message;

    public CommandErrorType ErrorType => Error.Type;

    public bool IsRollbackFailure => IsRollbackException(Error.Exception);

    private static bool IsRollbackException(Exception? ex)
    {
        // Walks the InnerException chain from the outermost exception down. A null starting
        // exception returns false at once.
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is CommandRollbackFailedException
                or DomainRollbackFailedException
                or UnknownRollbackFailure)
            {
                return true;
            }
        }

        return false;
    }
}
