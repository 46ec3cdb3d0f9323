/*
 * Sealed exception that holds a message only; it has no constructor that accepts an inner
 * exception.
 */
namespace Elvoro.Core.Support.Exceptions;

public sealed class UnknownRollbackFailure : Exception
{
    public UnknownRollbackFailure(string message) : base(message)
    {
    }
}
