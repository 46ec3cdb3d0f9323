/*
 * One formatting span over text, made of a kind string, a start and length, an indent level and an
 * optional color; BirthSequence is required.
 */
namespace Elvoro.Persistence.Dtos.Text;

using System;

public sealed class FormatSpanDto
{
    public Guid Id { get; init; }
    public required int BirthSequence { get; init; }
    public string Kind { get; init; } = string.Empty;
    public int Start { get; init; }
    public int Length { get; init; }
    public int IndentLevel { get; init; }
    public string? ColorHex { get; init; }
}
