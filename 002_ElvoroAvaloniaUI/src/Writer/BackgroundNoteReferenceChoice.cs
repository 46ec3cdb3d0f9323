/*
 * Presents a note as a picker entry with a fixed notebook icon. The type name is split on " / " to
 * form the group path, so "A / B" groups under A, then B.
 */
using System;
using System.Collections.Generic;
using Elvoro.AvaloniaUI.Shared.Picker;

namespace Elvoro.AvaloniaUI.Writer;

public sealed record BackgroundNoteReferenceChoice(
    Guid NoteId,
    string Name,
    string TypeName) : IIdentifiedPickerEntity
{
    public Guid EntityId => NoteId;

    public string Display => Name;

    public string? IconGlyph => "notebook";

    public IReadOnlyList<string>? GroupPath =>
        TypeName.Split(" / ", StringSplitOptions.RemoveEmptyEntries);
}
