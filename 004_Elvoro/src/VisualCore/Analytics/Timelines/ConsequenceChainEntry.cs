using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics.Timelines;

/// <summary>One consequence within a chain: the cross-World outcome it derives from, optionally grounded in one Scene.</summary>
/// <param name="WorldIndex">Declaring World position (source layer). Index 0 = top = Root.</param>
/// <param name="OutcomeId">Outcome declaration identity — one chain per (this, subject tag) is expected.</param>
/// <param name="SubjectTagIds">Outcome Subjects (schema-validated Item / Character / Location / Magic tags).</param>
/// <param name="IsConnectorSourced">True when <see cref="SceneId"/> is a Connector — connector-assigned (Scene, Outcome).</param>
/// <param name="SceneId">Grounding Scene when the consequence is tied to one Scene; otherwise null.</param>
/// <param name="SceneTitle">Grounding Scene title; empty when unresolved or absent.</param>
/// <param name="ConnectReason">Why the connector exists between the two Worlds; empty when no connector.</param>
/// <param name="DestinationSceneId">Chosen Scene inside the destination World (connector-sourced).</param>
/// <param name="DestinationSceneTitle">Chosen Scene title in the destination World.</param>
/// <param name="SceneIndex">Position of <see cref="SceneId"/> inside the grounding World's Scene Axis (0-based); -1 when no valid Scene grounding.</param>
/// <param name="ConsequenceId">World-level Consequence-die row when the subject has one; <see cref="Guid.Empty"/> when synthesized from a Connector only.</param>
public readonly record struct ConsequenceChainEntry(
    int WorldIndex,
    Guid OutcomeId,
    ImmutableArray<Guid> SubjectTagIds,
    bool IsConnectorSourced,
    Guid? SceneId,
    string SceneTitle,
    string ConnectReason,
    Guid? DestinationSceneId = null,
    string DestinationSceneTitle = "",
    int SceneIndex = -1,
    Guid ConsequenceId = default)
{
}
