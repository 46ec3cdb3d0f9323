using Avalonia.Threading;
using XamlMcp.Agent.Hosting;

namespace XamlMcp.Avalonia.Dispatch;

/// <summary>
/// Runs operations on the Avalonia UI thread through a shared serialized dispatch gate,
/// so they execute one at a time with a timeout and cancellation.
/// </summary>
public sealed class UiDispatcher {
    /// <summary>
    /// One gate per dispatcher instance, so operations issued through the same instance never
    /// overlap; separate instances do not serialize against each other.
    /// </summary>
    private readonly SerializedDispatchGate _gate = new("Avalonia");

    /// <summary>Default execution budget, taken from the dispatch gate.</summary>
    public static readonly TimeSpan DefaultTimeout = SerializedDispatchGate.DefaultTimeout;

    /// <summary>
    /// Executes <paramref name="operation"/> on the Avalonia UI thread.
    /// </summary>
    public Task<T> RunAsync<T>(
        Func<T> operation,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(operation);
        // The sync operation runs inside the UI-thread delegate, so a synchronous throw surfaces
        // as a faulted task rather than escaping the caller.
        return RunAsync(() => Task.FromResult(operation()), timeout, cancellationToken);
    }

    /// <summary>
    /// Async overload. Same timeout/cancellation semantics as the sync variant.
    /// </summary>
    public Task<T> RunAsync<T>(
        Func<Task<T>> operation,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(operation);
        return _gate.RunAsync(() => {
            // InvokeAsync returns the operation's own Task wrapped in a dispatcher task; Unwrap
            // makes the result complete when the inner async work finishes, not when it is merely
            // started.
            DispatcherOperation<Task<T>> dispatched = Dispatcher.UIThread.InvokeAsync<Task<T>>(operation);
            // Abort is handed to the gate so a timeout or cancellation can withdraw the operation
            // if it has not yet begun on the UI thread.
            return (dispatched.GetTask().Unwrap(), (Func<bool>)dispatched.Abort);
        }, timeout, cancellationToken);
    }
}
