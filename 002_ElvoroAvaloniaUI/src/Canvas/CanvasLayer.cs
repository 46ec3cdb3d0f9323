using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Elvoro.AppDomain.Project;
using Elvoro.Core.CommandCore;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Canvas;

/// <summary>
/// Base of the interactive layer a canvas control stacks on top of its content: it reads the
/// camera pushed by the host, draws screen-space chrome through <see cref="OnDraw"/>, and takes
/// the pointer gestures the host routes to it in world coordinates.
/// </summary>
public abstract class CanvasLayer : Control, ICameraLayer
{
    /// <summary>
    /// The camera this layer draws with; the host sets it when its view model binds and clears it
    /// when the view model goes.
    /// </summary>
    public virtual Camera? CanvasVm { get; set; }

    /// <summary>
    /// The history the layer's own edits run through; null when the layer has nothing to edit yet,
    /// and then <see cref="ExecuteAndRefresh"/> runs nothing.
    /// </summary>
    protected virtual CommandManager? CommandManager => null;

    public sealed override void Render(DrawingContext context)
    {
        base.Render(context);
        OnDraw(context);
    }

    /// <summary>Draws the layer in screen coordinates; called on every render pass.</summary>
    protected virtual void OnDraw(DrawingContext context)
    {
    }

    /// <summary>Asks for a redraw of the layer on the next render pass.</summary>
    public void RequestRepaint() => InvalidateVisual();

    /// <summary>
    /// A world point's position on screen under the current camera; the world point itself while
    /// no camera is set.
    /// </summary>
    protected Point ToScreenPoint(double worldX, double worldY)
    {
        if (CanvasVm is not { } camera)
            return new Point(worldX, worldY);
        var (x, y) = WorldViewport.WorldToScreen(worldX, worldY, camera.OffsetX, camera.OffsetY, camera.Scale);
        return new Point(x, y);
    }

    /// <summary>
    /// Reads the camera for one frame. False when there is no camera or the layer has no size yet,
    /// so nothing can be drawn.
    /// </summary>
    protected bool TryBeginFrame(out double offsetX, out double offsetY, out double scale)
    {
        if (CanvasVm is not { } camera || Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            offsetX = 0;
            offsetY = 0;
            scale = 1;
            return false;
        }

        offsetX = camera.OffsetX;
        offsetY = camera.OffsetY;
        scale = camera.Scale;
        return true;
    }

    /// <summary>
    /// Runs <paramref name="command"/> through the layer's history. A success calls
    /// <see cref="OnAfterExecute"/> and repaints; a failure is handed to
    /// <see cref="OnCommandFailed"/>. False when there is no history or the command failed.
    /// </summary>
    protected bool ExecuteAndRefresh(Command command)
    {
        if (CommandManager is not { } manager)
            return false;

        var result = manager.Execute(command);
        if (!result.Success)
        {
            if (result.Error is { } error)
                OnCommandFailed(error);
            return false;
        }

        OnAfterExecute();
        RequestRepaint();
        return true;
    }

    /// <summary>Called after each command that <see cref="ExecuteAndRefresh"/> ran successfully.</summary>
    protected virtual void OnAfterExecute()
    {
    }

    /// <summary>Called with the error of a command that <see cref="ExecuteAndRefresh"/> could not run.</summary>
    protected virtual void OnCommandFailed(CommandError error)
    {
    }

    /// <summary>The pointer moved over the layer without a capture, at this world point.</summary>
    public virtual void HandleHover(double worldX, double worldY)
    {
    }

    /// <summary>The pointer moved while the layer holds the capture the host gave it.</summary>
    public virtual void HandleCapturedMove(double worldX, double worldY)
    {
    }

    /// <summary>The captured gesture ended with the button released.</summary>
    public virtual void HandleCapturedRelease()
    {
    }

    /// <summary>The captured gesture was taken away (capture lost) before the release.</summary>
    public virtual void HandleCaptureCanceled()
    {
    }

    /// <summary>
    /// True once when a captured press turned out to be a pan the host should take over; the flag
    /// clears on reading.
    /// </summary>
    public virtual bool ConsumePendingPanPromotion() => false;
}
