/*
 * Annotation over a text span with a comment and a required BirthSequence. It can optionally link
 * a tag, a note, a target tag and a role, and each link stays null when unused.
 */
namespace Elvoro.Persistence.Dtos.Text;

using System;

public sealed class TextAnnotationDto
{
    public Guid Id { get; init; }
    public required int BirthSequence { get; init; }
    public Guid? TagId { get; init; }

    public Guid? NoteId { get; init; }

    public string Comment { get; init; } = "";
    public int Start { get; init; }
    public int Length { get; init; }

    public Guid? TargetTagId { get; init; }

    public string? Role { get; init; }
}
