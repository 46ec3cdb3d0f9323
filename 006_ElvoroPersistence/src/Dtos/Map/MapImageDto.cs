/*
 * Persisted map entry: a name plus an optional image id that stays null when no image is set.
 */
namespace Elvoro.Persistence.Dtos.Map;

using System;

using Elvoro.Persistence.Interfaces;

public sealed class MapImageDto : IDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public Guid? ImageId { get; init; }
}
