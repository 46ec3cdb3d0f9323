namespace Elvoro.Core.Support.Enums;

/// <summary>
/// Outcome kinds of command validation.
/// </summary>
public enum CommandErrorType
{
    /// <summary>Validation result: operation invalid for current state (user-correctable).</summary>
    SoftError,
    /// <summary>Validation result: programming/invariant violation.</summary>
    InvariantError,
    /// <summary>Validation result: operation resolved as a no-op; no refresh is required.</summary>
    NoOp
}
