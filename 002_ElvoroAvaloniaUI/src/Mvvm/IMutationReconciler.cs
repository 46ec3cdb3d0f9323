using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.AvaloniaUI.Mvvm;

/// <summary>
/// A subscribed, private delta consumer for committed mutation-contextual state.
/// MutationInterest is wire metadata only. The owner registers the reconciler,
/// supplies the already-decoded context, and remains responsible for rollback.
/// </summary>
public interface IMutationReconciler<in TContext>
{
    /// <summary>
    /// Which committed mutations this reconciler wants delivered.
    /// </summary>
    MutationInterest MutationInterest { get; }

    /// <summary>
    /// Applies one committed delta; rollback stays with the owner.
    /// </summary>
    void Reconcile(TContext context);
}
