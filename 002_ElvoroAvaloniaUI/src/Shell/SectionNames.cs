/*
 * String names for the shell's sections; each value comes from nameof, so it always equals its
 * field name and changes when the field is renamed.
 */
namespace Elvoro.AvaloniaUI.Shell;

internal static class SectionNames
{
    public const string Workspace = nameof(Workspace);
    public const string Corkboard = nameof(Corkboard);
    public const string Library = nameof(Library);
    public const string Map = nameof(Map);
    public const string Analytics = nameof(Analytics);
    public const string Goals = nameof(Goals);
    public const string BetaReading = nameof(BetaReading);
    public const string Books = nameof(Books);
}
