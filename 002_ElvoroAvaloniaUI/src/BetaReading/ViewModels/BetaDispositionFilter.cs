namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// Which comments the comments page shows by the author's disposition: all of them, the unresolved ones, the
/// ones marked done, or the declined ones.
/// </summary>
public enum BetaDispositionFilter
{
    All,
    Open,
    Done,
    Declined,
}
