/*
 * Persisted focus: concept text, color, focus type and a span given by Start and Length. It also
 * holds id lists of its workspace scenes and of the connections that leave it and enter it.
 * Outgoing and incoming ids are kept in separate lists, and every list starts empty rather than
 * null.
 */
namespace Elvoro.Persistence.Dtos.Workspace;

using System;
using System.Collections.Generic;

using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Persistence.Dtos.Shared;
using Elvoro.Persistence.Interfaces;

public sealed class FocusDto : IDto
{
    public Guid Id { get; init; }
    public string Concept { get; init; } = string.Empty;
    public ItemColorDto Color { get; init; } = new ItemColorDto();
    public int Start { get; init; }
    public int Length { get; init; }
    public FocusType FocusType { get; init; }
    public List<Guid> WorkspaceSceneIds { get; init; } = new List<Guid>();
    public List<Guid> OutgoingConnectIds { get; init; } = new List<Guid>();
    public List<Guid> IncomingConnectIds { get; init; } = new List<Guid>();
}
