/*
 * Wraps a scene's id and name as a picker entry, grouped under a fixed label with a note glyph.
 */
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;

public sealed record PotentialSceneChoice(SceneId Id, string Name)
    : IPickerEntity
{
    public string TypeName => "Potential scenes";
    public string Display => Name;
    public string IconGlyph => "note";
}
