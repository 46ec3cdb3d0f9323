namespace Elvoro.Core.Text;

using Elvoro.VisualCore.Text;

/// <summary>
/// Screenplay element flow: Enter picks the next element for a new paragraph, and Tab/Shift+Tab
/// cycle the screenplay element ring.
/// </summary>
public static class ScreenplayFlow
{
    private const int ForwardStep = 1;
    private const int BackwardStep = -1;

    private static readonly FormatKind[] CycleOrder =
    [
        FormatKind.SceneHeading,
        FormatKind.ScreenAction,
        FormatKind.Character,
        FormatKind.Dialogue,
        FormatKind.Parenthetical,
        FormatKind.Transition,
    ];

    /// <summary>
    /// The element a new paragraph becomes on Enter; null when the current kind is not a screenplay element.
    /// </summary>
    public static FormatKind? NextOnEnter(FormatKind current) => current switch
    {
        FormatKind.SceneHeading => FormatKind.ScreenAction,
        FormatKind.Character => FormatKind.Dialogue,
        FormatKind.Dialogue => FormatKind.Character,
        FormatKind.Parenthetical => FormatKind.Dialogue,
        FormatKind.ScreenAction or FormatKind.Transition => FormatKind.ScreenAction,
        _ => null,
    };

    /// <summary>Tab cycles Scene Heading -> Action -> Character -> Dialogue -> Parenthetical -> Transition -> Scene Heading.</summary>
    public static FormatKind NextOnTab(FormatKind current) => Step(current, ForwardStep);

    /// <summary>Shift+Tab walks the cycle the other way.</summary>
    public static FormatKind PreviousOnTab(FormatKind current) => Step(current, BackwardStep);

    private static FormatKind Step(FormatKind current, int delta)
    {
        var index = Array.IndexOf(CycleOrder, current);
        if (index < 0)
        {
            // Kinds outside the ring are returned unchanged, so Tab does nothing on non-screenplay
            // paragraphs.
            return current;
        }

        // C# % keeps the sign of the dividend, so stepping back from index 0 gives -1. Adding the
        // length before the second modulo turns that into 5 (Transition).
        var next = (index + delta) % CycleOrder.Length;
        return CycleOrder[(next + CycleOrder.Length) % CycleOrder.Length];
    }
}
