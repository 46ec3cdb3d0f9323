/*
 * Init-only project root record holding a schema version number, the project id and a list of
 * ignored coverage keys that starts empty.
 */
using System;
using System.Collections.Generic;
using Elvoro.Persistence.Interfaces;

namespace Elvoro.Persistence.Dtos.Manifests;

public sealed class ProjectRootDto : IDto
{
    public int SchemaVersion { get; init; }
    public Guid Id { get; init; }

    public List<string> CoverageIgnoredKeys { get; init; } = new();
}
