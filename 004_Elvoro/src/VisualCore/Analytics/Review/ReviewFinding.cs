using System;
using System.Collections.Immutable;
using System.Linq;
using Elvoro.VisualCore.Analytics.Explore;
using Elvoro.VisualCore.Analytics.Timelines;

namespace Elvoro.VisualCore.Analytics.Review;

/// <summary>One scene a result involves — the anchor of a
/// Documents hit and the linked-to scene of a Connections
/// route.</summary>
public sealed record AffectedSceneRef(
   Guid SceneId,
   string SceneTitle,
   int? ScenePosition = null);

/// <summary>A result's destination in the three other panes. Each field is
/// nullable/empty and applied independently — combinations decode as best-effort.
/// Built by the producing service, read by the future viewer handoff verb; this layer
/// only carries it. Guid-typed children keep this DTO independent of the ProjectDb
/// dependents DTOs ("DTOs stay independent at VisualCore").</summary>
public sealed record ReviewFindingTarget(
   PaneTarget PaneTarget,
   Guid? ScopeFolderId = null,
   Guid? MetricKeyId = null,
   Guid? PrimaryTagTypeId = null,
   ImmutableArray<Guid> FocusTagIds = default,
   ImmutableArray<Guid> RouteIds = default,
   /// <summary>Divergence only: the seed the finding focused on (a tag if
   /// <see cref="PrimaryTagTypeId"/> is also set, else the project). Nullable.</summary>
   Guid? DivergenceFocusId = null,
   /// <summary>Graph only: the seed(es) the finding focused on — a start/end time
   /// key or a character tag. Carries the Attention-density finding's seed;
   /// independent of <see cref="FocusTagIds"/> (which Analytics focus overwrites).
   /// Empty when none.</summary>
   ImmutableArray<Guid> GraphFocusIds = default,
   /// <summary>Graph only: highlight edges carrying this connector GUID.
   /// Nullable. Projects Connection-density findings' graph handoff.</summary>
   Guid? GraphConnectorId = null,
   /// <summary>Graph only: rerun with this branch mode. Nullable.</summary>
   TimelineTreeScope? GraphScope = null,
   /// <summary>Results only: which content facet to show. Nullable.</summary>
   ExploreResultsFacet? ResultsFacet = null)
{
   /// <summary>
   /// A default ImmutableArray is not empty but uninitialized, and reading its Length or
   /// enumerating it throws. Normalizing here lets callers omit the argument and readers iterate
   /// without an IsDefault check.
   /// </summary>
   public ImmutableArray<Guid> FocusTagIds { get; init; } =
      FocusTagIds.IsDefault ? ImmutableArray<Guid>.Empty : FocusTagIds;

   /// <summary>
   /// Same normalization as FocusTagIds: an omitted RouteIds becomes an empty array, never a
   /// default one.
   /// </summary>
   public ImmutableArray<Guid> RouteIds { get; init; } =
      RouteIds.IsDefault ? ImmutableArray<Guid>.Empty : RouteIds;

   /// <summary>
   /// Same normalization, so a finding with no graph seed exposes zero GraphFocusIds rather than a
   /// default array.
   /// </summary>
   public ImmutableArray<Guid> GraphFocusIds { get; init; } =
      GraphFocusIds.IsDefault ? ImmutableArray<Guid>.Empty : GraphFocusIds;
}

/// <summary>
/// One read-only diagnostic: a verbatim message, the tags it is about and its
/// scenes (resolved to titles so the presentation layer never reaches back into
/// the storage layer). Immutable; never persisted, never mutates project state.
/// </summary>
public sealed record ReviewFinding(
   ReviewFindingKind Kind,
   string Message,
   Guid TagId = default,
   Guid RelatedTagId = default,
   int SceneIndex = -1,
   ImmutableArray<AffectedSceneRef> AffectedScenes = default,
   /// <summary>The row's accepted pane landing. Null until a producing service
   /// sets it, so the field is additive and existing callers compile unchanged.</summary>
   ReviewFindingTarget? Target = null)
{
   /// <summary>
   /// Only the initializer normalizes; a later with-expression that assigns default to
   /// AffectedScenes is stored as given. A producer with no scenes may pass default and readers
   /// still see an empty list.
   /// </summary>
   public ImmutableArray<AffectedSceneRef> AffectedScenes { get; init; } =
      AffectedScenes.IsDefault ? ImmutableArray<AffectedSceneRef>.Empty : AffectedScenes;

   /// <summary>Severity classification, derived from the
   /// fixed <see cref="ReviewFindingKindDisplay"/> mapping.</summary>
   public ReviewSeverity Severity => ReviewFindingKindDisplay.Severity(Kind);
}
