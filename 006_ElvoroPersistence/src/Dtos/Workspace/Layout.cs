/*
 * Positional records for focus, connector and timestamp placement; being records, they compare by
 * value.
 */
namespace Elvoro.Persistence.Dtos.Workspace;

using System;

public sealed record FocusLayout(Guid Id, Guid LaneId, int Start, int Length);
public sealed record ConnectorLayout(Guid Id, Guid FromFocusId, Guid ToFocusId);
public sealed record TimestampLayout(Guid Id, int Length);
