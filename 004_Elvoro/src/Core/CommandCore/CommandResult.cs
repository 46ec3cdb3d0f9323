using Elvoro.Core.Support.Enums;

namespace Elvoro.Core.CommandCore;

/// <summary>
/// Represents structured error information for failed commands.
/// </summary>
/// <param name="Message">Description of what went wrong.</param>
/// <param name="Type">Category of the failure.</param>
/// <param name="Exception">Optional underlying exception, if the error originated from a thrown exception.</param>
/// <returns>
/// A <see cref="CommandError"/> 'value' object that encapsulates the failure details.
/// </returns>
public record CommandError(
    string Message,
    CommandErrorType Type,
    Exception? Exception = null);

/// <summary>
/// Represents the outcome of a command execution or undo operation.
/// </summary>
/// <param name="Success">True if the operation succeeded; false if it failed or was a no-op.</param>
/// <param name="Error">Optional structured error information when the operation failed.</param>
/// <returns>
/// A <see cref="CommandResult"/> 'value' object that carries success status and optional error details.
/// 
/// Use the static factory methods to create specific result types:
/// <br/> <see cref="CommandResult.Ok"/> for successful operations.
/// <br/> <see cref="CommandResult.SoftFail"/> for recoverable failures.
/// <br/> <see cref="CommandResult.InvariantFail"/> for structural corruption.
/// <br/> <see cref="CommandResult.NoOp"/> for empty-delta operations.
/// </returns>
public readonly record struct CommandResult(
    bool Success,
    CommandError? Error = null
)
{
    //
    // Factory Methods
    //

    /// <summary>
    /// Creates a successful result indicating the command completed as expected.
    /// </summary>
    public static CommandResult Ok() =>
        new(true);

    /// <summary>
    /// Creates a failed result for recoverable issues such as invalid inputs or refused operations.
    /// This should not indicate structural corruption.
    /// </summary>
    /// <param name="ex">The exception that triggered the soft fail. The exception's message is preserved in the error.</param>
    /// <returns>
    /// A <see cref="CommandResult"/> 'value' object representing a recoverable failure with preserved context.
    /// </returns>
    public static CommandResult SoftFail(Exception ex) =>
        new(
            false,
            new CommandError(ex.Message, CommandErrorType.SoftError, ex));

    /// <summary>
    /// Creates a failed result indicating structural corruption or broken invariants.
    /// This should be used only when invalid state invariants are detected.
    /// </summary>
    /// <param name="ex">The exception that triggered the invariant fail. The exception's message is preserved in the error.</param>
    /// <returns>
    /// A <see cref="CommandResult"/> 'value' object indicating a structural invariant violation with preserved context.
    /// </returns>
    public static CommandResult InvariantFail(Exception ex) =>
        new(
            false,
            new CommandError(ex.Message, CommandErrorType.InvariantError, ex));

    /// <summary>
    /// Creates a result indicating the operation produced no meaningful change.
    /// The command should return this instead of an empty success result.
    /// </summary>
    public static CommandResult NoOp() =>
        new(
            false,
            new CommandError(string.Empty, CommandErrorType.NoOp));
}
