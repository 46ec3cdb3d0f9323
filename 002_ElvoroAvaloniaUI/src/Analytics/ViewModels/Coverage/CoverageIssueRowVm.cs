using CommunityToolkit.Mvvm.Input;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage;

/// <summary>
/// A coverage row that can also be ignored: the row answers its owning list to ignore it,
/// so the list never has to reach inside its rows.
/// </summary>
public abstract class CoverageIssueRowVm : NavigableRowVm
{
    protected CoverageIssueRowVm(string? ignoreKey, System.Action<string>? ignore)
    {
        IgnoreKey = ignoreKey;
        // Both the key and the delegate are required: a key with no owner to call, or an owner
        // with no key to pass, leaves the row unmutable.
        IgnoreCommand = ignoreKey is not null && ignore is not null
            ? new RelayCommand(() => ignore(ignoreKey))
            : null;
    }

    /// <summary>Key the owning report's ignore rule matches - null when the finding can't be muted.</summary>
    public string? IgnoreKey { get; }

    /// <summary>
    /// Fixed at construction, so CanIgnore never changes and needs no change notification.
    /// </summary>
    public RelayCommand? IgnoreCommand { get; }
    public bool CanIgnore => IgnoreCommand is not null;
}
