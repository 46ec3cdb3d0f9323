namespace Elvoro.AvaloniaUI.Composition;

/// <summary>
/// Lets a component whose command factories read its own editable UI text
/// (labels, selector indices, entry-box buffers) contribute those buffers as
/// uncommitted edits to whatever commit consumes factories next.
///
/// Selecting a Home card flushes pending edits and reveals the store it
/// names, but it bypasses every leave gate (<c>ScreenContainer.TrySelectAsync</c>),
/// and a store's content committer fires only from <c>DeactivateAsync</c>.
/// Without an in-band commit, a rename typed into a directly-hosted component
/// that never left its screen is lost the moment its <c>Command</c> property is
/// read — which, for the map componentization, happens on the very
/// selection that switched away.
///
/// The shell registers an implementation and calls <see cref="CommitLiveEdits"/>
/// at the single point before any store is revealed. Components that build
/// commands depending on their own local editing state register via
/// <see cref="RegisterLiveEditCommit"/>; the registration is released on
/// component deactivation and owner disposal, so a per-deactivation committer
/// (the drafting paths) and a standing one (the library map) are the same
/// mechanism. A no-op implementation is fine when there is nowhere to switch
/// to, e.g. tests.
/// </summary>
public interface ILiveEditCommitRegistry
{
    /// <summary>
    /// Registers <paramref name="commit"/> to run whenever uncommitted local
    /// edits must land. Dispose the result to unregister.
    /// </summary>
    IDisposable RegisterLiveEditCommit(Action commit);

    /// <summary>
    /// Runs every registered commit so uncommitted local edits land.
    /// </summary>
    void CommitLiveEdits();
}
