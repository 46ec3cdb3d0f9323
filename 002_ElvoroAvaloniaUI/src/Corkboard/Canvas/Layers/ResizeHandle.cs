/*
 * Names the edge or corner a resize acts on, with None meaning no handle.
 */
namespace Elvoro.AvaloniaUI.Corkboard.Canvas.Layers;

internal enum ResizeHandle
{
    None, Left, Right, Top, Bottom, TopLeft, TopRight, BottomLeft, BottomRight
}
