namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// The Beta Reading section's top tabs: the reader sheet to send, the feedback groups, the results read from
/// them, and the review of someone else's package.
/// </summary>
public enum BetaReadingTab
{
    Sheets,
    Groups,
    Results,
    Review,
}
