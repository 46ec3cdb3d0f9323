using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.AppDomain.Settings;

/// <summary>
/// Same-thread notification seam for document mutation, so derived caches
/// (scene-order index, compiled state) can subscribe without widening
/// Workspace→Project coupling. Publish order = mutation order within one command;
/// no cross-command guarantees, no topological-dependency claim. Handlers must not
/// re-enter <see cref="Publish"/>. Throws <see cref="InvalidOperationException"/> if
/// no current-thread binding has been established.
/// </summary>
public interface IMutationEvents
{
    /// <summary>Binds the current thread as the event-pipeline thread.</summary>
    void BindCurrentThread();

    /// <summary>Asserts the current thread is the bound pipeline thread.</summary>
    void AssertCurrentThread();

    /// <summary>
    /// Adds a handler under <paramref name="interest"/>. Dispose the token to unsubscribe.
    /// Must be called on the bound pipeline thread.
    /// </summary>
    IDisposable Subscribe(MutationInterest interest, Action<ChangeSet> handler);

    /// <summary>Publishes a committed change set to matching subscribers.</summary>
    void Publish(ChangeSet changeSet);

    /// <summary>
    /// Monotonic mutation generation. Increments on every non-redo-capable entry-state
    /// transition (major: undo, truncation, replace, load/hydration, backup restore,
    /// bind-state/hash-revision changes) and on every tag-confirmed change-mode set
    /// operation; resets at normal project load/close.
    /// </summary>
    long MutationGeneration { get; }
}
