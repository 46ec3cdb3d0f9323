namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// One book the beta viewer knows about: its id plus its name.
/// </summary>
public sealed record BetaViewerBookChoice(Guid? BookId, string Name);
