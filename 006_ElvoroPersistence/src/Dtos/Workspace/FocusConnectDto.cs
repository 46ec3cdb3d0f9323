/*
 * Persisted link from one focus to another by FromId and ToId, carrying a reason, a merge offset
 * and its own list of consequences.
 */
namespace Elvoro.Persistence.Dtos.Workspace;

using System;
using System.Collections.Generic;

using Elvoro.Persistence.Interfaces;

public sealed class FocusConnectDto : IDto
{
    public Guid Id { get; init; }
    public Guid FromId { get; init; }
    public Guid ToId { get; init; }
    public string ConnectReason { get; init; } = string.Empty;
    public int MergeOffset { get; init; }
    public List<ConsequenceDataDto> Consequences { get; init; } = new List<ConsequenceDataDto>();
}
