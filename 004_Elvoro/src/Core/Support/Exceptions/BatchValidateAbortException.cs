/*
 * Exception that carries a ValidateResult in Result; it passes no message, so the default base
 * message applies.
 */
using Elvoro.Core.DomainLogic.Validation.Utility;

namespace Elvoro.Core.Support.Exceptions;

public sealed class BatchValidateAbortException : Exception
{
    public BatchValidateAbortException(ValidateResult result)
    {
        Result = result;
    }

    public ValidateResult Result { get; }
}
