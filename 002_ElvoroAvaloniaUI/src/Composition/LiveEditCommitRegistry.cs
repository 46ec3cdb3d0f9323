namespace Elvoro.AvaloniaUI.Composition;

/// <summary>
/// The plain <see cref="ILiveEditCommitRegistry"/>: keeps the registered commits in registration
/// order and runs every one of them on <see cref="CommitLiveEdits"/>. Disposing a registration
/// removes it; disposing it twice is harmless.
/// </summary>
internal sealed class LiveEditCommitRegistry : ILiveEditCommitRegistry
{
    private readonly List<Registration> _registrations = [];

    public IDisposable RegisterLiveEditCommit(Action commit)
    {
        ArgumentNullException.ThrowIfNull(commit);
        var registration = new Registration(this, commit);
        _registrations.Add(registration);
        return registration;
    }

    public void CommitLiveEdits()
    {
        // A snapshot is walked, because a commit may register or release another one.
        foreach (Registration registration in _registrations.ToArray())
        {
            if (!registration.IsReleased)
                registration.Commit();
        }
    }

    private sealed class Registration(LiveEditCommitRegistry owner, Action commit) : IDisposable
    {
        public bool IsReleased { get; private set; }

        public void Commit() => commit();

        public void Dispose()
        {
            if (IsReleased)
                return;

            IsReleased = true;
            owner._registrations.Remove(this);
        }
    }
}
