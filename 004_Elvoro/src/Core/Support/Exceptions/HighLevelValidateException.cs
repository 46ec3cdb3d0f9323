/*
 * Sealed exception that holds only a message string, with no inner exception.
 */
namespace Elvoro.Core.Support.Exceptions;

public sealed class HighLevelValidateException : Exception
{
    public HighLevelValidateException(string message) : base(message)
    {
    }
}
