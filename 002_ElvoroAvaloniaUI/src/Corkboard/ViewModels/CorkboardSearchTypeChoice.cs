/*
 * Describes one selectable search type option, whose kind may be null.
 */
namespace Elvoro.AvaloniaUI.Corkboard.ViewModels;

public sealed record CorkboardSearchTypeChoice(CorkboardSearchTargetKind? Kind, string DisplayName, string Icon);
