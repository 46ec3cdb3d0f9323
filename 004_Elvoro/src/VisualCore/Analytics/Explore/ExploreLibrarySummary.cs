/*
 * Immutable value record of library-wide counts plus optional trait-lens fields; an omitted
 * TraitKeyIds stays an uninitialized ImmutableArray, so check IsDefault before reading it.
 */
using System;
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics.Explore;

public readonly record struct ExploreLibrarySummary(
    int RelationshipCount,
    int RelationshipTagCount,
    int AppearingTagCount,
    int TaggedSceneCount,
    int TraitLinkCount,
    int TraitKeyCount,
    ImmutableArray<Guid> TraitKeyIds = default,
    Guid? TraitLensEntityId = null,
    string TraitLensLabel = "",
    int TraitLensLinkCount = 0,
    int TraitLensKeyCount = 0);
