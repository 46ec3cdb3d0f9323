namespace Elvoro.Rendering.Canvas.Composition.Messages;

/// <summary>
/// World-space projection of one cluster's empathy "dock" plate (the squircle
/// behind its divergent subject labels). The grouping engine owns the geometry
/// — a plate belongs to a *cluster*, not a subject, so it has no field on
/// <see cref="MapSubjectSpec"/>. It rides the snapshot as a parallel array and
/// is painted as the recess band <i>between</i> the surface strata and the
/// subject identity, sharing the surface's rounding + edge-dither language.
/// <para>
/// Produced only when the cluster's labels genuinely spread (more than one
/// divergent label), so a single-paper cluster yields no spec and paints
/// byte-identical to a plate-less plan — regression-safe.
/// </para>
/// <para>
/// <b>Own-square vs plate-union</b> (<see cref="IncludesSubjectLabels"/>): when
/// the cluster's subjects render as collapsed dots (no inline labels), the plate
/// is just its own symbol- + time-block union — the bounds come straight from
/// the engine's composed block (<c>ClusterText.VisibleBounds</c>), unchanged.
/// When the cluster has divergent inline labels, the plate instead takes their
/// footprint into account (a union of the symbol- and label-square rings), so
/// the widened case is explicit rather than an inference from overshooting the
/// engine's bounds.
/// </para>
/// <para>
/// <b>Cluster-local draw order</b> (the Live exception to strict layering): the
/// plate paints immediately before its own cluster's subject labels and research
/// badge — i.e. at its own z sub-stack — not in a global "all plates first at the
/// plate stratum" pass. This is the fix for a same-stratum overlap: a label that
/// vertically overshoots its plate's engine bounds (a research badge that sits
/// entirely north, or a long label reaching east into a neighbour cluster's quad)
/// can never be painted behind another cluster's later-drawn plate. The plate
/// rides on its cluster's subject so the compositor's existing per-cluster
/// interleave owns the order — no new composition rearchitecting. The day "dock
/// beneath everything else" is needed, it returns as its own deliberate step.
/// </para>
/// <para>
/// Pure value type in world (board) space; the painter applies the viewport
/// transform, exactly as it does for the dot bboxes it already draws.
/// </para>
/// </summary>
public readonly record struct MapClusterPlateSpec(
    double AnchorWorldX,       // tag x — ties the plate to its cluster for hit-testing
    double AnchorWorldY,       // tag y
    double LeftWorld,          // dock bbox, world space (the painter bridges it
    double TopWorld,           // out to screen exactly like the dot bboxes)
    double RightWorld,
    double BottomWorld,
    bool IncludesSubjectLabels);  // true when the cluster has divergent inline
                                  // labels and the plate spans their footprint;
                                  // false → the plate is its own block union.
