/*
 * Persisted timestamp marker with text, color and length; its string and color defaults mean an
 * unset record holds no nulls.
 */
namespace Elvoro.Persistence.Dtos.Workspace;

using System;

using Elvoro.Persistence.Dtos.Shared;
using Elvoro.Persistence.Interfaces;

public sealed class TimestampDto : IDto
{
    public Guid Id { get; init; }
    public string Text { get; init; } = string.Empty;
    public ItemColorDto Color { get; init; } = new ItemColorDto();
    public int Length { get; init; }
}
