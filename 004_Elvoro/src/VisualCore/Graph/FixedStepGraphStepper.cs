/*
 * Moves a force-directed layout forward in fixed simulation steps, paced by wall-clock ticks. Each
 * Step banks the elapsed milliseconds and runs whole steps, capped per frame. Each step sums
 * spring, Barnes–Hut repulsion, collision and optional cluster forces, scales them by alpha,
 * integrates them, and refreshes a cached position list. Alpha decays on every step, and the graph
 * counts as settled once a step stops moving nodes or alpha drops below the minimum, unless a node
 * is pinned. Reheat, UpdateSettings and SetPin wake it up, and StepExactly runs steps
 * synchronously with no pacing.
 */
using Elvoro.VisualCore.Geometry;

namespace Elvoro.VisualCore.Graph;

/// <summary>
/// <see cref="IGraphStepper"/> that runs the force model on a fixed time step, accumulating
/// wall-clock time and running whole simulation steps from it.
/// </summary>
public sealed class FixedStepGraphStepper : IGraphStepper
{
    /// <summary>
    /// The node array is held by reference and its positions are written in place, so the caller
    /// sees every step's result in its own array.
    /// </summary>
    private readonly GraphNode[] _nodes;
    private readonly GraphEdge[] _edges;
    private readonly double[] _forcesX;
    private readonly double[] _forcesY;
    /// <summary>
    /// This is the identity order 0..n-1, handed to the collision pass on every step.
    /// </summary>
    private readonly int[] _collisionOrder;
    private readonly PointD[] _positions;

    private GraphSimSettings _simSettings;
    private GraphStepperSettings _stepperSettings;

    /// <summary>
    /// Null until a Step records a baseline, and reset to null by StepExactly, so elapsed time is
    /// only measured between two real Step calls.
    /// </summary>
    private long? _lastTicks;
    private double _accumulatedMs;

    private double _alpha;
    private int _pinnedIndex = -1;
    private bool _lastStepMoved = true;

    /// <summary>
    /// Creates the stepper with a fresh graph's bookkeeping. <paramref name="startAlpha"/> is 1.0
    /// for a cold layout and <see cref="AnalyticsGraphDefaults.WarmStartAlpha"/> for a local
    /// re-layout; pass <c>alreadySettled</c> when the positions were pre-settled offline so the
    /// graph reads as settled immediately.
    /// </summary>
    public FixedStepGraphStepper(GraphNode[] nodes, GraphEdge[] edges, GraphSimSettings simSettings, GraphStepperSettings stepperSettings, double startAlpha = 1d, bool alreadySettled = false)
    {
        _nodes = nodes;
        _edges = edges;
        _simSettings = simSettings;
        _stepperSettings = stepperSettings;
        _forcesX = new double[nodes.Length];
        _forcesY = new double[nodes.Length];
        _collisionOrder = new int[nodes.Length];
        for (int index = 0; index < nodes.Length; index++)
        {
            _collisionOrder[index] = index;
        }

        _positions = new PointD[nodes.Length];
        _alpha = startAlpha;
        if (alreadySettled)
        {
            // Pre-settled positions report IsSettled at once, so Step only records ticks and runs
            // no steps.
            _lastStepMoved = false;
        }

        RefreshPositionsCache();
    }

    /// <summary>
    /// An active pin keeps the graph unsettled even at zero alpha, so a dragged node keeps pulling
    /// its neighbours.
    /// </summary>
    public bool IsSettled =>
        (_nodes.Length == 0 || !_lastStepMoved || _alpha < AnalyticsGraphDefaults.AlphaMin)
        && _pinnedIndex < 0;

    public double Alpha => _alpha;

    /// <summary>
    /// Alpha is only raised, never lowered. The moved flag is cleared, so a graph that settled on
    /// motion alone steps again.
    /// </summary>
    public void Reheat(double alpha)
    {
        if (alpha > _alpha)
        {
            _alpha = alpha;
        }

        _lastStepMoved = true;
    }

    public void UpdateSettings(GraphSimSettings simSettings, GraphStepperSettings stepperSettings)
    {
        _simSettings = simSettings;
        _stepperSettings = stepperSettings;
        Reheat(AnalyticsGraphDefaults.WarmStartAlpha);
    }

    public void SetPin(int nodeIndex, double worldX, double worldY)
    {
        // Any out-of-range index, such as -1, releases the pin instead of throwing.
        if (nodeIndex < 0 || nodeIndex >= _nodes.Length)
        {
            _pinnedIndex = -1;
            return;
        }

        _pinnedIndex = nodeIndex;
        _nodes[nodeIndex].X = worldX;
        _nodes[nodeIndex].Y = worldY;
        _nodes[nodeIndex].VelocityX = 0;
        _nodes[nodeIndex].VelocityY = 0;
        // The cache is written directly, so TryGetPositions shows the dragged spot before the next
        // step runs.
        _positions[nodeIndex] = new PointD(worldX, worldY);
        _lastStepMoved = true;
    }

    public void Step(long nowTicks)
    {
        if (_nodes.Length == 0)
        {
            return;
        }

        if (IsSettled)
        {
            _lastTicks = nowTicks;
            _accumulatedMs = 0;
            return;
        }

        // The first call after construction, or after StepExactly, only sets the baseline, which
        // avoids a huge first delta.
        if (_lastTicks is not { } lastTicks)
        {
            _lastTicks = nowTicks;
            return;
        }

        long deltaTicks = nowTicks - lastTicks;
        _lastTicks = nowTicks;
        if (deltaTicks <= 0)
        {
            return;
        }

        double stepMs = _stepperSettings.StepMs;
        if (stepMs <= 0)
        {
            return;
        }

        // Ticks are read as 100 ns units, so 10,000 ticks make one millisecond.
        _accumulatedMs += deltaTicks / 10000.0;
        int maxSteps = Math.Max(1, _stepperSettings.MaxStepsPerFrame);
        double maxAccumulated = stepMs * maxSteps;
        // With 16 ms steps and 4 steps per frame, a 200 ms stall is cut to 64 ms, so a long pause
        // runs at most 4 steps instead of catching up.
        if (_accumulatedMs > maxAccumulated)
        {
            _accumulatedMs = maxAccumulated;
        }

        int steps = 0;
        bool lastMoved = false;
        // For example, 40 ms banked gives two 16 ms steps, and the leftover 8 ms carries into the
        // next frame.
        while (_accumulatedMs >= stepMs && steps < maxSteps)
        {
            // The frame counts as moving if any of its steps moved a node significantly.
            lastMoved |= RunOneFixedStep();
            _accumulatedMs -= stepMs;
            steps++;
        }

        if (steps > 0)
        {
            _lastStepMoved = lastMoved;
        }
    }

    /// <summary>
    /// Runs exactly <paramref name="steps"/> simulation steps synchronously, ignoring wall-clock
    /// pacing and settle gating. For offline pre-settling (the document canvas runs this before
    /// anything is drawn, so the picture is authored and the moving-dot shuffle vanishes).
    /// </summary>
    public void StepExactly(int steps)
    {
        bool lastMoved = false;
        for (int index = 0; index < steps; index++)
        {
            lastMoved = RunOneFixedStep();
        }

        // Only the final step decides settledness, and zero steps leaves the graph settled.
        _lastStepMoved = lastMoved;
        _lastTicks = null;
        _accumulatedMs = 0;
    }

    private bool RunOneFixedStep()
    {
        Array.Clear(_forcesX);
        Array.Clear(_forcesY);

        GraphForces.AccumulateSpringForces(_nodes, _edges, _simSettings, _forcesX, _forcesY);
        double scaledRepulsion = GraphForces.ScaledRepulsion(_nodes.Length, _simSettings.RepulsionConstant);
        BarnesHutRepulsion.Accumulate(_nodes, scaledRepulsion, _stepperSettings.BarnesHutTheta, _forcesX, _forcesY);
        GraphForces.AccumulateCollisionForces(_nodes, _collisionOrder, _simSettings, _forcesX, _forcesY);
        if (_simSettings.ClusterCohesion > 0)
        {
            GraphForces.AccumulateClusterForces(_nodes, _simSettings, _forcesX, _forcesY);
        }

        // Forces are scaled by alpha after they are all summed, so a cooler graph moves less under
        // the same forces.
        GraphForces.ScaleForcesByAlpha(_forcesX, _forcesY, _alpha);
        bool movedSignificantly = GraphForces.IntegrateAndClamp(
            _nodes,
            _simSettings,
            _forcesX,
            _forcesY,
            _pinnedIndex);

        RefreshPositionsCache();
        // AlphaDecay is 1 − 0.001^(1/180), so 180 cold-start steps take alpha from 1.0 down to
        // 0.001.
        _alpha *= 1 - AnalyticsGraphDefaults.AlphaDecay;
        return movedSignificantly;
    }

    private void RefreshPositionsCache()
    {
        for (int index = 0; index < _nodes.Length; index++)
        {
            GraphNode node = _nodes[index];
            _positions[index] = new PointD(node.X, node.Y);
        }
    }

    public bool TryGetPositions(out IReadOnlyList<PointD> positions)
    {
        // This returns the live cache array, which the next step overwrites, not a snapshot.
        positions = _positions;
        return _nodes.Length > 0;
    }
}
