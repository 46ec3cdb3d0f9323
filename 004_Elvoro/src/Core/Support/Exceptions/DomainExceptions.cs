/*
 * Two exceptions: a validation failure holding only a message, and a rollback failure that also
 * keeps the exception that caused it as its inner exception.
 */
namespace Elvoro.Core.Support.Exceptions;

public sealed class DomainValidationException : Exception
{
    public DomainValidationException(string message) : base(message)
    {
    }
}

public sealed class DomainRollbackFailedException : Exception
{
    public DomainRollbackFailedException(string message, Exception ex) : base(message, ex)
    {
    }
}
