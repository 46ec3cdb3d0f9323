using Elvoro.Core.CommandCore;

namespace Elvoro.Core.Support.Exceptions;

/// <summary>
/// Carries the CommandResult of a child command when the child fails an invariant.
/// </summary>
public sealed class ChildCommandInvariantFailException : Exception
{
    public CommandResult Result { get; }
}
