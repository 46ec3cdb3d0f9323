using System.Collections.Generic;

namespace Elvoro.AvaloniaUI.SceneReading;

/// <summary>One consequence of a scene read as the consequence card binds it: kind name / colour,
/// its subjects (first and second of a pair, or the full list), its scale and its text.</summary>
public partial interface ISceneConsequenceReadPresentation
{
    string? KindColorHex { get; }

    string? KindName { get; }

    bool HasSubjects { get; }

    /// <summary>
    /// The pair flags let the card choose between the FirstSubject/SecondSubject layout and the
    /// full Subjects list.
    /// </summary>
    bool HasPairedSubjects { get; }

    ISceneTagReadPresentation? FirstSubject { get; }

    ISceneTagReadPresentation? SecondSubject { get; }

    /// <summary>
    /// The full subject list, read when the card does not use the paired layout.
    /// </summary>
    IReadOnlyList<ISceneTagReadPresentation> Subjects { get; }

    bool HasUnpairedSubjects { get; }

    bool HasScale { get; }

    /// <summary>Display label for the consequence's scale, or null when it has none.</summary>
    string? ScaleText { get; }

    /// <summary>Plain-text rendering of the consequence; the view binds <see cref="HasText"/>
    /// to decide whether to show the row.</summary>
    string? Text { get; }

    bool HasText { get; }
}
