namespace Elvoro.AvaloniaUI.Library.ViewModels.ViewState;

/// <summary>
/// A pane whose committed per-owner view state (scroll, caret, selection,
/// concealment) round-trips through the library metadata slot. Registered at
/// pane construction under the owner's stable identity, unregistered on close.
/// </summary>
internal interface IEditorViewStateOwner
{
    /// <summary>
    /// Stable identity under which the stored view state is kept.
    /// </summary>
    Guid Id { get; }

    /// <summary>
    /// Writes the pane's committed view state into <paramref name="state"/>.
    /// </summary>
    void CaptureViewState(EditorViewState state);

    /// <summary>
    /// Applies the owner's stored view state from <paramref name="state"/> to
    /// the pane.
    /// </summary>
    void ApplyViewState(EditorViewState state);
}
