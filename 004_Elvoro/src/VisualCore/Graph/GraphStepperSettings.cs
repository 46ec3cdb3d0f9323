/*
 * An immutable value grouping two floating-point settings and one integer limit; equality compares
 * all three fields.
 */
namespace Elvoro.VisualCore.Graph;

public readonly record struct GraphStepperSettings(
    double StepMs,
    int MaxStepsPerFrame,
    double BarnesHutTheta
);
