/*
 * Whether an entity picker shows as a flyout or inline.
 */
namespace Elvoro.AvaloniaUI.Shared.Picker;

public enum EntityPickerPresentation
{
    Flyout,
    Inline
}
