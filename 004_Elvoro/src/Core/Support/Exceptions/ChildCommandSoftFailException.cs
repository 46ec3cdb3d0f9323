/*
 * Holds a CommandResult in Result and uses its error message, if one exists, as the exception
 * message.
 */
using Elvoro.Core.CommandCore;

namespace Elvoro.Core.Support.Exceptions;

public sealed class ChildCommandSoftFailException : Exception
{
    public ChildCommandSoftFailException(CommandResult result) : base(result.Error?.Message)
    {
        Result = result;
    }

    public CommandResult Result { get; }
}
