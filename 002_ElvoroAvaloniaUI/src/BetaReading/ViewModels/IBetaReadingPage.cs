namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// One page of the Results rail (retention, metrics, key points, comments): a stable key that survives a
/// rebuild, and the title and subtitle the rail shows for it.
/// </summary>
public interface IBetaReadingPage
{
    string Key { get; }

    string Title { get; }

    string Subtitle { get; }
}
