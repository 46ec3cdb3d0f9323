/*
 * Immutable data shapes for route planning: the focus ids a route includes and the choices it
 * takes, a search result that flags an exhausted budget, and a source focus's fork options.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Graph;

public sealed record FocusTimelineRoute(
    ImmutableArray<Guid> IncludedFocusIds,
    ImmutableArray<Guid> SelectedChoiceFocusIds);

public readonly record struct FocusRouteSearchResult(
    FocusTimelineRoute Route,
    bool BudgetExhausted);

public sealed record FocusForkGroup(
    Guid SourceFocusId,
    IReadOnlyList<FocusGraphNode> Options);
