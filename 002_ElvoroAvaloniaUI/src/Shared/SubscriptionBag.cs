/*
 * Collects teardown actions as subscriptions are made, runs them in reverse order of registration,
 * and then empties the list so it can be reused.
 */
namespace Elvoro.AvaloniaUI.Shared;

public sealed class SubscriptionBag
{
    private readonly List<Action> _unsubscribes = [];

    public void Add(Action subscribe, Action unsubscribe)
    {
        subscribe();
        _unsubscribes.Add(unsubscribe);
    }

    public void Track(IDisposable disposable) => _unsubscribes.Add(disposable.Dispose);

    public void UnsubscribeAll()
    {
        for (var i = _unsubscribes.Count - 1; i >= 0; i--)
            _unsubscribes[i]();

        _unsubscribes.Clear();
    }
}
