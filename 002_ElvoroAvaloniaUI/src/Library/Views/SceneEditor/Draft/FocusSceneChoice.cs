using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;

/// <summary>Available-rail scene option.</summary>
internal sealed record FocusSceneChoice(
    SceneId SceneId,
    string Name,
    string TypeName,
    string FolderName = "Scenes",
    bool IsPotential = false,
    IReadOnlyList<string>? FolderPath = null) : IIdentifiedPickerEntity
{
    /// <summary>
    /// The picker identifies entries by the raw Guid inside the scene id, so two choices for the
    /// same scene count as one entity.
    /// </summary>
    public Guid EntityId => SceneId.Value;

    /// <summary>
    /// Breadcrumb path: StateType root first (On-screen / Off-screen /
    /// Potentials), followed by any nested scenegroup path below scenes/.
    /// When <see cref="FolderPath"/> is null we default to a single-level
    /// [TypeName, FolderName] for callers that haven't wired up the nested
    /// shape yet.
    /// </summary>
    public IReadOnlyList<string> GroupPath =>
        [TypeName, .. FolderPath ?? (IReadOnlyList<string>)[FolderName]];

    /// <summary>
    /// Icons match only the exact root labels used in GroupPath; any other TypeName, including a
    /// differently cased one, falls back to a folder icon.
    /// </summary>
    public string GroupIcon => TypeName switch
    {
        "On-screen"  => "eye",
        "Off-screen" => "eye-slash",
        "Potentials" => "lightbulb",
        _            => "folder",
    };
    /// <summary>
    /// Entries are listed by scene name only; the folder and type appear through GroupPath.
    /// </summary>
    public string  Display   => Name;
    public string? IconGlyph => "note";
}
