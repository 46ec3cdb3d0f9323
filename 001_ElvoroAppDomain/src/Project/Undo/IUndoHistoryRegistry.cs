namespace Elvoro.AppDomain.Project.Undo;

/// <summary>
/// Observe-only access to open undo histories for explicit destructive-operation guards.
/// </summary>
public interface IUndoHistoryRegistry
{
    /// <summary>Registers <paramref name="manager"/> as a live history source.</summary>
    void Register(CommandManager manager);

    /// <summary>
    /// Registers <paramref name="manager"/> and returns a token whose disposal — the window's
    /// Closed handler — removes it again.
    /// </summary>
    IDisposable RegisterScoped(CommandManager manager);

    /// <summary>Registers a provider of live managers for enumeration (tests / composition).</summary>
    void RegisterProvider(Func<IReadOnlyList<CommandManager>> enumerateLiveManagers);

    /// <summary>
    /// Yields every distinct artifact of type <typeparamref name="T"/> carried by any live or
    /// captured entry across registered histories.
    /// </summary>
    IEnumerable<T> EnumerateCapturedInstances<T>() where T : class;
}
