using System;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.StoryArcs;

/// <summary>
/// A row in the structure-vs-graph <b>Surprises</b> list: a behavior observed that the top-down
/// structure never predicted — an unexpected branch, an unexpected arrival. It serves a different
/// question from the Track beat list (which is the structure's express beats in order).
/// </summary>
public sealed class GraphBeatDetailVm : NavigableRowVm
{
    public GraphBeatDetailVm(string title, string summary, Action navigateToScene)
    {
        Title = title;
        Summary = summary;
        // Navigation is delegated to the base class helper; the row only holds the action and
        // never knows which scene it targets.
        NavigateCommand = BuildNavigate(navigateToScene);
    }

    /// <summary>
    /// Title and Summary are fixed at construction; a changed beat needs a new row.
    /// </summary>
    public string Title { get; }

    public string Summary { get; }
}
