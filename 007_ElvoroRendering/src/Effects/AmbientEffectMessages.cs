namespace Elvoro.Rendering.Effects;

/// <summary>
/// Message asking the Ambient Effect Stream to render one blank-stretch frame.
/// </summary>
/// <param name="Ticks">One Ambient Effect Stream tick interval, in .NET ticks.</param>
public sealed record AmbientInteractionMsg(long Ticks);

/// <summary>
/// Message updating the Composed UI anchor used to place the shader quad over only this application's window region.
/// </summary>
/// <param name="OffsetX">The window left position within the virtual desktop, in SKCanvas space.</param>
/// <param name="OffsetY">The window top position within the virtual desktop, in SKCanvas space.</param>
/// <param name="WindowWidth">The current window width in logical device-independent pixels.</param>
/// <param name="WindowHeight">The current window height in logical device-independent pixels.</param>
public sealed record AmbientAnchorMsg(double OffsetX, double OffsetY, double WindowWidth, double WindowHeight);

/// <summary>
/// Message suspending Ambient Effect Stream ticks while cursor immersion remains active.
/// </summary>
public sealed record AmbientSuspendMsg();

/// <summary>
/// Message resuming Ambient Effect Stream ticks after immersion settles.
/// </summary>
public sealed record AmbientResumeMsg();
