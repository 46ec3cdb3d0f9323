/*
 * Defines the editor layouts, subject kinds and panel sides; each enum's first member is its
 * default value.
 */
using CommunityToolkit.Mvvm.Input;

namespace Elvoro.AvaloniaUI.Writer.Panels;

public enum EditorPanelLayout
{
    CentredProse,
    GridSplit
}

public enum EditorSubjectKind
{
    Scene,
    BackgroundNote,
    Tag,
    BetaReview
}

public enum EditorPanelSide
{
    Left,
    Right
}
