namespace Elvoro.Core.DomainLogic.Validation.Utility
{
    using System;

    using Elvoro.Core.Support.Exceptions;

    /// <summary>
    /// Represents the outcome of a validation operation, indicating whether validation succeeded and providing an error
    /// message when it fails.
    /// </summary>
    /// <remarks>
    /// Use the static Ok and Fail members to create instances representing successful and failed validation
    /// results. The Success property can be used to determine the outcome, and the ErrorMessage property provides
    /// details about the failure when validation does not succeed. ValidateResults can be combined using the Then method
    /// to chain validation steps.
    /// </remarks>
    public readonly record struct ValidateResult
    {
        /// <summary>
        /// The constructor is private, so instances come only from Ok and Fail, which keeps
        /// ErrorMessage null on success and set on failure.
        /// </summary>
        private ValidateResult(bool success, string? errorMessage)
        {
            Success = success;
            ErrorMessage = errorMessage;
        }

        public bool Success { get; }

        public string? ErrorMessage { get; }

        /// <summary>
        /// This turns a failed result into a DomainValidationException, falling back to a generic
        /// message when no error text was given.
        /// </summary>
        public void ThrowIfFail()
        {
            if (!Success)
                throw new DomainValidationException(ErrorMessage ?? "Validation failed.");
        }

        public static ValidateResult Ok() => new(true, null);
        public static ValidateResult Fail(string error) => new(false, error);

        /// <summary>
        /// Only calls next when this result succeeded, so a chain stops at the first failure and
        /// returns that failure.
        /// </summary>
        public ValidateResult Then(Func<ValidateResult> next)
            => Success ? next() : this;
    }
}
