using System;

using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Core.DomainLogic.Validation.Utility
{
    /// <summary>
    /// Provides a utility for running multiple validation checks in a batch operation.
    /// </summary>
    /// <remarks>The BatchValidate class enables sequential execution of validation actions, stopping at the
    /// first failure and returning a detailed result. Exceptions thrown by individual checks are propagated as a failed
    /// validation result, ensuring that unexpected errors are captured and reported appropriately. This is useful for
    /// scenarios where multiple validation steps must be performed and a single aggregated result is required.</remarks>
    public static class BatchValidate
    {
        /// <summary>
        /// Batch carries no state; Check signals failure only by throwing, so it must be used
        /// inside Run, which catches the throw.
        /// </summary>
        public sealed class Batch
        {
            /// <summary>
            /// Each check runs as soon as Check is called, so a later check never runs once an
            /// earlier one has failed.
            /// </summary>
            public void Check(Func<ValidateResult> check)
            {
                // The check is a delegate, so its work is deferred until this call and can depend
                // on earlier checks having passed.
                var result = check();
                if (!result.Success)
                    throw new BatchValidateAbortException(result);
            }
        }

        /// <summary>
        /// Always returns a result and never throws: it returns Ok if every check passes, the first
        /// failing result otherwise, or a failure carrying the message of any other exception.
        /// </summary>
        public static ValidateResult Run(Action<Batch> action)
        {
            try
            {
                action(new Batch());
                return ValidateResult.Ok();
            }
            catch (BatchValidateAbortException ex)
            {
                // The abort exception only carries the failing result up through the action, so
                // the caller gets that result unchanged.
                return ex.Result;
            }
            catch (Exception ex)
            {
                // Any other exception, such as a null argument or an invalid cast inside a rule,
                // becomes a failed result instead of propagating.
                return ValidateResult.Fail("Unexpected validation error: " + ex.Message);
            }
        }
    }
}
