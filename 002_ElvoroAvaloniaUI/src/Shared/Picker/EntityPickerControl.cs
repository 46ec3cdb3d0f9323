/*
 * Decides whether a picker row shows the currently selected entity.
 */
using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Shared.Picker;

public partial class EntityPickerControl : UserControl
{
    /// <summary>
    /// Rows whose DataContext isn't an IPickerEntity never count as selected.
    /// </summary>
    private bool IsSelectedRow(Control row) => row.DataContext is IPickerEntity e && SourceEntity(e) == SelectedItem;
}
