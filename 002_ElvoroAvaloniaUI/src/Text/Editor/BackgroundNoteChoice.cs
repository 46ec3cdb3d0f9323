/*
 * Presents a background note's id and name as a picker entry grouped under "Notes" with a notebook
 * icon.
 */
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Text.Editor;

public sealed record BackgroundNoteChoice(BackgroundNoteId Id, string Name) : IPickerEntity
{
    public string TypeName => "Notes";
    public string GroupIcon => "notebook";
    public string Display => Name;
    public string IconGlyph => "notebook";
}
