using CommunityToolkit.Mvvm.Input;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Usage;

/// <summary>
/// One chronological month: <see cref="Label"/> is its display text, <see cref="IsEnabled"/>
/// gates selection, and <see cref="IsCurrent"/> marks the current month.
/// Selecting it passes the first day of the month to the owner's select callback.
/// </summary>
public sealed class UsageMonthCellVm
{
    public UsageMonthCellVm(
        int year,
        int month,
        string label,
        bool isEnabled,
        bool isCurrent,
        Action<DateOnly> select)
    {
        (Year, Month, Label, IsEnabled, IsCurrent) = (year, month, label, isEnabled, isCurrent);
        // The date and callback are captured at construction; the command's CanExecute follows the
        // fixed IsEnabled value, so a disabled month never calls select.
        SelectCommand = new RelayCommand(
            () => select(new DateOnly(year, month, 1)),
            () => isEnabled);
    }

    public int Year { get; }

    public int Month { get; }

    public string Label { get; }

    public bool IsEnabled { get; }

    public bool IsCurrent { get; }

    public RelayCommand SelectCommand { get; }
}
