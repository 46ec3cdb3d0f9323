namespace Elvoro.AvaloniaUI.SceneReading;

public interface ISceneConsequenceReadPresentation
{
    string KindName { get; }
    string IconGlyph { get; }
    string KindColorHex { get; }
    IReadOnlyList<ISceneTagReadPresentation> Subjects { get; }
    bool HasSubjects { get; }
    /// <summary>
    /// Paired subjects render as First connector Second; unpaired ones as a plain list.
    /// </summary>
    bool HasPairedSubjects { get; }
    bool HasUnpairedSubjects { get; }
    ISceneTagReadPresentation FirstSubject { get; }
    ISceneTagReadPresentation SecondSubject { get; }
    string SubjectConnector { get; }
    string ScaleText { get; }
    /// <summary>
    /// Has flags let empty scale and text rows collapse.
    /// </summary>
    bool HasScale { get; }
    string Text { get; }
    bool HasText { get; }
}
