using Elvoro.Rendering.Canvas.Composition.Messages;

namespace Elvoro.Rendering.Canvas.Composition.Support;

/// <summary>
/// The camera/suspend/resize/fontFamily portion of canvas message handling, shared by
/// CompositorCore's dispatch switch and ZeroPageFrame.ApplyMutation so an item's zero
/// geometry mutation and its parent canvas's message-dispatch state move together.
/// Behavior is identical to the original inline cases.
/// </summary>
public sealed class FrameMessagePrelude
{
    public CameraState Camera { get; } = new();
    public bool Suspended { get; private set; }
    public double Width { get; private set; }
    public double Height { get; private set; }
    public double RenderScaling { get; private set; } = 1.0;
    public string FontFamily { get; private set; } = string.Empty;

    /// <summary>Applies a common lifecycle/mutation message; returns false if the message is not one of them.</summary>
    public bool HandleCommon(object message)
    {
        switch (message)
        {
            case CameraMsg c: Camera.Apply(c); return true;
            case SuspendMsg: Suspended = true; return true;
            case ResumeMsg: Suspended = false; return true;
            case ResizeMsg r: Width = r.Width; Height = r.Height; RenderScaling = r.RenderScaling; return true;
            case TypographyMsg t: FontFamily = t.FontFamily; return true;
            default: return false;
        }
    }
}
