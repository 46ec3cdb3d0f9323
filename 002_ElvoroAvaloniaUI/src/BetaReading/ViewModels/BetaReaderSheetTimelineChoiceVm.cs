/*
 * A timeline entry that can be selected. The toolkit generates IsSelected, and the change hook
 * calls the supplied callback whenever the selection actually changes.
 */
namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

public sealed partial class BetaReaderSheetTimelineChoiceVm : ObservableObject
{
    private readonly Action _onSelectionChanged;

    public BetaReaderSheetTimelineChoiceVm(
        Guid timelineId,
        string name,
        bool isSelected,
        Action onSelectionChanged)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(onSelectionChanged);
        TimelineId = timelineId;
        Name = name;
        // Writing the field directly sets the initial state without calling the callback.
        _isSelected = isSelected;
        _onSelectionChanged = onSelectionChanged;
    }

    public Guid TimelineId { get; }

    public string Name { get; }

    [ObservableProperty]
    private bool _isSelected;

    partial void OnIsSelectedChanged(bool value) => _onSelectionChanged();
}
