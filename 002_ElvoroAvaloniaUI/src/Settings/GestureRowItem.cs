/*
 * Adapts one shortcut setting of SettingsViewModel into a bindable row. Reads and writes go
 * through the delegates passed in, and the owner's PropertyChanged events are re-raised under this
 * row's own names, Value and HasConflict.
 */
using System.ComponentModel;

namespace Elvoro.AvaloniaUI.Settings;

/// <summary>
/// One editable keyboard-shortcut row on the Settings page. Delegates all state
/// to the owning <see cref="SettingsViewModel"/>.
/// </summary>
public sealed class GestureRowItem : INotifyPropertyChanged
{
    private readonly string _valuePropertyName;
    private readonly string _conflictPropertyName;
    private readonly Func<string> _getValue;
    private readonly Action<string> _setValue;
    private readonly Func<bool> _getConflict;

    public GestureRowItem(
        SettingsViewModel vm,
        string heading,
        string valuePropertyName,
        Func<string> getValue,
        Action<string> setValue,
        string conflictPropertyName,
        Func<bool> getConflict)
    {
        Heading = heading;
        _valuePropertyName = valuePropertyName;
        _getValue = getValue;
        _setValue = setValue;
        _conflictPropertyName = conflictPropertyName;
        _getConflict = getConflict;
        // The owner's event holds a reference to this row, so the row keeps relaying notifications
        // for as long as the owner raises them.
        vm.PropertyChanged += OnVmPropertyChanged;
    }

    public string Heading { get; }

    public string Value
    {
        get => _getValue();
        set
        {
            // Assigning the string already held is skipped, so an unchanged value never reaches
            // the owner's setter.
            if (value == _getValue())
            {
                return;
            }

            _setValue(value);
        }
    }

    public bool HasConflict => _getConflict();

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // An owner change named like the value property is re-raised as Value, and one named like
        // the conflict property is re-raised as HasConflict. All other names are ignored.
        if (e.PropertyName == _valuePropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
        }
        else if (e.PropertyName == _conflictPropertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasConflict)));
        }
    }
}
