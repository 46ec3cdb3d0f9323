using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels;

/// <summary>
/// The Trail overlay's compare framing, shown by every canvas pane: <c>Compare: [scope] vs [path]</c>. The scope is the reading's subject — the whole draft, or the branch scope the pane was opened on; the path is the route picked in the pane's own <see cref="TimelineChooserVm"/>.
/// </summary>
public sealed partial class OverlayCompareFramingVm : ObservableObject
{
    public const string WholeDraftLabel = "Whole draft (all paths)";
    public const string NoRoutePickedLabel = "pick a path…";

    private readonly Func<TimelineChooserVm> _chooser;
    private readonly Func<bool> _isComparing;
    private readonly Action<TimelineView?> _applyRoute;

    /// <summary>
    /// Label for what the comparison spans: the whole draft, or the branch scope the pane's base span was opened on.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Summary))]
    private string _activeScopeLabel = WholeDraftLabel;

    public OverlayCompareFramingVm(
        Func<TimelineChooserVm> chooser,
        Func<bool> isComparing,
        Action<TimelineView?> applyRoute)
    {
        _chooser = chooser ?? throw new ArgumentNullException(nameof(chooser));
        _isComparing = isComparing ?? throw new ArgumentNullException(nameof(isComparing));
        _applyRoute = applyRoute ?? throw new ArgumentNullException(nameof(applyRoute));
    }

    /// <summary>
    /// The route's label: the picked timeline's title, or <c>pick a path…</c> until one is picked.
    /// </summary>
    public string ComparedRouteLabel
    {
        get
        {
            // Both the compare flag and a selected timeline are needed; either missing falls back
            // to the placeholder label.
            if (_isComparing() && _chooser().SelectedTimeline is { } timeline)
                return timeline.Title;
            return NoRoutePickedLabel;
        }
    }

    /// <summary>
    /// Summary is notified on scope changes by the attribute and on route changes by Refresh, since
    /// ComparedRouteLabel is computed.
    /// </summary>
    public string Summary => $"Compare: {ActiveScopeLabel} vs {ComparedRouteLabel}";

    /// <summary>
    /// Trigger-pill text: just <c>Compare</c> while not comparing, then <c>vs [path]</c> once comparing with a route picked.
    /// </summary>
    public string TriggerLabel => IsComparing ? $"vs {ComparedRouteLabel}" : "Compare";

    /// <summary>
    /// Compare is engaged AND a route is picked, so the affordance announces engagement only when there's an actual compare to read.
    /// </summary>
    public bool IsComparing => _isComparing() && _chooser().SelectedTimeline is not null;

    /// <summary>Turns comparing off by applying no route.</summary>
    [RelayCommand]
    private void StopComparing()
    {
        // Stopping goes through the pane's route callback, so the pane owns turning compare off
        // and refreshing this framing.
        _applyRoute(null);
    }

    /// <summary>Re-raises the derived labels after the pane's compare state or chooser changed.</summary>
    public void Refresh()
    {
        // All four labels are computed from the pane's state, so none raise changes on their own
        // and the pane must call Refresh after any compare or chooser change.
        OnPropertyChanged(nameof(ComparedRouteLabel));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(TriggerLabel));
        OnPropertyChanged(nameof(IsComparing));
    }
}
