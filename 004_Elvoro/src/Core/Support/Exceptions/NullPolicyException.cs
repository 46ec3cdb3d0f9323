/*
 * Sealed exception that holds just a message and has no inner exception.
 */
namespace Elvoro.Core.Support.Exceptions;

public sealed class NullPolicyException : Exception
{
    public NullPolicyException(string message) : base(message)
    {
    }
}
