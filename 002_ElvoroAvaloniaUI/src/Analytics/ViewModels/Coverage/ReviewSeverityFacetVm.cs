using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage;

/// <summary>
/// One selectable facet chip - a filter on the review list. Activating it hands its facet
/// back to the owner through the supplied delegate.
/// </summary>
public sealed partial class ReviewSeverityFacetVm : ObservableObject
{
    private readonly System.Action<ReviewSeverityFacet> _activate;

    /// <summary>
    /// Count and IsActive are pushed in by the owner; the chip never computes them itself.
    /// </summary>
    [ObservableProperty] private int _count;
    [ObservableProperty] private bool _isActive;
    /// <summary>
    /// Starts visible; the owner hides chips it has no use for.
    /// </summary>
    [ObservableProperty] private bool _isVisible = true;

    public ReviewSeverityFacetVm(
        ReviewSeverityFacet facet,
        string label,
        System.Action<ReviewSeverityFacet> activate)
    {
        Facet = facet;
        Label = label;
        // Fails fast here rather than later when the chip is clicked, since Activate calls the
        // delegate unguarded.
        _activate = activate ?? throw new System.ArgumentNullException(nameof(activate));
    }

    public ReviewSeverityFacet Facet { get; }
    public string Label { get; }

    [RelayCommand]
    private void Activate() => _activate(Facet);
}
