/*
 * Immutable fact tied to one scene, optionally describing a relationship with a target and a
 * signed change; the target tag id and comment default to null and empty.
 */
using System;
using Elvoro.VisualCore.Analytics;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;

internal readonly record struct PassageGraphFact(
    Guid SceneId,
    int SceneIndex,
    string SceneTitle,
    string Detail,
    AnalyticsThreadRole? Role,
    AnalyticsSourceKind SourceKind,
    bool IsRelationship,
    string RelationshipTargetName,
    int? SignedDelta,
    Guid? RelationshipTargetTagId = null,
    string Comment = "");
