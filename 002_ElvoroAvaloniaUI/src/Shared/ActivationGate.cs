/*
 * Calls the activate callback once an owner is both attached and holding a collaborator, and calls
 * deactivate when either condition lapses. SetAttached and SetCollaborator return early when
 * nothing changed and otherwise re-evaluate the combined state. Replacing one collaborator with
 * another deactivates the old instance before activating the new one.
 */
namespace Elvoro.AvaloniaUI.Shared;

/// <summary>
/// Runs activate/deactivate exactly once as a collaborator and attached
/// state permit — never twice.
/// </summary>
public sealed class ActivationGate<TCollaborator> where TCollaborator : class
{
    private readonly Action<TCollaborator> _activate;
    private readonly Action<TCollaborator> _deactivate;
    private bool _attached;
    private TCollaborator? _collaborator;
    private TCollaborator? _activeCollaborator;

    public ActivationGate(Action<TCollaborator> activate, Action<TCollaborator> deactivate)
    {
        _activate = activate ?? throw new ArgumentNullException(nameof(activate));
        _deactivate = deactivate ?? throw new ArgumentNullException(nameof(deactivate));
    }

    public bool IsActive => _activeCollaborator is not null;

    public void SetAttached(bool attached)
    {
        if (_attached == attached)
            return;

        _attached = attached;

        Reevaluate();
    }

    public void SetCollaborator(TCollaborator? collaborator)
    {
        if (ReferenceEquals(_collaborator, collaborator))
            return;

        _collaborator = collaborator;

        Reevaluate();
    }

    private void Reevaluate()
    {
        var shouldBeActive = _attached && _collaborator is not null;

        // Deactivation runs first, so a swap from A to B calls deactivate(A) and then activate(B).
        // After Deactivate, IsActive is false, which lets the second check activate.
        if (IsActive && (!shouldBeActive || !ReferenceEquals(_activeCollaborator, _collaborator)))
            Deactivate();

        if (shouldBeActive && !IsActive)
            Activate();
    }

    private void Activate()
    {
        _activeCollaborator = _collaborator!;
        _activate(_collaborator!);
    }

    private void Deactivate()
    {
        var old = _activeCollaborator!;
        // The field is cleared before the callback, so IsActive already reads false inside
        // deactivate, and the callback receives the instance that was activated.
        _activeCollaborator = null;
        _deactivate(old);
    }
}
