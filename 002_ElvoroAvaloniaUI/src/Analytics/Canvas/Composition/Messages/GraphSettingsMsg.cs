using Elvoro.VisualCore.Graph;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>
/// Pushes field / integrator / stepping settings into <c>GraphSource</c>.
/// <c>AnimateLayout</c> travels with them as part of the same
/// configuration.
/// </summary>
public sealed record GraphSettingsMsg(
    GraphSimSettings Sim,
    GraphStepperSettings Stepper,
    bool AnimateLayout = true);
