/*
 * Init-only workspace manifest holding the list of project workspaces, the active workspace id, a
 * series flag, and top-level lane, timestamp and layout lists that mirror the lists in each
 * ProjectWorkspaceDto. Each workspace adds three scene position root ids, timeline entry ids and
 * its own optional root focus id. Background lanes and timestamps, and their layouts, are kept in
 * lists separate from the main ones, and every list starts empty.
 */
using System;
using System.Collections.Generic;
using Elvoro.Persistence.Dtos.Workspace;

namespace Elvoro.Persistence.Dtos.Manifests;

public sealed class WorkspaceManagerDto
{
    public List<ProjectWorkspaceDto> Workspaces { get; init; } = [];
    /// <summary>
    /// Nullable, so null means no active workspace is stored; nothing here checks it against the
    /// ids in Workspaces.
    /// </summary>
    public Guid? ActiveWorkspaceId { get; init; }
    public bool SeriesEnabled { get; init; }
    public Guid? RootFocusId { get; init; }
    public List<Guid> LaneIds { get; init; } = [];
    public List<Guid> BackgroundLaneIds { get; init; } = [];
    public List<Guid> TimestampIds { get; init; } = [];
    public List<Guid> BackgroundTimestampIds { get; init; } = [];
    public List<TimestampLayout> TimestampLayouts { get; init; } = [];
    public List<TimestampLayout> BackgroundTimestampLayouts { get; init; } = [];
    public List<FocusLayout> FocusLayouts { get; init; } = [];
    public List<ConnectorLayout> ConnectorLayouts { get; init; } = [];
}

public sealed class ProjectWorkspaceDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// These three roots are non-nullable, so a workspace read without them holds Guid.Empty for
    /// each.
    /// </summary>
    public Guid StoryScenePositionRootId { get; init; }
    public Guid OffScreenScenePositionRootId { get; init; }
    public Guid PotentialScenePositionRootId { get; init; }

    /// <summary>
    /// The same eight lane, timestamp and layout lists as the manager level, kept separately for
    /// each workspace.
    /// </summary>
    public List<Guid> LaneIds { get; init; } = [];
    public List<Guid> BackgroundLaneIds { get; init; } = [];
    public List<Guid> TimestampIds { get; init; } = [];
    public List<Guid> BackgroundTimestampIds { get; init; } = [];
    public List<TimestampLayout> TimestampLayouts { get; init; } = [];
    public List<TimestampLayout> BackgroundTimestampLayouts { get; init; } = [];
    public List<FocusLayout> FocusLayouts { get; init; } = [];
    public List<ConnectorLayout> ConnectorLayouts { get; init; } = [];
    public List<Guid> TimelineEntryIds { get; init; } = [];
    public Guid? RootFocusId { get; init; }
}
