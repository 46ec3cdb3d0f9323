namespace Elvoro.AvaloniaUI.Canvas;

/// <summary>
/// <see cref="ICanvasViewCommands"/> made of two delegates, so a surface states its Fit and Reset
/// verbs where it builds them. A verb left unset does nothing.
/// </summary>
public sealed class CanvasViewCommands : ICanvasViewCommands
{
    /// <summary>What <see cref="FitToContent"/> runs.</summary>
    public Action? Fit { get; init; }

    /// <summary>What <see cref="ResetView"/> runs.</summary>
    public Action? Reset { get; init; }

    public void FitToContent() => Fit?.Invoke();

    public void ResetView() => Reset?.Invoke();
}
