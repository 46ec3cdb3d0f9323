using System.ComponentModel;

namespace Elvoro.AvaloniaUI.Canvas;

/// <summary>
/// The contract every canvas pane (node map or geography map) exposes to a
/// shared canvas *view*: its pan/zoom state, and change notification when that
/// state (or selection, or picker) moves so the view re-draws.
///
/// This is a <i>view</i> contract, not a lifecycle one. A pane reaches its
/// canvas two ways and both satisfy it: a <i>persisted</i> pane hands its
/// content canvas down by value (<c>StoryWorkspaceViewModel.Map</c> /
/// <c>.Canvas</c>), while a <i>standalone drafting</i> pane wraps its own
/// persisted content, loaded from disk (<c>MapEditorViewModel.Workspace</c>),
/// and forwards this to it. Either way the shared view binds to this
/// interface and the host decides what the object means — so a new canvas
/// composition binds to one of these without growing another
/// <c>GetValue&lt;XView&gt;</c> accessor and without discriminating on the
/// concrete type.
/// </summary>
public interface ICanvasPaneViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Pan and zoom state the shared canvas view draws from; property change notification on the
    /// pane tells the view to redraw.
    /// </summary>
    Camera Camera { get; }
}
