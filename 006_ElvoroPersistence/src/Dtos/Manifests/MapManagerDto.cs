/*
 * Init-only map manifest holding two id lists, map images and location points, both empty by
 * default.
 */
using System;
using System.Collections.Generic;

namespace Elvoro.Persistence.Dtos.Manifests;

public sealed class MapManagerDto
{
    public List<Guid> MapImageIds { get; init; } = [];
    public List<Guid> LocationPointIds { get; init; } = [];
}
