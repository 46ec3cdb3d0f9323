using System.Collections.Generic;

namespace Elvoro.AvaloniaUI.SceneReading;

/// <summary>One beat of a scene read as the scene panel binds it: whether the beat carries any
/// tag relations, and those relations.</summary>
public partial interface ISceneBeatReadPresentation
{
    /// <summary>
    /// Lets the view hide the relation strip without enumerating Relations.
    /// </summary>
    bool HasRelations { get; }

    IEnumerable<ISceneRelationReadPresentation> Relations { get; }
}
