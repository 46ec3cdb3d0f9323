namespace Elvoro.AvaloniaUI.Shared.ViewModels;

/// <summary>
/// A choice that presents a single text label, supporting generic choice UI and type-based natural sorting.
/// </summary>
public interface ILabeledChoice
{
    /// <summary>The compact, user-facing label to display. Never includes the value type's name.</summary>
    string Label { get; }
}
