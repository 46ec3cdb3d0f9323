/*
 * An outcome applied to subject tags, with an optional scale and optional text that stay null when
 * not given.
 */
namespace Elvoro.Persistence.Dtos.Workspace;

using System;
using System.Collections.Generic;

public sealed class ConsequenceDataDto
{
    public Guid Id { get; init; }
    public Guid OutcomeId { get; init; }
    public double? Scale { get; init; }
    public string? Text { get; init; }
    public List<Guid> SubjectTagIds { get; init; } = new List<Guid>();
}
