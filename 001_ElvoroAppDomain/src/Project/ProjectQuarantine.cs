using Elvoro.Core.Support.Enums;

namespace Elvoro.AppDomain.Project;

/// <summary>
/// Independent project availability state. Command dispatch is one transition source.
/// </summary>
public sealed class ProjectQuarantine
{
    /// <summary>True after a command-integrity failure or approved external boundary fault.</summary>
    public bool IsQuarantined { get; private set; }

    /// <param name="source">Controller or external-boundary source of the fault.</param>
    /// <param name="cause">Original exception, or <see langword="null"/> when the source is itself the cause.</param>
    public void EnterExternal(string source, Exception? cause = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        // A second fault while quarantined is ignored, so the Quarantined event fires once and the
        // first source and cause are kept.
        if (IsQuarantined)
        {
            return;
        }

        // The flag is set before the event is raised, so a handler that re-enters sees the project
        // already quarantined and returns.
        IsQuarantined = true;
        Quarantined?.Invoke(new CommandQuarantineInfo(source, cause, CommandErrorType.InvariantError));
    }

    // Command-dispatch integrity failure.
    internal void Enter(string commandType, Exception cause, CommandErrorType errorType)
    {
        // Same once-only rule as EnterExternal; a later dispatch failure cannot replace the first
        // recorded error type.
        if (IsQuarantined)
        {
            return;
        }

        IsQuarantined = true;
        Quarantined?.Invoke(new CommandQuarantineInfo(commandType, cause, errorType));
    }

    /// <summary>Raised once when this project enters quarantine.</summary>
    public event Action<CommandQuarantineInfo>? Quarantined;
}
