namespace Elvoro.AvaloniaUI.Interactivity;

/// <summary>
/// Which UI-boundary state a LongPressGestureController is in. The
/// load-bearing fact is drift: DragPhase.Pressed or DragPhase.Dragging at
/// teardown means the hold was abandoned mid-gesture, and a semantic
/// drag's child must abort its own drag on its own pointer-capture loss.
/// </summary>
public enum DragPhase
{
    /// <summary>
    /// Idle is the only phase that is settled at teardown.
    /// </summary>
    Idle,
    Pressed,
    Dragging
}
