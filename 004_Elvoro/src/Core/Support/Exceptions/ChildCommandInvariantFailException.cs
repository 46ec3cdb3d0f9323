/*
 * Exception that carries a CommandResult; its Error message becomes the exception message, and a
 * null Error leaves the default message.
 */
using Elvoro.Core.CommandCore;

namespace Elvoro.Core.Support.Exceptions;

public sealed class ChildCommandInvariantFailException : Exception
{
    public ChildCommandInvariantFailException(CommandResult result) : base(result.Error?.Message)
    {
        Result = result;
    }

    public CommandResult Result { get; }
}
