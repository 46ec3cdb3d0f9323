/*
 * Carries rendering data for one connector between two focuses: raw Guid ids, placement indices,
 * optional reason and colors, and consequences.
 */
using Elvoro.AppDomain.Workspace.Items.Consequences;

namespace Elvoro.AppDomain.Workspace.Rendering;

/// <summary>
/// Record equality compares all ten values, but Consequences compares by list reference, not by
/// contents.
/// </summary>
public sealed record WorkspaceConnectorMetadata(
    Guid ConnectorId,
    Guid FromFocusId,
    Guid ToFocusId,
    int MergeIndex,
    int FanIndex,
    int FanCount,
    string? Reason,
    string? FromFocusBodyColor,
    string? TargetFocusBodyColor,
    IReadOnlyList<ConsequenceData> Consequences);
