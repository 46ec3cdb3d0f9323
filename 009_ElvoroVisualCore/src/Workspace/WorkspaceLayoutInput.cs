/*
 * Immutable records bundle lane, focus, scene, timestamp and gap data into one
 * WorkspaceLayoutInput; lanes nest focuses, which nest scenes, with foreground and background kept
 * apart.
 */
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Workspace;

public sealed record WorkspaceLayoutInput(
    IReadOnlyList<WorkspaceLaneInput> Lanes,
    IReadOnlyList<WorkspaceLaneInput> BackgroundLanes,
    IReadOnlyList<WorkspaceTimestampInput> Timestamps,
    IReadOnlyList<WorkspaceTimestampInput> BackgroundTimestamps,
    IReadOnlyList<WorkspaceGapRequirement> ReasonCardGapAnchors)
{
    /// <summary>
    /// Init-only and defaulted to an empty list, so callers that omit it get no requirements rather
    /// than null.
    /// </summary>
    public IReadOnlyList<WorkspaceGapRequirement> TargetEntryGapRequirements { get; init; }
        = [];
}

public readonly record struct WorkspaceGapRequirement(
    int AnchorIndex,
    int MinimumWidth);

public sealed record WorkspaceLaneInput(
    Guid Id,
    int Length,
    IReadOnlyList<WorkspaceFocusInput> Focuses);

public sealed record WorkspaceFocusInput(
    Guid Id,
    int Start,
    int Length,
    IReadOnlyList<WorkspaceSceneInput> Scenes,
    int OutgoingConnectorCount)
{
    /// <summary>
    /// Set only through an object initializer; when left unset it stays 0.
    /// </summary>
    public int IncomingConnectorCount { get; init; }
}

public sealed record WorkspaceSceneInput(
    Guid Id,
    int Start,
    int Length);

public sealed record WorkspaceTimestampInput(
    Guid Id,
    int StartIndex,
    int LengthIndex);
