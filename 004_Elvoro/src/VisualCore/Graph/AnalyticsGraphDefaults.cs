namespace Elvoro.VisualCore.Graph;

/// <summary>
/// Shared simulation constants and builders, so the design size and the document canvas run one
/// force model from one set of numbers.
/// </summary>
public static class AnalyticsGraphDefaults
{
    /// <summary>
    /// This is a coverage fraction from 0 to 1, compared against the share of nodes whose positions
    /// are already known.
    /// </summary>
    public const double WarmStartCoverageThreshold = 0.9;
    public const int InitialPositionSeed = 42;
    public const int MaximumEdges = 150;
    public const double NodeRadius = 18;
    public const double NodeMaximumScale = 1.8;
    public const double HaloMaximumScale = 1.6;
    public const double HaloMaximumOpacity = 0.45;

    // Sentiment-alignment valence (-1..1) reads as a sign+magnitude colour thermometer across this
    // interval: the same endpoints drive every place a relationship edge paints, so red/green keeps
    // a fixed meaning straight across the different chart surfaces.
    public const double RelationshipValenceFullScale = 10;

    // Ties render as one style in the design and the library document: only the wide hit target
    // stays looser than the visible stroke (the document's invisible body). Thickness and opacity
    // track edge weight on the same light-boost curve for both.
    public const double EdgeMinimumThickness = 1.25;
    public const double EdgeMaximumThickness = 4;
    public const double EdgeMinimumOpacity = 0.48;
    public const double EdgeMaximumOpacity = 1;

    // A cast↔place "link" is a membership, not an aggregated cast-cast relationship — it surfaces in
    // a view focused on a person or place but would clutter a whole-book document, so the book
    // document draws it faint. The opacity range stays below the cast-cast maximum.
    public const double LibraryLinkEdgeMinimumOpacity = 0.38;
    public const double LibraryLinkEdgeMaximumOpacity = 0.85;

    /// <summary>
    /// A gamma above 1 makes the weight-to-stroke curve bend, so light and heavy ties separate
    /// more.
    /// </summary>
    public const double EdgeWeightGamma = 1.6;
    public const double SpringStiffness = 0.04;
    public const double ClusterCohesion = 0.06;
    public const double ClusterSeedRadius = 360;
    public const double SpringRestLength = 220;

    /// <summary>
    /// Alpha decays geometrically, so after 180 steps it reaches exactly AlphaMin: (1 -
    /// AlphaDecay)^180 = AlphaMin. With AlphaMin 0.001 the per-step factor is about 0.9624, a decay
    /// of roughly 3.8% per step.
    /// </summary>
    public static readonly double AlphaDecay = 1.0 - Math.Pow(AlphaMin, 1.0 / ColdStartAlphaDecaySteps);

    public const double RepulsionConstant = 8000;
    public const double DampingFactor = 0.6;
    public const double MaximumNodeVelocity = 12;
    public const double DensityScaleBaseline = 4;
    public const double SettleThreshold = 0.3;
    public const double SimulationBoundsHalfWidth = 800;
    public const double SimulationBoundsHalfHeight = 600;
    public const double CharacterExtraMass = 0.5;
    public const double CollisionStrength = 0.8;
    public const double CollisionPadding = 4;
    public const double NodeHitSlop = 6;
    public const double SimulationStepMilliseconds = 16;
    public const int MaximumStepsPerFrame = 4;
    public const double BarnesHutTheta = 0.6;
    public const double AlphaMin = 0.001;
    public const double FullHeatAlpha = 1.0;

    /// <summary>
    /// Cold layouts decay over 180 steps: the count at which alpha reaches <see cref="AlphaMin"/>.
    /// </summary>
    public const int ColdStartAlphaDecaySteps = 180;

    /// <summary>
    /// Local re-layouts (focus, hide, scene link) start from a cool alpha so connected nodes move
    /// little — the "self-locking" behaviour. Mid-drag reheats go higher (0.3) and extend the settle
    /// window rather than re-dragging the whole graph.
    /// </summary>
    public const double WarmStartAlpha = 0.1;

    /// <summary>
    /// This sits above WarmStartAlpha. Reheat only ever raises alpha, so a reheat during a drag is
    /// never cooled by a later local re-layout.
    /// </summary>
    public const double InteractionReheatAlpha = 0.3;

    /// <summary>
    /// Base force-model settings for a node population: desire lengths scale with sqrt(count), and
    /// wall sizes scale up on the same curve. Callers override only what the model varies per
    /// instance; <paramref name="repulsion"/> and <paramref name="clusterCohesion"/> default to the
    /// engine's calibrated constants.
    /// </summary>
    public static GraphSimSettings BuildSimulationSettings(
        int nodeCount,
        double repulsion = RepulsionConstant,
        double clusterCohesion = ClusterCohesion)
    {
        // Spread grows with the square root of density. A count of 4 gives spread 1, 16 gives 2
        // and 100 gives 5, so rest length scales from 220 to 440 to 1100. A count of zero is
        // treated as one so the root never sees zero.
        double spread = Math.Sqrt(Math.Max(nodeCount, 1) / DensityScaleBaseline);
        double springRestLength = SpringRestLength * spread;
        // Bounds only ever grow: below the baseline the spread is under 1, yet the walls stay at
        // the base 800 half-width.
        double halfWidth = SimulationBoundsHalfWidth * Math.Max(spread, 1);
        // The height follows the width at a fixed 4:3 ratio. At spread 1 the box is 1600 by 1200.
        double halfHeight = halfWidth * 0.75;

        return new GraphSimSettings(
            SpringStiffness,
            springRestLength,
            repulsion,
            DampingFactor,
            SettleThreshold,
            halfWidth * 2,
            halfHeight * 2,
            MaximumNodeVelocity,
            clusterCohesion,
            CollisionStrength,
            CollisionPadding);
    }

    public static GraphStepperSettings BuildStepperSettings()
    {
        return new(SimulationStepMilliseconds, MaximumStepsPerFrame, BarnesHutTheta);
    }
}
