/*
 * Sealed exception whose only content is its message; no inner exception can be attached.
 */
namespace Elvoro.Core.Support.Exceptions;

public sealed class InvalidObjectCreation : Exception
{
    public InvalidObjectCreation(string message) : base(message)
    {
    }
}
