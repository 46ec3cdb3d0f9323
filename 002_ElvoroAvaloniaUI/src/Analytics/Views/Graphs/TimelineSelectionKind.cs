namespace Elvoro.AvaloniaUI.Analytics.Views.Graphs;

/// <summary>
/// What a timeline tree selection picked; <see cref="None"/> reports a cleared selection.
/// </summary>
internal enum TimelineSelectionKind
{
    None,
    Node,
    Edge,
}
