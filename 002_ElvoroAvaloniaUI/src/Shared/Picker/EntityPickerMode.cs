/*
 * Whether an entity picker accepts one choice or several.
 */
namespace Elvoro.AvaloniaUI.Shared.Picker;

public enum EntityPickerMode
{
    Single,
    Multiple
}
