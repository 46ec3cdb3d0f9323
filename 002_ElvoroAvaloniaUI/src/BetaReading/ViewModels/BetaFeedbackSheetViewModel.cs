/*
 * Defines the unit and level choices shown on a beta feedback sheet; a level choice tracks whether
 * it is selected and notifies its owner through a callback whenever that selection changes.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.BetaReading;
using Elvoro.AvaloniaUI.Shared.ViewModels;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public sealed record BetaFeedbackSheetUnitChoice(BetaFeedbackSheetUnit Unit, string Label, string Description) : ILabeledChoice;

public sealed partial class BetaFeedbackSheetLevelChoice : ObservableObject, ILabeledChoice
{
    private readonly Action _onSelectionChanged;

    public BetaFeedbackSheetLevelChoice(
        BetaFeedbackSheetUnit unit,
        string label,
        string description,
        bool isSelected,
        Action onSelectionChanged)
    {
        Unit = unit;
        Label = label;
        Description = description;
        // Setting the field directly skips the generated setter, so the starting value does not
        // invoke the callback.
        _isSelected = isSelected;
        _onSelectionChanged = onSelectionChanged ?? throw new ArgumentNullException(nameof(onSelectionChanged));
    }

    public string Key => Unit.LevelKey;
    public BetaFeedbackSheetUnit Unit { get; }
    public string Label { get; }
    public string Description { get; }

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// The toolkit's setter calls this only when IsSelected actually changes value.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => _onSelectionChanged();
}
