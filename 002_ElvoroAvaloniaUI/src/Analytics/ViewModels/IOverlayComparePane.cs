using Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels;

/// <summary>
/// A pane that can overlay a second path over its own reading (the Trail overlay): the compare
/// toggle, the route chooser it compares with, and the framing labels shown for it.
/// </summary>
public interface IOverlayComparePane
{
    /// <summary>True while the pane overlays the compared route.</summary>
    bool IsCompareEnabled { get; set; }

    /// <summary>The chooser whose selected route is compared against.</summary>
    TimelineChooserVm CompareTimelineChooser { get; }

    /// <summary>The <c>Compare: [scope] vs [path]</c> framing shown by the pane.</summary>
    OverlayCompareFramingVm CompareFraming { get; }

    /// <summary>Whether the project offers any choice focuses to compare against.</summary>
    bool HasTimelines { get; }
}
