namespace Elvoro.AvaloniaUI.Canvas;



/// <summary>
/// Mixin for layers that participate in animated camera transitions.
/// </summary>
internal interface ICameraLayer
{
    /// <summary>
    /// The camera this layer reads during an animated transition; the host swaps it when the canvas
    /// changes.
    /// </summary>
    Camera CanvasVm { get; set; }
}
