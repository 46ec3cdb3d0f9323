using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.AppDomain.Settings;

/// <summary>
/// The project's canonical <see cref="IMutationEvents"/> hub. The thread that creates it owns it
/// until a bind or a hydration handoff says otherwise (<see cref="CanonicalMutationAffinityState"/>);
/// the affinity checks run in debug builds only. Every published change set with content advances
/// <see cref="MutationGeneration"/>, so derived caches and backups can tell that the document moved.
/// </summary>
public sealed class MutationEvents : IMutationEvents, IDisposable
{
    private readonly CanonicalMutationAffinityState _affinity = new();
    private readonly List<Subscription> _subscriptions = [];
    private long _generation;
    private bool _disposed;

    public long MutationGeneration => Interlocked.Read(ref _generation);

    public void BindCurrentThread() => _affinity.BindCurrentThread();

    public void AssertCurrentThread() => _affinity.AssertCurrentThread();

    /// <summary>
    /// Arms the one-shot handoff after a load has hydrated the project, so the next bind adopts the
    /// thread that takes the project over.
    /// </summary>
    public void CompleteHydrationForHandoff() => _affinity.CompleteHydrationForHandoff();

    public IDisposable Subscribe(MutationInterest interest, Action<ChangeSet> handler)
    {
        ArgumentNullException.ThrowIfNull(interest);
        ArgumentNullException.ThrowIfNull(handler);
        ObjectDisposedException.ThrowIf(_disposed, this);
        CanonicalMutationAffinity.AssertCurrentThread(this);

        var subscription = new Subscription(this, interest, handler);
        _subscriptions.Add(subscription);
        return subscription;
    }

    /// <summary>
    /// Handlers run in subscription order over a snapshot, so a handler that unsubscribes does not
    /// disturb the others. An empty change set notifies nobody and leaves the generation alone.
    /// </summary>
    public void Publish(ChangeSet changeSet)
    {
        ArgumentNullException.ThrowIfNull(changeSet);
        ObjectDisposedException.ThrowIf(_disposed, this);
        CanonicalMutationAffinity.AssertCurrentThread(this);
        if (changeSet.IsNone)
            return;

        Interlocked.Increment(ref _generation);
        foreach (Subscription subscription in _subscriptions.ToArray())
        {
            if (subscription.IsActive && subscription.Interest.Matches(changeSet))
                subscription.Handler(changeSet);
        }
    }

    /// <summary>Drops every subscription; a disposed hub refuses new subscriptions and publications.</summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        foreach (Subscription subscription in _subscriptions)
            subscription.Deactivate();
        _subscriptions.Clear();
    }

    private sealed class Subscription(MutationEvents owner, MutationInterest interest, Action<ChangeSet> handler) : IDisposable
    {
        public MutationInterest Interest { get; } = interest;
        public Action<ChangeSet> Handler { get; } = handler;
        public bool IsActive { get; private set; } = true;

        public void Deactivate() => IsActive = false;

        public void Dispose()
        {
            if (!IsActive)
                return;
            IsActive = false;
            owner._subscriptions.Remove(this);
        }
    }
}
