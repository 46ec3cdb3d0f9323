using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Corkboard.ViewModels;

/// <summary>
/// An alignment / distribution command for the corkboard.
/// </summary>
public enum CorkboardArrangeAction
{
    /// <summary>
    /// Align members move the selection to a shared edge or center; Distribute members space it
    /// evenly along one axis.
    /// </summary>
    AlignLeft,
    AlignHorizontalCenter,
    AlignRight,
    AlignTop,
    AlignVerticalCenter,
    AlignBottom,
    DistributeHorizontally,
    DistributeVertically,
    /// <summary>
    /// Centers the selection inside its frame.
    /// </summary>
    CenterInFrame,
}
