/*
 * Immutable value record of one trait folder: its id, name, order and trait key ids.
 */
using System;
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics.Explore;

public readonly record struct ExploreTraitFolderFact(
    Guid FolderId,
    string Name,
    int Order,
    ImmutableArray<Guid> TraitKeyIds);
