namespace Elvoro.AvaloniaUI.Interactivity;

/// <summary>
/// What a LongPressGestureController needs of a host that renders a dock
/// edge affordance. Announce-only on the controller's part; the host
/// decides where, how, and whether to render (UI state stays in
/// UI; the controller decides a transition, the host owns its cosmetics).
/// </summary>
public interface IDockEdgeHintHost
{
    /// <summary>
    /// leftEdge picks which side's hint to show; repeated calls with the other side move the hint.
    /// </summary>
    void ShowDockEdgeHint(bool leftEdge);
    void HideDockEdgeHint();
}
