namespace Elvoro.AvaloniaUI.Canvas;

/// <summary>
/// The realizer-neutral view verbs a canvas surface (map or drawn workspace)
/// exposes. Implemented by every surface view, so the canvas view's property
/// surface is coherent and names exactly what a surface must supply.
/// </summary>
public interface ICanvasViewCommands
{
    /// <summary>
    /// Frames every item on the surface; the zoom stays within the shared canvas zoom limits.
    /// </summary>
    void FitToContent();
    /// <summary>
    /// Returns the surface to its default camera without touching content.
    /// </summary>
    void ResetView();
}
