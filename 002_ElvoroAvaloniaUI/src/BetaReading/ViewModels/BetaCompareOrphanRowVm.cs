/*
 * Builds one orphan row's summary by quoting the title and pluralising the response count, and
 * reports whether a story path and an open command are present.
 */
using System.Windows.Input;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

// One row of the no-longer-in-the-story list.
public sealed record BetaCompareOrphanRowVm(
    string Title,
    string StoryPath,
    int ResponseCount,
    ICommand OpenCommand = null)
{
    public bool HasStoryPath => StoryPath.Length > 0;

    public string Summary => "'" + Title + "' · " +
                             (ResponseCount == 1 ? "1 response" : $"{ResponseCount:N0} responses");

    public bool HasOpenCommand => OpenCommand != null;
}
