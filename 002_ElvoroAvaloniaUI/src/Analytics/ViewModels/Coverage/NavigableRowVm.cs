using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage;

/// <summary>
/// One table row that can jump to its underlying entity. Rows with nothing to open leave
/// navigation unset and stay inert. The <c>navigate</c> delegate is supplied at construction -
/// the row itself never looks up what to navigate to.
/// </summary>
public abstract class NavigableRowVm : ObservableObject
{
    /// <summary>
    /// Init-only, so a derived row decides at construction whether it can navigate; the command
    /// never appears or disappears later, which is why CanNavigate raises no change notification.
    /// </summary>
    public RelayCommand? NavigateCommand { get; protected init; }
    public bool CanNavigate => NavigateCommand is not null;

    /// <summary>Builds the navigate command, or null when there is nothing to navigate to.</summary>
    protected static RelayCommand? BuildNavigate<TId>(System.Action<TId>? navigate, TId id)
        => navigate is null ? null : new RelayCommand(() => navigate(id));

    /// <summary>
    /// Parameterless variant for rows whose target needs no id; a null delegate likewise yields an
    /// inert row.
    /// </summary>
    protected static RelayCommand? BuildNavigate(System.Action? navigate)
        => navigate is null ? null : new RelayCommand(navigate);
}
