/*
 * Immutable records holding read-only tag data: links to tags, relationships grouped by trait key,
 * breadcrumb entries, and per-scene appearances and progressions. TagReadLink is nested inside the
 * relationship records, and each progression holds a list of role beats that pair a beat title
 * with a ThreadRole.
 */
using System;
using System.Collections.Generic;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.Ids;

namespace Elvoro.AppDomain.Library.Reading;

public sealed record TagReadLink(
    TagId TagId,
    string Name,
    string TypeName,
    string ColorHex);

public sealed record TagReadInitialRelationship(
    TagReadLink Target,
    int Score);

/// <summary>
/// Record equality compares Entries by list reference, not by contents, so two groups with equal
/// links in separate lists are unequal.
/// </summary>
public sealed record TagReadRelationshipGroup(
    Guid TraitKeyId,
    string Label,
    IReadOnlyList<TagReadLink> Entries);

public sealed record TagReadBreadcrumb(
    TagId TagId,
    string Name,
    string TypeName,
    string ColorHex,
    bool IsCurrent);

public sealed record TagReadAppearance(
    int SceneIndex,
    SceneId SceneId,
    string SceneTitle,
    IReadOnlyList<string> AuthoredAncestors,
    IReadOnlyList<string> BeatTitles);

public sealed record TagReadRoleBeat(
    string BeatTitle,
    ThreadRole Role);

public sealed record TagReadProgression(
    int SceneIndex,
    SceneId SceneId,
    string SceneTitle,
    IReadOnlyList<TagReadRoleBeat> RoleBeats);
