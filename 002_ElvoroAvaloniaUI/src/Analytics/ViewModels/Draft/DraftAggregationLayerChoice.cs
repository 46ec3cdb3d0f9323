using CommunityToolkit.Mvvm.ComponentModel;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Draft;

/// <summary>
/// One row of the Draft aggregation-layer chooser: a hierarchy depth offered as the roll-up
/// unit, plus its display string. The display is observable, so a bound menu item re-renders
/// its text when it changes.
/// </summary>
public sealed partial class DraftAggregationLayerChoice : ObservableObject
{
    /// <summary>
    /// Depth is fixed for the row's lifetime; only the display text may change afterwards.
    /// </summary>
    public DraftAggregationLayerChoice(int depth, string display)
    {
        Depth = depth;
        _display = display;
    }

    public int Depth { get; }

    /// <summary>
    /// The toolkit generates an observable Display property from this field.
    /// </summary>
    [ObservableProperty] private string _display;
}
