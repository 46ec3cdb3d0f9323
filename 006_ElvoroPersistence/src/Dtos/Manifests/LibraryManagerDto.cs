/*
 * Init-only library manifest holding one root folder id for each library area, flat id lists for
 * tag types, tags, trait keys, metrics, markers, outcomes and filter presets, and a map from trait
 * key id to allowed type ids.
 */
using System;
using System.Collections.Generic;

namespace Elvoro.Persistence.Dtos.Manifests;

public sealed class LibraryManagerDto
{
    public Guid StoryPositionRootFolderId { get; init; }
    public Guid OffScreenPositionRootFolderId { get; init; }
    public Guid PotentialScenePositionRootFolderId { get; init; }
    public Guid BackgroundNoteRootFolderId { get; init; }
    public Guid ImageAssetRootFolderId { get; init; }
    public Guid IconAssetRootFolderId { get; init; }
    public Guid RootTraitKeyFolderId { get; init; }
    public Guid MetricRootFolderId { get; init; }
    public Guid MarkerRootFolderId { get; init; }
    public Guid OutcomeRootFolderId { get; init; }
    public List<Guid> TagTypeIds { get; init; } = [];
    public List<Guid> TagIds { get; init; } = [];
    public List<Guid> TraitKeyIds { get; init; } = [];
    public List<Guid> MetricKeyIds { get; init; } = [];
    public List<Guid> MarkerIds { get; init; } = [];
    public List<Guid> OutcomeIds { get; init; } = [];
    public List<Guid> TraitFilterPresetIds { get; init; } = [];
    public List<Guid> RootTagFolderIds { get; init; } = [];
    /// <summary>
    /// Written as a JSON object whose property names are the Guid keys as strings; a key that is
    /// missing has no entry rather than an empty list.
    /// </summary>
    public Dictionary<Guid, List<Guid>> TraitKeyAllowedTypeIds { get; init; } = [];
}
