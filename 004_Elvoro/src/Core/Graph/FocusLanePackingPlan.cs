using System;
using System.Collections.Generic;

namespace Elvoro.Core.Graph;

/// <summary>
/// One deterministic compatible-lane assignment. Focus identifiers that share a
/// lane have no segment intervals and no live points that overlap in two axes.
/// </summary>
public sealed record FocusLanePackingPlan(
    IReadOnlyDictionary<Guid, int> LaneByFocusId,
    int LaneCount);
